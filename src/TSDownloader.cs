/*
 * Pulls an MPEG transport stream over HTTP on a background thread and feeds it, one 188-byte
 * packet at a time, to a Segmenter that writes under the temp directory. Start launches
 * WorkerThread, which reconnects in a loop until Stop sets the stopping flag. Stop then waits up
 * to five seconds for the thread and stops the segmenter. The status text is shared between the
 * worker and the UI's polling through a lock on the instance.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace Restreamer
{
	class TSDownloader: Downloader
	{
		protected SourceStream source;
		Thread downloaderThread;
		protected bool stopping;
		protected Segmenter segmenter;
		FileStream dump;
		Queue<BaseStreamTarget> streamTargetCache = new Queue<BaseStreamTarget>();
		protected string tempDirectory = @"D:\Temp\ReStreamer\";
		string status = "Starting...";
		
		public TSDownloader(SourceStream source)
		{
			this.source = source;
			// The setting replaces the built-in path, and a trailing backslash is added so the
			// target name can be appended directly.
			tempDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/General/TempFilesDirectory", "default");
			if (tempDirectory.EndsWith(@"\")==false) {
				tempDirectory += @"\";
			}
		}
		public void Start()
		{
			stopping = false;
			Logger.Debug("Starting ts stream ("+source.url+")");
			downloaderThread = new Thread(WorkerThread);
			downloaderThread.Name = "TS Downloader";
			downloaderThread.IsBackground = true;
			downloaderThread.Start();
		}
		public void Stop()
		{
			SetStatus("Stopping");
			stopping = true;
			try {
				Logger.Debug("Stopping ts stream ("+source.url+")");
				downloaderThread.Join(5000);
				downloaderThread = null;
			} catch (Exception) {
				
			}
			// The segmenter is created by the worker thread, so a Stop issued before it exists
			// throws here and the error is swallowed.
			try {
				segmenter.Stop();
			} catch (Exception) {
				
			}
		}
		public string GetStatus()
		{
			string result = "";
			lock(this) {
				result = status;
			}
			return result;
		}
		protected void SetStatus(string status) {
			lock(this) {
				this.status = status;
			}
		}
		protected virtual void WorkerThread()
		{
			Logger.Debug("Worker starting for: "+source.url);
			// 188000 bytes holds exactly 1000 packets, so each 188*20 = 3760-byte read fits many
			// times over.
			RingBuffer ringBuffer = new RingBuffer(188000);
			segmenter = new Segmenter(tempDirectory+source.target, source);

			while(!stopping) {
				try {
					Uri uri = new Uri(source.url);
					
					HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(source.url);
					req.UserAgent = "VLC/2.2.6 LibVLC/2.2.6";
					req.ReadWriteTimeout = 30000; // 30sec
					req.MaximumAutomaticRedirections = 4;
					req.MaximumResponseHeadersLength = 4;
					
					if (uri.UserInfo==null || uri.UserInfo=="") {
						req.Credentials = CredentialCache.DefaultCredentials;			
					} else {
						// User info in the URL becomes a Basic header: "user:pw" encodes to
						// "dXNlcjpwdw==".
						string encoded = System.Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(uri.UserInfo));
						req.Headers.Add("Authorization", "Basic " + encoded);
					}
					
					HttpWebResponse resp = (HttpWebResponse)req.GetResponse();	
					try {
						Logger.Debug("Content length is "+resp.ContentLength);
						Logger.Debug("Content type is "+resp.ContentType);
						Stream stream = resp.GetResponseStream();

						DateTime mark = DateTime.Now;
						int processed = 0;
						int read;
						do {
							byte[] temp = new byte[188*20];
							read = stream.Read(temp, 0, temp.Length);
							// A short read means little data was waiting, and the pause lets more
							// arrive before the next read.
							if (read < temp.Length)
								Thread.Sleep(10);
							Console.WriteLine("Got "+read+" bytes");
						
							if (read==0) {
								Logger.Error("TSDownloader.Read got zero bytes. Connection gone?");
								SoundHelper.Disconnected();
							}
						
							if (read>0) {
								if (dump!=null) {
									dump.Write(temp, 0, read);
								}
								Logger.Debug("Available write space: "+ringBuffer.GetMaxWriteSize());
								ringBuffer.WriteBinary(temp, read);
							}
						
							byte[] packet = new byte[188];
							// Only whole packets leave the buffer. With 100 bytes left over plus a
							// 3760-byte read, 20 packets go to the segmenter and 100 bytes wait
							// for the next read.
							while (ringBuffer.GetMaxReadSize()>=188) {
								ringBuffer.ReadBinary(packet, 188);
								segmenter.AddData(packet, 188);
							}
							SetStatus("Running: "+segmenter.GetStatus());
						
							processed += read;
							DateTime now = DateTime.Now;
							TimeSpan diff = new TimeSpan(now.Ticks - mark.Ticks);
							if (diff.TotalMilliseconds>10000) {
								Logger.Debug("TSDownloader processed "+processed+" bytes in the last 10 seconds");
								mark = now;
								processed = 0;
							}
						} while (!stopping && read>0);
					} finally {
						// Closed on a clean end and on a failure alike, so no connection is left open.
						resp.Close();
					}
					// The source ended cleanly: a fresh buffer drops any partial packet, so the next
					// connection starts aligned.
					ringBuffer = new RingBuffer(188000);
				} catch (Exception e) {
					// Any failure, including a failed connect, shows as Failed. The worker then
					// waits five seconds and reconnects with an empty buffer, unless stopping is
					// set.
					SetStatus("Failed: "+e.Message);
					SoundHelper.Disconnected();
					Logger.Error("Unexpected error in TSDownloader: "+e.ToString());
					Thread.Sleep(5000);
					Logger.Error("Restarting TSDownloader");
					ringBuffer = new RingBuffer(188000);
				}
			}
		}
	}
}
