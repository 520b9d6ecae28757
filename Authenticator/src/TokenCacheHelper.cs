/*
 * Persists MSAL's user token cache to a single DPAPI-encrypted file under local application data.
 * EnableSerialization sets the path and registers two callbacks: MSAL calls
 * BeforeAccessNotification to load the file into the cache and AfterAccessNotification to write
 * the cache back when it has changed. A static lock keeps reads and writes within this process
 * from overlapping, and the path is static, so every registered cache shares one file. File and
 * crypto errors are traced and swallowed.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace Authenticator
{
    internal static class TokenCacheHelper
    {
        private static string m_cacheFilePath;
        private static readonly object m_fileLock = new object();

        /// <summary>
        /// Passed as extra entropy to both Protect and Unprotect; the two calls must use the same
        /// value or decryption fails.
        /// </summary>
        private static readonly byte[] m_entropy = { 0, 0, 0, 0, 0, 0 };

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                lock (m_fileLock)
                {
                    // A missing file deserializes as null, and shouldClearExistingCache false
                    // keeps existing in-memory entries instead of wiping them.
                    args.TokenCache.DeserializeMsalV3(File.Exists(m_cacheFilePath)
                    ? UnprotectCache(File.ReadAllBytes(m_cacheFilePath))
                    : null, shouldClearExistingCache: false);}
            }
            catch (Exception e)
            {
                Trace.WriteLine("BeforeAccessNotification:Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Tries user-scope decryption first and falls back to machine scope; if both fail, the
        /// exception reaches the catch in BeforeAccessNotification.
        /// </summary>
        private static byte[] UnprotectCache(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, m_entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Cache files written by earlier versions are protected at machine scope;
                // they are rewritten at user scope on the next cache update.
                return ProtectedData.Unprotect(data, m_entropy, DataProtectionScope.LocalMachine);
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            try
            {
                // The file is rewritten only when MSAL reports a change, and always with
                // user-scope protection.
                if (args.HasStateChanged)
                {
                    lock (m_fileLock)
                    {
                        File.WriteAllBytes(m_cacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), m_entropy, DataProtectionScope.CurrentUser));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("AfterAccessNotification:Exception - " + e.Message);
            }
        }

        internal static void EnableSerialization(ITokenCache tokenCache)
        {
            // The Create option makes GetFolderPath create the base folder if needed; the cache
            // ends up in AIP_MSAL/AIP_MSAL.db inside it.
            m_cacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AIP_MSAL");
            if (!Directory.Exists(m_cacheFilePath))
            {
                Directory.CreateDirectory(m_cacheFilePath);
            }
            m_cacheFilePath = Path.Combine(m_cacheFilePath, "AIP_MSAL.db");
            Trace.WriteLine("EnableSerialization:CacheFilePath - " + m_cacheFilePath);
            // Both callbacks read m_cacheFilePath, so it is set before they are registered.
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
    }
}
