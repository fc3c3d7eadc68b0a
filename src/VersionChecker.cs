/*
 * Checks online, on a background thread, whether a different version is published and tells the
 * main form if so. The singleton is built when the class is first used, and its constructor starts
 * the thread only when OnlineVersionCheck is on. The thread waits five seconds and honours a
 * days-between-checks interval stored as ticks. It then fetches a version XML with a hashed
 * machine id and compares that version with the last one the user was told about.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace Restreamer
{
    public class VersionChecker
    {
        private static VersionChecker singleton = new VersionChecker();

        /// <summary>
        /// Written by the checker thread. It stays false until a check finds a version different
        /// from LastNotifiedVersion.
        /// </summary>
        private bool newVersionAvailable;
        private Thread versionCheckerThread;
        /// <summary>
        /// Empty until a check succeeds, then holds the version read from the online document.
        /// </summary>
        private string currentVersion = "";

        private VersionChecker()
        {
            if (SettingsHelper.GetInstance().GetSetting("/Settings/Version/OnlineVersionCheck", true))
            {
                versionCheckerThread = new Thread(WebUpdaterThread);
                versionCheckerThread.Name = "Online Version Checker Thread";
                versionCheckerThread.IsBackground = true;
                versionCheckerThread.Priority = ThreadPriority.BelowNormal;
                versionCheckerThread.Start();
            }
        }

        public static VersionChecker GetInstance()
        {
            return VersionChecker.singleton;
        }

        public bool NewVersionAvailable()
        {
            return (newVersionAvailable);
        }

        public string CurrentOnlineVersion()
        {
            return (currentVersion);
        }

        /// <summary>
        /// Hashes the ASCII bytes of the input and writes each of the 16 hash bytes as two
        /// uppercase hex digits, giving 32 characters.
        /// </summary>
        public string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            byte[] hash;
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                hash = md5.ComputeHash(inputBytes);
            }

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the serial of the last disk WMI reports with a non-null serial; if the query
        /// throws, the computer name is used instead. Only the hash leaves this method.
        /// </summary>
        private string GetUniqueIdentifier()
        {
            string serial = "";
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia"))
                using (System.Management.ManagementObjectCollection disks = searcher.Get())
                {
                    foreach (System.Management.ManagementObject wmi_HD in disks)
                    {
                        if (wmi_HD["SerialNumber"] != null)
                        {
                            serial = wmi_HD["SerialNumber"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                serial = System.Windows.Forms.SystemInformation.ComputerName;
            }

            return CalculateMD5Hash(serial);
        }

        public void WebUpdaterThread()
        {
            Thread.Sleep(5000);

            SettingsHelper settings = SettingsHelper.GetInstance();
            // The setting is read again after the delay, so turning it off in the meantime cancels
            // the check.
            if (settings.GetSetting("/Settings/Version/OnlineVersionCheck", true))
            {
                Logger.Info("Checking online for updated versions...");
                try
                {
                    DateTime lastChecked = DateTime.MinValue;
                    try
                    {
                        string lastCheckedValue = settings.GetSetting("/Settings/Version/LastChecked", "0");
                        // LastChecked holds DateTime ticks. An unreadable value leaves MinValue,
                        // so the check runs.
                        lastChecked = new DateTime(long.Parse(lastCheckedValue));
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error parsing LastChecked setting: " + e.ToString());
                    }

                    int daysBetweenChecks = settings.GetSetting("/Settings/Version/DaysBetweenChecks", 0);
                    // With the default of 0 days the check runs on every start. With 7 it runs
                    // only when the last check is more than a week old.
                    if (lastChecked.AddDays(daysBetweenChecks) < DateTime.Now)
                    {
                        string fileurl = "http://www.updates.example/version.xml";
                        if (fileurl.ToLower().StartsWith("http"))
                        {
                            Logger.Info("Web@1");
                            XmlDocument webUpdateDoc = new XmlDocument();
                            // The ticks parameter makes each request URL distinct, so a cache
                            // cannot return an older document.
                            webUpdateDoc.Load(fileurl + "?ts=" + DateTime.Now.Ticks + "&id=" + GetUniqueIdentifier() + "&current=" + settings.GetSetting("/Settings/Version/CurrentVersion", "0.0.1"));
                            Logger.Info("Online check reports version info:\r\n" + webUpdateDoc.InnerXml);
                            string onlineCurrentVersion = webUpdateDoc.SelectSingleNode("/version/component").Attributes.GetNamedItem("version").InnerText;
                            string lastNotifiedVersion = settings.GetSetting("/Settings/Version/LastNotifiedVersion", "0.0.1");
                            // A stored "none" is replaced by the installed version, so only an
                            // online version different from the installed one counts as new.
                            if (lastNotifiedVersion == "none")
                            {
                                lastNotifiedVersion = settings.GetSetting("/Settings/Version/CurrentVersion", "0.0.1");
                            }
                            Logger.Info("current online version: " + onlineCurrentVersion);
                            Logger.Info("last notified version: " + lastNotifiedVersion);
                            currentVersion = onlineCurrentVersion;
                            // Any difference counts, not only a higher version.
                            // LastNotifiedVersion is saved before the form is notified, so the
                            // same version is announced only once.
                            if (onlineCurrentVersion != lastNotifiedVersion)
                            {
                                newVersionAvailable = true;
                                settings.SetSetting("/Settings/Version/LastNotifiedVersion", onlineCurrentVersion);
                                settings.Save();
                                RestreamerForm.GetInstance().NotifyUserOfNewVersion();
                            }
                            settings.SetSetting("/Settings/Version/LastChecked", DateTime.Now.Ticks.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error check for new versions: " + e.ToString());
                }
            }
        }
    }
}
