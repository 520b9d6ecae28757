namespace Authenticator
{
    /// <summary>
    /// Input for Authenticator.Authenticate. An empty m_proxyServer means no proxy; null is not
    /// accepted.
    /// </summary>
    public class ManagedAIPAuthConfig
    {
        // The client application registration guid
        public string m_cliendId;
        // The userid for silent authentication
        public string m_authUserId;
        // Only silent acquire token is allowed
        public bool m_silentOnly;
        // Proxy
        public string m_proxyServer;
    };
}
