/*
 * Supplies ad unit ids for three ad networks from a configuration list cached in isolated storage
 * settings. The singleton constructor reads the cached list into one list and one random-selection
 * flag per network. It then queues a background check that downloads an XML list at most once
 * every twelve hours and writes it, with a timestamp, back to the same settings. A downloaded list
 * is only stored, not applied to the running instance, so it takes effect when a later process
 * builds the singleton. GetUnitId picks from the loaded lists and falls back to a built-in id when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Net;
using System.Xml.Serialization;
using System.IO;

namespace MyAdControl
{
    /// <summary>
    /// One configuration entry. Type must equal one of the three Type_ strings to be used, and
    /// GetUnitId matches Name ignoring case. The public fields and parameterless constructor let
    /// XmlSerializer build instances from the downloaded XML.
    /// </summary>
    public class AdConfigInfo
    {
        public static readonly string Type_MsAd = "msAd";
        public static readonly string Type_MobFoxAd = "mobFoxAd";
        public static readonly string Type_AdMob = "adMob";

        public string Type;
        public string Name;
        public string UnitId;

        public AdConfigInfo()
        {
        }
    }

    public class AdsConfigManager
    {
        private static string ConfigRemotePath = "https://config.example/ads/adsconfig.xml";
        private static string ConfigLocalKey = "AdsConfigLocal";
        private static string ConfigLocalLastUpdatedKey = "AdsConfigLocalLastUpdated";

        /// <summary>
        /// Filled only by LoadConfigLocal. A leading entry named "random" is not added here but
        /// sets the matching RandomSelectAdUnit flag instead.
        /// </summary>
        public List<AdConfigInfo> AdConfigs_msAd = new List<AdConfigInfo>();
        public List<AdConfigInfo> AdConfigs_mobFoxAd = new List<AdConfigInfo>();
        public List<AdConfigInfo> AdConfigs_adMob = new List<AdConfigInfo>();
        public bool RandomSelectAdUnit_msAd = false;
        public bool RandomSelectAdUnit_mobFoxAd = false;
        public bool RandomSelectAdUnit_adMob = false;

        /// <summary>
        /// Created by the static initializer, so the constructor's local load and queued remote
        /// check run once per process.
        /// </summary>
        private static AdsConfigManager instance = new AdsConfigManager();
        public static AdsConfigManager Instance
        {
            get
            {
                return instance;
            }
        }

        private Random random = new Random();

        /// <summary>
        /// The local load runs synchronously, so GetUnitId sees the cached lists as soon as
        /// Instance returns. The remote check runs on a thread-pool thread and never writes these
        /// lists.
        /// </summary>
        private AdsConfigManager()
        {
            LoadConfigLocal();

            ThreadPool.QueueUserWorkItem((o) =>
            {
                LoadConfigRemote();
            });
        }

        /// <summary>
        /// Returns a random entry's id when random selection is on and the list is non-empty.
        /// Otherwise it returns the first entry whose Name matches name ignoring case, otherwise a
        /// built-in id; an unknown type yields an empty string. Example: adMob entries ["random",
        /// "a", "b"] set the flag and leave a and b in the list, so each call returns one of those
        /// two ids whatever name is passed.
        /// </summary>
        public string GetUnitId(string type, string name)
        {
            List<AdConfigInfo> configs;
            bool randomSelect;
            string defaultUnitId;

            if (type == AdConfigInfo.Type_MsAd)
            {
                configs = this.AdConfigs_msAd;
                randomSelect = this.RandomSelectAdUnit_msAd;
                // The fallback id is drawn before the list is searched, so the shared Random
                // advances on every call even when a configured id is returned.
                defaultUnitId = new string[] { "MS_AD_UNIT_ID_1", "MS_AD_UNIT_ID_2", "MS_AD_UNIT_ID_3", "MS_AD_UNIT_ID_4", "MS_AD_UNIT_ID_5" }[random.Next(5)];
            }
            else if (type == AdConfigInfo.Type_MobFoxAd)
            {
                configs = this.AdConfigs_mobFoxAd;
                randomSelect = this.RandomSelectAdUnit_mobFoxAd;
                defaultUnitId = new string[] { "MOBFOX_PUBLISHER_ID_1", "MOBFOX_PUBLISHER_ID_2" }[random.Next(2)];
            }
            else if (type == AdConfigInfo.Type_AdMob)
            {
                configs = this.AdConfigs_adMob;
                randomSelect = this.RandomSelectAdUnit_adMob;
                defaultUnitId = new string[] { "ADMOB_AD_UNIT_ID_1", "ADMOB_AD_UNIT_ID_2" }[random.Next(2)];
            }
            else
            {
                return "";
            }

            // random
            if (randomSelect && configs.Count != 0)
            {
                return configs[random.Next(configs.Count)].UnitId;
            }

            // if have not randomSelect, chose by UnitName first
            foreach (AdConfigInfo info in configs)
            {
                if (string.Compare(info.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return info.UnitId;
                }
            }
            return defaultUnitId;
        }

        /// <summary>
        /// Reads the list stored under ConfigLocalKey. An exception while reading, or a stored
        /// value of another type, leaves it null and every list stays empty. Entries whose Type is
        /// not one of the three known strings are dropped.
        /// </summary>
        private void LoadConfigLocal()
        {
            List<AdConfigInfo> configInfos = null;

            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (settings != null)
                {
                    if (settings.Contains(ConfigLocalKey))
                    {
                        configInfos = settings[ConfigLocalKey] as List<AdConfigInfo>;
                    }
                }
            }
            catch
            {
            }

            if (configInfos != null)
            {
                foreach (AdConfigInfo info in configInfos)
                {
                    if (info.Type == AdConfigInfo.Type_MsAd)
                    {
                        // "random" counts only as the first entry of its type; the same name later
                        // in the list is added as an ordinary entry. This comparison is
                        // case-sensitive, unlike the name lookup in GetUnitId.
                        if (AdConfigs_msAd.Count == 0 && info.Name == "random")
                        {
                            RandomSelectAdUnit_msAd = true;
                        }
                        else
                        {
                            AdConfigs_msAd.Add(info);
                        }
                    }
                    else if (info.Type == AdConfigInfo.Type_MobFoxAd)
                    {
                        if (AdConfigs_mobFoxAd.Count == 0 && info.Name == "random")
                        {
                            RandomSelectAdUnit_mobFoxAd = true;
                        }
                        else
                        {
                            AdConfigs_mobFoxAd.Add(info);
                        }
                    }
                    else if (info.Type == AdConfigInfo.Type_AdMob)
                    {
                        if (AdConfigs_adMob.Count == 0 && info.Name == "random")
                        {
                            RandomSelectAdUnit_adMob = true;
                        }
                        else
                        {
                            AdConfigs_adMob.Add(info);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// A missing or unparsable timestamp becomes DateTime.MinValue, which forces a download.
        /// Example: with a stored time of 08:00, a check at 19:59 skips the download and one at
        /// 20:01 starts it.
        /// </summary>
        private void LoadConfigRemote()
        {
            string configLocalLastUpdated = null;
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (settings != null)
                {
                    if (settings.Contains(ConfigLocalLastUpdatedKey))
                    {
                        configLocalLastUpdated = settings[ConfigLocalLastUpdatedKey] as string;
                    }
                }
            }
            catch
            {
            }

            DateTime lastUpdated = DateTime.MinValue;
            if (!DateTime.TryParse(configLocalLastUpdated, out lastUpdated))
            {
                lastUpdated = DateTime.MinValue;
            }

            // update config every half day
            TimeSpan timeSpan = new TimeSpan(12, 0, 0);
            if ((lastUpdated + timeSpan) < DateTime.Now)
            {
                // Completion is handled by a static method, so a finished download only updates
                // the settings and never the lists of this instance.
                WebClient wc = new WebClient();
                wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler(wc_DownloadAdsConfigCompleted);
                wc.DownloadStringAsync(new Uri(ConfigRemotePath));
            }
        }

        /// <summary>
        /// Stores the result only when the download finished without cancellation or error. A
        /// deserialization or save exception is swallowed and leaves the previous cache and
        /// timestamp in place.
        /// </summary>
        private static void wc_DownloadAdsConfigCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null && e.Result != null)
            {
                List<AdConfigInfo> configInfos = null;

                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(e.Result));
                using (StreamReader sr = new StreamReader(ms))
                {
                    // Create an XmlSerializer for the type.
                    XmlSerializer serializer = new XmlSerializer(typeof(List<AdConfigInfo>));

                    try
                    {
                        configInfos = serializer.Deserialize(sr) as List<AdConfigInfo>;

                        IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                        if (settings != null)
                        {
                            settings[ConfigLocalKey] = configInfos;
                            // The timestamp is written with the current culture's
                            // DateTime.ToString, which DateTime.TryParse in LoadConfigRemote reads
                            // back.
                            settings[ConfigLocalLastUpdatedKey] = DateTime.Now.ToString();
                            settings.Save();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
