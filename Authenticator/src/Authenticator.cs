/*
 * Acquires two MSAL access tokens for one configured user and returns them, with status entries,
 * in a string map. Authenticate builds a public client application with an optional proxy and a
 * file-backed token cache, then blocks on AuthenticateUtil twice: first for the policy scope, then
 * for the RMS scope only if the policy token arrived. AuthenticateUtil tries silent acquisition
 * for the cached account named by m_authId and falls back to an interactive prompt unless
 * silent-only was requested. The two calls share m_resultMap, m_authId and m_policyTokenResult, so
 * they must run in order on one instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Authenticator
{
    public class Authenticator
    {
        /// <summary>
        /// Set to true only when a policy token is obtained; Authenticate reads it to decide
        /// whether to request the RMS token.
        /// </summary>
        private bool m_policyTokenResult = false;
        private Dictionary<string, string> m_resultMap = null;
        /// <summary>
        /// Starts as the configured user name and is replaced by the account name that comes back
        /// with the policy token, so the later RMS lookup searches the cache under that name.
        /// </summary>
        private string m_authId;
        private bool m_silentOnly;

        private readonly string[] m_scopesPolicy = { "https://syncservice.o365syncservice.com/UnifiedPolicy.User.Read" };
        private readonly string[] m_scopesRMS = { "https://aadrm.com/user_impersonation" };
        /// <summary>
        /// Keys of failure entries in the result map; callers tell outcomes apart by which keys are
        /// present.
        /// </summary>
        private readonly string m_policyFailedStatusString = "PolicyFailed";
        private readonly string m_rmsFailedStatusString = "RMSFailed";
        private readonly string m_silentAuthFailedStatusString = "UIAuthRequired";

        public Authenticator()
        {
            m_resultMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// Possible keys are PolicyAccessToken, UserId, RMSAccessToken, ResultSuccess and the
        /// failure keys. For example, in silent-only mode with nothing cached, the policy call adds
        /// UIAuthRequired and the RMS call is skipped; because PolicyFailed is absent,
        /// ResultSuccess is added as well.
        /// </summary>
        public Dictionary<string, string> Authenticate(ManagedAIPAuthConfig authConfig)
        { 
            Trace.WriteLine("Authenticator:Authentication request received for - " + authConfig.m_authUserId);
            try
            {
                // Each request gets a map of its own, so an earlier result is neither mixed in nor changed.
                m_resultMap = new Dictionary<string, string>();
                m_authId = authConfig.m_authUserId;
                m_silentOnly = authConfig.m_silentOnly;
                // Authenticate the user and get ALPolicy token
                m_policyTokenResult = false;
                ClientApplication clientApp = new ClientApplication(authConfig.m_cliendId, authConfig.m_proxyServer);
                // Wait blocks the caller until the async acquisition finishes; an exception
                // escaping it arrives wrapped and is caught below.
                AuthenticateUtil(clientApp.PublicClientApp, m_scopesPolicy, true).Wait();

                // Authenticate the user and get RMS token -
                // Client like the UnifiedLabelling Service will make web api calls to RMS and hence the token needs to be passed.
                if (m_policyTokenResult)
                {
                    // Runs after the policy call, so it uses the user name that call may have
                    // replaced.
                    AuthenticateUtil(clientApp.PublicClientApp, m_scopesRMS, false).Wait();
                }
                // Only a PolicyFailed entry suppresses ResultSuccess; RMSFailed and UIAuthRequired
                // entries do not.
                if(!m_resultMap.ContainsKey(m_policyFailedStatusString))
                {
                    m_resultMap.Add("ResultSuccess","");
                }
            }
            catch (Exception e)
            {
                // On an unexpected exception, the map is still returned with whatever entries were
                // added before it.
                Trace.WriteLine("Authenticator:Exception - " + e.Message);
            }

            return m_resultMap;
        }

        // Interal class to create MSAL 4x public client application
        private class ClientApplication
        {
            private IPublicClientApplication m_publicClientApp;
            /// <summary>
            /// The same address serves as both the authority and the redirect URI, with authority
            /// validation turned on.
            /// </summary>
            private const string m_replyURI = "https://login.microsoftonline.com/common/oauth2/nativeclient";
            private IMsalHttpClientFactory m_httpClientFactory;

            public IPublicClientApplication PublicClientApp
            {
                get
                {
                    return m_publicClientApp;
                }
            }

            public ClientApplication(string clientId, string proxyServer)
            {
                Trace.WriteLine("Authenticator:Using proxy - " + proxyServer);
                // A non-empty proxy string routes all MSAL HTTP traffic through HttpClientFactory;
                // otherwise MSAL uses its default client.
                if(proxyServer.Length > 0)
                {
                    m_httpClientFactory = new HttpClientFactory(proxyServer);
                    m_publicClientApp = PublicClientApplicationBuilder.Create(clientId)
                        .WithAuthority(m_replyURI, true)
                        .WithRedirectUri(m_replyURI).WithHttpClientFactory(m_httpClientFactory).Build();
                }
                else
                {
                    m_publicClientApp = PublicClientApplicationBuilder.Create(clientId)
                        .WithAuthority(m_replyURI, true)
                        .WithRedirectUri(m_replyURI).Build();
                }
                // The cache hooks share one static file path, so every application built here
                // reads and writes the same cache file.
                TokenCacheHelper.EnableSerialization(m_publicClientApp.UserTokenCache);
            }

        }

        /// <summary>
        /// Writes either token entries or one failure entry into m_resultMap; isPolicy picks the
        /// failure key and decides which token key and side effects apply on success.
        /// </summary>
        private async Task AuthenticateUtil(IPublicClientApplication publicClientApp, string[] scope, bool isPolicy)
        {
            string failedStatusString;
            if (isPolicy)
            {
                failedStatusString = m_policyFailedStatusString;
                Trace.WriteLine("Policy Authenticator");
            }
            else
            {
                failedStatusString = m_rmsFailedStatusString;
                Trace.WriteLine("RMS Authenticator");
            }

            AuthenticationResult authResult = null;
            try
            {
                IEnumerable<IAccount> accounts = await publicClientApp.GetAccountsAsync();
                IAccount foundUser = null;
                // The first cached account whose Username equals m_authId exactly (case-sensitive)
                // is used; if none matches, foundUser stays null and is passed to the silent call
                // as is.
                foreach( IAccount a in accounts)
                {
                    if(a.Username.Equals(m_authId))
                    {
                        Trace.WriteLine("Authenticator:Authenticate - " + a.Username);
                        foundUser = a;
                        break;
                    }
                }
                authResult = await publicClientApp.AcquireTokenSilent(scope, foundUser).ExecuteAsync();
                Trace.WriteLine("Authenticator: Silent - Successful");
            }
            catch (MsalUiRequiredException e)
            {
                Trace.WriteLine("Authenticator:MsalUiRequiredException - " + e.Message);
                if (!m_silentOnly)
                {
                    try
                    {
                        // The user may pick any account at the prompt, which is why the returned
                        // account name later replaces m_authId.
                        authResult = await publicClientApp.AcquireTokenInteractive(scope).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                        Trace.WriteLine("Authenticator:Interactive - Successful");
                    }
                    catch (MsalException ex)
                    {
                        Trace.WriteLine("Authenticator:MsalException - " + ex.Message);
                        m_resultMap.Add(failedStatusString, ex.Message); // Return Aquire Token Interactive failed
                    }
                }
                else
                {
                    // Silent only request failed. Notify as UI Auth Required/Failed
                    string uiFailedMessage = "Authenticator:Silent only authentication failed due to MsalUiRequiredException, error:" + e.Message;
                    // This key is the same for the policy and RMS calls, so the entry does not say
                    // which one needed UI.
                    m_resultMap.Add(m_silentAuthFailedStatusString,uiFailedMessage); // Return Silent Auth Failed
                }
                // Acquiring a token interactively failed too. Nothing much to do, return this error to MIP lib.
            }
            catch (Exception e)
            {
                Trace.WriteLine("Authenticator:Exception - " + e.Message);
                // Any other failure, including one from the account lookup, is recorded under the
                // call's own failure key.
                m_resultMap.Add(failedStatusString,e.Message); // Return the failure
            }

            // authResult remains null on every failure path, so no token entries are added then.
            if (authResult != null)
            {
                if (isPolicy)
                {
                    m_resultMap.Add("PolicyAccessToken",authResult.AccessToken);
                    m_resultMap.Add("UserId",authResult.Account.Username);
                    // Store this potentially modified auth id for future use
                    m_authId = authResult.Account.Username;
                    m_policyTokenResult = true;
                }
                else
                {
                    m_resultMap.Add("RMSAccessToken", authResult.AccessToken);
                }
            }
        } 
    }
}
