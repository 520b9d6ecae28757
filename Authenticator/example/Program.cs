using System;
using System.Diagnostics;
using Authenticator;

namespace AuthenticatorExample
{
    /// <summary>
    /// The caller's part: builds a ManagedAIPAuthConfig from the arguments, calls Authenticate and
    /// prints each key=value of the result. Trace output goes to stderr.
    /// Usage: Authenticator.Example CLIENT_ID USER [--silent] [--proxy URL]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Authenticator.Example CLIENT_ID USER [--silent] [--proxy URL]");
                return 2;
            }
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            ManagedAIPAuthConfig config = new ManagedAIPAuthConfig
            {
                m_cliendId = args[0],
                m_authUserId = args[1],
                m_silentOnly = Array.IndexOf(args, "--silent") >= 2,
                m_proxyServer = ""
            };
            int proxy = Array.IndexOf(args, "--proxy");
            if (proxy >= 2 && proxy + 1 < args.Length)
            {
                config.m_proxyServer = args[proxy + 1];
            }
            foreach (var entry in new Authenticator.Authenticator().Authenticate(config))
            {
                Console.WriteLine(entry.Key + "=" + entry.Value);
            }
            return 0;
        }
    }
}
