// Stand-ins for three ad SDKs (Microsoft Advertising, MobFox, Google AdMob for Windows Phone 7):
// controls with the members the code uses. They serve no ads and raise no events by themselves;
// the Raise... calls are the host side, raising an ad network's answer for a test.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Advertising.Mobile.UI
{
    public enum AdModel { Contextual, ControlAd }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception error) { Error = error; }
        public Exception Error { get; }
    }

    public class AdControl : Control
    {
        public AdControl() { }

        /// <summary>
        /// The location flag is ignored here, while the real control uses it to decide whether to
        /// use location services.
        /// </summary>
        public AdControl(string applicationId, string adUnitId, AdModel adModel, bool useLocationServiceIfAvailable)
        {
            ApplicationId = applicationId;
            AdUnitId = adUnitId;
            AdModel = adModel;
        }

        public static bool TestMode { get; set; }
        public string ApplicationId { get; set; }
        public string AdUnitId { get; set; }
        public AdModel AdModel { get; set; }
        public bool RotationEnabled { get; set; }
        public int AdRequests { get; private set; }

        public event EventHandler NewAd;
        public event EventHandler<ErrorEventArgs> AdControlError;

        /// <summary>
        /// Only counts the call; the real control fetches the next ad.
        /// </summary>
        public void RequestNextAd() => AdRequests++;

        public void RaiseNewAd() => NewAd?.Invoke(this, EventArgs.Empty);
        public void RaiseAdControlError() => AdControlError?.Invoke(this, new ErrorEventArgs(new Exception("No ad available")));
    }
}

namespace MobFox.Ads
{
    public class NewAdEventArgs : EventArgs { }
    public class NoAdEventArgs : EventArgs { }
    public delegate void NewAdEventHandler(object sender, NewAdEventArgs args);
    public delegate void NoAdEventHandler(object sender, NoAdEventArgs args);

    public class AdControl : Control
    {
        public string PublisherID { get; set; }
        public bool AutoRotate { get; set; }
        public TimeSpan Interval { get; set; }
        public bool TestMode { get; set; }

        public event NewAdEventHandler NewAd;
        public event NoAdEventHandler NoAd;

        public void RaiseNewAd() => NewAd?.Invoke(this, new NewAdEventArgs());
        public void RaiseNoAd() => NoAd?.Invoke(this, new NoAdEventArgs());
    }
}

namespace Google.AdMob.Ads.WindowsPhone7
{
    public class AdException : Exception
    {
        public AdException(string message) : base(message) { }
    }

    public delegate void ErrorEventHandler(object sender, AdException exception);
}

namespace Google.AdMob.Ads.WindowsPhone7.WPF
{
    public class BannerAd : Control
    {
        public string AdUnitID { get; set; }

        public event RoutedEventHandler AdReceived;
        public event ErrorEventHandler AdFailed;

        public void RaiseAdReceived() => AdReceived?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        public void RaiseAdFailed() => AdFailed?.Invoke(this, new AdException("Ad failed"));
    }
}
