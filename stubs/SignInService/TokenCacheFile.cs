// Part of the SignInService stand-in: writes the MSAL v3 token cache an earlier sign-in would have
// left, at the path and with the protection the Authenticator's TokenCacheHelper reads
// (<LocalApplicationData>/AIP_MSAL/AIP_MSAL.db, ProtectedData with six zero bytes of entropy).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SignInService
{
    public static class TokenCacheFile
    {
        private const string Environment = "login.microsoftonline.com";

        public static string FilePath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "AIP_MSAL", "AIP_MSAL.db");

        /// <summary>
        /// One account with its id token and refresh token, and an access token per scope given.
        /// </summary>
        public static void Write(string clientId, Account account, DataProtectionScope protection,
            params (string Scope, string Token, DateTimeOffset ExpiresOn)[] accessTokens)
        {
            string home = account.ObjectId + "." + account.TenantId;
            string prefix = $"{home}-{Environment}-";
            JsonObject Item(string type, string secret) => new JsonObject
            {
                ["home_account_id"] = home, ["environment"] = Environment, ["realm"] = account.TenantId,
                ["credential_type"] = type, ["client_id"] = clientId, ["secret"] = secret
            };
            var cache = new JsonObject
            {
                ["Account"] = new JsonObject
                {
                    [prefix + account.TenantId] = new JsonObject
                    {
                        ["home_account_id"] = home, ["environment"] = Environment, ["realm"] = account.TenantId,
                        ["local_account_id"] = account.ObjectId, ["username"] = account.Username, ["authority_type"] = "MSSTS"
                    }
                },
                ["IdToken"] = new JsonObject { [$"{prefix}idtoken-{clientId}-{account.TenantId}-"] = Item("IdToken", Jwt.IdToken(clientId, account)) },
                ["AccessToken"] = new JsonObject(),
                ["RefreshToken"] = new JsonObject { [$"{prefix}refreshtoken-{clientId}--"] = Item("RefreshToken", account.RefreshToken) }
            };
            foreach (var (scope, token, expiresOn) in accessTokens)
            {
                JsonObject item = Item("AccessToken", token);
                item["target"] = scope;
                item["cached_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                item["expires_on"] = expiresOn.ToUnixTimeSeconds().ToString();
                item["extended_expires_on"] = expiresOn.ToUnixTimeSeconds().ToString();
                cache["AccessToken"][$"{prefix}accesstoken-{clientId}-{account.TenantId}-{scope}".ToLowerInvariant()] = item;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(cache.ToJsonString()), new byte[6], protection));
        }
    }
}
