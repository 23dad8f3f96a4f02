// The SOMA SDK's example: the host's part and no more. It starts stubs/Servers (the SOMA ad server's
// stand-in) and points the network at it, shows one SomaAdViewer, starts its ads, runs the dispatcher
// until the ad is shown, prints what the viewer shows, taps the ad (its target opens) and stops the ads.
using System;
using System.Net;
using Servers;
using SOMAWP7;
using WindowsPhone;

namespace SomaExample
{
    public static class Program
    {
        public static void Main()
        {
            // UTF-8 output lets any non-ASCII ad text print as it is.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            StubServers servers = StubServers.Start();
            // Every WebRequest made later, including the ad and image requests, goes through this
            // proxy to the servers started above.
            WebRequest.DefaultWebProxy = new WebProxy(servers.ProxyUri);

            var viewer = new SomaAdViewer { Pub = 923817, Adspace = 65737318, ShowErrors = true };
            PhoneScreen screen = PhoneScreen.Show(viewer);
            viewer.StartAds();
            // Waits until the ad image shows in the rendered text, with 10 as the limit.
            screen.WaitUntil(() => screen.Text.Contains("<img src="), 10);
            Console.Write(screen.Text);
            screen.Tap(viewer);
            viewer.StopAds();
        }
    }
}
