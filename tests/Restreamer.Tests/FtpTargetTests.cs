/*
 * The constructor empties the served hls folder and stores FTP connection settings, so the
 * settings page, the FTP control and the Segmenter it feeds all read the same values. Uploads are
 * then checked by reading the server's root as local files, with WaitFor used where a result may
 * appear only after a delay.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Restreamer.Tests
{
    /// <summary>
    /// Against the FTP server that .ci/run starts: 127.0.0.1:2121, restreamer/restreamer, its root
    /// /tmp/restreamer-ftp.
    /// </summary>
    public class FtpTargetTests : ProgramTest
    {
        const string Root = "/tmp/restreamer-ftp";

        public FtpTargetTests()
        {
            // Emptying the folder first means Published sees only what the running test uploads.
            Directory.CreateDirectory(Root + "/hls");
            foreach (string file in Directory.GetFiles(Root + "/hls"))
                File.Delete(file);
            Set("/Settings/General/FTPHost", "127.0.0.1");
            Set("/Settings/General/FTPPort", "2121");
            Set("/Settings/General/FTPUsername", "restreamer");
            Set("/Settings/General/FTPPassword", "restreamer");
            Set("/Settings/General/FTPDirectory", "/hls/");
        }

        [Fact]
        public void SettingsBoxesLoadAndSave()
        {
            SettingsPage page;
            UserControl ftp = ShowWebTarget(2, out page);
            Assert.Equal("127.0.0.1", Field<TextBox>(ftp, "textBoxAddress").Text);
            Assert.Equal(2121, Field<NumericUpDown>(ftp, "numericUpDownPort").Value);
            Assert.Equal("/hls/", Field<TextBox>(ftp, "textBoxDirectory").Text);
            Field<TextBox>(ftp, "textBoxUsername").Text = "someone";
            page.SaveSettings();
            Assert.Contains("<FTPUsername>someone</FTPUsername>", File.ReadAllText(DataDirectory + "Config.xml"));
        }

        [Fact]
        public void TestConnectionReportsEachOutcome()
        {
            SettingsPage page;
            string[] outcomes = TestConnectionOutcomes(ShowWebTarget(2, out page), "/missing/");
            Assert.StartsWith("Test Passed", outcomes[0]);
            Assert.Contains("unable to locate specified directory", outcomes[1]);
            Assert.Contains("Unable to connect", outcomes[2]);
            Assert.Contains("Hostname not specified", outcomes[3]);
        }

        [Fact]
        public void StoppingOneStreamRemovesOnlyItsSegmentsAndDisconnects()
        {
            Set("/Settings/General/UploadMethod", "FTP");
            // With a count of 3 only the newest three segments stay listed: once segment 6 is
            // published, 0 to 3 have been expired, leaving 4, 5 and 6 on the server.
            Set("/Settings/General/SegmentCount", "3");
            SourceServer server, otherServer;
            TSDownloader downloader = StartTransportStream("ftp.m3u8", out server);
            TSDownloader other = StartSecondTransportStream(downloader, "other.m3u8", out otherServer);
            using (server)
            using (otherServer)
            {
                Func<string, bool> listsSixth = name => File.Exists(Root + "/hls/" + name + ".m3u8") && File.ReadAllText(Root + "/hls/" + name + ".m3u8").Contains(name + "6.ts");
                Assert.True(WaitFor(() => listsSixth("ftp") && listsSixth("other"), 20));
                Assert.Equal(new[] { "ftp.m3u8", "ftp4.ts", "ftp5.ts", "ftp6.ts" }, Published(Root + "/hls", "ftp"));
                // The target is read before Stop so its ftp field can still be watched afterwards;
                // the field turning null is what this test takes as the connection being closed.
                object target = Field<object>(Field<Segmenter>(downloader, "segmenter"), "target");
                downloader.Stop();
                Assert.True(WaitFor(() => Field<object>(target, "ftp") == null, 5));
                // Only the playlist stays after stopping, while the other stream's files on the
                // same server are untouched.
                Assert.Equal(new[] { "ftp.m3u8" }, Published(Root + "/hls", "ftp"));
                Assert.Equal(new[] { "other.m3u8", "other4.ts", "other5.ts", "other6.ts" }, Published(Root + "/hls", "other"));
                other.Stop();
                Assert.True(WaitFor(() => Published(Root + "/hls", "other").SequenceEqual(new[] { "other.m3u8" }), 5));
            }
        }

        [Fact]
        public void UploadDirectoryGetsItsSeparatorAndNestedFoldersAreCreated()
        {
            // Stored without a trailing slash here; GetM3U8Path below must still return it with
            // one.
            Set("/Settings/General/FTPDirectory", "/hls");
            FTPTargetControl ftp = new FTPTargetControl();
            string reason;
            Assert.True(ftp.Start("nested", out reason));
            Assert.Equal("/hls/", ftp.GetM3U8Path());
            string file = NewFolder() + "x.ts";
            File.WriteAllText(file, "segment");
            // The relative path has a leading ".\" and backslashes, yet the file must land at
            // outer/inner/x.ts, so separators are converted and both folders created.
            ftp.PublishFile(file, @".\outer\inner\x.ts");
            Assert.True(WaitFor(() => File.ReadAllText(Root + "/hls/outer/inner/x.ts") == "segment", 5));
            ftp.Stop();
        }

        [Fact]
        public void StartRightAfterStopPublishesOnItsOwnConnection()
        {
            FTPTargetControl ftp = new FTPTargetControl();
            string reason;
            Assert.True(ftp.Start("first", out reason));
            ftp.Stop();
            Assert.True(ftp.Start("second", out reason));
            // Time for the first Stop's cleanup to disconnect, had Start not waited for it.
            System.Threading.Thread.Sleep(1000);
            string file = NewFolder() + "second0.ts";
            File.WriteAllText(file, "segment");
            // 7 is the byte count of "segment", the figure the Segmenter adds to its published
            // total.
            Assert.Equal(7, ftp.PublishSegment(file));
            ftp.Stop();
        }
    }
}
