/*
 * Shows one banner at a time from three ad networks, rotating every 25 seconds among those not
 * marked as failed. The controls live in a static list shared by all RotateAd instances: the first
 * instance to load creates them, and each later load moves every control into its own LayoutRoot.
 * Each control's Tag holds an AdInfo whose AdError flag is cleared by new-ad events and set by
 * failure events. The timer tick reads that flag to choose the next ad.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;


namespace MyAdControl
{
    /// <summary>
    /// Per-control state kept in the control's Tag; AdError true makes the timer skip the control.
    /// </summary>
    public class AdInfo
    {
        public object AdControl;
        public bool AdError;
    }

    public partial class RotateAd 
    {
        public static List<System.Windows.Controls.Control> adControlList = new List<System.Windows.Controls.Control>();
        private System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Static like the list, so the displayed index and the first-ad flag are shared by every
        /// instance.
        /// </summary>
        private static int currentDisplayAd = 0;

        /// <summary>
        /// Lets only the first ad received from any network in the process be shown immediately
        /// instead of waiting for a tick.
        /// </summary>
        private static bool isFirstAd = true;

        public RotateAd()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(RotateAd_Loaded);
            Unloaded += new RoutedEventHandler(RotateAd_Unloaded);
        }

        /// <summary>
        /// Creates the controls only when the shared list is empty, so later instances reuse them.
        /// Each load subscribes a Tick handler and Unloaded removes it, keeping one subscription
        /// while loaded.
        /// </summary>
        void RotateAd_Loaded(object sender, RoutedEventArgs e)
        {
            if (adControlList.Count == 0)
            {
                LoadAds();
            }

            PlaceAds();

            dispatcherTimer.Interval = TimeSpan.FromSeconds(25);
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Start();
        }

        void RotateAd_Unloaded(object sender, RoutedEventArgs e)
        {
            dispatcherTimer.Stop();
            // Removal with a new delegate works because delegate equality compares target and
            // method. Clearing the children detaches the shared controls from this instance.
            dispatcherTimer.Tick -= new EventHandler(dispatcherTimer_Tick);
            LayoutRoot.Children.Clear();
        }

        /// <summary>
        /// Walks forward from the current index, wrapping at the end, until it finds a control
        /// without an error or returns to where it started. In that case the starting ad is shown
        /// again even if it failed. Example: with three ads, current index 0 and ad 1 failed, the
        /// loop checks 1 and then stops at 2.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            int oldAd = currentDisplayAd;

            do
            {
                currentDisplayAd++;

                if (currentDisplayAd >= adControlList.Count)
                {
                    currentDisplayAd = 0;
                }

                System.Windows.Controls.Control adControl = adControlList[currentDisplayAd];

                AdInfo adInfo = adControl.Tag as AdInfo;
                if (adInfo != null
                    && adInfo.AdError == false)
                {
                    break;
                }
                else if (currentDisplayAd == oldAd)
                {
                    break;
                }
            } while (true);

            RotateToCurrentAd();
        }

        private void RotateToCurrentAd()
        {
            RotateToAd(adControlList[currentDisplayAd]);
        }

        /// <summary>
        /// Sets currentDisplayAd to the chosen control's index, moves every other control out and
        /// then moves the chosen one in.
        /// </summary>
        private void RotateToAd(System.Windows.Controls.Control adControl)
        {
            for (int i = 0; i < adControlList.Count; i++)
            {
                if (adControlList[i] == adControl)
                {
                    currentDisplayAd = i;
                }
                else
                {
                    this.MoveOutAd(adControlList[i]);
                }
            }

            this.MoveInAd(adControl);
        }

        /// <summary>
        /// MobFox and AdMob controls stay visible but get an 80-pixel top margin, while the
        /// Microsoft control is collapsed. Controls of any other type are left unchanged.
        /// </summary>
        private void MoveOutAd(System.Windows.Controls.Control adControl)
        {
            if (adControl is MobFox.Ads.AdControl)
            {
                adControl.Margin = new Thickness(0, 80, 0, 0);
            }
            else if (adControl is Microsoft.Advertising.Mobile.UI.AdControl)
            {
                adControl.Visibility = Visibility.Collapsed;
            }
            else if (adControl is Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd)
            {
                // 80pix
                adControl.Margin = new Thickness(0, 80, 0, 0);
            }
        }

        private void MoveInAd(System.Windows.Controls.Control adControl)
        {
            if (adControl is MobFox.Ads.AdControl)
            {
                adControl.Margin = new Thickness(0);
            }
            else if (adControl is Microsoft.Advertising.Mobile.UI.AdControl)
            {
                adControl.Visibility = Visibility.Visible;
            }
            else if (adControl is Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd)
            {
                adControl.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Builds one control per network with unit ids from AdsConfigManager under the name
        /// "default". The Microsoft control starts with AdError false and the other two with true,
        /// so rotation skips MobFox and AdMob until their first new-ad event. The order of addition
        /// sets the rotation order, and index 0 is the Microsoft control.
        /// </summary>
        private void LoadAds()
        {
            adControlList.Clear();

            Microsoft.Advertising.Mobile.UI.AdControl msAdControl = new Microsoft.Advertising.Mobile.UI.AdControl();
            msAdControl.ApplicationId = "YOUR_MS_ADS_APPLICATION_ID";
            msAdControl.AdUnitId = AdsConfigManager.Instance.GetUnitId(AdConfigInfo.Type_MsAd, "default");
            msAdControl.Tag = new AdInfo() { AdControl = msAdControl, AdError = false };
            Microsoft.Advertising.Mobile.UI.AdControl.TestMode = false;
            msAdControl.AdModel = Microsoft.Advertising.Mobile.UI.AdModel.ControlAd;
            msAdControl.RotationEnabled = true;
            msAdControl.AdControlError += new EventHandler<Microsoft.Advertising.Mobile.UI.ErrorEventArgs>(msAdControl_AdControlError);
            msAdControl.NewAd += new EventHandler(msAdControl_NewAd);
            msAdControl.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            msAdControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

            adControlList.Add(msAdControl);

            MobFox.Ads.AdControl mobFoxadControl = new MobFox.Ads.AdControl();
            mobFoxadControl.PublisherID = AdsConfigManager.Instance.GetUnitId(AdConfigInfo.Type_MobFoxAd, "default");
            mobFoxadControl.Tag = new AdInfo() { AdControl = mobFoxadControl, AdError = true };
            mobFoxadControl.AutoRotate = true;
            mobFoxadControl.Interval = TimeSpan.FromSeconds(30);
            mobFoxadControl.TestMode = false;
            mobFoxadControl.NoAd += new MobFox.Ads.NoAdEventHandler(mobFoxadControl_NoAd);
            mobFoxadControl.NewAd += new MobFox.Ads.NewAdEventHandler(mobFoxadControl_NewAd);
            mobFoxadControl.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            mobFoxadControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

            adControlList.Add(mobFoxadControl);

            Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd admobAdControl = new Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd();
            admobAdControl.AdUnitID = AdsConfigManager.Instance.GetUnitId(AdConfigInfo.Type_AdMob, "default");
            admobAdControl.Tag = new AdInfo() { AdControl = admobAdControl, AdError = true };
            admobAdControl.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            admobAdControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            admobAdControl.AdFailed += new Google.AdMob.Ads.WindowsPhone7.ErrorEventHandler(adMobControl_AdFailed);
            admobAdControl.AdReceived += new RoutedEventHandler(adMobControl_AdReceived);

            adControlList.Add(admobAdControl);
        }

        /// <summary>
        /// Clears the error flag so the timer may select this ad. If this is the first ad received
        /// in the process, it is shown at once.
        /// </summary>
        void adMobControl_AdReceived(object sender, RoutedEventArgs e)
        {
            Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd adControl = sender as Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd;
            if (adControl != null)
            {
                AdInfo adInfo = adControl.Tag as AdInfo;

                adInfo.AdError = false;

                if (isFirstAd)
                {
                    isFirstAd = false;

                    RotateToAd(adControl);
                }
            }
        }

        void adMobControl_AdFailed(object sender, Google.AdMob.Ads.WindowsPhone7.AdException exception)
        {
            Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd adControl = sender as Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd;
            if (adControl != null)
            {
                // The flag and layout change run on the UI dispatcher, and the check moves the ad
                // out only on its first failure after a success. currentDisplayAd is not changed,
                // so the slot stays empty until the next tick picks another ad.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    AdInfo adInfo = adControl.Tag as AdInfo;

                    if (adInfo.AdError == false)
                    {
                        adInfo.AdError = true;

                        MoveOutAd(adControl);
                    }
                });
            }
        }

        /// <summary>
        /// Same handling as adMobControl_AdReceived, for the MobFox control.
        /// </summary>
        void mobFoxadControl_NewAd(object sender, MobFox.Ads.NewAdEventArgs args)
        {
            MobFox.Ads.AdControl adControl = sender as MobFox.Ads.AdControl;
            if (adControl != null)
            {
                AdInfo adInfo = adControl.Tag as AdInfo;

                adInfo.AdError = false;

                if (isFirstAd)
                {
                    isFirstAd = false;

                    RotateToAd(adControl);
                }
            }
        }

        /// <summary>
        /// Same handling as adMobControl_AdFailed, for MobFox's no-ad event.
        /// </summary>
        void mobFoxadControl_NoAd(object sender, MobFox.Ads.NoAdEventArgs args)
        {
            MobFox.Ads.AdControl adControl = sender as MobFox.Ads.AdControl;
            if (adControl != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    AdInfo adInfo = adControl.Tag as AdInfo;

                    if (adInfo.AdError == false)
                    {
                        adInfo.AdError = true;

                        MoveOutAd(adControl);
                    }
                });
            }
        }

        /// <summary>
        /// Same handling as adMobControl_AdReceived, for the Microsoft control.
        /// </summary>
        void msAdControl_NewAd(object sender, EventArgs e)
        {
            Microsoft.Advertising.Mobile.UI.AdControl adControl = sender as Microsoft.Advertising.Mobile.UI.AdControl;
            if (adControl != null)
            {
                AdInfo adInfo = adControl.Tag as AdInfo;

                adInfo.AdError = false;

                if (isFirstAd)
                {
                    isFirstAd = false;

                    RotateToAd(adControl);
                }
            }
        }

        /// <summary>
        /// Same handling as adMobControl_AdFailed, for the Microsoft control's error event.
        /// </summary>
        void msAdControl_AdControlError(object sender, Microsoft.Advertising.Mobile.UI.ErrorEventArgs e)
        {
            Microsoft.Advertising.Mobile.UI.AdControl adControl = sender as Microsoft.Advertising.Mobile.UI.AdControl;
            if (adControl != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    AdInfo adInfo = adControl.Tag as AdInfo;

                    if (adInfo.AdError == false)
                    {
                        adInfo.AdError = true;

                        MoveOutAd(adControl);
                    }
                });
            }
        }

        /// <summary>
        /// Starts ads on the SomaAdViewer whose Loaded event is wired to this handler.
        /// </summary>
        void somaAdViewer_Loaded(object sender, RoutedEventArgs e)
        {
            SOMAWP7.SomaAdViewer adControl = sender as SOMAWP7.SomaAdViewer;

            adControl.StartAds();
        }

        private void PlaceAds()
        {
            // Place the ad control in the LayoutRoot grid at the appropriate location
            foreach (System.Windows.Controls.Control adControl in adControlList)
            {
                // the ad controls are shared: take them from another RotateAd still showing them
                System.Windows.Controls.Panel oldParent = adControl.Parent as System.Windows.Controls.Panel;
                if (oldParent != null)
                {
                    oldParent.Children.Remove(adControl);
                }
                LayoutRoot.Children.Add(adControl);
            }

            // Each load restarts the display at index 0, the Microsoft control, whatever another
            // instance was showing.
            currentDisplayAd = 0;

            RotateToCurrentAd();
        }
    }
}
