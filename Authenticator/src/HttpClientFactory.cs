/*
 * Gives MSAL one HttpClient that sends its requests through a given proxy server. The client and
 * its handler are built once in the constructor, and GetHttpClient returns that same instance on
 * every call.
 */
using Microsoft.Identity.Client;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace Authenticator
{
    internal class HttpClientFactory : IMsalHttpClientFactory
    {
        private readonly HttpClient m_httpClient;

        public HttpClientFactory(string proxyServer)
        {
            try
            {
                // The second argument is BypassOnLocal, so local addresses are reached without
                // going through the proxy.
                WebProxy proxy = new WebProxy(new Uri(proxyServer), true);

                HttpClientHandler clientHandler = new HttpClientHandler
                {
                    Proxy = proxy,
                    UseProxy = true
                };

                m_httpClient = new HttpClient(clientHandler);
            }
            catch (Exception e)
            {
                // A malformed proxy string is traced here and not rethrown.
                Trace.WriteLine("Authenticator:HttpClientFactory-Error:" + e.Message);
            }
        }

        public HttpClient GetHttpClient()
        {
            return m_httpClient;
        }
    }
}
