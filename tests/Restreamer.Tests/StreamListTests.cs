/*
 * Tests the streams page: adding, editing and removing streams, and importing playlists from a URL
 * or a dropped file. Each test shows a fresh page in its own form. It queues answers for the
 * stream dialog before calling the button handler that opens it, then checks the list rows and
 * streams.xml. A page created later reads the same file, which stands in for a restart.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Restreamer.Tests
{
    public class StreamListTests : ProgramTest
    {
        /// <summary>
        /// Pumping events after Show lets the page run its load logic and fill the list from
        /// streams.xml.
        /// </summary>
        static StreamsPage ShowPage()
        {
            StreamsPage page = new StreamsPage();
            Form host = new Form();
            host.Controls.Add(page);
            host.Show();
            Application.DoEvents();
            return page;
        }

        /// <summary>
        /// Queues the answer before the dialog opens, because the handler that shows it does not
        /// return until the dialog closes. A null url leaves the URL box as the dialog filled it,
        /// as when editing an existing stream.
        /// </summary>
        static void AnswerStreamDialog(string url, string target, int bitrate, string button)
        {
            AnswerNextDialog(dialog =>
            {
                if (url != null)
                    Field<TextBox>(dialog, "textBoxURL").Text = url;
                Field<TextBox>(dialog, "textBoxTarget").Text = target;
                Field<NumericUpDown>(dialog, "numericUpDownBitrate").Value = bitrate;
                Click(dialog, button);
            });
        }

        static ListView Rows(StreamsPage page)
        {
            return Field<ListView>(page, "listViewStreams");
        }

        string StreamsXml()
        {
            return File.ReadAllText(DataDirectory + "streams.xml");
        }

        [Fact]
        public void AddedStreamIsListedSavedAndBackAfterRestart()
        {
            StreamsPage page = ShowPage();
            AnswerStreamDialog("http://127.0.0.1:9/live.ts", "news.m3u8", 800000, "buttonOK");
            Call(page, "buttonAdd_Click", null, EventArgs.Empty);

            // Columns are URL, target name and status. A newly added stream starts as Stopped.
            Assert.Equal(new[] { "http://127.0.0.1:9/live.ts", "news.m3u8", "Stopped" }, new[] { Rows(page).Items[0].Text, Rows(page).Items[0].SubItems[1].Text, Rows(page).Items[0].SubItems[2].Text });
            // The summary includes a trailing space after the count sentence.
            Assert.Equal("1 stream configured. ", Field<Label>(page, "labelSummary").Text);
            Assert.Contains("<PreferredBitrate>800000</PreferredBitrate>", StreamsXml());

            StreamsPage restarted = ShowPage();
            Assert.Equal("news.m3u8", Rows(restarted).Items[0].SubItems[1].Text);
        }

        [Fact]
        public void EditChangesTheStreamOnOkOnly()
        {
            // One stored stream; it is selected before the edit dialog is opened.
            File.WriteAllText(DataDirectory + "streams.xml", "<Streams><Stream><Name>old.m3u8</Name><URL>http://127.0.0.1:9/a.ts</URL></Stream></Streams>");
            StreamsPage page = ShowPage();
            Rows(page).Items[0].Selected = true;

            // Cancel must leave both the row and the file unchanged even though the target box was
            // changed.
            AnswerStreamDialog(null, "cancelled.m3u8", 0, "buttonCancel");
            Call(page, "listViewStreams_DoubleClick", null, EventArgs.Empty);
            Assert.Equal("old.m3u8", Rows(page).Items[0].SubItems[1].Text);

            AnswerStreamDialog(null, "new.m3u8", 0, "buttonOK");
            Call(page, "listViewStreams_DoubleClick", null, EventArgs.Empty);
            Assert.Equal("new.m3u8", Rows(page).Items[0].SubItems[1].Text);
            Assert.Contains("<Name>new.m3u8</Name>", StreamsXml());
            // The URL box was left alone, so the stored URL survives the edit.
            Assert.Contains("<URL>http://127.0.0.1:9/a.ts</URL>", StreamsXml());
        }

        [Fact]
        public void RemovedStreamLeavesListAndFile()
        {
            File.WriteAllText(DataDirectory + "streams.xml", "<Streams><Stream><Name>a.m3u8</Name><URL>http://127.0.0.1:9/a.ts</URL></Stream>"
                + "<Stream><Name>b.m3u8</Name><URL>http://127.0.0.1:9/b.ts</URL></Stream></Streams>");
            StreamsPage page = ShowPage();
            Rows(page).Items[0].Selected = true;
            // The first of the two streams is selected and removed.
            Call(page, "buttonRemove_Click", null, EventArgs.Empty);

            Assert.Single(Rows(page).Items);
            Assert.Equal("b.m3u8", Rows(page).Items[0].SubItems[1].Text);
            Assert.DoesNotContain("a.m3u8", StreamsXml());
        }

        [Fact]
        public void ImportAddsOneStreamPerPlaylistEntry()
        {
            string folder = NewFolder();
            // Three entries. The first has no #EXTINF title, and the second and third have titles
            // with a space and a slash.
            File.WriteAllText(folder + "channels.m3u", "#EXTM3U\r\nhttp://127.0.0.1:9/untitled.m3u8\r\n"
                + "#EXTINF:-1,News One\r\nhttp://127.0.0.1:9/news/index.m3u8\r\n#EXTINF:-1,Sport/2\r\nhttp://127.0.0.1:9/sport.m3u8\r\n");
            // This file lacks the #EXTM3U first line, so importing it must add nothing.
            File.WriteAllText(folder + "plain.m3u", "#EXTINF:-1,Ignored\nhttp://127.0.0.1:9/ignored.m3u8\n");
            using (SourceServer server = new SourceServer(folder, FreePort()))
            {
                StreamsPage page = ShowPage();
                // A playlist URL with an empty target adds one stream per entry and builds each
                // name from its title.
                AnswerStreamDialog(server.Url + "channels.m3u", "", 0, "buttonOK");
                Call(page, "buttonAdd_Click", null, EventArgs.Empty);
                Assert.Equal(3, Rows(page).Items.Count);
                // The untitled entry is named "default.m3u8.m3u8".
                Assert.Equal("default.m3u8.m3u8", Rows(page).Items[0].SubItems[1].Text);
                // "News One" becomes "newsone.m3u8": lower case with the space removed.
                Assert.Equal("newsone.m3u8", Rows(page).Items[1].SubItems[1].Text);
                // "Sport/2" becomes "sport2.m3u8": the slash is dropped.
                Assert.Equal("sport2.m3u8", Rows(page).Items[2].SubItems[1].Text);
                Assert.Contains("http://127.0.0.1:9/sport.m3u8", StreamsXml());

                AnswerStreamDialog(server.Url + "plain.m3u", "", 0, "buttonOK");
                Call(page, "buttonAdd_Click", null, EventArgs.Empty);
                // Still 3, because plain.m3u was rejected.
                Assert.Equal(3, Rows(page).Items.Count);

                DataObject dropped = new DataObject(DataFormats.FileDrop, new[] { folder + "channels.m3u" });
                Call(page, "listViewStreams_DragDrop", null, new DragEventArgs(dropped, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                // Dropping the same local file adds its three entries again, giving 6; existing
                // entries are not merged.
                Assert.Equal(6, Rows(page).Items.Count);
            }
        }
    }
}
