/*
 * Feeds hand-built 188-byte transport stream packets straight into a Segmenter. The tests check
 * where it cuts segments, what each segment starts with, how the playlist is written and which
 * segments expire. A last test covers RingBuffer wrap-around.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Restreamer.Tests
{
    public class SegmenterTests : ProgramTest
    {
        const int PmtPid = 0x100;
        const int VideoPid = 0x101;

        /// <summary>
        /// A bare packet with sync byte 0x47, the unit-start flag and the 13-bit PID split across
        /// bytes 1 and 2, and payload only. Every other byte is zero.
        /// </summary>
        static byte[] Packet(int pid, bool unitStart)
        {
            byte[] packet = new byte[188];
            packet[0] = 0x47;
            packet[1] = (byte)((unitStart ? 0x40 : 0) | (pid >> 8));
            packet[2] = (byte)pid;
            packet[3] = 0x10;
            return packet;
        }

        /// <summary>
        /// A PAT packet that points to PmtPid; its section bytes are used as given.
        /// </summary>
        static byte[] Pat()
        {
            byte[] packet = Packet(0, true);
            byte[] section = { 0x00, 0x00, 0xB0, 0x0D, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xE0 | (PmtPid >> 8), PmtPid & 0xFF };
            section.CopyTo(packet, 4);
            return packet;
        }

        /// <summary>
        /// The start of a video PES with its PTS in seconds, a keyframe when randomAccess is set.
        /// </summary>
        static byte[] Video(double seconds, bool randomAccess)
        {
            // PTS runs on a 90 kHz clock, so 0.5 s gives 45000.
            long pts = (long)(seconds * 90000);
            byte[] packet = Packet(VideoPid, true);
            // Adaptation field plus payload. The one-byte adaptation field sets the random access
            // flag for keyframes.
            packet[3] = 0x30;
            packet[4] = 1;
            packet[5] = (byte)(randomAccess ? 0x40 : 0);
            // A video PES header carrying only a PTS; its last five bytes hold the 33-bit PTS with
            // marker bits set.
            byte[] header = { 0, 0, 1, 0xE0, 0, 0, 0x80, 0x80, 5,
                (byte)(0x21 | ((pts >> 29) & 0x0E)), (byte)(pts >> 22), (byte)(((pts >> 14) & 0xFE) | 1), (byte)(pts >> 7), (byte)(((pts << 1) & 0xFE) | 1) };
            header.CopyTo(packet, 6);
            return packet;
        }

        /// <summary>
        /// Each packet is passed as its own 188-byte write.
        /// </summary>
        static void Feed(Segmenter segmenter, params byte[][] packets)
        {
            foreach (byte[] packet in packets)
                segmenter.AddData(packet, 188);
        }

        [Fact]
        public void SegmentsAreCutAtKeyframesAndOpenWithPatAndPmt()
        {
            Segmenter segmenter = new Segmenter(tempFolder + "cut.m3u8", new SourceStream("http://127.0.0.1:9/a.ts", "cut.m3u8", 0));
            Feed(segmenter, Video(0, true), Pat(), Packet(PmtPid, true), Video(0.5, false), Video(1, true));
            Feed(segmenter, Video(5, false), Packet(VideoPid, false), Video(6, true), Pat(), Packet(PmtPid, true), Video(7, false), Video(10, true));

            string playlist = File.ReadAllText(targetFolder + "cut.m3u8");
            // The durations match keyframe gaps. cut0 runs from the keyframe at 1 s to the one at
            // 6 s, which is 5 seconds, and cut1 from 6 s to 10 s, which is 4. The keyframe at 10 s
            // only closes cut1, and TARGETDURATION is the longer 5.
            Assert.Equal("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:5\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:5.000,\ncut0.ts\n#EXTINF:4.000,\ncut1.ts\n", playlist);
            byte[] first = File.ReadAllBytes(targetFolder + "cut0.ts");
            Assert.Equal(5 * 188, first.Length);
            byte[] second = File.ReadAllBytes(targetFolder + "cut1.ts");
            // The second segment opens with a PAT and a PMT ahead of its keyframe, although they
            // were fed after it.
            Assert.Equal(Pat(), second.Take(188));
            Assert.Equal(Packet(PmtPid, true), second.Skip(188).Take(188));
            Assert.Equal(Video(6, true), second.Skip(376).Take(188));
            segmenter.Stop();
        }

        [Fact]
        public void SegmentsPastSegmentCountExpire()
        {
            Set("/Settings/General/SegmentCount", "2");
            Segmenter segmenter = new Segmenter(tempFolder + "few.m3u8", new SourceStream("http://127.0.0.1:9/a.ts", "few.m3u8", 0));
            Feed(segmenter, Pat(), Packet(PmtPid, true));
            // Keyframes every 4 s, from 0 to 16, close few0 to few3. With two kept, few0 and few1
            // expire and the media sequence becomes 2. few4 stays open in the temp folder until
            // Stop removes it.
            for (int second = 0; second <= 16; second += 4)
                Feed(segmenter, Video(second, true));

            Assert.Equal(new[] { "few2.ts", "few3.ts" }, Directory.GetFiles(targetFolder, "*.ts").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("#EXT-X-MEDIA-SEQUENCE:2\n", File.ReadAllText(targetFolder + "few.m3u8"));
            Assert.Equal(new[] { "few4.ts" }, Directory.GetFiles(tempFolder).Select(Path.GetFileName));
            segmenter.Stop();
            Assert.Empty(Directory.GetFiles(tempFolder));
        }

        [Fact]
        public void RingBufferWrapsAroundItsEnd()
        {
            // Capacity is 10. Writing 7 and reading 5 leaves two bytes, and 6 more wrap past the
            // end, which leaves 8 to read and 2 free.
            RingBuffer ring = new RingBuffer(10);
            ring.WriteBinary(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, 7);
            byte[] read = new byte[8];
            ring.ReadBinary(read, 5);
            ring.WriteBinary(new byte[] { 8, 9, 10, 11, 12, 13 }, 6);
            Assert.Equal(8, ring.GetMaxReadSize());
            Assert.Equal(2, ring.GetMaxWriteSize());
            ring.ReadBinary(read, 8);
            Assert.Equal(new byte[] { 6, 7, 8, 9, 10, 11, 12, 13 }, read);
            Assert.Equal(0, ring.GetMaxReadSize());
        }
    }
}
