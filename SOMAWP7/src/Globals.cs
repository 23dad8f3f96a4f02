/*
 * Holds static state shared across the app: request URL, error message slots, response stream
 * fields, device details and a Settings instance. InitializeGlobals must run before the rest is
 * used; it fills these fields and prepares storage, and Dispose releases the settings.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using System.Windows;

using Microsoft.Phone.Info;

using System.Reflection;

namespace SOMAWP7
{
    public class Globals
    {
        public static string HttpUrl = "http://soma.adserver.example/oapi/reqAd.jsp";
        public static string MyFullName;
        public static string errorMessage1 = "";
        public static string errorMessage2 = "";
        public static string errorMessage3 = "";
        public static string appPath = "SOMA";
        public static Stream returnStream;
        public static string returnContentType;
        public static int adImageCount = 0;



        internal static Settings mySettings;


        public static string DeviceManufacturer;
        public static string DeviceName;
        public static string DeviceFirmwareVersion;
        public static string DeviceHardwareVersion;


        public static  string AnonymousUserId;



        /// <summary>
        /// Creates Settings, stores the assembly's full name, ensures the appPath folder exists in
        /// the app's isolated store, reads four device properties, then calls ErrorLog.Initialize.
        /// </summary>
        public static void InitializeGlobals()
        {
           mySettings = new Settings();
            MyFullName = Assembly.GetExecutingAssembly().FullName;
            IsolatedStorageFile storeLocation;


            storeLocation = IsolatedStorageFile.GetUserStoreForApplication();

            // Creating the folder only when absent lets repeated calls skip it.
            if (storeLocation.DirectoryExists(appPath) != true)
            {
                storeLocation.CreateDirectory(appPath);
            }

            // Each value must be non-null, or ToString throws.
            DeviceManufacturer =  DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
            DeviceName = DeviceExtendedProperties.GetValue("DeviceName").ToString();
            DeviceFirmwareVersion = DeviceExtendedProperties.GetValue("DeviceFirmwareVersion").ToString();
            DeviceHardwareVersion = DeviceExtendedProperties.GetValue("DeviceHardwareVersion").ToString();

            ErrorLog.Initialize();
          }

        public static void Dispose()
        {
            // Requires InitializeGlobals first; otherwise mySettings is null.
            mySettings.Close();
        }
}
}
