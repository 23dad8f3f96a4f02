/*
 * Exercises the ad viewer control against the stub ad server from PhoneHost.Start.Network, reading
 * the HTML the viewer shows from the screen text and browser launches from the console output. The
 * constructor redirects the console and starts the network, which xUnit repeats for each test
 * because it builds a new instance per test. The Kws values used here lead to a text ad, an image
 * ad without a link or without its image, and ShowErrors decides whether error pages are
 * displayed.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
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

        /// <summary>
        /// Shows the viewer on a new screen, starts requesting ads and waits up to 10 seconds for
        /// the expected HTML fragment, failing with the screen text.
        /// </summary>
        private static PhoneScreen ShowAds(SomaAdViewer viewer, string shows)
        {
            PhoneScreen screen = PhoneScreen.Show(viewer);
            viewer.StartAds();
            Assert.True(screen.WaitUntil(() => screen.Text.Contains(shows), 10), screen.Text);
            return screen;
        }

        /// <summary>
        /// Reads the msisdnhash parameter of the latest ad request, so tests can compare the hash
        /// sent before and after the stored setting is removed.
        /// </summary>
        private string PhoneNumberHashSent() => Regex.Match(servers.Requests.Last(r => r.Contains("reqAd.jsp")), "msisdnhash=([^&]*)").Groups[1].Value;

        [Fact]
        public void AnImageAdIsShownCountedByItsBeaconAndATapOpensItsTarget()
        {
            var viewer = new SomaAdViewer { Pub = 923817, Adspace = 65737318 };
            PhoneScreen screen = ShowAds(viewer, "<img src=http://soma.adserver.example/oapi/image.gif?pub=923817&adspace=65737318&width=480&height=800 ");
            Assert.Contains("content=\" width=300, height=50, initial-scale=1.5", screen.Text);
            // Showing the image ad must also fire its beacon request.
            Assert.True(screen.WaitUntil(() => servers.Requests.Contains("http://soma.adserver.example/oapi/beacon?pub=923817&adspace=65737318"), 5));
            // Showing the viewer again keeps the image ad in place.
            PhoneScreen.Show(viewer);
            Assert.Contains("<img src=http://soma.adserver.example/oapi/image.gif?", screen.Text);

            screen.Tap(viewer);
            Assert.EndsWith("[web browser] http://soma.adserver.example/landing?pub=923817&adspace=65737318\n", output.ToString());
            viewer.StopAds();
            // The tap opens the landing page in the web browser, not inside the viewer's own
            // browser.
            Assert.DoesNotContain("[web page:", screen.Text);
        }

        [Fact]
        public void ATextAdShowsItsTextAndAnErrorShowsOnlyWithShowErrors()
        {
            IsolatedStorageSettings.ApplicationSettings.Remove("phoneNumberHash");
            var text = new SomaAdViewer { Pub = 5, Adspace = 6, Kws = "text" };
            PhoneScreen screen = ShowAds(text, "<title>Smaato Ad Text</title></head> <body>Ad for publisher 5, ad space 6 </body>");
            string firstPhone = PhoneNumberHashSent();
            screen.Tap(text);
            Assert.EndsWith("[web browser] http://soma.adserver.example/landing?pub=5&adspace=6\n", output.ToString());
            text.StopAds();

            // an image ad with no link, or whose image is not found
            IsolatedStorageSettings.ApplicationSettings.Remove("phoneNumberHash");
            var noLink = new SomaAdViewer { Pub = 5, Adspace = 6, Kws = "nolink", ShowErrors = true };
            ShowAds(noLink, "<p>Error Code: 108</p>");
            // With the stored phoneNumberHash removed before this viewer, its requests carry a
            // different hash than the first viewer's.
            Assert.NotEqual(firstPhone, PhoneNumberHashSent());
            noLink.StopAds();
            var noImage = new SomaAdViewer { Pub = 5, Adspace = 6, Kws = "noimage", ShowErrors = true };
            ShowAds(noImage, "<p> Communications failure retrieving the ad image: NotFound </p>");
            noImage.StopAds();

            // Publisher 0 is unknown to the stub, so an error page appears, and tapping it must
            // open no browser; only output written after the tap is checked.
            var error = new SomaAdViewer { Pub = 0, Adspace = 6, ShowErrors = true };
            screen = ShowAds(error, "<p>Error Code: 107</p> <p> Unknown publisher or ad space: pub=0, adspace=6 </p>");
            string opened = output.ToString();
            screen.Tap(error);
            Assert.DoesNotContain("[web browser]", output.ToString().Substring(opened.Length));
            error.StopAds();

            var quiet = new SomaAdViewer { Pub = 0, Adspace = 6 };
            screen = PhoneScreen.Show(quiet);
            quiet.StartAds();
            // Without ShowErrors the same error shows nothing within 2 seconds.
            Assert.False(screen.WaitUntil(() => screen.Text.Contains("Error Code"), 2), screen.Text);
            quiet.StopAds();
        }

        [Fact]
        public void APopupAdIsRaisedWhenShownAndLoweredAfterItsDuration()
        {
            var viewer = new SomaAdViewer { Pub = 923817, Adspace = 65737318, PopupAd = true, PopupAdDuration = 1000 };
            // The duration does not keep 1000 but reads back as 10000, which the timing below
            // expects.
            Assert.Equal(10000, viewer.PopupAdDuration);
            var browser = (WebBrowser)viewer.FindName("webBrowserAdImage");
            PhoneScreen screen = PhoneScreen.Show(viewer);
            viewer.StartAds();
            // The ad browser stays collapsed at height 0 until the popup ad is raised to 100, then
            // drops back to 0 about ten seconds later.
            Assert.Equal(0, browser.Height);
            Assert.True(screen.WaitUntil(() => browser.Height == 100, 10));
            DateTime raised = DateTime.Now;
            Assert.True(screen.WaitUntil(() => browser.Height == 0, 12));
            Assert.InRange((DateTime.Now - raised).TotalSeconds, 9, 12);
            viewer.StopAds();
        }
    }
}
