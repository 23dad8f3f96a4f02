using System;
using System.IO;
using System.Linq;
using Microsoft.Phone.Controls;
using SOMAWP7;
using WindowsPhone;
using Xunit;

namespace hsStock.Tests
{
    public class SomaAdViewerTests
    {
        private readonly StringWriter output = new StringWriter();
        private readonly Servers.StubServers servers;

        public SomaAdViewerTests()
        {
            Console.SetOut(output);
            servers = PhoneHost.Start.Network();
        }

        private static PhoneScreen ShowAds(SomaAdViewer viewer, string shows)
        {
            PhoneScreen screen = PhoneScreen.Show(viewer);
            viewer.StartAds();
            Assert.True(screen.WaitUntil(() => screen.Text.Contains(shows), 10), screen.Text);
            return screen;
        }

        [Fact]
        public void AnImageAdIsShownCountedByItsBeaconAndATapOpensItsTarget()
        {
            var viewer = new SomaAdViewer { Pub = 923817, Adspace = 65737318 };
            PhoneScreen screen = ShowAds(viewer, "<img src=http://soma.adserver.example/oapi/image.gif?pub=923817&adspace=65737318&width=480&height=800 ");
            Assert.Contains("content=\" width=300, height=50, initial-scale=1.5", screen.Text);
            Assert.True(screen.WaitUntil(() => servers.Requests.Contains("http://soma.adserver.example/oapi/beacon?pub=923817&adspace=65737318"), 5));

            screen.Tap(viewer);
            Assert.EndsWith("[web browser] http://soma.adserver.example/landing?pub=923817&adspace=65737318\n", output.ToString());
            viewer.StopAds();
            Assert.DoesNotContain("[web page:", screen.Text);
        }

        [Fact]
        public void ATextAdShowsItsTextAndAnErrorShowsOnlyWithShowErrors()
        {
            var text = new SomaAdViewer { Pub = 5, Adspace = 6, Kws = "text" };
            ShowAds(text, "<title>Smaato Ad Text</title></head> <body>Ad for publisher 5, ad space 6 </body>");
            text.StopAds();

            var error = new SomaAdViewer { Pub = 0, Adspace = 6, ShowErrors = true };
            PhoneScreen screen = ShowAds(error, "<p>Error Code: 107</p> <p> Unknown publisher or ad space: pub=0, adspace=6 </p>");
            screen.Tap(error);
            Assert.DoesNotContain("[web browser]", output.ToString());
            error.StopAds();

            var quiet = new SomaAdViewer { Pub = 0, Adspace = 6 };
            screen = PhoneScreen.Show(quiet);
            quiet.StartAds();
            Assert.False(screen.WaitUntil(() => screen.Text.Contains("Error Code"), 2), screen.Text);
            quiet.StopAds();
        }

        [Fact]
        public void APopupAdIsRaisedWhenShownAndLoweredAfterItsDuration()
        {
            var viewer = new SomaAdViewer { Pub = 923817, Adspace = 65737318, PopupAd = true, PopupAdDuration = 1000 };
            Assert.Equal(10000, viewer.PopupAdDuration);
            var browser = (WebBrowser)viewer.FindName("webBrowserAdImage");
            PhoneScreen screen = PhoneScreen.Show(viewer);
            viewer.StartAds();
            Assert.Equal(0, browser.Height);
            Assert.True(screen.WaitUntil(() => browser.Height == 100, 10));
            DateTime raised = DateTime.Now;
            Assert.True(screen.WaitUntil(() => browser.Height == 0, 12));
            Assert.InRange((DateTime.Now - raised).TotalSeconds, 9, 12);
            viewer.StopAds();
        }
    }
}
