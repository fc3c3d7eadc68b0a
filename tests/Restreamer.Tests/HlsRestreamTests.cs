/*
 * Drives the HLS path of the restreamer end to end. ffmpeg makes live or finished HLS sources, and
 * a SourceServer serves their folder over loopback HTTP. Either the StreamsPage or an
 * M3U8Downloader then copies them into the target folder that ProgramTest sets up. The tests check
 * which segments are published, how the copied playlist is numbered, which master variant is
 * chosen, recovery after the source vanishes, and that stopping removes every published segment.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Restreamer.Tests
{
    public class HlsRestreamTests : ProgramTest
    {
        /// <summary>
        /// Shared ffmpeg input and encoder options. -g 25 at 25 fps gives a keyframe every second,
        /// so each 1-second HLS segment can start on one. The trailing space lets callers append
        /// output options directly.
        /// </summary>
        const string TestSource = "-loglevel error -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine -c:v libx264 -g 25 -c:a aac -f hls -hls_time 1 ";

        /// <summary>
        /// A finished master playlist with two variants of 300 and 800 kbit/s, four segments each.
        /// </summary>
        static readonly Lazy<string> variants = new Lazy<string>(() =>
        {
            string folder = NewFolder();
            // Built once and shared by every test in the class. %v is the variant index and %d the
            // segment number, so -t 4 with -hls_time 1 yields seg_0_0 to seg_0_3 for the 300k
            // variant and seg_1_0 to seg_1_3 for the 800k one. WaitForExit makes the folder
            // complete before any test serves it.
            Run("ffmpeg", "-loglevel error -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine -t 4 -map 0:v -map 1:a -map 0:v -map 1:a "
                + "-c:v libx264 -g 25 -c:a aac -b:v:0 300k -b:v:1 800k -f hls -hls_time 1 -hls_list_size 0 -var_stream_map \"v:0,a:0 v:1,a:1\" "
                + "-master_pl_name master.m3u8 -hls_segment_filename " + folder + "seg_%v_%d.ts " + folder + "v%v.m3u8").WaitForExit();
            return folder;
        });

        /// <summary>
        /// Names of the segments now in the target folder, sorted so they compare with expected
        /// lists.
        /// </summary>
        string[] Published()
        {
            return Directory.GetFiles(targetFolder, "*.ts").Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        /// <summary>
        /// A playlist's segment URIs: every line that is neither blank nor a tag.
        /// </summary>
        static string[] Listed(string playlist)
        {
            return File.ReadAllLines(playlist).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray();
        }

        [Fact]
        public void LiveHlsSourceIsFollowedAndRemovedOnStop()
        {
            // The program keeps three segments. The source also slides a window of three with
            // delete_segments, so old source segments vanish while the copy runs.
            Set("/Settings/General/SegmentCount", "3");
            string folder = NewFolder();
            // -re makes ffmpeg write in real time, so the playlist stays live for up to 60
            // seconds.
            Process ffmpeg = Run("ffmpeg", "-re " + TestSource + "-t 60 -hls_list_size 3 -hls_flags delete_segments " + folder + "live.m3u8");
            try
            {
                using (SourceServer server = new SourceServer(folder, FreePort()))
                {
                    // The stream list is written only after ffmpeg has produced its playlist, so
                    // the first fetch finds it.
                    Assert.True(WaitFor(() => File.Exists(folder + "live.m3u8"), 10));
                    File.WriteAllText(DataDirectory + "streams.xml", "<Streams><Stream><Name>news.m3u8</Name><URL>" + server.Url + "live.m3u8</URL></Stream></Streams>");
                    StreamsPage page = new StreamsPage();
                    Form host = new Form();
                    host.Controls.Add(page);
                    host.Show();
                    Call(page, "buttonStartStop_Click", null, EventArgs.Empty);
                    ListViewItem row = Field<ListView>(page, "listViewStreams").Items[0];
                    // Right after Start, the status column shows Connecting in orange, before any
                    // segment arrives.
                    Assert.Equal("Connecting", row.SubItems[2].Text);
                    Assert.Equal(Color.Orange, row.ForeColor);

                    // A Running status together with exactly three published segments shows the
                    // SegmentCount limit is applied.
                    Assert.True(WaitFor(() => row.SubItems[2].Text.StartsWith("Running: ") && Published().Length == 3, 15));
                    Assert.Equal(Color.Green, row.ForeColor);
                    string playlist = File.ReadAllText(targetFolder + "news.m3u8");
                    string first = Listed(targetFolder + "news.m3u8")[0];
                    Assert.Matches("^live[0-9]+\\.ts$", first);
                    Assert.Equal(Published(), Listed(targetFolder + "news.m3u8").OrderBy(name => name));
                    // Source names such as liveN.ts are kept, and the media sequence equals the N
                    // of the first listed segment; for live12.ts, Substring(4, 9 - 7) gives 12.
                    Assert.Contains("#EXT-X-MEDIA-SEQUENCE:" + first.Substring(4, first.Length - 7) + "\n", playlist);
                    // As the source moves on, the first published segment is expired from the
                    // target.
                    Assert.True(WaitFor(() => !Published().Contains(first), 10));

                    Call(page, "buttonStartStop_Click", null, EventArgs.Empty);
                    Assert.True(WaitFor(() => Published().Length == 0, 5));
                }
            }
            finally
            {
                // Killed even when an assert fails, so ffmpeg does not outlive the test.
                ffmpeg.Kill();
            }
        }

        [Fact]
        public void MasterPlaylistVariantIsChosenByPreferredBitrate()
        {
            using (SourceServer server = new SourceServer(variants.Value, FreePort()))
            {
                // The two bitrates pick different variants: 0 takes the 300k one (seg_0_*), while
                // 900000 is nearest to 800k (seg_1_*).
                foreach (int bitrate in new[] { 0, 900000 })
                {
                    M3U8Downloader downloader = new M3U8Downloader(new SourceStream(server.Url + "master.m3u8", "pick.m3u8", bitrate));
                    downloader.Start();
                    Assert.True(WaitFor(() => Published().Length == 4, 10));
                    // Only the chosen variant's four segments are published, under their source
                    // names.
                    Assert.Equal(Enumerable.Range(0, 4).Select(n => "seg_" + (bitrate == 0 ? 0 : 1) + "_" + n + ".ts"), Published());
                    // The folder target rewrites the playlist in place, so a read can meet it empty.
                    Assert.True(WaitFor(() => File.ReadAllText(targetFolder + "pick.m3u8").Replace(".000,", ".000000,").Contains("#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:1.000000,\nseg_"), 5));
                    // Requests for v0.m3u8 or v1.m3u8 keep arriving, which shows the variant
                    // playlist is reloaded, not read once.
                    Assert.True(WaitFor(() => server.Requests.Count(name => name.StartsWith("v")) >= 4, 5));
                    downloader.Stop();
                    // Stop clears the folder, so the next bitrate starts from an empty target.
                    Assert.True(WaitFor(() => Published().Length == 0, 5));
                }
                // Across both runs each segment file was requested exactly once: nothing is
                // fetched twice, and the two bitrates share no segment.
                Assert.All(server.Requests.Where(name => name.EndsWith(".ts")).GroupBy(name => name), requests => Assert.Single(requests));
            }
        }

        [Fact]
        public void RenumberedSegmentsTakeTheProgramsNamesAndNumbers()
        {
            // With renumbering on, segments take the stream name without its extension and are
            // counted from 0, and the media sequence follows.
            Set("/Settings/General/RenumberSegments", "true");
            using (SourceServer server = new SourceServer(variants.Value, FreePort()))
            {
                // The variant playlist is given directly, so no master playlist is resolved.
                M3U8Downloader downloader = new M3U8Downloader(new SourceStream(server.Url + "v1.m3u8", "own.m3u8", 0));
                downloader.Start();
                Assert.True(WaitFor(() => Published().Length == 4, 10));
                Assert.Equal(new[] { "own0.ts", "own1.ts", "own2.ts", "own3.ts" }, Published());
                Assert.Contains("#EXT-X-MEDIA-SEQUENCE:0\n", File.ReadAllText(targetFolder + "own.m3u8"));
                downloader.Stop();
            }
        }

        [Fact]
        public void SourceThatDisappearsFailsAndResumes()
        {
            string folder = NewFolder();
            // A live playlist with no end tag that lists one segment.
            string playlist = "#EXTM3U\n#EXT-X-TARGETDURATION:1\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:1.0,\nseg_0_0.ts\n";
            File.WriteAllText(folder + "live.m3u8", playlist);
            foreach (string segment in new[] { "seg_0_0.ts", "seg_0_1.ts" })
                File.Copy(variants.Value + segment, folder + segment);
            // The port is chosen before any server exists, so the downloader's URL points at both
            // servers in turn.
            int port = FreePort();
            M3U8Downloader downloader = new M3U8Downloader(new SourceStream("http://127.0.0.1:" + port + "/live.m3u8", "gone.m3u8", 0));
            SourceServer server = new SourceServer(folder, port);
            downloader.Start();
            // The status reports how many segments have been seen.
            Assert.True(WaitFor(() => downloader.GetStatus().StartsWith("Running: 1 segments"), 10));
            // Removing the server makes the next reload fail.
            server.Dispose();
            Assert.True(WaitFor(() => downloader.GetStatus().StartsWith("Failed: "), 5));

            // The playlist gains seg_0_1 before a new server comes up on the same port. The
            // downloader recovers by itself, without a restart.
            File.WriteAllText(folder + "live.m3u8", playlist + "#EXTINF:1.0,\nseg_0_1.ts\n");
            using (new SourceServer(folder, port))
                Assert.True(WaitFor(() => downloader.GetStatus().StartsWith("Running: 2 segments"), 10));
            Assert.Contains("seg_0_1.ts", File.ReadAllText(targetFolder + "gone.m3u8"));
            downloader.Stop();
        }

        [Fact]
        public void VariantNearestTheBitrateIsResolvedAgainstTheMaster()
        {
            // The first variant's AVERAGE-BANDWIDTH of 5000000 would be nearer to 9000000 than
            // 2500000 is. Because top.m3u8 still wins below, distance is measured on BANDWIDTH.
            string master = "#EXTM3U\n#EXT-X-STREAM-INF:AVERAGE-BANDWIDTH=5000000,BANDWIDTH=400000\nlow/index.m3u8\n"
                + "#EXT-X-STREAM-INF:BANDWIDTH=1200000,RESOLUTION=1280x720\nhttp://127.0.0.2/high.m3u8\n"
                + "#EXT-X-STREAM-INF:BANDWIDTH=2500000\n/top.m3u8\n";
            // With 0, the 400000 variant is chosen; it is the first and lowest here. Its relative
            // URI is resolved against the master's folder.
            Assert.Equal("http://127.0.0.1/live/low/index.m3u8", M3U8Downloader.ChooseVariant(master, "http://127.0.0.1/live/master.m3u8", 0));
            // 600000 is 200000 from 400000 and 600000 from 1200000, so the low variant wins.
            Assert.Equal("http://127.0.0.1/live/low/index.m3u8", M3U8Downloader.ChooseVariant(master, "http://127.0.0.1/live/master.m3u8", 600000));
            // 1000000 is 200000 from 1200000. An absolute URI on another host is kept as it is.
            Assert.Equal("http://127.0.0.2/high.m3u8", M3U8Downloader.ChooseVariant(master, "http://127.0.0.1/live/master.m3u8", 1000000));
            // A root-relative URI keeps only the master's scheme and host.
            Assert.Equal("http://127.0.0.1/top.m3u8", M3U8Downloader.ChooseVariant(master, "http://127.0.0.1/live/master.m3u8", 9000000));
        }
    }
}
