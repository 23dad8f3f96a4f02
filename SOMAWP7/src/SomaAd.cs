/*
 * Fetches one ad at a time from an HTTP ad server in a repeating timer loop, parses the XML reply
 * into fields, downloads the banner image for image ads into isolated storage, and raises
 * NewAdAvailable on the UI thread when each round ends. GetAd starts the loop. Each tick stops the
 * timer, builds the request URL and hands it to DataAccess. DataAccess_NewFileAvailable parses the
 * reply and either finishes or requests the image, and myDataAccess_NewAdImageAvailable and
 * processReturnedImage store and load that image. Every path ends in notifyUser, which calls the
 * beacon URLs and rearms the timer. Results are exchanged with DataAccess through the shared
 * Globals fields returnStream, returnContentType and errorMessage1.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Device.Location;
using System.Security.Cryptography;


namespace SOMAWP7
{
    /// <summary>
    /// Holds both the request parameters the host app sets and the values parsed from the last
    /// reply. It owns a Timer and a GeoCoordinateWatcher, so Dispose must be called to stop both.
    /// </summary>
    public class SomaAd : IDisposable
    {
        /// <summary>
        /// Subscribers should read Status first: when it is "error", ErrorCode and ErrorDescription
        /// explain why, and no new ad content was loaded.
        /// </summary>
        public delegate void OnNewAdAvailable(object sender, EventArgs e);
        public event OnNewAdAvailable NewAdAvailable;
        /// <summary>
        /// Shared by the XML request, the image request and the beacon calls. Each request
        /// subscribes a handler to its NewFileAvailable event just before the call, and that
        /// handler removes itself when it runs.
        /// </summary>
        private DataAccess myDataAccess;


        // ***** FIELDS CONTROLLED BY USER *****

        private int _adSpaceHeight = 800;
        /// <summary>
        /// Sent as the width request parameter, together with _adSpaceHeight, on every tick.
        /// </summary>
        private int _adSpaceWidth = 480;
        /// <summary>
        /// The tick resets this field to empty, and the parsed reply then fills it with the ad's
        /// type attribute, such as "IMG" or "TXT". The initial value therefore lasts only until the
        /// first request.
        /// </summary>
        private string _adType = "image";
        /// <summary>
        /// The period between requests, in milliseconds. 60000 ms is 60 seconds, which the
        /// AdInterval setter also enforces as the lowest value.
        /// </summary>
        private int _adInterval = 60000;
        /// <summary>
        /// Prefix for the image files saved in isolated storage. A running counter from Globals is
        /// appended to it, for example adImage0, adImage1.
        /// </summary>
        private string _adImageFileName = "adImage";
        /// <summary>
        /// Incremented in place of loading the image when the reply is a GIF or has no content
        /// type, so the host app can watch it for a change.
        /// </summary>
        public int gifImageCount = 0;  // to create unique image file names
        /// <summary>
        /// Serializes the delete-and-write work on the image files in isolated storage inside
        /// myDataAccess_NewAdImageAvailable.
        /// </summary>
        private object lockIso = new object();
        /// <summary>
        /// The file name passed to DataAccess.GetFile for the XML reply. The parser reads the
        /// result from Globals.returnStream, not from this file.
        /// </summary>
        private string xmlFileName = @"xmlFile.xml";

        // request parameters variables
        private int _adspace;
        private int _pub;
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
        /// <summary>
        /// Sent as "&amp;portrait=True" or "&amp;portrait=False", because bool.ToString capitalizes
        /// its result.
        /// </summary>
        private bool _portrait = true;

        // returned values from response XML
        private string _status;
        private string _id;
        private string _adId;
        private string _logId;
        private string _validStart;
        private string _validEnd;
        private string _validMax;
        private string _link;
        private string _adText;
        /// <summary>
        /// Created once in the constructor and only ever given a new source. Bindings that hold
        /// this instance then see each new ad image.
        /// </summary>
        private BitmapImage _adImage;
        private string _actionTarget;
        private string _actionType;
        private string _actionAcc;

        // app-specific beacon servers list
        private List<string> beacons;


        // error fields  error codes
        private string _errorCode;
        private string _errorDescription;
        private string _returnContentType;

        //=================
        private Timer getAdLoop = null;
        /// <summary>
        /// Set true while a request round is in flight and false in notifyUser when the round ends.
        /// </summary>
        private bool AdLoopProcessingActive = false;

        // debug mode
        private bool _debug = false;

        //GeoLocation stuff
        private GeoCoordinateWatcher watcher;
        /// <summary>
        /// A readable description of the last location status. It is written in MyStatusChanged and
        /// is not sent with the request.
        /// </summary>
        private string geoStatus;
        /// <summary>
        /// A 64-character uppercase hex string made when the object is built. It is sent on every
        /// request as the session parameter.
        /// </summary>
        private string _session;

        /// <summary>
        /// Sets up the shared state, builds a per-instance session id and starts the location
        /// watcher. No ad is requested until GetAd is called.
        /// </summary>
        public SomaAd()
        {
            // Runs first, before DataAccess is created and before any later code reads Globals
            // values such as appPath and mySettings.
            Globals.InitializeGlobals();
            myDataAccess = new DataAccess();
            _adImage = new BitmapImage();
            beacons = new List<string>();

            SHA256Managed crypt = new SHA256Managed();
            // Hashes the current UTC time as text, so two instances created within the same clock
            // tick get the same session id.
            byte[] hash = crypt.ComputeHash(Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString()));
            StringBuilder hashString = new StringBuilder();
            foreach (byte x in hash)
            {
                // Each of the 32 hash bytes becomes two uppercase hex digits, for example 0x0A
                // becomes "0A", which gives 64 characters.
                hashString.Append(String.Format("{0:X2}", x)); 
            }
            _session = hashString.ToString();

            // create GeoLocation objects
            watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
            // Events only fire when the device moves more than 20 meters. Only StatusChanged is
            // handled here, so this limits position updates the class does not use.
            watcher.MovementThreshold = 20; // distance in meters, events only fire when movement is greater than this
            watcher.StatusChanged += new EventHandler<GeoPositionStatusChangedEventArgs>(watcher_StatusChanged);
            // Location starts in the background. Until the status becomes Ready, _gps keeps any
            // value the app set through Gps, or null, in which case no gps parameter is sent.
            watcher.Start();
        }

        private void watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            // The watcher may raise events off the UI thread, so the handling is posted to the
            // dispatcher and the fields are updated there.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MyStatusChanged(e);
            });
        }

        /// <summary>
        /// Records a status message. On Ready it also takes one position into _gps and stops the
        /// watcher, so location is captured at most once per instance unless the watcher is started
        /// again.
        /// </summary>
        private void MyStatusChanged(GeoPositionStatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                case GeoPositionStatus.Disabled:
                    // check to see whether the user has disabled the Location Service.
                    if (watcher.Permission == GeoPositionPermission.Denied)
                    {
                        // the user has disabled the Location Service on their device.
                        geoStatus = "you have disabled the Location Service on your device.";
                    }
                    else 
                    {
                        geoStatus = "location is not functioning on this device";
                    }
                    break;

                case GeoPositionStatus.Initializing:
                    geoStatus = "location is initializing";
                    break;

                case GeoPositionStatus.NoData:
                    geoStatus = "Location data is not available.";
                    break;

                case GeoPositionStatus.Ready:
                    geoStatus = "Location data is available.";
                    GeoCoordinate coord = watcher.Position.Location;
                    // %2C is the URL-encoded comma, so the value can be appended to the query as
                    // it is; for example 47.6 and -122.3 give "47.6%2C-122.3". This is also why
                    // the gps parameter is not escaped again when the URL is built.
                    _gps = coord.Latitude.ToString() + "%2C" + coord.Longitude.ToString();
                    // Stopping here means later movement never updates _gps.
                    watcher.Stop();
                    break;
            }
        }

        public int Adspace { 
           
            get { return _adspace; }
            set { _adspace = value; }
        }

        public int Pub
        {
            get { return _pub; }
            set { _pub = value; }
        }

        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set { _adSpaceHeight = value; }
        }

        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set { _adSpaceWidth = value; }
        }


        public int Age
        {
            get { return _age; }
            set { _age = value; }
        }

        public string Gender
        {
            get { return _gender; }
            // Any value other than "m" or "f" is ignored, and the previous value is kept.
            set { if (value == "m" || value == "f") { _gender = value; } }
        }

        public string Kws
        {
            get { return _kws; }
            set { _kws = value; }
        }

        public string Qs
        {
            get { return _qs; }
            set { _qs = value; }
        }

        public string City
        {
            get { return _city; }
            set { _city = value; }
        }

        public string Country
        {
            get { return _country; }
            set { _country = value; }
        }

        public string Countrycode
        {
            get { return _countrycode; }
            set { _countrycode = value; }
        }

        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string Zip
        {
            get { return _zip; }
            set { _zip = value; }
        }

        /// <summary>
        /// When filled from the location watcher, the value holds "%2C" between latitude and
        /// longitude instead of a literal comma.
        /// </summary>
        public string Gps // Format is: "latitude, longitude"
        {
            get { return _gps; }
            set { _gps = value; }
        }

        /// <summary>
        /// Reads and writes the parsed action target, the URL the ad should open, which the next
        /// tick clears.
        /// </summary>
        public string Uri
        {
            get { return _actionTarget; }
            set { _actionTarget = value; }
        }

        /// <summary>
        /// Reads and writes the parsed link element, which is the image URL for IMG ads and is
        /// downloaded from there.
        /// </summary>
        public string AdImageUri
        {
            get { return _link; }
            set { _link = value; }
        }

        public string AdType
        {
            get { return _adType; }
            set { _adType = value; }
        }

        public string AdText
        {
            get { return _adText; }
            set { _adText = value; }
        }

        /// <summary>
        /// Replacing this instance from outside stops existing bindings from seeing later ads,
        /// because processReturnedImage calls SetSource on whatever instance the field holds.
        /// </summary>
        public BitmapImage AdImage
        {
            get { return _adImage; }         
            set { _adImage= value; }
        }

        //  use with caution, changing this value does not change the application but could cause exceptions
        public string AdImageFileName
        {
            get { return _adImageFileName; }
            set { _adImageFileName = value; }
        }

        /// <summary>
        /// Any value of 60000 or less is stored as 60000. For example, 30000 becomes 60000, while
        /// 90000 is kept.
        /// </summary>
        public int AdInterval
        {
            get { return _adInterval; }
            set {
                if (value > 60000) { _adInterval = value; }   // setting less than 60 seconds is not allowed
                else {_adInterval = 60000;}
            }  
        }

        /// <summary>
        /// Copied from Globals.returnContentType when an image is processed. For example,
        /// "image/gif" here means AdImage was not updated for that ad.
        /// </summary>
        public string ContentType
        {
            get { return _returnContentType; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public string ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string ErrorDescription
        {
            get { return _errorDescription; }
            set { _errorDescription = value; }
        }

        public bool Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }

        /// <summary>
        /// Clears old ad images from storage and then starts the request loop. The timer's due time
        /// is 0, so the first request starts at once on a thread-pool thread. Calling it again
        /// replaces getAdLoop without disposing the previous timer.
        /// </summary>
        public void GetAd()
        {
            // clear store of non-current banner images
            IsolatedStorageFile myIso = IsolatedStorageFile.GetUserStoreForApplication();
            // Makes sure the app folder exists before its files are listed and deleted, and before
            // new images are written into it.
            myIso.CreateDirectory(Globals.appPath);

            try
            {
                // check the files 
                string fileMask = Globals.appPath + "\\" + _adImageFileName + "*.*";
                // GetFileNames returns bare names without the folder, so the folder is added back
                // before deleting.
                string[] fileNames = myIso.GetFileNames(fileMask); 
                foreach (string f in fileNames)
                {
                    // Only names longer than the prefix and starting with it are deleted. For
                    // example, "adImage12" is deleted, but a file named exactly "adImage" is not.
                    // Any storage error is ignored and the loop still starts.
                    if (f.Length > _adImageFileName.Length && f.Substring(0, _adImageFileName.Length) == _adImageFileName)
                    {
                        myIso.DeleteFile(Globals.appPath + "\\" + f);
                    }
                }
            }
            catch { } // any errors don't matter yet anyway


            object state = new object();
            TimerCallback callback = new TimerCallback(adTimer_Tick);
            // The period _adInterval only matters until the first tick, because each tick halts
            // the timer and notifyUser sets the schedule again.
            getAdLoop = new Timer(callback, state, 0, _adInterval);              
        }

        /// <summary>
        /// Runs on a thread-pool thread. It halts the timer so ticks cannot overlap while a request
        /// is out, clears every parsed field, builds the query string and starts the XML download.
        /// The reply is handled in DataAccess_NewFileAvailable.
        /// </summary>
        private void adTimer_Tick(object myState)
        {
            // both timer and code may test for this in case loop does not return
            if (getAdLoop!= null) { getAdLoop.Change(Timeout.Infinite, Timeout.Infinite);}
            else { return; }
            // This flag is cleared again only in notifyUser, at the end of the round.
            AdLoopProcessingActive = true;

            // blank out old values 
            _status = String.Empty;
            _id = String.Empty;
            _adId = String.Empty;
            // Clearing the type here means a failed reply leaves it empty and not "IMG" or "TXT",
            // so an old type can't send the next round down the wrong branch.
            _adType = String.Empty;
            _logId = String.Empty;
            _validEnd = String.Empty;
            _validMax = String.Empty;
            _validStart = String.Empty;
            _link = String.Empty;
            _actionAcc = String.Empty;
            _actionTarget = String.Empty;
            _actionType = String.Empty;
            _adText = String.Empty;
            _errorCode = String.Empty;
            _errorDescription = String.Empty; 
            // The beacon list is rebuilt from each reply. Old beacons must not be called again for
            // the new ad.
            beacons.Clear();

            // The fixed parameters come first. Optional parameters are only added when they are
            // set, and free-text values are escaped with Uri.EscapeDataString.
            StringBuilder adXmlSb = new StringBuilder();
            
            adXmlSb.Append(Globals.HttpUrl);
            adXmlSb.Append("?adspace=" + _adspace);  //  yyy = this is the ad space ID for your App
            adXmlSb.Append("&pub=" + _pub);                               //  pub ID for your App
            adXmlSb.Append("&beacon=true");
            adXmlSb.Append("&client=sdkwp7-100");
            adXmlSb.Append("&format=IMG");
            // ownid and msisdnhash are read from Globals.mySettings, which InitializeGlobals
            // prepares in the constructor.
            adXmlSb.Append("&ownid=" + Globals.mySettings.ownId); //  this allows the Admin tool to give credit (RevShare)
            adXmlSb.Append("&response=XML");  // IE=IX  stipulates the format of the result (XML preferred)
            adXmlSb.Append("&height=" + _adSpaceHeight);  // optional - the optimum image size for your banner space
            adXmlSb.Append("&width=" + _adSpaceWidth);  // optional
            adXmlSb.Append("&msisdnhash=" + Globals.mySettings.phoneNumberHash);

            // add what parameters we have
            if (_age > 0) { adXmlSb.Append("&age=" + _age.ToString()); }
            // Gender needs no escaping, because the setter only accepts "m" or "f".
            if (_gender != String.Empty && _gender!= null) { adXmlSb.Append("&gender=" + _gender); }
            if (_kws != String.Empty && _kws != null) { adXmlSb.Append("&kws=" + System.Uri.EscapeDataString(_kws)); }
            if (_qs != String.Empty && _qs != null) { adXmlSb.Append("&qs=" + System.Uri.EscapeDataString(_qs)); }
            if (_city != String.Empty && _city!= null) { adXmlSb.Append("&city=" + System.Uri.EscapeDataString(_city)); }
            if (_country != String.Empty && _country != null) { adXmlSb.Append("&country=" + System.Uri.EscapeDataString(_country)); }
            if (_countrycode != String.Empty && _countrycode != null) { adXmlSb.Append("&countrycode=" + System.Uri.EscapeDataString(_countrycode)); }
            // Added without escaping, because a value from the location watcher is already
            // encoded.
            if (_gps != String.Empty && _gps != null) { adXmlSb.Append("&gps=" + _gps); }
            if (_state != String.Empty && _state != null) { adXmlSb.Append("&state=" + System.Uri.EscapeDataString(_state)); }
            if (_zip != String.Empty && _zip != null) { adXmlSb.Append("&zip=" + System.Uri.EscapeDataString(_zip)); }

            // after since this "portrait" flag is not a hardcoded switch but a variable flag we need to determint at runtime if portrait or not
            adXmlSb.Append("&portrait=" + _portrait);

            // The same session value goes on every request from this instance.
            adXmlSb.Append("&session=" + _session);
            adXmlSb.Append("&adcount=1");

            // Subscribed again on every tick. The handler removes itself when it runs, so only one
            // subscription is active per request.
            myDataAccess.NewFileAvailable += new DataAccess.OnFileAvailable(DataAccess_NewFileAvailable);

            // The reply is signalled through NewFileAvailable. If DataAccess reports a failure at
            // once through Globals.errorMessage1, it is also logged here.
            myDataAccess.GetFile(adXmlSb.ToString(), xmlFileName);
            // An empty errorMessage1 means no failure was reported. The handler checks the same
            // field again.
            if (Globals.errorMessage1 != "")
            {
                ErrorLog.PutError("GetAd adImage XML failed", Globals.errorMessage1, Globals.errorMessage2, Globals.errorMessage3, this);
            }
        }

        /// <summary>
        /// Removes itself from the event, then reads Globals.returnStream as XML and copies the
        /// known elements and attributes into fields. Unknown names are skipped. It then picks the
        /// next step from _status and _adType.
        /// </summary>
        private void DataAccess_NewFileAvailable()
        {
            // Removing a new delegate of the same method works because delegates compare equal by
            // target and method. This keeps later image downloads from calling this parser.
            myDataAccess.NewFileAvailable -= new DataAccess.OnFileAvailable(DataAccess_NewFileAvailable);

            XDocument returnXML = null;
            try
            {
                if (Globals.errorMessage1 == "")
                {
                    if (Globals.returnStream != null)
                    {
                        // A malformed document throws here, which the catch turns into status
                        // "error" with code 108.
                        returnXML = XDocument.Load(Globals.returnStream, LoadOptions.PreserveWhitespace);
                        if (returnXML != null)
                        {
                            // Expected layout under the root: status, error with code and desc,
                            // user with id, and ads holding ad elements. Each ad has id and type
                            // attributes and children log-id, valid, link, action, adtext and
                            // beacons.
                            XElement adXMLRoot = returnXML.Root;

                            IEnumerable<XElement> adXMLElements = adXMLRoot.Elements();
                            // Names are matched by LocalName, so namespaces in the reply do not
                            // affect the parse.
                            foreach (XElement eleThis in adXMLElements)
                            {
                                if (eleThis.Name.LocalName == "status")
                                {
                                    _status = eleThis.Value;
                                }
                                else if (eleThis.Name.LocalName == "error")
                                {
                                    IEnumerable<XElement> errors = eleThis.Elements();
                                    foreach (XElement eThis in errors)
                                    {
                                        if (eThis.Name.LocalName == "code")
                                        {
                                            _errorCode = eThis.Value;
                                        }
                                        else if (eThis.Name.LocalName == "desc")
                                        {
                                            _errorDescription = eThis.Value;
                                        }
                                    }
                                }
                                else if (eleThis.Name.LocalName == "user")
                                {
                                    IEnumerable<XElement> user = eleThis.Elements();
                                    foreach (XElement uThis in user)
                                    {
                                        if (uThis.Name.LocalName == "id")
                                        {
                                            _id = uThis.Value;
                                        }
                                    }
                                }
                                else if (eleThis.Name.LocalName == "ads")
                                {
                                    IEnumerable<XElement> ads = eleThis.Elements();
                                    // When several ad elements arrive, each scalar field keeps the
                                    // value from the last one that has it, while beacons gathers
                                    // from all of them. The request asks for adcount=1.
                                    foreach (XElement ad in ads)
                                    {
                                        if (ad.Name.LocalName == "ad")
                                        {
                                            // The type attribute decides the branch after parsing.
                                            // For example, type="IMG" leads to the image download
                                            // and type="TXT" leads straight to notifyUser.
                                            IEnumerable<XAttribute> adAtributes = ad.Attributes();
                                            foreach (XAttribute aThis in adAtributes)
                                            {
                                                if (aThis.Name.LocalName == "id")
                                                {
                                                    _adId = aThis.Value;
                                                }
                                                else if (aThis.Name.LocalName == "type")
                                                {
                                                    _adType = aThis.Value;
                                                }
                                            }

                                            // Children and attributes that are missing leave their
                                            // fields at the empty value set in the tick.
                                            IEnumerable<XElement> adContents = ad.Elements();
                                            foreach (XElement adcThis in adContents)
                                            {
                                                if (adcThis.Name.LocalName == "log-id")
                                                {
                                                    _logId = adcThis.Value;
                                                }
                                                else if (adcThis.Name.LocalName == "valid")
                                                {
                                                    IEnumerable<XAttribute> valids = adcThis.Attributes();
                                                    foreach (XAttribute vThis in valids)
                                                    {
                                                        if (vThis.Name.LocalName == "start")
                                                        {
                                                            _validStart = vThis.Value;
                                                        }
                                                        else if (vThis.Name.LocalName == "end")
                                                        {
                                                            _validEnd = vThis.Value;
                                                        }
                                                        else if (vThis.Name.LocalName == "max")
                                                        {
                                                            _validMax = vThis.Value;
                                                        }
                                                    }
                                                }
                                                else if (adcThis.Name.LocalName == "link") // for TEXT ads this will be the same as action target
                                                {
                                                    _link = adcThis.Value;
                                                }
                                                else if (adcThis.Name.LocalName == "action")
                                                {
                                                    IEnumerable<XAttribute> acts = adcThis.Attributes();
                                                    foreach (XAttribute aThis in acts)
                                                    {
                                                        if (aThis.Name.LocalName == "target")
                                                        {
                                                            _actionTarget = aThis.Value;
                                                        }
                                                        else if (aThis.Name.LocalName == "type")
                                                        {
                                                            _actionType = aThis.Value;
                                                        }
                                                        else if (aThis.Name.LocalName == "acc")
                                                        {
                                                            _actionAcc = aThis.Value;
                                                        }
                                                    }
                                                }
                                                else if (adcThis.Name.LocalName == "adtext")
                                                {
                                                    _adText = adcThis.Value; 	// only used with ad type = TXT
                                                }
                                                else if (adcThis.Name.LocalName == "beacons")
                                                {
                                                    IEnumerable<XElement> bcons = adcThis.Elements();
                                                    foreach (XElement bThis in bcons)
                                                    {
                                                        if (bThis.Name.LocalName == "beacon")
                                                        {
                                                            // These URLs are only called in notifyUser, after
                                                            // the round has finished, whether or not it
                                                            // succeeded.
                                                            beacons.Add(bThis.Value);  	// may be several beacons returned and MUST be called after we get ad successfully
                                                        }
                                                    }
                                                }
                                            } // for each ad content
                                        } // if ad
                                    } // for each ad
                                }
                            }  // for each adXML element...
                        }
                    }
                }
                else
                {
                    // A failure reported by DataAccess becomes the same status and code the parser
                    // uses, so subscribers see one error form.
                    ErrorLog.PutError("Error occurred during retrieval of ad XML", Globals.errorMessage1, Globals.errorMessage2, Globals.errorMessage3, this);
                    _status = "error";
                    // Every failure path in this class uses code "108". ErrorDescription is what
                    // tells the cases apart.
                    _errorCode = "108";
                    _errorDescription = "Communications failure retrieving ad: " + Globals.errorMessage1;
                }
                     
            }
            catch (Exception e)
            {
                string eString = "";
                if (e.InnerException != null) { eString = e.InnerException.ToString(); }
                // When the XML loaded but a later step threw, the document text replaces the inner
                // exception in the log. The XML is thought more useful for finding bad content.
                if (returnXML != null) { eString = returnXML.ToString();}
                ErrorLog.PutError("Parsing Soma Response XML has failed", e.Message, eString, e.StackTrace, this);

                _status = "error";
                _errorCode = "108";
                _errorDescription = "Invalid XML was retrieved";
            }
                    
           // ready for ad image retrieval if ad

            if (_status == "error")
            {
                // For an error, the round still goes through notifyUser, which rearms the timer,
                // so the loop keeps trying after each interval.
                notifyUser();   // no ad was retrieved,  will kill the loop if NewAdAvailableHandler receives an error status
            }
            else
            {
                // Type matching is exact and case-sensitive. For example, "img" falls into the
                // unknown-type branch.
                if (_adType == "IMG")
                {
                    // An IMG ad with no link element can't be shown, so it is reported as an error
                    // and not downloaded.
                    if (_link == String.Empty)
                    {
                        string eString = "";
                        if (returnXML != null) { eString = returnXML.ToString();}
                        ErrorLog.PutError("no Image url specified in Response XML", "", "", eString, this);
                        _status = "error";
                        _errorCode = "108";
                        _errorDescription = "No ad image url in the ad";
                        notifyUser();
                    }
                    else
                    {
                        try
                        {
                            // The image handler is subscribed before GetFile, so it is in place if
                            // the download completes quickly.
                            myDataAccess.NewFileAvailable += new DataAccess.OnFileAvailable(myDataAccess_NewAdImageAvailable);
                            myDataAccess.GetFile(_link, AdImageFileName);
                        }
                        catch (Exception e)
                        {
                            // When GetFile throws, the handler is removed again so it can't fire
                            // on a later, unrelated download.
                            myDataAccess.NewFileAvailable -= new DataAccess.OnFileAvailable(myDataAccess_NewAdImageAvailable);
                            string eString = "";
                            if (e.InnerException != null) { eString = e.InnerException.ToString(); }
                            ErrorLog.PutError("HTTP Get for Ad Image failed", e.Message, eString, e.StackTrace, this);
                            _status = "error";
                            _errorCode = "108";
                            _errorDescription = "HTTP Get for Ad Image failed: " + e.Message;
                            notifyUser();
                        }
                    }
                }
                else if (_adType == "TXT")
                {
                    // Text ads need no download: AdText and Uri already hold the content.
                    notifyUser();   // no images to contend with, just notify
                }
                else
                {
                    // Any other type, including an empty one from an ad element with no type
                    // attribute, ends the round as an error.
                    string eString = "";
                    if (returnXML != null) { eString = returnXML.ToString(); }
                    ErrorLog.PutError("Unknown AdType: " + _adType, "", "Response Ignored", eString, this);
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "Unknown ad type from Ralvato:" + _adType;
                    notifyUser(); 
                }
            }
        }

        /// <summary>
        /// Saves the downloaded image stream as a new numbered file, prunes older numbered files,
        /// and posts the loading of the image to the UI thread. On a failure it sets an error
        /// status and ends the round itself.
        /// </summary>
        private void myDataAccess_NewAdImageAvailable()
        {

            try
            {
                // Removes itself first so a later XML download does not call this handler.
                myDataAccess.NewFileAvailable -= new DataAccess.OnFileAvailable(myDataAccess_NewAdImageAvailable);
                if (Globals.errorMessage1 == "")
                {
                    // The lock keeps the listing, deleting and writing of image files from
                    // interleaving with another run of this handler.
                    lock(lockIso)
                    {
                        // write stream to local store
                        IsolatedStorageFile myIso = IsolatedStorageFile.GetUserStoreForApplication();

                        int contentLength = (int) Globals.returnStream.Length;

                        // clear store of non-current banner images.   EXCEPT the image assigned to our adImage and a few extra to ease delays in write
                        string fileMask = Globals.appPath + "\\" + _adImageFileName + "*.*";
                        string[] fileNames = myIso.GetFileNames(fileMask);

                        // Keeps the 10 most recent files. For example, with adImageCount 25 the
                        // target is 15: adImage3 to adImage14 are deleted, and adImage15 to
                        // adImage24 stay. With a count below 10 the target is negative and nothing
                        // is deleted.
                        int getAdTargetCount = Globals.adImageCount - 10; // keep 10 copies!!  = old files to be deleted
                        foreach (string f in fileNames)
                        {
                            if (f.Length > _adImageFileName.Length && f.Substring(0, _adImageFileName.Length) == _adImageFileName)
                            {
                                // ensure matches if Globals.adImageCount is set to initial value = 0
                                string c = f.Substring(_adImageFileName.Length, f.Length - _adImageFileName.Length);
                                // The text after the prefix must be a whole number. A name such as
                                // "adImage.png" throws here, and the outer catch reports it as a
                                // storage failure.
                                int adImageCount = Convert.ToInt32(c);

                                if (adImageCount < getAdTargetCount)
                                {
                                    myIso.DeleteFile(Globals.appPath + "\\" + f);
                                }
                            }
                        }

                        // The name takes the counter before it is increased. For example, with
                        // adImageCount 7 the file is adImage7, and the counter becomes 8.
                        string adImageFileName = Globals.appPath + "\\" + _adImageFileName + Globals.adImageCount;
                        Globals.adImageCount++; // increment value in case we have loop on-line

                        // Attempt to open the file at the path we created earlier.
                        BinaryReader reader = new System.IO.BinaryReader(Globals.returnStream);
                        BinaryWriter writer = new System.IO.BinaryWriter(new IsolatedStorageFileStream(adImageFileName, FileMode.Create, myIso));
                        // Copies in blocks of 1024 bytes. ReadBytes returns an empty array at the
                        // end of the stream, which ends the loop.
                        byte[] datastr = reader.ReadBytes(1024);
                        while (datastr.Length > 0)
                        {
                            writer.Write(datastr);
                            datastr = reader.ReadBytes(1024);
                        }
                        // The writer is closed before processReturnedImage opens the same file on
                        // the UI thread.
                        writer.Close();
                        reader.Close();
                        myIso.Dispose();

                        // BitmapImage may only be used on the UI thread, so the loading is posted
                        // to the dispatcher. notifyUser is called from there, not here.
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            processReturnedImage(adImageFileName);
                        });
                    }
                }
                else
                {
                    // A "NotFound" failure skips the error log, but it still ends the round as an
                    // error.
                    if (Globals.errorMessage1 != "NotFound")
                    {
                        ErrorLog.PutError("Error occurred during retrieval of ad Image", Globals.errorMessage1, Globals.errorMessage2, Globals.errorMessage3, this);
                    }
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "Communications failure retrieving the ad image: " + Globals.errorMessage1;
                    notifyUser();
                }
            }
            catch (Exception e)
            {
                string eString = "";
                if (e.InnerException != null) { eString = e.InnerException.ToString(); }
                ErrorLog.PutError("Saving Ad Image in Isolated Storage failed", e.Message, eString, e.StackTrace, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Saving Ad Image in Isolated Storage has failed, " + e.Message;
                notifyUser();
            }
        }

        /// <summary>
        /// Runs on the UI thread. It loads the saved file into the existing _adImage unless the
        /// content type is GIF or empty. The finally block always ends the round with notifyUser,
        /// whether loading succeeded, was skipped or failed.
        /// </summary>
        private void processReturnedImage(string adImageFilename)
        {
            //  do not create new BitmapImage _adImage as sources become invalid

            try
            {
                _returnContentType = Globals.returnContentType;
                // A null or empty content type is handled like a GIF, so the image is not loaded.
                if (Globals.returnContentType != "image/gif" && Globals.returnContentType != "" && Globals.returnContentType != null)
                {
                    IsolatedStorageFile myIso = IsolatedStorageFile.GetUserStoreForApplication();
                    using (IsolatedStorageFileStream adImageStream = new IsolatedStorageFileStream(adImageFilename, FileMode.Open, myIso))
                    {
                        // The stream is only read during SetSource and is closed when the using
                        // block ends.
                        _adImage.SetSource(adImageStream);
                    }
                    myIso.Dispose();
                }
                else   // do not give Silverlight Image an GIF MIME type!!   violates Microsoft MarketPlace rules
                {
                    // The file stays in storage under its numbered name. The counter is the only
                    // signal the host app gets that the ad changed.
                    gifImageCount++;  // notify app of change in any and all image sources that might be visual in Web or Frameworks env.
                }
            }
            catch (SystemException e)
            {
                // Both catch blocks record the same status, code and text. A SystemException is
                // caught by the first one.
                string eString = "";
                if (e.InnerException != null) { eString = e.InnerException.ToString(); }
                ErrorLog.PutError("Assigning stream from Isolated Storage to adImage has failed", e.Message, eString, e.StackTrace, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Getting Ad Image from Isolated Storage has failed, " + e.Message;
            }
            catch (Exception e)
            {
                string eString = "";
                if (e.InnerException != null) { eString = e.InnerException.ToString(); }
                ErrorLog.PutError("Assigning stream from Isolated Storage to adImage has failed", e.Message, eString, e.StackTrace, this);

                _status = "error";
                _errorCode = "108";
                _errorDescription = "Getting Ad Image from Isolated Storage has failed, " + e.Message;
            }
            finally
            {
                // notifyUser runs on the UI thread for this path, while on the error paths of the
                // other handlers it runs on whatever thread they run on.
                notifyUser();
            }
        }

        /// <summary>
        /// Ends a request round: it raises NewAdAvailable on the UI thread, calls each beacon URL,
        /// and sets the timer so the next tick comes one full interval after this round ends.
        /// </summary>
        private void notifyUser()
        {
            // With no subscriber, the event is skipped, but the beacons and the timer reset still
            // run.
            if (NewAdAvailable != null)
            {
                // Subscribers get a new empty object as sender, not this instance, so they must
                // keep their own reference to read the result fields.
                object sender = new object();
                EventArgs e = new EventArgs();
                // The handler is posted to the dispatcher, so it may run after the next tick has
                // already started clearing the fields.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NewAdAvailable(sender, e);
                });
            }


            // Beacons are called on error rounds as well. Their list is empty unless the reply was
            // parsed.
            foreach(string bURL in beacons)
            {
                myDataAccess.GetBeacon(bURL);
            }

            // The timer is rearmed only while getAdLoop is not null. After Dispose, the loop stops
            // here.
            AdLoopProcessingActive = false;
            //reset the timer
            if (getAdLoop != null) { getAdLoop.Change(_adInterval, _adInterval); }
        }


        // IDisposable methods
      
        public void Dispose()
        {

            // Disposing and nulling the timer makes any tick or notifyUser still in flight skip
            // its timer work.
            if (getAdLoop != null)
            {
                //dispose the timer, and all related event handlers

                getAdLoop.Dispose();
                getAdLoop = null;
            }

            if (watcher != null)
            {
                // The handler is removed before Stop, so a final status change is not sent to the
                // dispatcher.
                watcher.StatusChanged -= new EventHandler<GeoPositionStatusChangedEventArgs>(watcher_StatusChanged);
                watcher.Stop();
                watcher.Dispose();
            }

            // Globals is shared state, so disposing it here affects any other user of Globals in
            // the app.
            Globals.Dispose();
        }
    }
}
