using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using MyAdControl;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using WindowsPhone;

[assembly: TestCollectionOrderer("hsStock.Tests.AdsConfigFirst", "hsStock.Tests")]

namespace hsStock.Tests
{
    /// <summary>AdsConfigManager reads its config from the settings once, when it is first used: its tests come first.</summary>
    public class AdsConfigFirst : ITestCollectionOrderer
    {
        /// <summary>
        /// Each test class is its own collection by default, named after the class's full name, so
        /// the suffix picks out this class. OrderBy is stable, so every other collection keeps its
        /// order behind it.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.EndsWith("." + nameof(AdsConfigManagerTests)) ? 0 : 1);
        }
    }

    public class AdsConfigManagerTests
    {
        private static readonly IsolatedStorageSettings Settings = IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// This runs before the class's first test, and the orderer makes that the first test of
        /// the run. The settings below are therefore in place before anything touches
        /// AdsConfigManager.Instance.
        /// </summary>
        static AdsConfigManagerTests()
        {
            // the config saved at an earlier start, last updated 13 hours ago
            Settings.Clear();
            Settings["AdsConfigLocal"] = new List<AdConfigInfo>
            {
                new AdConfigInfo { Type = AdConfigInfo.Type_MsAd, Name = "hsStock", UnitId = "MS_SAVED_HSSTOCK" },
                new AdConfigInfo { Type = AdConfigInfo.Type_MobFoxAd, Name = "random", UnitId = "" },
                new AdConfigInfo { Type = AdConfigInfo.Type_MobFoxAd, Name = "one", UnitId = "MOBFOX_SAVED_1" },
                new AdConfigInfo { Type = AdConfigInfo.Type_MobFoxAd, Name = "two", UnitId = "MOBFOX_SAVED_2" },
            };
            // Thirteen hours is old enough that the manager fetches the config again; the first
            // test waits for that refresh to land.
            Settings["AdsConfigLocalLastUpdated"] = DateTime.Now.AddHours(-13).ToString();
            // The stub network has to be up before Instance is first read, so that the refresh
            // request reaches the config server.
            PhoneHost.Start.Network();
            Assert.NotNull(AdsConfigManager.Instance);
        }

        [Fact]
        public void UnitIdsComeFromTheSavedConfigWhichIsRefreshedFromTheConfigServer()
        {
            AdsConfigManager ads = AdsConfigManager.Instance;
            // The lookup ignores case: "HSSTOCK" finds the saved "hsStock".
            Assert.Equal("MS_SAVED_HSSTOCK", ads.GetUnitId(AdConfigInfo.Type_MsAd, "HSSTOCK"));
            // A name missing from the config falls back to one of the built-in ids.
            Assert.Matches("^MS_AD_UNIT_ID_[1-5]$", ads.GetUnitId(AdConfigInfo.Type_MsAd, "default"));
            // With 64 draws, an even pick between two ids misses one of them with odds of 2 in
            // 2^64.
            var mobFox = Enumerable.Range(0, 64).Select(i => ads.GetUnitId(AdConfigInfo.Type_MobFoxAd, "one")).Distinct().OrderBy(id => id);
            Assert.Equal(new[] { "MOBFOX_SAVED_1", "MOBFOX_SAVED_2" }, mobFox);
            Assert.Matches("^ADMOB_AD_UNIT_ID_[12]$", ads.GetUnitId(AdConfigInfo.Type_AdMob, "default"));
            Assert.Equal("", ads.GetUnitId("unknownAd", "hsStock"));

            DateTime fetched = DateTime.MinValue;
            // `|` binds tighter than `&&` and does not short-circuit, so TryParse has set fetched
            // before it is compared. The wait is at most 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !DateTime.TryParse(Settings["AdsConfigLocalLastUpdated"] as string, out fetched) | fetched < DateTime.Now.AddMinutes(-1); i++)
                System.Threading.Thread.Sleep(100);
            Assert.InRange(fetched, DateTime.Now.AddMinutes(-1), DateTime.Now);
            List<AdConfigInfo> served;
            // The saved config must equal the served file entry for entry, in order.
            using (var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "adsconfig.xml")))
                served = (List<AdConfigInfo>)new XmlSerializer(typeof(List<AdConfigInfo>)).Deserialize(file);
            var saved = (List<AdConfigInfo>)Settings["AdsConfigLocal"];
            Assert.Equal(served.Select(c => c.Type + "/" + c.Name + "/" + c.UnitId), saved.Select(c => c.Type + "/" + c.Name + "/" + c.UnitId));
        }

        [Fact]
        public void AdControlHelperServesOneMicrosoftAdControlOfThatSizeAskingForAnAdEvery30Seconds()
        {
            // Only 480×80 gets a control, and asking again returns that same instance.
            var control = AdControlHelper.Instance.GetAdControl(480, 80);
            Assert.Equal("MS_SAVED_HSSTOCK", control.AdUnitId);
            Assert.Same(control, AdControlHelper.Instance.GetAdControl(480, 80));
            Assert.Null(AdControlHelper.Instance.GetAdControl(300, 50));

            // The run stops at the first request. One and only one within the 31 s means no second
            // request came before its 30 s period.
            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(31), () => control.AdRequests > 0);
            Assert.Equal(1, control.AdRequests);
        }
    }

    public class RotateAdTests
    {
        [Fact]
        public void ShowsMicrosoftFirstThenTheFirstNetworkToDeliverAndEvery25SecondsTheNextWithoutError()
        {
            // Microsoft's control is shown first, before any network has delivered.
            var screen = Phone.Start();
            Assert.Contains("[ad: Microsoft Advertising MS_AD_UNIT_ID_", screen.Text);
            var microsoft = (Microsoft.Advertising.Mobile.UI.AdControl)RotateAd.adControlList[0];
            var mobFox = (MobFox.Ads.AdControl)RotateAd.adControlList[1];
            var adMob = (Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd)RotateAd.adControlList[2];

            // An error from the shown network empties the slot; no stale ad stays.
            microsoft.RaiseAdControlError();
            screen.Wait(0.1);
            Assert.DoesNotContain("[ad:", screen.Text);
            mobFox.RaiseNewAd();
            Assert.Contains("[ad: MobFox MOBFOX_", screen.Text);
            // Once a network is shown, a later delivery does not displace it before the next
            // rotation.
            adMob.RaiseAdReceived();
            Assert.DoesNotContain("[ad: AdMob", screen.Text);

            // 26 s is one second past the 25-second rotation.
            Assert.True(screen.WaitUntil(() => screen.Text.Contains("[ad: AdMob ADMOB_"), 26));
            Assert.DoesNotContain("[ad: MobFox", screen.Text);
            adMob.RaiseAdFailed();
            screen.Wait(0.1);
            Assert.DoesNotContain("[ad:", screen.Text);
            // Microsoft erred earlier, so the rotation passes over it to MobFox.
            Assert.True(screen.WaitUntil(() => screen.Text.Contains("[ad: MobFox MOBFOX_"), 26));
            Assert.DoesNotContain("[ad: Microsoft", screen.Text);

            var rotateAd = (UserControl)((Grid)screen.Page.FindName("AdControlGrid")).Children[0];
            // Leaving the page takes the ad controls out of its RotateAd.
            screen.Tap("关于");
            Assert.Empty(((Panel)rotateAd.Content).Children);

            // another RotateAd loads while the first is shown, then the first leaves with its page
            screen.Back();
            // adControlList is static, and an element has only one parent. The new RotateAd takes
            // the shared controls, and the first stays empty.
            var second = new RotateAd();
            PhoneScreen alone = PhoneScreen.Show(second);
            Assert.Empty(((Panel)rotateAd.Content).Children);
            Assert.Contains("[ad: Microsoft Advertising", alone.Text);
            // The first page leaving must not stop the second's rotation.
            screen.Tap("关于");
            Assert.True(alone.WaitUntil(() => alone.Text.Contains("[ad: MobFox MOBFOX_"), 26), alone.Text);
            ((Panel)screen.Page.Content).Children.Add(second); // it leaves with the app, its timer stopped
            screen.Close();
        }
    }
}
