/*
 * Shows ads inside a user control. Public properties collect the ad-space, demographic and timing
 * settings; StartAds copies them into a new SomaAd and asks it for an ad, and the NewAdAvailable
 * handler renders the result as HTML in the embedded web browser. Once a SomaAd exists, the
 * property setters also forward their values to it, so changes made after StartAds reach it. With
 * PopupAd set, each ad slides the browser and the gesture rectangle up, and a one-shot timer
 * slides them down after PopupAdDuration. Tapping the rectangle opens the ad's click-through
 * address in the phone browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Resources;

namespace SOMAWP7
{
    public partial class SomaAdViewer : UserControl
    {
        /// <summary>
        /// The image page is built by joining the fragments as showHtml1 + width + showHtml2 +
        /// height + showHtml3 + background colour + showHtml4 + image address + showHtml5. For
        /// example, width "300" and height "50" produce the viewport content " width=300,
        /// height=50, initial-scale=1.5, user-scalable=no".
        /// </summary>
        const string showHtml1 = @"
      <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
      <html>
      <meta name=""viewport"" content="" width=";
        const string showHtml2 = ", height=";
        const string showHtml3 = @", initial-scale=1.5, user-scalable=no""/>
      <head><title>Smaato Ad Image</title></head>
      <p style=""text-align: center"" >
      <body BGCOLOR=";
        const string showHtml4 = "><img src=";
        const string showHtml5 = @"
        style=""vertical-align:middle"" 
        alt=Mobile Advertizing - Smaato""/>
      </a>
      </body>
      </html>";
        /// <summary>
        /// An empty value means there is nothing to open, so taps are ignored. It is cleared
        /// whenever an error result arrives.
        /// </summary>
        private string adClickThruUri = "";
        /// <summary>
        /// Kept as strings because they are pasted straight into the viewport text. They stay empty
        /// until the first image ad arrives.
        /// </summary>
        private string adPixelHeight = "";
        private string adPixelWidth = "";

        private SomaAd somaAd;
        private int _adspace;
        private int _pub;
        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private int _age;
        private string _gender;
        private string _kws;
        private string _qs;
        private string _city;
        private string _country;
        private string _countrycode;
        private string _state;
        private string _zip;
        private string _gps;
        private int _adInterval;
        private bool _showErrors;
        private bool _debug;
        private bool _popupAd;
        /// <summary>
        /// Milliseconds the popup stays raised. The PopupAdDuration setter keeps this value at
        /// 10000 or more.
        /// </summary>
        private int _popupAdDuration = 10000;

        private System.Threading.Timer animationTimer;
        private Storyboard popupAd;
        private Storyboard lowerAd;
        private DoubleAnimation doubleAnimationPopup;
        private DoubleAnimation doubleAnimationRectangleUp;
        private DoubleAnimation doubleAnimationLower;
        private DoubleAnimation doubleAnimationRectangleDown;
        /// <summary>
        /// Counts calls to NewAdAvailable, error results included. UserControl_LayoutUpdated stops
        /// drawing its placeholder once the count is above zero.
        /// </summary>
        private int adCounter;

        /// <summary>
        /// Builds two storyboards up front. popupAd animates the Height of both the ad browser and
        /// the gesture rectangle from 0 to 100 over half a second, and lowerAd runs the same pair
        /// from 100 back to 0. The two elements move together, so the tap area tracks the visible
        /// ad.
        /// </summary>
        public SomaAdViewer()
        {
            InitializeComponent();

            this.doubleAnimationPopup = new DoubleAnimation();
            this.doubleAnimationRectangleUp = new DoubleAnimation();
            this.doubleAnimationLower = new DoubleAnimation();
            this.doubleAnimationRectangleDown = new DoubleAnimation();

            popupAd = new Storyboard();
            lowerAd = new Storyboard();
            doubleAnimationPopup.From = 0;
            doubleAnimationPopup.To = 100;
            doubleAnimationPopup.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            Storyboard.SetTarget(doubleAnimationPopup, this.webBrowserAdImage);
            Storyboard.SetTargetProperty(doubleAnimationPopup, new PropertyPath(FrameworkElement.HeightProperty));
            popupAd.Children.Add(doubleAnimationPopup);
            doubleAnimationRectangleUp.From = 0;
            doubleAnimationRectangleUp.To = 100;
            doubleAnimationRectangleUp.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            Storyboard.SetTarget(doubleAnimationRectangleUp, this.rectangleForGestures);
            Storyboard.SetTargetProperty(doubleAnimationRectangleUp, new PropertyPath(FrameworkElement.HeightProperty));
            popupAd.Children.Add(doubleAnimationRectangleUp);

            doubleAnimationLower.From = 100;
            doubleAnimationLower.To = 0;
            doubleAnimationLower.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            Storyboard.SetTarget(doubleAnimationLower, this.webBrowserAdImage);
            Storyboard.SetTargetProperty(doubleAnimationLower, new PropertyPath(FrameworkElement.HeightProperty));
            lowerAd.Children.Add(doubleAnimationLower);
            doubleAnimationRectangleDown.From = 100;
            doubleAnimationRectangleDown.To = 0;
            doubleAnimationRectangleDown.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            Storyboard.SetTarget(doubleAnimationRectangleDown, this.rectangleForGestures);
            Storyboard.SetTargetProperty(doubleAnimationRectangleDown, new PropertyPath(FrameworkElement.HeightProperty));
            lowerAd.Children.Add(doubleAnimationRectangleDown);

        }

        /// <summary>
        /// Fills gaps the caller left when the control loads. A zero height or width falls back to
        /// the host content's actual size, and a zero interval becomes 60000 ms; nonzero values set
        /// earlier are kept.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Size of actual sreen
            if (_adSpaceHeight == 0) { _adSpaceHeight = (int) (Application.Current.Host.Content.ActualHeight); }
            if (_adSpaceWidth == 0) { _adSpaceWidth = (int)(Application.Current.Host.Content.ActualWidth); }

            // Default to 60 seconds between ads
            if (_adInterval == 0) { _adInterval = 60000; }
        }

        /***************
         * Properties  *
         **************/

        ///////////////////////////////////////////////
        // Ad Space Information 
        ///////////////////////////////////////////////

        public int Adspace
        {
            get
            {
                return _adspace; 
            }

            set
            {
                _adspace = value; 
                // Forwarding happens only after StartAds has created somaAd. Before that the value
                // waits in the field, and StartAds copies it over.
                if (somaAd != null) { somaAd.Adspace = _adspace; }
            }
        }

        public int Pub
        {
            get
            {
                return _pub;
            }

            set
            {
                _pub = value;
                if (somaAd != null) { somaAd.Pub = _pub; }
            }
        }

        public int AdSpaceHeight
        {
            get
            {
                return _adSpaceHeight; 
            }

            set
            {
                _adSpaceHeight = value;
                if (somaAd != null) { somaAd.AdSpaceHeight = _adSpaceHeight; }
            }
        }

        public int AdSpaceWidth
        {
            get
            {
                return _adSpaceWidth;
            }

            set
            {
                _adSpaceWidth = value;
                if (somaAd != null) { somaAd.AdSpaceWidth = _adSpaceWidth; }
            }
        }

        ///////////////////////////////////////////
        // Optional Demographic information
        /////////////////////////////////////////////

        public int Age
        {
            get
            {
                return _age;
            }

            set
            {
                _age = value;
                if (somaAd != null) { somaAd.Age = _age; }
            }
        }

        public string Gender
        {
            get
            {
                return _gender;
            }

            set
            {
                // Only "m" or "f" is accepted. Any other value, null included, is ignored and the
                // previous gender stays.
                if (value == "m" || value == "f") 
                {
                    _gender = value; 
                    if (somaAd != null) { somaAd.Gender  = _gender; }
                }
            }
        }

        public string Kws
        {
            get
            {
                return _kws;
            }

            set
            {
                _kws = value;
                if (somaAd != null) { somaAd.Kws = _kws; }
            }
        }

        public string Qs
        {
            get
            {
                return _qs;
            }

            set
            {
                _qs = value;
                if (somaAd != null) { somaAd.Qs = _qs; }
            }
        }

        public string City
        {
            get
            {
                return _city;
            }

            set
            {
                _city = value;
                if (somaAd != null) { somaAd.City = _city; }
            }
        }

        public string Country
        {
            get
            {
                return _country;
            }

            set
            {
                _country = value;
                if (somaAd != null) { somaAd.Country = _country; }
            }
        }

        public string Countrycode
        {
            get
            {
                return _countrycode;
            }

            set
            {
                _countrycode = value;
                if (somaAd != null) { somaAd.Countrycode = _countrycode; }
            }
        }

        public string State
        {
            get
            {
                return _state;
            }

            set
            {
                _state = value;
                if (somaAd != null) { somaAd.State = _state; }
            }
        }

        public string Zip
        {
            get
            {
                return _zip;
            }

            set
            {
                _zip = value;
                if (somaAd != null) { somaAd.Zip = _zip; }
            }
        }

        public string Gps
        {
            get
            {
                return _gps;
            }

            set
            {
                _gps = value;
                if (somaAd != null) { somaAd.Gps = _gps; }
            }
        }

        ///////////////////////////////////////////////////////////
        // Control variables
        ///////////////////////////////////////////////////////////

        public int AdInterval
        {
            get
            {
                return _adInterval;
            }

            set
            {
                // Clamps the interval to at least one minute: 30000 becomes 60000, while 90000
                // stays 90000. UserControl_Loaded bypasses this setter and assigns 60000 directly
                // when nothing was set.
                if ( value > 60000 ) { _adInterval = value; } else { _adInterval = 60000; }
                if (somaAd != null) { somaAd.AdInterval = _adInterval; }
            }
        }

        public bool ShowErrors
        {
            set
            {
                _showErrors = value ;
            }

            get
            {
                return _showErrors;
            }
        }

        public bool Debug
        {
            set
            {
                _debug = value;
            }

            get
            {
                return _debug;
            }
        }

        public bool PopupAd
        {
            set
            {
                _popupAd = value;
            }

            get
            {
                return _popupAd;
            }
        }

        public int PopupAdDuration
        {
            set
            {
                _popupAdDuration = value;
                // Enforces a 10-second floor, so 3000 becomes 10000.
                if (_popupAdDuration < 10000) { _popupAdDuration = 10000; }
            }

            get
            {
                return _popupAdDuration;
            }
        }


        ////////////////////////////////////////////////////////
        // Public method calls for SomaAdViewer
        ////////////////////////////////////////////////////////
        
        // Method to invoke fetch and display for an ad
        // Handles all build up of request, fetch and display
        public void StartAds()
        {
            // Popup if enabled
            if (_popupAd)
            {
                // Heights start at 0 so the first popup animation grows the ad from nothing
                // instead of jumping to full size.
                this.webBrowserAdImage.Height = 0;
                this.rectangleForGestures.Height = 0;
            }

            // Setup the event handler
            somaAd = new SomaAd();
            // Subscribed before the request is started, so no result can arrive before the handler
            // is attached.
            somaAd.NewAdAvailable += somaAd_NewAdAvailable;

            // Populate variabled in somaAd
            somaAd.Adspace = _adspace;
            somaAd.Pub = _pub;
            somaAd.AdSpaceHeight = _adSpaceHeight;
            somaAd.AdSpaceWidth = _adSpaceWidth;           
            somaAd.AdInterval = _adInterval;
            somaAd.Debug = _debug;
            
            // Optional fields are passed only when set. An age of 0 and null strings count as
            // absent, and the matching SomaAd properties are left unassigned.
            if (_age != 0) { somaAd.Age = _age; }
            if (_city != null) { somaAd.City = _city; }
            if (_country != null) { somaAd.Country = _country; }
            if (_countrycode != null) { somaAd.Countrycode = _countrycode; }
            if (_gender != null) { somaAd.Gender = _gender; }
            if (_gps != null) { somaAd.Gps = _gps; }
            if (_kws != null) { somaAd.Kws = _kws; }
            if (_qs != null) { somaAd.Qs = _qs; }           
            if (_state != null) { somaAd.State = _state; }
            if (_zip != null) { somaAd.Zip = _zip; }
            
            // Kick of getting the ad
            somaAd.GetAd();
                
        }

        // Method to stop ads from repeating
        // Can be called when ad should no longer be shown
        public void StopAds()
        {
            // StartAds must have run first, because somaAd is used here without a null check.
            // Disposing the timer stops a pending lower animation, and the browser is collapsed.
            somaAd.NewAdAvailable -= somaAd_NewAdAvailable;
            somaAd.Dispose();
            if (animationTimer != null) { animationTimer.Dispose(); }
            this.webBrowserAdImage.Visibility = Visibility.Collapsed;
        }

        // Called when new ad is available - mostly just returns information from somaAd 
        void somaAd_NewAdAvailable(object sender, EventArgs e)
        {
            try
            {
                adCounter++;
                // An error result clears the click-through address, so a tap opens nothing. The
                // error page, showing ErrorCode and ErrorDescription, is drawn only when
                // ShowErrors is true; otherwise the previous content stays.
                if (somaAd.Status == "error")
                {
                    adClickThruUri = "";
                    if (_showErrors)
                    {
                        this.webBrowserAdImage.NavigateToString(@"
          <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
          <html>
          <meta name=""viewport"" content=""width=" + AdSpaceWidth + @", height=" + AdSpaceHeight + @", initial-scale=1.5, user-scalable=no""/>
          <head><title>Smaato Ad Error</title></head>
          <body>
          <p>Error Code: " + somaAd.ErrorCode + @"</p>
          <p> " + somaAd.ErrorDescription + @"
          </p></body>
          </html>
          ");
                    }
                }
                else if (somaAd.AdType == "IMG")
                {
                    // The browser is hidden while the new page loads.
                    // webBrowserAdImage_LoadCompleted makes it visible again once navigation ends.
                    this.webBrowserAdImage.Visibility = Visibility.Collapsed;
                    if (somaAd.AdImage.PixelHeight == 0 || (somaAd.ContentType == "image/gif"))
                    {
                        // Native GIF ad - cannot obtain in PixelHeight or width
                        // Images are always 300 by 50 so set those values.
                        adPixelHeight = "50";
                        adPixelWidth = "300";
                    }
                    else
                    {
                        // A taller image is cropped to the browser's current size. For example, an
                        // image 100 pixels high in a browser 80 pixels high uses the browser's
                        // height of 80 and the browser's actual width, not the image width.
                        if (somaAd.AdImage.PixelHeight > this.webBrowserAdImage.ActualHeight)
                        {
                            // Crop the ad if required
                            adPixelHeight = (this.webBrowserAdImage.ActualHeight).ToString();
                            adPixelWidth = (this.webBrowserAdImage.ActualWidth).ToString();
                        }
                        else
                        {
                            // Ad as is
                            adPixelHeight = somaAd.AdImage.PixelHeight.ToString();
                            adPixelWidth = somaAd.AdImage.PixelWidth.ToString();
                        }
                    }
                    adClickThruUri = somaAd.Uri;

                    string colourBackground;
                    // A white theme background gives a white page. Any other theme uses fully
                    // transparent black, so the app's own background shows through.
                    if (this.Resources["PhoneBackgroundColor"].ToString() == "#FFFFFFFF")
                    {
                        colourBackground = "#FFFFFFFF";
                    }
                    else
                    {
                        colourBackground = "#00000000";
                    }

                    this.webBrowserAdImage.NavigateToString(showHtml1 + adPixelWidth + showHtml2 + adPixelHeight + showHtml3 + colourBackground + showHtml4 + somaAd.AdImageUri + showHtml5);
                }
                else
                {
                    adClickThruUri = somaAd.Uri;
                    // Text ads place somaAd.AdText directly into the body, so any markup it
                    // contains is rendered as HTML.
                    this.webBrowserAdImage.NavigateToString(@"
          <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
          <html>
          <meta name=""viewport"" content=""width=" + AdSpaceWidth + @", height=" + AdSpaceHeight + @", initial-scale=1.5, user-scalable=no""/>
          <head><title>Smaato Ad Text</title></head>
          <body>" + somaAd.AdText + @"        
          </body>
          </html>
          ");
                }
                if (this.PopupAd)
                {
                    popupAd.Begin();
                    object state = new object();
                    System.Threading.TimerCallback timerDelegate = new System.Threading.TimerCallback(animationTimer_Tick);
                    if (animationTimer != null) { animationTimer.Dispose(); }
                    // A period of 0 makes the timer fire once, after _popupAdDuration ms. Any
                    // earlier timer is disposed first, so only the latest ad schedules a lower
                    // animation.
                    animationTimer = new System.Threading.Timer(timerDelegate, state, _popupAdDuration, 0);
                }                  
            }
            catch(SystemException err)
            {
                // Display failures go to ErrorLog, which acts only in Debug mode. The exception is
                // not rethrown, so the control keeps running.
                ErrorLog.PutError("Failure while displaying ad", err.Message, err.StackTrace, "", this.somaAd);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the storyboard is started through the UI dispatcher.
        /// Change(-1, -1) then disables the timer so it does not fire again.
        /// </summary>
        void animationTimer_Tick(object myState)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => lowerAdOnTime());
            animationTimer.Change(-1, -1);
        }

        void lowerAdOnTime()
        {
            lowerAd.Begin();
        }
        
        // Hendles user input for SomaAdViewer
        private void rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Taps do nothing until an ad with a click-through address has been shown.
            if (adClickThruUri != "")
            {
                Microsoft.Phone.Tasks.WebBrowserTask browser = new Microsoft.Phone.Tasks.WebBrowserTask();
                browser.URL = adClickThruUri;
                browser.Show();
            }
        }

        /// <summary>
        /// LayoutUpdated fires on every layout pass, which is why the counter check above is
        /// needed. Until then it redraws an empty page in the theme background colour. Before any
        /// image ad the size strings are empty, so the viewport reads "width=, height=".
        /// </summary>
        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            // an ad (or its error) is shown: keep it
            if (adCounter > 0) { return; }
            // Required for not fully filled ad space or animation - fetch phone background color
            string colourBackground;
            if (this.Resources["PhoneBackgroundColor"].ToString() == "#FFFFFFFF")
            {
                colourBackground = "#FFFFFFFF";
            }
            else
            {
                colourBackground = "#00000000";
            }
            this.webBrowserAdImage.NavigateToString(showHtml1 + adPixelWidth + showHtml2 + adPixelHeight + showHtml3 + colourBackground + @"> 
              </a>
              </body>
              </html>");
        }

        private void webBrowserAdImage_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Runs after every navigation, including error, text and placeholder pages, and undoes
            // the collapse done for image ads.
            this.webBrowserAdImage.Visibility = Visibility.Visible;
        }

    }
}
