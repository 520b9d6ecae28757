// Stand-in for the sign-in service at login.microsoftonline.com, for runs without network. It is an
// HTTP proxy on 127.0.0.1 that accepts only CONNECT login.microsoftonline.com:443, ends TLS there
// with a certificate from a CA it creates for this run, and answers MSAL's instance discovery and
// the token endpoint's refresh_token grant for the accounts it is given.
// Tokens are unsigned JWTs made per request; nothing is checked beyond the refresh token.
// Command line: PORT CA_PEM_FILE USERNAME,OBJECT_ID,TENANT_ID,REFRESH_TOKEN... [--seed-cache CLIENT_ID]
// writes the CA certificate to CA_PEM_FILE (trust it for one run with SSL_CERT_FILE), with
// --seed-cache also the token cache holding the first account and its refresh token, and serves
// until stopped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace SignInService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int seed = Array.IndexOf(args, "--seed-cache");
            string[] accountArgs = args.Skip(2).Where((a, i) => i + 2 != seed && i + 2 != seed + 1).ToArray();
            if (accountArgs.Length == 0 || !int.TryParse(args[0], out int port) || accountArgs.Any(a => a.Split(',').Length != 4)
                || (seed >= 0 && seed + 1 >= args.Length))
            {
                Console.Error.WriteLine("Usage: SignInService PORT CA_PEM_FILE USERNAME,OBJECT_ID,TENANT_ID,REFRESH_TOKEN... [--seed-cache CLIENT_ID]");
                return 2;
            }
            Account[] accounts = accountArgs.Select(a => a.Split(',')).Select(a => new Account(a[0], a[1], a[2], a[3])).ToArray();
            using var server = new SignInServer(port, accounts, Console.Out);
            File.WriteAllText(args[1], server.CaCertificate.ExportCertificatePem() + "\n");
            if (seed >= 0)
            {
                TokenCacheFile.Write(args[seed + 1], accounts[0], DataProtectionScope.CurrentUser);
                Console.WriteLine("SignInService: token cache written to " + TokenCacheFile.FilePath);
            }
            Console.WriteLine($"SignInService: proxy at http://127.0.0.1:{server.Port}, CA certificate in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    public record Account(string Username, string ObjectId, string TenantId, string RefreshToken);

    public sealed class SignInServer : IDisposable
    {
        public const string Host = "login.microsoftonline.com";
        private readonly TcpListener m_listener;
        private readonly X509Certificate2 m_serverCertificate;
        private readonly ConcurrentDictionary<string, Account> m_refreshTokens = new ConcurrentDictionary<string, Account>();
        private readonly TextWriter m_log;

        public X509Certificate2 CaCertificate { get; }
        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public SignInServer(int port, IEnumerable<Account> accounts, TextWriter log)
        {
            foreach (Account a in accounts)
            {
                m_refreshTokens[a.RefreshToken] = a;
            }
            m_log = log;
            using (ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var caRequest = new CertificateRequest("CN=SignInService stand-in CA", caKey, HashAlgorithmName.SHA256);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                using X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
                CaCertificate = X509CertificateLoader.LoadCertificate(ca.RawData);

                var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName(Host);
                request.CertificateExtensions.Add(san.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using X509Certificate2 cert = request.Create(ca, ca.NotBefore, ca.NotAfter, RandomNumberGenerator.GetBytes(8));
                m_serverCertificate = cert.CopyWithPrivateKey(key);
            }
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            _ = AcceptLoop();
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void Log(string line)
        {
            m_log.WriteLine("SignInService: " + line);
            m_log.Flush();
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await m_listener.AcceptTcpClientAsync();
                    _ = Serve(client);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        // One tunnel per connection; inside it, HTTP/1.1 requests until the client closes it.
        private async Task Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream network = client.GetStream();
                    string[] connect = (await ReadHead(network))?.Split("\r\n")[0].Split(' ');
                    Log("proxy " + string.Join(' ', connect ?? new string[0]));
                    if (connect == null || connect.Length < 2 || connect[0] != "CONNECT" || connect[1] != Host + ":443")
                    {
                        await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
                        return;
                    }
                    await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    using var tls = new SslStream(network);
                    await tls.AuthenticateAsServerAsync(m_serverCertificate);
                    string head;
                    while ((head = await ReadHead(tls)) != null)
                    {
                        int length = head.Split("\r\n").Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            .Select(h => int.Parse(h.Substring(15))).FirstOrDefault();
                        byte[] body = new byte[length];
                        await tls.ReadExactlyAsync(body);
                        string[] requestLine = head.Split("\r\n")[0].Split(' ');
                        Log(requestLine[0] + " " + requestLine[1]);
                        (int status, JsonObject json) = Answer(requestLine[1], Encoding.UTF8.GetString(body));
                        byte[] content = Encoding.UTF8.GetBytes(json.ToJsonString());
                        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\n" +
                            $"Content-Type: application/json; charset=utf-8\r\nContent-Length: {content.Length}\r\n\r\n"));
                        await tls.WriteAsync(content);
                    }
                }
            }
            catch (Exception e)
            {
                Log("connection failed: " + e.Message);
            }
        }

        // The request line and headers, without the blank line; null when the stream ends first.
        private static async Task<string> ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            byte[] one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0)
                {
                    return null;
                }
                head.Append((char)one[0]);
            }
            return head.ToString(0, head.Length - 4);
        }

        private (int, JsonObject) Answer(string target, string body)
        {
            string path = target.Split('?')[0];
            if (path.EndsWith("/discovery/instance"))
            {
                // The aliases list only this host, whereas the real instance discovery lists
                // several hosts for the public cloud.
                return (200, new JsonObject
                {
                    ["tenant_discovery_endpoint"] = $"https://{Host}/common/v2.0/.well-known/openid-configuration",
                    ["api-version"] = "1.1",
                    ["metadata"] = new JsonArray(new JsonObject
                    {
                        ["preferred_network"] = Host,
                        ["preferred_cache"] = Host,
                        ["aliases"] = new JsonArray(Host)
                    })
                });
            }
            if (path.EndsWith("/oauth2/v2.0/token"))
            {
                return Token(HttpUtility.ParseQueryString(body));
            }
            // The tenant_discovery_endpoint given above gets 404 here, unlike the real service,
            // which serves the OpenID configuration at that address.
            return (404, new JsonObject { ["error"] = "not_found" });
        }

        private (int, JsonObject) Token(System.Collections.Specialized.NameValueCollection form)
        {
            // Every grant other than refresh_token is refused with invalid_grant here. The real
            // token endpoint also accepts other grants, such as authorization_code.
            if (form["grant_type"] != "refresh_token" || !m_refreshTokens.TryGetValue(form["refresh_token"] ?? "", out Account account))
            {
                Log("invalid_grant for grant_type " + form["grant_type"]);
                return (400, new JsonObject
                {
                    ["error"] = "invalid_grant",
                    ["error_description"] = "AADSTS70000: The provided refresh token is not known to the stand-in.",
                    ["error_codes"] = new JsonArray(70000)
                });
            }
            string scope = string.Join(' ', (form["scope"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s != "openid" && s != "profile" && s != "offline_access"));
            string refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            m_refreshTokens[refreshToken] = account;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string issuer = $"https://{Host}/{account.TenantId}/v2.0";
            Log($"issued {scope} to {account.Username}");
            return (200, new JsonObject
            {
                ["token_type"] = "Bearer",
                ["scope"] = scope,
                ["expires_in"] = 3600,
                ["ext_expires_in"] = 3600,
                ["access_token"] = Jwt.Create(new JsonObject
                {
                    ["aud"] = scope.Split(' ')[0], ["iss"] = issuer, ["iat"] = now, ["exp"] = now + 3600, ["scp"] = scope,
                    ["oid"] = account.ObjectId, ["tid"] = account.TenantId, ["upn"] = account.Username, ["jti"] = Guid.NewGuid().ToString()
                }),
                ["refresh_token"] = refreshToken,
                ["id_token"] = Jwt.IdToken(form["client_id"], account),
                ["client_info"] = Jwt.Base64Url(new JsonObject { ["uid"] = account.ObjectId, ["utid"] = account.TenantId }.ToJsonString())
            });
        }
    }

    public static class Jwt
    {
        public static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Create(JsonObject payload)
        {
            return Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(payload.ToJsonString()) + ".";
        }

        public static string IdToken(string clientId, Account account)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Create(new JsonObject
            {
                ["aud"] = clientId, ["iss"] = $"https://{SignInServer.Host}/{account.TenantId}/v2.0", ["iat"] = now,
                ["exp"] = now + 3600, ["ver"] = "2.0", ["oid"] = account.ObjectId, ["tid"] = account.TenantId,
                ["sub"] = account.ObjectId, ["preferred_username"] = account.Username
            });
        }
    }
}
