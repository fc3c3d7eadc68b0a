/*
 * Runs transport-stream sources through the StreamsPage into HLS. Each test serves the shared
 * 30-second test stream from a SourceServer, writes streams.xml, shows the page in a host form and
 * presses its buttons by reflection. The tests check the published playlist and segments, statuses
 * and colours, several sources at once, retries of a missing source, per-row start and stop, and
 * auto start. They also check that three folder targets writing at the same time leave nothing
 * behind after Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Restreamer.Tests
{
    public class RestreamTests : ProgramTest, IDisposable
    {
        /// <summary>
        /// Serves the test stream's folder and is disposed after each test.
        /// </summary>
        readonly SourceServer server;

        public RestreamTests()
        {
            string folder = Path.GetDirectoryName(TransportStream.Value);
            server = new SourceServer(folder, FreePort());
            // source.ts is served as live. Files not in Live, such as ends.ts, are requested again
            // after they are read.
            server.Live.Add("source.ts");
            Set("/Settings/General/SegmentCount", "3");
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Each argument is "name file": the name becomes the playlist name, and the file is
        /// appended to the server's URL. The page sits in a shown form, and messages are pumped
        /// once so its handlers run as they do in the program.
        /// </summary>
        StreamsPage ShowPage(params string[] streams)
        {
            File.WriteAllText(DataDirectory + "streams.xml", "<Streams>" + string.Concat(streams.Select(stream =>
                "<Stream><Name>" + stream.Split(' ')[0] + "</Name><URL>" + server.Url + stream.Split(' ')[1] + "</URL></Stream>")) + "</Streams>");
            StreamsPage page = new StreamsPage();
            Form host = new Form();
            host.Controls.Add(page);
            host.Show();
            Application.DoEvents();
            return page;
        }

        static ListViewItem Row(StreamsPage page, int index)
        {
            return Field<ListView>(page, "listViewStreams").Items[index];
        }

        static void StartStop(StreamsPage page)
        {
            Call(page, "buttonStartStop_Click", null, EventArgs.Empty);
        }

        /// <summary>
        /// Target-folder files with the given extension, sorted.
        /// </summary>
        string[] Published(string extension)
        {
            return Directory.GetFiles(targetFolder, "*" + extension).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        [Fact]
        public void TransportStreamIsPublishedAsLiveHlsAndRemovedOnStop()
        {
            StreamsPage page = ShowPage("news.m3u8 source.ts");
            StartStop(page);
            // With 4-second segments, 30 seconds give seven whole segments numbered 0 to 6.
            // Keeping three leaves 4, 5 and 6, so MEDIA-SEQUENCE:4 marks the settled window.
            Assert.True(WaitFor(() => File.Exists(targetFolder + "news.m3u8") && File.ReadAllText(targetFolder + "news.m3u8").Contains("MEDIA-SEQUENCE:4")
                && Row(page, 0).SubItems[2].Text.StartsWith("Running: "), 20));
            Assert.Equal(Color.Green, Row(page, 0).ForeColor);
            Assert.Contains("[STREAMING ACTIVE]", Field<Label>(page, "labelSummary").Text);

            string playlist = File.ReadAllText(targetFolder + "news.m3u8");
            Assert.StartsWith("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:4\n#EXT-X-MEDIA-SEQUENCE:4\n#EXTINF:4.000,\nnews4.ts\n", playlist);
            Assert.Equal(new[] { "news4.ts", "news5.ts", "news6.ts" }, Published(".ts"));
            // ffprobe confirms that the first kept segment holds about four seconds of media.
            Process probe = Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 " + targetFolder + "news4.ts");
            Assert.InRange(double.Parse(probe.StandardOutput.ReadToEnd(), System.Globalization.CultureInfo.InvariantCulture), 3.9, 4.5);

            // Saving the list while streaming keeps the machine awake.
            Call(page, "buttonRemove_Click", null, EventArgs.Empty);
            // SetThreadExecutionState returns the previous flags, so calling it with 0 reads back
            // the state that saving set.
            Assert.Equal(StreamsPage.ES_CONTINUOUS | StreamsPage.ES_SYSTEM_REQUIRED, StreamsPage.SetThreadExecutionState(0));

            StartStop(page);
            // The Stopped status appears at once, but segment removal may lag, hence the wait. The
            // temp folder must also end up empty.
            Assert.Equal("Stopped", Row(page, 0).SubItems[2].Text);
            Assert.True(WaitFor(() => Published(".ts").Length == 0, 5));
            Assert.Empty(Directory.GetFiles(tempFolder));
        }

        [Fact]
        public void TwoSourcesGetTheirOwnPlaylists()
        {
            StreamsPage page = ShowPage("one.m3u8 source.ts", "two.m3u8 source.ts");
            StartStop(page);
            Assert.True(WaitFor(() => File.Exists(targetFolder + "one.m3u8") && File.Exists(targetFolder + "two.m3u8")
                && File.ReadAllText(targetFolder + "one.m3u8").Contains("MEDIA-SEQUENCE:4") && File.ReadAllText(targetFolder + "two.m3u8").Contains("MEDIA-SEQUENCE:4"), 20));
            foreach (string stream in new[] { "one", "two" })
            {
                // Each playlist lists only segments named after its own stream, so two sources
                // reading one file do not mix.
                string[] listed = File.ReadAllLines(targetFolder + stream + ".m3u8").Where(line => !line.StartsWith("#")).ToArray();
                Assert.NotEmpty(listed);
                Assert.All(listed, name => Assert.Matches("^" + stream + "[0-9]+\\.ts$", name));
            }
            StartStop(page);
        }

        [Fact]
        public void StreamsPublishingToOneFolderAtOnceLeaveNoSegmentAfterStop()
        {
            string[] streams = { "eone", "etwo", "ethree" };
            // Three folder targets publish into the same target folder, each from its own thread.
            FolderTargetControl[] targets = streams.Select(stream => new FolderTargetControl()).ToArray();
            System.Threading.Thread[] threads = streams.Select((stream, index) => new System.Threading.Thread(() =>
            {
                string reason;
                targets[index].Start(stream, out reason);
                // Each thread publishes 1000 empty segments and expires the one 20 behind, so
                // about 20 per stream are live at a time while the threads race on the folder.
                for (int segment = 0; segment < 1000; segment++)
                {
                    File.WriteAllText(tempFolder + stream + segment + ".ts", "");
                    targets[index].PublishSegment(tempFolder + stream + segment + ".ts");
                    if (segment >= 20)
                        targets[index].ExpireSegment(stream + (segment - 20) + ".ts");
                }
            })).ToArray();
            Array.ForEach(threads, thread => thread.Start());
            Array.ForEach(threads, thread => thread.Join());
            // Stop is called only after every thread has finished; afterwards no .ts file may
            // remain.
            Array.ForEach(targets, target => target.Stop());
            Assert.Empty(Published(".ts"));
        }

        [Fact]
        public void SourceThatEndsWithAPartialPacketIsFetchedAgainInStep()
        {
            byte[] stream = File.ReadAllBytes(TransportStream.Value);
            // Dropping the last 100 bytes leaves the file ending inside a 188-byte packet: 88
            // bytes into it, if the original holds a whole number of packets.
            File.WriteAllBytes(Path.GetDirectoryName(TransportStream.Value) + "/ends.ts", stream.Take(stream.Length - 100).ToArray());
            StreamsPage page = ShowPage("ends.m3u8 ends.ts");
            StartStop(page);
            // Once the third fetch begins, two passes are cut: seven segments from the first, and
            // eight more from the second only if its packets are read in step.
            Assert.True(WaitFor(() => server.Requests.Count(name => name == "ends.ts") >= 3, 20));
            // The segmenter is reached through the page's only active downloader.
            Segmenter segmenter = Field<Segmenter>(Field<Dictionary<SourceStream, Downloader>>(page, "activeStreams").Values.Single(), "segmenter");
            Assert.InRange(Field<long>(segmenter, "segmentsPublished"), 14, long.MaxValue);
            StartStop(page);
        }

        [Fact]
        public void MissingSourceFailsInRedAndIsRetried()
        {
            StreamsPage page = ShowPage("news.m3u8 missing.ts");
            StartStop(page);
            // Failed appears in red, and the source is requested again without any user action.
            Assert.True(WaitFor(() => Row(page, 0).SubItems[2].Text.StartsWith("Failed: "), 5));
            Assert.Equal(Color.Red, Row(page, 0).ForeColor);
            Assert.True(WaitFor(() => server.Requests.Count(name => name == "missing.ts") >= 2, 8));
            // The disconnection is logged as a SoundHelper.Disconnected call.
            Assert.Contains("SoundHelper.Disconnected(", File.ReadAllText(DataDirectory + "logs/restream.log"));
            StartStop(page);
        }

        [Fact]
        public void ContextMenuStopsAndStartsOneSource()
        {
            StreamsPage page = ShowPage("one.m3u8 source.ts", "two.m3u8 source.ts");
            StartStop(page);
            Dictionary<SourceStream, Downloader> active = Field<Dictionary<SourceStream, Downloader>>(page, "activeStreams");
            // The context menu acts on the selected row. Stopping that row removes its downloader
            // from activeStreams while the other stream keeps running.
            Row(page, 0).Selected = true;
            Call(page, "stopStreamToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.Equal("Stopped", Row(page, 0).SubItems[2].Text);
            Assert.Single(active);
            Assert.True(WaitFor(() => Row(page, 1).SubItems[2].Text.StartsWith("Running"), 20));

            // Starting the same selected row adds its downloader back.
            Call(page, "startStreamToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.Equal(2, active.Count);
            Assert.True(WaitFor(() => Row(page, 0).SubItems[2].Text.StartsWith("Running"), 20));
            StartStop(page);
        }

        [Fact]
        public void AutoStartStartsStreamsAfterTheStart()
        {
            Set("/Settings/General/AutoStartStreams", "true");
            StreamsPage page = ShowPage("news.m3u8 source.ts");
            // With AutoStartStreams on, streaming is not on right after construction but begins
            // within 5 seconds.
            Assert.False(Field<bool>(page, "streaming"));
            Assert.True(WaitFor(() => Field<bool>(page, "streaming"), 5));
            StartStop(page);
        }
    }
}
