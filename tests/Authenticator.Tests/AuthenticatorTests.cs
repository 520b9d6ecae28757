// Authenticator.Authenticate against the token cache file under a temporary XDG_DATA_HOME, and
// against the SignInService stand-in set as the library's proxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Authenticator;
using SignInService;
using Xunit;

// The cache path and the environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Authenticator.Tests
{
    public class AuthenticatorTests
    {
        /// <summary>
        /// Cache keys and entries carry the client id, so the id written by TokenCacheFile must be
        /// the one the Authenticator is given.
        /// </summary>
        private const string ClientId = "33333333-3333-3333-3333-333333333333";
        private const string PolicyScope = "https://syncservice.o365syncservice.com/UnifiedPolicy.User.Read";
        private const string RmsScope = "https://aadrm.com/user_impersonation";
        private static readonly Account Alice = new Account("alice@contoso.com",
            "11111111-1111-1111-1111-111111111111", "22222222-2222-2222-2222-222222222222", "alice-refresh-token");
        /// <summary>
        /// This is computed once per run, so tokens cached with it stay unexpired unless the run
        /// lasts an hour.
        /// </summary>
        private static readonly DateTimeOffset InAnHour = DateTimeOffset.UtcNow.AddHours(1);

        static AuthenticatorTests()
        {
            // HOME holds .NET's CurrentUser certificate stores, where the stand-in's CA is trusted.
            string temp = Directory.CreateTempSubdirectory("authenticator-tests").FullName;
            Environment.SetEnvironmentVariable("HOME", temp);
            // The local application data folder, which holds the cache file.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp, "data")).FullName);
            // This keeps the LocalMachine key file under the temporary folder instead of
            // /var/lib/protecteddata, so that scope needs no system folder.
            Environment.SetEnvironmentVariable("PROTECTEDDATA_MACHINE_KEY_DIR", Path.Combine(temp, "machine"));
            // This removes the temporary HOME, the cache and both key files once the test process
            // ends.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(temp, true);
        }

        /// <summary>
        /// The default is an empty string because a null proxy makes Authenticate return an empty
        /// map (see NullProxyGivesAnEmptyMap).
        /// </summary>
        private static Dictionary<string, string> Authenticate(string user, bool silentOnly = true, string proxy = "")
        {
            return new Authenticator().Authenticate(new ManagedAIPAuthConfig
            {
                m_cliendId = ClientId, m_authUserId = user, m_silentOnly = silentOnly, m_proxyServer = proxy
            });
        }

        /// <summary>
        /// Both tokens are valid for an hour, so a silent sign-in can be served from the cache with
        /// no proxy.
        /// </summary>
        private static void WriteCacheWithBothTokens(DataProtectionScope protection)
        {
            TokenCacheFile.Write(ClientId, Alice, protection, (PolicyScope, "policy-token", InAnHour), (RmsScope, "rms-token", InAnHour));
        }

        [Theory]
        [InlineData(DataProtectionScope.CurrentUser)]
        [InlineData(DataProtectionScope.LocalMachine)]
        public void SilentSignInReturnsTheCachedTokens(DataProtectionScope protection)
        {
            WriteCacheWithBothTokens(protection);

            Assert.Equal(new Dictionary<string, string>
            {
                ["PolicyAccessToken"] = "policy-token", ["UserId"] = Alice.Username, ["RMSAccessToken"] = "rms-token", ["ResultSuccess"] = ""
            }, Authenticate(Alice.Username));
        }

        [Fact]
        public void ASecondRequestOnTheSameAuthenticatorGetsAMapOfItsOwn()
        {
            WriteCacheWithBothTokens(DataProtectionScope.CurrentUser);
            var authenticator = new Authenticator();
            ManagedAIPAuthConfig Request(string user) => new ManagedAIPAuthConfig { m_cliendId = ClientId, m_authUserId = user, m_silentOnly = true, m_proxyServer = "" };

            // Bob's request runs first but is checked last. If the authenticator reused one map,
            // Alice's keys would show up in it.
            Dictionary<string, string> first = authenticator.Authenticate(Request("bob@contoso.com"));

            Assert.Equal(new[] { "PolicyAccessToken", "UserId", "RMSAccessToken", "ResultSuccess" }, authenticator.Authenticate(Request(Alice.Username)).Keys);
            Assert.Equal(new[] { "UIAuthRequired", "ResultSuccess" }, first.Keys);
        }

        /// <summary>
        /// The capitalised name is also expected to need the UI, so the cached username is matched
        /// case-sensitively.
        /// </summary>
        [Theory]
        [InlineData("bob@contoso.com")]
        [InlineData("Alice@contoso.com")]
        public void SilentOnlyForAUserNotInTheCacheNeedsTheUI(string user)
        {
            WriteCacheWithBothTokens(DataProtectionScope.CurrentUser);

            Assert.Equal(new[] { "UIAuthRequired", "ResultSuccess" }, Authenticate(user).Keys);
        }

        [Fact]
        public void InteractiveFallbackThatCannotPromptFailsThePolicy()
        {
            WriteCacheWithBothTokens(DataProtectionScope.CurrentUser);

            // Bob is not cached and the test process cannot prompt, so only PolicyFailed comes
            // back.
            Assert.Equal(new[] { "PolicyFailed" }, Authenticate("bob@contoso.com", silentOnly: false).Keys);
        }

        [Fact]
        public void NullProxyGivesAnEmptyMap()
        {
            Assert.Empty(Authenticate(Alice.Username, proxy: null));
        }

        [Fact]
        public void MissingRmsTokenIsIssuedThroughTheProxyAndCached()
        {
            TokenCacheFile.Write(ClientId, Alice, DataProtectionScope.CurrentUser, (PolicyScope, "policy-token", InAnHour));
            // These bytes are kept so that the test can see the cache was rewritten after the RMS
            // token was issued.
            byte[] written = File.ReadAllBytes(TokenCacheFile.FilePath);
            var log = new StringWriter();

            WithSignInService(log, proxy =>
            {
                Dictionary<string, string> first = Authenticate(Alice.Username, proxy: proxy);
                Assert.Equal(new[] { "PolicyAccessToken", "UserId", "RMSAccessToken", "ResultSuccess" }, first.Keys);
                Assert.Equal(("policy-token", Alice.Username), (first["PolicyAccessToken"], first["UserId"]));
                Assert.Contains("proxy CONNECT login.microsoftonline.com:443", log.ToString());
                Assert.Contains($"issued {RmsScope} to {Alice.Username}", log.ToString());
                Assert.NotEqual(written, File.ReadAllBytes(TokenCacheFile.FilePath));

                // A second call must add no log lines, which shows that both tokens now come from
                // the cache.
                string calls = log.ToString();
                Assert.Equal(first, Authenticate(Alice.Username, proxy: proxy));
                Assert.Equal(calls, log.ToString());
            });
        }

        [Fact]
        public void ExpiredTokenWithAnUnknownRefreshTokenNeedsTheUI()
        {
            // The expired policy token forces a refresh, and the server knows only
            // "alice-refresh-token", so it answers invalid_grant.
            TokenCacheFile.Write(ClientId, Alice with { RefreshToken = "revoked" }, DataProtectionScope.CurrentUser,
                (PolicyScope, "policy-token", DateTimeOffset.UtcNow.AddHours(-1)));
            var log = new StringWriter();

            WithSignInService(log, proxy =>
            {
                Assert.Equal(new[] { "UIAuthRequired", "ResultSuccess" }, Authenticate(Alice.Username, proxy: proxy).Keys);
                Assert.Contains("invalid_grant", log.ToString());
            });
        }

        // Runs the stand-in with its CA trusted in the CurrentUser Root store under the test's HOME.
        private static void WithSignInService(StringWriter log, Action<string> run)
        {
            // Port 0 picks a free port. The log is synchronised because the server writes to it
            // from its connection tasks.
            using var service = new SignInServer(0, new[] { Alice }, TextWriter.Synchronized(log));
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(service.CaCertificate);
            try
            {
                run("http://127.0.0.1:" + service.Port);
            }
            finally
            {
                // The CA is removed again so that later tests run without trusting it.
                root.Remove(service.CaCertificate);
            }
        }
    }
}
