/*
 * Rebuilds Config.xml from the master config when its version or build date differs from the
 * user's settings, carrying the user's values over. The old file is kept as Config-old.xml and the
 * master is written as Config.xml. Each child of the Version and General sections then takes the
 * user's matching value or node. The version fields are reset to the master's, the result is saved
 * again and SettingsHelper reloads it. Any error is logged and the method returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Restreamer
{
    public class UpdateManager
    {
        public static void CheckForRequiredUpgrade()
        {
            try
            {
                Logger.Debug("Checking if upgrade required");
                XmlDocument userSettings = SettingsHelper.GetInstance().GetBackingDocument();
                XmlDocument masterConfig = new XmlDocument();
                masterConfig.Load(SettingsHelper.GetInstance().GetDataDirectory() + "Config-master-dont-edit.xml");
                Logger.Debug("master file is " + SettingsHelper.GetInstance().GetDataDirectory() + "Config-master-dont-edit.xml");

                string usrVersion = userSettings.SelectSingleNode("/Settings/Version/CurrentVersion").InnerText;
                // A missing BuildDate counts as "0" on both sides, so two files without one
                // compare equal on that field.
                String usrBuildDate = "0";
                XmlNode usrBuildDateNode = userSettings.SelectSingleNode("/Settings/Version/BuildDate");
                if (usrBuildDateNode != null) { usrBuildDate = usrBuildDateNode.InnerText; }

                string currentVersion = masterConfig.SelectSingleNode("/Settings/Version/CurrentVersion").InnerText;
                String currentBuildDate = "0";
                XmlNode currentBuildDateNode = masterConfig.SelectSingleNode("/Settings/Version/BuildDate");
                if (currentBuildDateNode != null) { currentBuildDate = currentBuildDateNode.InnerText; }                

                if (usrVersion != currentVersion || usrBuildDate != currentBuildDate)
                {
                    Logger.Info("Updating config.xml...");
                    if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "Config.xml"))
                    {
                        // File.Move fails if the target exists, so any earlier backup is removed
                        // first.
                        if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "Config-old.xml"))
                        {
                            File.Delete(SettingsHelper.GetInstance().GetDataDirectory() + "Config-old.xml");
                        }
                        File.Move(SettingsHelper.GetInstance().GetDataDirectory() + "Config.xml", SettingsHelper.GetInstance().GetDataDirectory() + "Config-old.xml");
                    }
                    // Config.xml holds the plain master copy from here on, so if a later step
                    // throws it stays that way.
                    masterConfig.Save(SettingsHelper.GetInstance().GetDataDirectory() + "Config.xml");

                    foreach (String sectionName in new String[] { "Version", "General" })
                    {
                        Logger.Info("  updating /Settings/" + sectionName + "/*");
                        // Listed up front: a node replaced below leaves the document, and a list
                        // read lazily would stop at it and skip the nodes after it.
                        foreach (XmlNode node in masterConfig.SelectNodes("/Settings/" + sectionName + "/*").Cast<XmlNode>().ToList())
                        {
                            // Nodes are matched by name, plus their first attribute when they have
                            // one. For example, <Item name="x"> looks for
                            // /Settings/General/Item[@name="x"]. An attribute called extensions is
                            // ignored for matching.
                            string attrMatch = "";
                            if (node.Attributes.Count > 0)
                            {
                                String attrName = node.Attributes[0].Name;
                                String attrValue = node.Attributes[0].InnerText;
                                attrMatch = "[@" + attrName + "=\"" + attrValue + "\"]";
                                if (attrName == "extensions") { attrMatch = ""; }
                            }
                            XmlNode oldNode = userSettings.SelectSingleNode("/Settings/" + sectionName + "/" + node.Name + attrMatch);
                            if (oldNode != null)
                            {
                                // When both sides are plain text settings, only the user's text is
                                // copied. Anything with attributes or child elements is swapped
                                // whole for a copy of the user's node, which has to be imported
                                // into the master document first.
                                if (node.ChildNodes.Count == 1 && node.Attributes.Count == 0 && oldNode.Attributes.Count == 0)
                                {
                                    node.InnerText = oldNode.InnerText;
                                    Logger.Info("  setting:/Setting/" + sectionName + "/" + node.Name + ",  value:" + node.InnerText);
                                }
                                else
                                {
                                    Logger.Info("  migrating:/Setting/" + sectionName + "/" + node.Name);
                                    XmlNode importedNode = masterConfig.ImportNode(oldNode, true);
                                    node.ParentNode.ReplaceChild(importedNode, node);
                                    Logger.Debug("  content: \r\n" + importedNode.InnerXml);
                                }
                            }
                        }
                    }
                    // The Version section was just overwritten with the user's old values, so the
                    // master's version is written back. LastNotifiedVersion is set as well, so the
                    // version checker does not announce the version now installed.
                    masterConfig.SelectSingleNode("/Settings/Version/CurrentVersion").InnerText = currentVersion;
                    masterConfig.SelectSingleNode("/Settings/Version/LastNotifiedVersion").InnerText = currentVersion;
                    if (masterConfig.SelectSingleNode("/Settings/Version/BuildDate") != null) { masterConfig.SelectSingleNode("/Settings/Version/BuildDate").InnerText = currentBuildDate; }                    
                    Logger.Debug("Saving: " + SettingsHelper.GetInstance().GetDataDirectory() + "Config.xml");

                    masterConfig.Save(SettingsHelper.GetInstance().GetDataDirectory() + "Config.xml");
                    SettingsHelper.GetInstance().Reload();
                }                
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error checking for upgrade processing: " + e.ToString());
            }
        }
    }
}
