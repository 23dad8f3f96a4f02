/*
 * Loads three persisted values from the application's isolated storage settings when constructed,
 * creating and saving defaults on first use: a download flag, a random GUID identifier and a
 * random SHA-256 hex string. A static lock serialises construction across instances. Only
 * DataDownloadOK is written back, by Close; the other two stay fixed once created.
 */
using System;
using System.Windows;
using System.IO.IsolatedStorage;
using System.Threading;

namespace SOMAWP7
{
    class Settings
    {
        // All readonly
        public bool DataDownloadOK;
        public string ownId;
        public string phoneNumberHash;

        // Local Storage for settings
        private IsolatedStorageSettings mySettings = null;
        private byte[] DeviceUniqueId = new byte[20];

        // Keys to various values
        private const string DataDownloadOKName = "DataDownloadOK";
        private const string ownIDName = "ownID";
        private const string phoneNumberHashName = "phoneNumberHash";

        /// <summary>
        /// The lock is static, so every Settings instance shares it. This stops two threads from
        /// both finding a key missing and both calling Add, and a duplicate Add would throw.
        /// </summary>
        private static object SettingsLock = new object();

        public Settings()
        {
            Monitor.Enter(SettingsLock);

            try
            {

                // Get settings. Init if this is the first launch.
                mySettings = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;

                // TryGetValue already fills the field. When the key is absent the field holds
                // false, and that default is what gets stored.
                if (mySettings.TryGetValue<bool>(DataDownloadOKName, out DataDownloadOK))
                {
                    DataDownloadOK = (bool)mySettings[DataDownloadOKName];
                }
                else
                {
                    mySettings.Add(DataDownloadOKName, DataDownloadOK);
                }

                if (mySettings.TryGetValue<string>(ownIDName, out ownId))
                {
                    ownId = (string)mySettings[ownIDName];
                }
                else
                {
                    // The new GUID string identifies this install from then on, since later
                    // launches find the stored value.
                    Guid g;
                    g = Guid.NewGuid();
                    ownId = g.ToString();
                    mySettings.Add(ownIDName, ownId);
                }

                if (mySettings.TryGetValue<string>(phoneNumberHashName, out phoneNumberHash))
                {
                    phoneNumberHash = (string)mySettings[phoneNumberHashName];
                }
                else
                {
                    Random rnd = new Random();  // To generate hash confidential value
                    var hasher = new System.Security.Cryptography.SHA256Managed();
                    // The input is a random non-negative int written as decimal text and encoded
                    // as big-endian UTF-16. SHA-256 turns it into 32 bytes.
                    byte[] data = hasher.ComputeHash(System.Text.Encoding.BigEndianUnicode.GetBytes(rnd.Next().ToString()));
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (byte b in data)
                    {
                        // X2 renders each byte as two uppercase hex digits, so 10 becomes "0A" and
                        // the 32 bytes become a 64-character string.
                        sb.Append(String.Format("{0:X2}", b));
                    }
                    phoneNumberHash = sb.ToString();
                    mySettings.Add(phoneNumberHashName, phoneNumberHash);
                }
                // Persists any keys added above, so on later launches all three are found and
                // nothing new is generated.
                mySettings.Save();

            }
            finally
            {
                Monitor.Exit(SettingsLock);
            }

        }

        /// <summary>
        /// Writes back only DataDownloadOK and saves. Changes made to the ownId or phoneNumberHash
        /// fields are not persisted.
        /// </summary>
        public void Close()
        {
            mySettings[DataDownloadOKName] = DataDownloadOK;
            mySettings.Save();
        }

    }
}
