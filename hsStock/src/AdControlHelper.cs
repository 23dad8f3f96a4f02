/*
 * Keeps one shared set of ad banner controls and refreshes them together. The single instance is
 * built when the type is first used, and its constructor starts a 30-second dispatcher timer whose
 * ticks ask every cached control for a new ad. GetAdControl returns a cached control of the
 * requested size if there is one. Otherwise only a 480 by 80 request builds, caches and returns a
 * new control, and any other size yields null.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Advertising.Mobile.UI;
using GaltaDor;
using MyAdControl;

namespace hsStock
{
    public class AdControlHelper
    {
        /// <summary>
        /// The static initializer creates the instance as soon as the class is first touched, so
        /// the refresh timer is already running before any control exists.
        /// </summary>
        static AdControlHelper instance = new AdControlHelper();
        List<AdControl> adControlList = new List<AdControl>();
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        private AdControlHelper()
        {
            dispatcherTimer.Interval = TimeSpan.FromSeconds(30);
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Start();
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            foreach (AdControl control in adControlList)
            {
                control.RequestNextAd();
            }
        }

        public static AdControlHelper Instance
        {
            get
            {
                return instance;
            }
        }


        /// <summary>
        /// Width and Height must match exactly, so every caller asking for the same size gets the
        /// same control object.
        /// </summary>
        public AdControl GetAdControl(int width, int height)
        {
            foreach (AdControl control in adControlList)
            {
                if (control.Width == width && control.Height == height)
                {
                    return control;
                }
            }
            if (width == 480 && height == 80)
            {
                string adUnitId = AdsConfigManager.Instance.GetUnitId(AdConfigInfo.Type_MsAd, "hsStock");
                AdControl newControl = InitAdControl("YOUR_AD_APPLICATION_ID", adUnitId, width, height);
                // A failed construction gives null, which goes back to the caller but is not
                // cached, so the next call tries to build the control again.
                if (newControl != null)
                {
                    adControlList.Add(newControl);
                }
                return newControl;
            }
            return null;
        }

        private AdControl InitAdControl(string applicationID, string adUnitID, int width, int height)
        {
            AdControl adControl = null;
            try
            {
                adControl = new AdControl(applicationID, adUnitID, AdModel.Contextual, /*useLocationServiceIfAvailable*/false);
                if (adControl == null)
                {
                    return null;
                }
                // TestMode is static, so this setting applies to every AdControl, not just this
                // one.
                AdControl.TestMode = false;
                adControl.Width = width;
                adControl.Height = height;
                adControl.VerticalAlignment = VerticalAlignment.Bottom;
                adControl.AdControlError += new EventHandler<ErrorEventArgs>(adControl_AdControlError);
            }
            catch (Exception)
            {
                return null;
            }
            return adControl;
        }

        void adControl_AdControlError(object sender, ErrorEventArgs e)
        {
        }
    }
}
