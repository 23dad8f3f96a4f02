// Stand-in for the phone's part in starting hsStock, and no more: starts stubs/Servers and points the
// network at it (unless http_proxy names another proxy), creates hsStock.App, raises Launching,
// navigates to the manifest's start page, runs the dispatcher and prints the page; then reads commands
// (tap TEXT, hold TEXT, type NAME TEXT, enter NAME, back, wait SECONDS), printing the page after each.
// End of input closes the app.
using System;
using System.Globalization;
using System.Net;
using Servers;
using WindowsPhone;

namespace PhoneHost
{
    public static class Start
    {
        private static StubServers servers;

        /// <summary>Points the phone's network at stubs/Servers, started once, or at the http_proxy that is set.</summary>
        public static StubServers Network()
        {
            string proxy = Environment.GetEnvironmentVariable("http_proxy");
            if (!string.IsNullOrEmpty(proxy))
            {
                WebRequest.DefaultWebProxy = new WebProxy(proxy);
                return null;
            }
            if (servers == null)
            {
                servers = StubServers.Start();
                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == servers.Certificate.GetCertHashString();
            }
            WebRequest.DefaultWebProxy = new WebProxy(servers.ProxyUri);
            return servers;
        }

        public static PhoneScreen App() => PhoneScreen.Launch(() => new hsStock.App());
    }

    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Start.Network();
            PhoneScreen screen = Start.App();
            screen.Wait(2);
            Console.Write(screen.Text);
            string line;
            while (!screen.Closed && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                Console.WriteLine("> " + line);
                string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                string argument = line.Substring(words[0].Length).Trim();
                try
                {
                    switch (words[0])
                    {
                        case "tap": screen.Tap(argument); break;
                        case "hold": screen.Hold(argument); break;
                        case "type": screen.Type(words[1], words.Length > 2 ? words[2] : ""); break;
                        case "enter": screen.Enter(argument); break;
                        case "back": screen.Back(); break;
                        case "wait": screen.Wait(double.Parse(argument, CultureInfo.InvariantCulture)); break;
                        default: Console.WriteLine("commands: tap TEXT, hold TEXT, type NAME TEXT, enter NAME, back, wait SECONDS"); continue;
                    }
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine(e.Message);
                }
                if (!screen.Closed)
                    screen.Wait(1);
                Console.Write(screen.Text);
            }
            screen.Close();
        }
    }
}
