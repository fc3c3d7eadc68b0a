using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Restreamer
{
	/// <summary>
	/// Downloader for an HLS source: follows its media playlist (from a master playlist, the
	/// variant nearest the preferred bitrate) and hands each new segment whole to a Segmenter.
	/// Start, Stop and the status are TSDownloader's.
	/// </summary>
	class M3U8Downloader: TSDownloader
	{
		public M3U8Downloader(SourceStream source) : base(source)
		{
			SetStatus("Connecting");
		}
		protected override void WorkerThread()
		{
			Logger.Debug("Worker starting for: "+source.url);
			segmenter = new Segmenter(tempDirectory+source.target, source);
			// Segment URLs already had, kept only while the playlist still lists them.
			HashSet<string> downloaded = new HashSet<string>();

			while(!stopping) {
				try {
					WebClient client = new WebClient();
					string playlistUrl = source.url;
					string playlist = client.DownloadString(playlistUrl);
					if (playlist.Contains("#EXT-X-STREAM-INF")) {
						playlistUrl = ChooseVariant(playlist, playlistUrl, source.bitrate);
						playlist = client.DownloadString(playlistUrl);
					}
					while (!stopping) {
						int targetDuration = 2;
						long sequence = 0;
						double duration = 0;
						List<string> listed = new List<string>();
						foreach (string line in playlist.Split(new char[]{'\n','\r'}, StringSplitOptions.RemoveEmptyEntries)) {
							if (line.StartsWith("#EXT-X-TARGETDURATION:")) {
								targetDuration = int.Parse(line.Substring(22));
							} else if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:")) {
								sequence = long.Parse(line.Substring(22));
							} else if (line.StartsWith("#EXTINF:")) {
								duration = double.Parse(line.Substring(8).Split(',')[0], CultureInfo.InvariantCulture);
							} else if (!line.StartsWith("#")) {
								Uri segmentUri = new Uri(new Uri(playlistUrl), line);
								listed.Add(segmentUri.ToString());
								if (!downloaded.Contains(segmentUri.ToString())) {
									byte[] data = client.DownloadData(segmentUri);
									segmenter.AddSegment(data, Path.GetFileName(segmentUri.LocalPath), duration, sequence);
									downloaded.Add(segmentUri.ToString());
									SetStatus("Running: "+segmenter.GetStatus());
								}
								sequence++;
							}
						}
						downloaded.IntersectWith(listed);
						// Polls about half the target duration apart.
						Thread.Sleep(targetDuration*500);
						playlist = client.DownloadString(playlistUrl);
					}
				} catch (Exception e) {
					SetStatus("Failed: "+e.Message);
					SoundHelper.Disconnected();
					Logger.Error("Unexpected error in M3U8Downloader: "+e.ToString());
					Thread.Sleep(5000);
					Logger.Error("Restarting M3U8Downloader");
				}
			}
		}
		/// <summary>
		/// The URL of a master playlist's variant whose BANDWIDTH is nearest the preferred bitrate
		/// when that is above 0, else of the first listed.
		/// </summary>
		public static string ChooseVariant(string master, string masterUrl, int bitrate)
		{
			string chosen = null;
			long chosenDistance = 0;
			long bandwidth = -1;
			foreach (string line in master.Split(new char[]{'\n','\r'}, StringSplitOptions.RemoveEmptyEntries)) {
				if (line.StartsWith("#EXT-X-STREAM-INF:")) {
					Match match = Regex.Match(line, "[:,]BANDWIDTH=(\\d+)");
					bandwidth = match.Success ? long.Parse(match.Groups[1].Value) : 0;
				} else if (bandwidth >= 0 && !line.StartsWith("#")) {
					long distance = bitrate > 0 ? Math.Abs(bandwidth - bitrate) : 0;
					if (chosen == null || distance < chosenDistance) {
						chosen = line;
						chosenDistance = distance;
					}
					bandwidth = -1;
				}
			}
			return new Uri(new Uri(masterUrl), chosen).ToString();
		}
	}
}
