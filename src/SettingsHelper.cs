using System;
using System.IO;
using System.Xml;

namespace Restreamer
{
    /// <summary>
    /// Process-wide settings kept in Config.xml in the data directory, reached through GetInstance.
    /// Until Config.xml exists the master file's content is used, so Save writes a complete file.
    /// Downloader and version-check threads read settings while the window saves them, so every
    /// access takes the same lock.
    /// </summary>
    public class SettingsHelper
    {
        private static SettingsHelper singleton = new SettingsHelper();

        private XmlDocument doc;
        private string dataDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private SettingsHelper()
        {
            if (!dataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                dataDirectory += Path.DirectorySeparatorChar;

            Reload();
        }

        public static SettingsHelper GetInstance()
        {
            return SettingsHelper.singleton;
        }

        /// <summary>
        /// The program's own folder, ending with a separator so file names can be appended.
        /// </summary>
        public string GetDataDirectory()
        {
            return dataDirectory;
        }

        public XmlDocument GetBackingDocument()
        {
            return doc;
        }

        public void Reload()
        {
            lock (this)
            {
                string configFile = dataDirectory + "Config.xml";
                XmlDocument loaded = new XmlDocument();
                loaded.Load(File.Exists(configFile) ? configFile : dataDirectory + "Config-master-dont-edit.xml");
                doc = loaded;
            }
        }

        public void Save()
        {
            lock (this)
            {
                doc.Save(dataDirectory + "Config.xml");
            }
        }

        public string GetSetting(string xpath, string defaultValue)
        {
            lock (this)
            {
                XmlNode node = doc.SelectSingleNode(xpath);
                return node == null ? defaultValue : node.InnerText;
            }
        }

        public bool GetSetting(string xpath, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetSetting(xpath, ""), out value) ? value : defaultValue;
        }

        public int GetSetting(string xpath, int defaultValue)
        {
            int value;
            return int.TryParse(GetSetting(xpath, ""), out value) ? value : defaultValue;
        }

        /// <summary>
        /// Creates any missing element along a simple path such as /Settings/General/Folder.
        /// </summary>
        public void SetSetting(string xpath, string value)
        {
            lock (this)
            {
                XmlNode node = doc;
                foreach (string name in xpath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    node = node.SelectSingleNode(name) ?? node.AppendChild(doc.CreateElement(name));
                }
                node.InnerText = value;
            }
        }

        public void SetSetting(string xpath, bool value)
        {
            SetSetting(xpath, value.ToString());
        }

        public void SetSetting(string xpath, int value)
        {
            SetSetting(xpath, value.ToString());
        }
    }
}
