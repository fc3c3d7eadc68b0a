using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Restreamer
{
    /// <summary>
    /// Cuts a transport stream into HLS segments at keyframes, or takes segments already cut, and
    /// publishes them with a live playlist through the target chosen on the Settings page.
    /// </summary>
    class Segmenter
    {
        /// <summary>
        /// Seconds a segment runs at least before the next keyframe begins a new one.
        /// </summary>
        const int targetDuration = 4;

        class Segment
        {
            public string file;
            public double duration;
            public long sequence;
        }

        SourceStream source;
        string directory;
        /// <summary>
        /// The playlist's path without its extension: segments are this plus a number plus ".ts".
        /// </summary>
        string segmentBase;
        BaseStreamTarget target;
        string targetError = "";
        int segmentCount;
        bool renumber;
        bool stopped;
        Queue<Segment> published = new Queue<Segment>();
        long segmentNumber;
        long segmentsPublished;
        long bytesPublished;
        double lastDuration;

        byte[] pat;
        byte[] pmt;
        int pmtPid = -1;
        FileStream current;
        string currentFile;
        long segmentStartPts;

        public Segmenter(string m3u8Path, SourceStream source)
        {
            this.source = source;
            directory = m3u8Path.Substring(0, m3u8Path.Length - Path.GetFileName(m3u8Path).Length);
            segmentBase = directory + Path.GetFileNameWithoutExtension(m3u8Path);

            SettingsHelper settings = SettingsHelper.GetInstance();
            segmentCount = settings.GetSetting("/Settings/General/SegmentCount", 20);
            renumber = settings.GetSetting("/Settings/General/RenumberSegments", false);

            // A new target per stream: the Settings page's controls stay the settings UI.
            string uploadMethod = settings.GetSetting("/Settings/General/UploadMethod", "FOLDER");
            if (uploadMethod == "SFTP")
                target = new SFTPTargetControl();
            else if (uploadMethod == "FTP")
                target = new FTPTargetControl();
            else
                target = new FolderTargetControl();

            string reason;
            if (!target.Start(source.target, out reason))
            {
                targetError = "Target failed: " + reason + " ";
                Logger.Error("Unable to start publishing " + source.target + ": " + reason);
            }
        }

        /// <summary>
        /// Takes one 188-byte transport packet. A segment begins at a video PES start whose
        /// random-access flag is set once the current one has run targetDuration seconds, and
        /// opens with the latest PAT and PMT so it plays on its own.
        /// </summary>
        public void AddData(byte[] packet, int length)
        {
            lock (this)
            {
                if (stopped || packet[0] != 0x47)
                    return;

                int pid = ((packet[1] & 0x1F) << 8) | packet[2];
                bool unitStart = (packet[1] & 0x40) != 0;
                bool randomAccess = false;
                int payload = 4;
                if ((packet[3] & 0x20) != 0)
                {
                    randomAccess = packet[4] > 0 && (packet[5] & 0x40) != 0;
                    payload = 5 + packet[4];
                }

                if (pid == 0 && unitStart)
                {
                    pat = (byte[])packet.Clone();
                    pmtPid = ReadPmtPid(packet, payload);
                }
                else if (pid == pmtPid && unitStart)
                {
                    pmt = (byte[])packet.Clone();
                }
                else if (unitStart && randomAccess && pat != null && pmt != null && payload + 14 <= length
                    && packet[payload] == 0 && packet[payload + 1] == 0 && packet[payload + 2] == 1
                    && (packet[payload + 3] & 0xF0) == 0xE0 && (packet[payload + 7] & 0x80) != 0)
                {
                    long pts = ReadPts(packet, payload + 9);
                    double elapsed = ((pts - segmentStartPts) & 0x1FFFFFFFFL) / 90000.0;
                    if (current == null || elapsed >= targetDuration)
                    {
                        if (current != null)
                        {
                            current.Close();
                            current = null;
                            Publish(currentFile, elapsed, segmentNumber++);
                        }
                        currentFile = segmentBase + segmentNumber + ".ts";
                        current = new FileStream(currentFile, FileMode.Create);
                        current.Write(pat, 0, pat.Length);
                        current.Write(pmt, 0, pmt.Length);
                        segmentStartPts = pts;
                    }
                }

                if (current != null)
                    current.Write(packet, 0, length);
            }
        }

        /// <summary>
        /// Takes a whole segment already cut by the source, with its duration in seconds and its
        /// media sequence number there. It keeps the source's name and number unless
        /// RenumberSegments asks for this program's own, counted from the start of this run.
        /// </summary>
        public void AddSegment(byte[] data, string sourceName, double duration, long sourceSequence)
        {
            lock (this)
            {
                if (stopped)
                    return;

                string file = directory + sourceName;
                long sequence = sourceSequence;
                if (renumber)
                {
                    file = segmentBase + segmentNumber + ".ts";
                    sequence = segmentNumber++;
                }
                File.WriteAllBytes(file, data);
                Publish(file, duration, sequence);
            }
        }

        /// <summary>
        /// Publishes a closed segment, expires what falls out of the newest SegmentCount, and
        /// publishes the live playlist. The local file is not needed once published.
        /// </summary>
        void Publish(string file, double duration, long sequence)
        {
            bytesPublished += target.PublishSegment(file);
            File.Delete(file);
            segmentsPublished++;
            lastDuration = duration;

            published.Enqueue(new Segment { file = file, duration = duration, sequence = sequence });
            while (published.Count > segmentCount)
                target.ExpireSegment(published.Dequeue().file);

            double longest = 0;
            foreach (Segment segment in published)
                longest = Math.Max(longest, segment.duration);

            StringBuilder m3u8 = new StringBuilder();
            m3u8.Append("#EXTM3U\n#EXT-X-VERSION:3\n");
            m3u8.Append("#EXT-X-TARGETDURATION:" + (int)Math.Ceiling(longest) + "\n");
            m3u8.Append("#EXT-X-MEDIA-SEQUENCE:" + published.Peek().sequence + "\n");
            foreach (Segment segment in published)
            {
                m3u8.Append("#EXTINF:" + segment.duration.ToString("0.000", CultureInfo.InvariantCulture) + ",\n");
                m3u8.Append(Path.GetFileName(segment.file) + "\n");
            }
            target.PublishM3U8(source.target, m3u8.ToString());
        }

        public string GetStatus()
        {
            return targetError + segmentsPublished + " segments published, " + bytesPublished / 1024 + " KB, last "
                + lastDuration.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Drops the open segment and stops the target, which removes what it published.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                stopped = true;
                if (current != null)
                {
                    current.Close();
                    current = null;
                    File.Delete(currentFile);
                }
                target.Stop();
            }
        }

        /// <summary>
        /// The PMT's PID from the first program of a PAT held in one packet.
        /// </summary>
        static int ReadPmtPid(byte[] packet, int payload)
        {
            int entry = payload + 1 + packet[payload] + 8;
            while (entry + 8 <= packet.Length && (packet[entry] | packet[entry + 1]) == 0)
                entry += 4;
            return ((packet[entry + 2] & 0x1F) << 8) | packet[entry + 3];
        }

        /// <summary>
        /// A PES header's 33-bit presentation time stamp in 90 kHz ticks.
        /// </summary>
        static long ReadPts(byte[] data, int offset)
        {
            return ((long)(data[offset] & 0x0E) << 29) | ((long)data[offset + 1] << 22)
                | ((long)(data[offset + 2] & 0xFE) << 14) | ((long)data[offset + 3] << 7) | ((long)data[offset + 4] >> 1);
        }
    }
}
