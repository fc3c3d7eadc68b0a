/*
 * Covers application start-up and settings handling. It checks the first page shown, the saving of
 * window position and size, the config upgrade from an older version, the log level and log
 * rotation, storing the web target and folder, and default values in SettingsHelper. Dispose
 * removes the registry key that the main form writes, so each test starts with no saved geometry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace Restreamer.Tests
{
    public class StartAndSettingsTests : ProgramTest, IDisposable
    {
        public void Dispose()
        {
            // The false argument means no exception if the key was never created, for example when
            // a test did not close a form.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SYVATRA", false);
        }

        [Fact]
        public void StartShowsStreamsPageSavesConfigAndRestoresGeometry()
        {
            RestreamerForm form = new RestreamerForm();
            form.Show();
            // Pumps the message queue so that Load-time work, such as writing Config.xml,
            // completes before the assertions.
            Application.DoEvents();
            Assert.True(File.Exists(DataDirectory + "Config.xml"));
            Assert.IsType<StreamsPage>(Field<Panel>(form, "panelActivePage").Controls[0]);

            // Both event arguments are null because the handler is called directly instead of
            // through a real click.
            Call(form, "labelSettings_Click", null, null);
            SettingsPage settings = (SettingsPage)Field<Panel>(form, "panelActivePage").Controls[0];
            // With no upload method set, the folder target is the one shown.
            Assert.IsType<FolderTargetControl>(Field<Panel>(settings, "panelTarget").Controls[0]);
            Assert.Equal("v1.0.0", Field<Label>(settings, "labelVersion").Text);
            Assert.True(Field<Label>(settings, "labelEvalTimer").Visible);
            // The evaluation countdown starts just under one hour, so its text begins with
            // "00:59:".
            Assert.StartsWith("00:59:", Field<Label>(settings, "labelEvalTimer").Text);

            form.Location = new System.Drawing.Point(70, 60);
            form.Size = new System.Drawing.Size(900, 400);
            form.Close();
            // Closing the form stores the position as "x,y" text in the registry.
            Assert.Equal("70,60", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SYVATRA").GetValue("Position"));

            RestreamerForm again = new RestreamerForm();
            // Geometry is already restored after construction, before Show is called.
            Assert.Equal(new System.Drawing.Point(70, 60), again.Location);
            Assert.Equal(new System.Drawing.Size(900, 400), again.Size);
            again.Dispose();
        }

        [Fact]
        public void UpgradeRebuildsConfigFromMasterKeepingUserValues()
        {
            // A 0.9.0 config that holds user values in Version and General and has no
            // UploadMethod.
            File.WriteAllText(DataDirectory + "Config.xml", "<Settings><Version><CurrentVersion>0.9.0</CurrentVersion>"
                + "<LastNotifiedVersion>0.9.5</LastNotifiedVersion><License>typed</License></Version>"
                + "<General><TempFilesDirectory kept=\"yes\">/user/temp/</TempFilesDirectory><Folder>/user/folder/</Folder><SegmentCount>7</SegmentCount></General></Settings>");
            // The settings singleton still holds the previous file's contents, so it must reload
            // before the upgrade reads it.
            SettingsHelper.GetInstance().Reload();

            UpdateManager.CheckForRequiredUpgrade();

            XmlDocument upgraded = new XmlDocument();
            upgraded.Load(DataDirectory + "Config.xml");
            Assert.Equal("1.0.0", upgraded.SelectSingleNode("/Settings/Version/CurrentVersion").InnerText);
            Assert.Equal("1.0.0", upgraded.SelectSingleNode("/Settings/Version/LastNotifiedVersion").InnerText);
            Assert.Equal("typed", upgraded.SelectSingleNode("/Settings/Version/License").InnerText);
            Assert.Equal("/user/temp/", upgraded.SelectSingleNode("/Settings/General/TempFilesDirectory").InnerText);
            Assert.Equal("/user/folder/", upgraded.SelectSingleNode("/Settings/General/Folder").InnerText);
            // A setting missing from the old file gets its default from the new layout.
            Assert.Equal("FOLDER", upgraded.SelectSingleNode("/Settings/General/UploadMethod").InnerText);
            Assert.Equal(7, SettingsHelper.GetInstance().GetSetting("/Settings/General/SegmentCount", 0));
            // The previous file is kept beside the new one as Config-old.xml.
            Assert.Contains("0.9.0", File.ReadAllText(DataDirectory + "Config-old.xml"));
        }

        [Fact]
        public void LogIsWrittenAtTheConfiguredLevelAndRotated()
        {
            string log = DataDirectory + "logs/level-test.log";
            try
            {
                // At WARN level, Error lines are written and Debug lines are dropped.
                Set("/Settings/General/LogLevel", "WARN");
                Logger.SetLogFileName("logs\\level-test.log");
                Logger.Error("an error line");
                Logger.Debug("a debug line");
                // Setting the same file name again moves the current log to "level-test.log.1" and
                // starts a fresh file. That is why the two earlier lines are looked for in the
                // ".1" file.
                Logger.SetLogFileName("logs\\level-test.log");
                Logger.Error("after rotation");
                // Four threads each write 2000 lines, 8000 in total.
                Thread[] threads = Enumerable.Range(0, 4).Select(n => new Thread(() => { for (int i = 0; i < 2000; i++) Logger.Error("from thread " + n); })).ToArray();
                foreach (Thread thread in threads)
                    thread.Start();
                foreach (Thread thread in threads)
                    thread.Join();

                Assert.Contains("after rotation", ReadShared(log));
                // Each of the 8000 lines must match the whole pattern on its own line. This fails
                // if writes from different threads interleave within a line.
                Assert.Equal(8000, Regex.Matches(ReadShared(log), @"^[-0-9]{10} [:.0-9]{12}\t\[ERROR\]\[[0-9]+\]\tfrom thread [0-3]\r?$", RegexOptions.Multiline).Count);
                string rotated = ReadShared(log + ".1");
                Assert.Contains("[ERROR]", rotated);
                Assert.Contains("an error line", rotated);
                Assert.DoesNotContain("a debug line", rotated);
            }
            finally
            {
                // Restored so later tests log at DEBUG into restream.log, which the version check
                // test reads.
                Set("/Settings/General/LogLevel", "DEBUG");
                Logger.SetLogFileName("logs\\restream.log");
            }
        }

        [Fact]
        public void SettingsPageStoresWebTargetAndFolder()
        {
            RestreamerForm form = new RestreamerForm();
            form.Show();
            Call(form, "labelSettings_Click", null, null);
            SettingsPage settings = (SettingsPage)Field<Panel>(form, "panelActivePage").Controls[0];
            ComboBox webTarget = Field<ComboBox>(settings, "comboBoxTargetPlugin");
            // Index 2 switches the panel to the FTP control and records FTP as the upload method
            // at once, without any save step.
            webTarget.SelectedIndex = 2;
            Assert.IsType<FTPTargetControl>(Field<Panel>(settings, "panelTarget").Controls[0]);
            Assert.Equal("FTP", SettingsHelper.GetInstance().GetSetting("/Settings/General/UploadMethod", ""));
            // Going back to index 0 restores the folder target. Typing into its box follows once
            // the events are pumped.
            webTarget.SelectedIndex = 0;
            Application.DoEvents();
            // The trailing backslash must be stored and reloaded exactly as typed.
            Field<TextBox>(Field<FolderTargetControl>(settings, "folderTargetControl"), "textBoxDirectory").Text = @"/typed/folder\";
            // Leaving the settings page for the streams page saves the folder into Config.xml.
            Call(form, "labelStreams_Click", null, null);
            Assert.Contains("<Folder>/typed/folder\\</Folder>", File.ReadAllText(DataDirectory + "Config.xml"));
            form.Close();

            // Drops the cached settings so the second form reads only what was written to disk.
            SettingsHelper.GetInstance().Reload();
            RestreamerForm again = new RestreamerForm();
            again.Show();
            Call(again, "labelSettings_Click", null, null);
            settings = (SettingsPage)Field<Panel>(again, "panelActivePage").Controls[0];
            Assert.Equal(@"/typed/folder\", Field<TextBox>(Field<FolderTargetControl>(settings, "folderTargetControl"), "textBoxDirectory").Text);
            Assert.Equal("FOLDER", SettingsHelper.GetInstance().GetSetting("/Settings/General/UploadMethod", ""));
            again.Close();
        }

        [Fact]
        public void SettingsFallBackToDefaultsAndCreateMissingPaths()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // A path missing from the file returns the supplied default.
            Assert.Equal("fallback", settings.GetSetting("/Settings/General/Missing", "fallback"));
            Set("/Settings/General/SegmentCount", "twenty");
            // "twenty" cannot be parsed as an int, so the default 20 is returned.
            Assert.Equal(20, settings.GetSetting("/Settings/General/SegmentCount", 20));
            Set("/Settings/General/AutoStartStreams", "True");
            // The stored string "True" parses as a bool.
            Assert.True(settings.GetSetting("/Settings/General/AutoStartStreams", false));

            // Neither Added nor Deeper exists yet; both are created on the way to Count.
            settings.SetSetting("/Settings/Added/Deeper/Count", 5);
            settings.Save();
            settings.Reload();
            Assert.Equal(5, settings.GetSetting("/Settings/Added/Deeper/Count", 0));
        }
    }
}
