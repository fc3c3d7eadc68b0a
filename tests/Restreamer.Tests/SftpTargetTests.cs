/*
 * Exercises the SFTP upload target against a local SSH server: loading and saving its settings
 * boxes, the connection test, publishing and expiring segments, and recovery after the SSH session
 * is killed. The constructor points every test at the same host, account and remote folder, then
 * empties that folder. Tests read the published files directly from the local disk because the
 * server and the test share one machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Renci.SshNet;
using Xunit;

namespace Restreamer.Tests
{
    /// <summary>
    /// Against the sshd that .ci/run starts: 127.0.0.1:2222, the user restreamer/restreamer,
    /// publishing into /home/restreamer/hls.
    /// </summary>
    public class SftpTargetTests : ProgramTest
    {
        /// <summary>
        /// Remote publish folder, read here as a local path. The trailing slash lets file names be
        /// appended directly.
        /// </summary>
        const string Directory = "/home/restreamer/hls/";

        /// <summary>
        /// xUnit builds a new instance for each test, so these settings and the folder wipe run
        /// before every test. Stale segments from an earlier run therefore cannot satisfy a later
        /// assertion.
        /// </summary>
        public SftpTargetTests()
        {
            Set("/Settings/General/SFTPHost", "127.0.0.1");
            Set("/Settings/General/SFTPPort", "2222");
            Set("/Settings/General/SFTPUsername", "restreamer");
            Set("/Settings/General/SFTPPassword", "restreamer");
            Set("/Settings/General/SFTPDirectory", Directory);
            foreach (string file in System.IO.Directory.GetFiles(Directory))
                File.Delete(file);
        }

        [Fact]
        public void SettingsBoxesLoadAndSave()
        {
            SettingsPage page;
            // Index 1 selects the SFTP control among the web targets. The page is returned as well
            // so the test can save it.
            UserControl sftp = ShowWebTarget(1, out page);
            Assert.Equal("127.0.0.1", Field<TextBox>(sftp, "textBoxAddress").Text);
            // The port was stored as the string "2222" and must come back as the numeric box
            // value.
            Assert.Equal(2222, Field<NumericUpDown>(sftp, "numericUpDownPort").Value);
            Assert.Equal(Directory, Field<TextBox>(sftp, "textBoxDirectory").Text);
            Field<TextBox>(sftp, "textBoxPassword").Text = "changed";
            page.SaveSettings();
            // Only the edited password is checked, proving that SaveSettings writes the box's text
            // back to Config.xml.
            Assert.Contains("<SFTPPassword>changed</SFTPPassword>", File.ReadAllText(DataDirectory + "Config.xml"));
        }

        [Fact]
        public void TestConnectionReportsEachOutcome()
        {
            SettingsPage page;
            // The helper runs the connection test under four conditions and returns the messages
            // in this order: valid settings, a folder that does not exist on the server, a failed
            // connection, and an empty host.
            string[] outcomes = TestConnectionOutcomes(ShowWebTarget(1, out page), "/home/restreamer/missing/");
            Assert.Equal("Test Passed: Successfully connected to 127.0.0.1 using SFTP, and confirmed " + Directory + " directory exists.", outcomes[0]);
            Assert.Contains("unable to locate specified directory", outcomes[1]);
            Assert.Contains("Unable to connect", outcomes[2]);
            Assert.Contains("Hostname not specified", outcomes[3]);
        }

        [Fact]
        public void StoppingOneStreamRemovesOnlyItsSegments()
        {
            Set("/Settings/General/UploadMethod", "SFTP");
            // With three segments kept, a playlist that lists segment 6 must already have dropped
            // segments 0 to 3. This leaves exactly 4, 5 and 6 on the server.
            Set("/Settings/General/SegmentCount", "3");
            SourceServer server, otherServer;
            TSDownloader downloader = StartTransportStream("sftp.m3u8", out server);
            // The second stream uploads to the same remote folder under the prefix "other".
            // Stopping one stream can then be checked against files it must not touch.
            TSDownloader other = StartSecondTransportStream(downloader, "other.m3u8", out otherServer);
            using (server)
            using (otherServer)
            {
                Func<string, bool> listsSixth = name => File.Exists(Directory + name + ".m3u8") && File.ReadAllText(Directory + name + ".m3u8").Contains(name + "6.ts");
                // Up to 20 seconds is allowed because both streams must download and upload seven
                // segments each.
                Assert.True(WaitFor(() => listsSixth("sftp") && listsSixth("other"), 20));
                Assert.Equal(new[] { "sftp.m3u8", "sftp4.ts", "sftp5.ts", "sftp6.ts" }, Published(Directory, "sftp"));
                downloader.Stop();
                // Stopping deletes the stream's segments but leaves its playlist on the server.
                Assert.True(WaitFor(() => Published(Directory, "sftp").SequenceEqual(new[] { "sftp.m3u8" }), 5));
                // Checked right after the first stream stops, before the second stream stops: its
                // segments must still be present.
                Assert.Equal(new[] { "other.m3u8", "other4.ts", "other5.ts", "other6.ts" }, Published(Directory, "other"));
                other.Stop();
                Assert.True(WaitFor(() => Published(Directory, "other").SequenceEqual(new[] { "other.m3u8" }), 5));
            }
        }

        [Fact]
        public void PublishingReconnectsToTheSameServerAfterTheSessionDrops()
        {
            SFTPTargetControl sftp = new SFTPTargetControl();
            string reason;
            Assert.True(sftp.Start("reconnect", out reason));
            // Kills the server-side session processes for the account. The client's connection
            // drops without the control being told.
            Run("pkill", "-f \"sshd: restreamer\"").WaitForExit();
            // Waits until the client itself notices the dead session, so the publish below really
            // has to reconnect.
            Assert.True(WaitFor(() => !Field<SftpClient>(sftp, "sftp").IsConnected, 5));

            string file = NewFolder() + "reconnect0.ts";
            File.WriteAllText(file, "segment");
            // 7 is the byte length of "segment". The assertion shows the whole file went up over
            // the new session.
            Assert.Equal(7, sftp.PublishSegment(file));
            Assert.Equal("segment", File.ReadAllText(Directory + "reconnect0.ts"));

            sftp.ExpireSegment(file);
            Assert.False(File.Exists(Directory + "reconnect0.ts"));
            // Expiring a segment must also drop its entry from the temp file list. Entries use the
            // form SFTP:name:remote path.
            Assert.DoesNotContain("SFTP:reconnect:" + Directory + "reconnect0.ts", TempFileManager.GetInstance().GetTempFileList());
            sftp.Stop();
        }

        [Fact]
        public void NestedRelativePathsCreateTheirFolders()
        {
            SFTPTargetControl sftp = new SFTPTargetControl();
            string reason;
            Assert.True(sftp.Start("nested", out reason));
            string file = NewFolder() + "x.ts";
            File.WriteAllText(file, "segment");
            // The relative path uses Windows separators and a leading ".\"; it must land at
            // outer/inner/x.ts under the publish folder. The two missing folders are created along
            // the way.
            Assert.Equal(7, sftp.PublishFile(file, @".\outer\inner\x.ts"));
            Assert.Equal("segment", File.ReadAllText(Directory + "outer/inner/x.ts"));
            sftp.Stop();
        }
    }
}
