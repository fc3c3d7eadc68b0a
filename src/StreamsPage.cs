/*
 * Keeps the list of configured source streams, shows it in a list view, and starts or stops one
 * downloader per stream. The sources list is read from streams.xml in the data directory when the
 * control is built, and SaveSettings writes it back after each add, edit or remove. ShowStreams
 * rebuilds the rows and the sourceItems map from that list. While streaming is set, timer1
 * repaints each row's status from activeStreams once a second. Start also asks Windows to keep the
 * system awake, and Stop restores the earlier state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using System.Xml;

namespace Restreamer
{
	
	public class StreamsPage : UserControl
	{		
		private System.ComponentModel.IContainer components;
		private Label labelSummary;
		private Button buttonStartStop;
		private Button buttonRemove;
		private Button buttonAdd;
		private ListView listViewStreams;
		private ColumnHeader columnHeader1;
		private ColumnHeader columnHeader2;
		private ColumnHeader columnHeader3;
		private Timer timer1;
		private bool streaming;
		private Timer autoStartTimer;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem startStreamToolStripMenuItem;
		private ToolStripMenuItem stopStreamToolStripMenuItem;
		
		[DllImport("kernel32.dll")]
		public static extern uint SetThreadExecutionState(uint esFlags);
		/// <summary>
		/// Value returned by SetThreadExecutionState when streaming starts; the stop branch hands
		/// it back so the system returns to its earlier sleep behaviour.
		/// </summary>
		private uint fPreviousExecutionState;
		public const uint ES_CONTINUOUS = 0x80000000;
		public const uint ES_SYSTEM_REQUIRED = 0x00000001;
		
		private List<SourceStream> sources = new List<SourceStream>();
		private Dictionary<SourceStream,ListViewItem> sourceItems = new Dictionary<SourceStream, ListViewItem>();
		private Dictionary<SourceStream, Downloader> activeStreams = new Dictionary<SourceStream, Downloader>();
		public StreamsPage()
		{
			// The saved list is read before the controls exist. One try covers the whole loop, so
			// a missing Name or URL node, or a non-numeric PreferredBitrate, ends loading there
			// and keeps only the streams read before it.
			string sourcesXmlPath = SettingsHelper.GetInstance().GetDataDirectory()+"streams.xml";
			if (System.IO.File.Exists(sourcesXmlPath)) {
				XmlDocument doc = new XmlDocument();
				try {
					doc.Load(sourcesXmlPath);
					foreach (XmlNode sourceNode in doc.SelectNodes("/Streams/Stream")) {
						string target = sourceNode.SelectSingleNode("Name").InnerText.Trim();
						string url = sourceNode.SelectSingleNode("URL").InnerText.Trim();
						int preferredBitrate = 0;
						if (sourceNode.SelectSingleNode("PreferredBitrate")!=null) {
							preferredBitrate = int.Parse(sourceNode.SelectSingleNode("PreferredBitrate").InnerText);
						}
						sources.Add(new SourceStream(url, target, preferredBitrate));
					}
				} catch (Exception ex) {
					Logger.Debug("Unexpected error loading sources.xml: "+ex.ToString());
				}
			}
			InitializeComponent();
		}
		void StreamsPage_Load(object sender, EventArgs e)
		{
			ShowStreams();
			
			// Auto-start goes through a 2200 ms timer rather than starting here, and that tick
			// reads the setting again before it starts anything.
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoStartStreams", false)) {
				autoStartTimer.Start();
			}
		}
		/// <summary>
		/// Clears and refills both the list view and sourceItems, so row objects from an earlier
		/// call go stale. A row's status comes from its active downloader, or reads Stopped. The
		/// closing tick call recolours the rows at once.
		/// </summary>
		void ShowStreams() {
			sourceItems.Clear();
			listViewStreams.Items.Clear();
			foreach (SourceStream source in sources) {
				string status = "Stopped";
				if (activeStreams.ContainsKey(source)) {
					status = activeStreams[source].GetStatus();
				}
				ListViewItem item = listViewStreams.Items.Add(new ListViewItem(new string[]{source.url, source.target, status}));
				item.Tag = source;
				sourceItems[source] = item;
			}
			string summaryMessage = "0 streams configured. ";
			if (sources.Count==1) {
				summaryMessage = "1 stream configured. ";
			} else if (sources.Count>1) {
				summaryMessage = sources.Count+" streams configured. ";
			}
			if(streaming) {
				summaryMessage += " [STREAMING ACTIVE]";
			}
			labelSummary.Text = summaryMessage;
			timer1_Tick(null, null);
		}
		void buttonAdd_Click(object sender, EventArgs e)
		{
			AddEditStreamForm addForm = new AddEditStreamForm(null);
			if (addForm.ShowDialog()==DialogResult.OK) {
				// A URL ending in .m3u is expanded into one source per playlist entry, and the
				// dialog's target and bitrate are then not used.
				if (addForm.url.EndsWith(".m3u")) {
					AddFromM3U(addForm.url);
				} else {
					sources.Add(new SourceStream(addForm.url, addForm.target, addForm.bitrate));
				}
				ShowStreams();
				SaveSettings();
			}
		}
		/// <summary>
		/// Downloads the playlist synchronously and adds sources only when its first non-empty line
		/// is exactly #EXTM3U. Each comment line with a comma names the http m3u8 lines after it.
		/// For example, "#EXTINF:-1,My News" becomes the target "mynews.m3u8" once spaces and
		/// invalid file-name characters are removed and the text is lowercased.
		/// </summary>
		void AddFromM3U(string m3uURL) {
			WebClient client = new WebClient();
			string content = client.DownloadString(m3uURL);
			string[] lines = content.Split(new char[]{'\n','\r'}, System.StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length>0) {
				if (lines[0]=="#EXTM3U") {
					string lastMetaLine = "default.m3u8";
					foreach(string line in lines) {
						if (line.StartsWith("#")) {
							if (line.Contains(",")) {
								lastMetaLine = RemoveInvalidFileNameChars(line.Substring(line.IndexOf(',')+1).Replace(" ",""));
							}
						} else if (line.StartsWith("http") && line.Contains("m3u8")) {
							sources.Add(new SourceStream(line, lastMetaLine.ToLower()+".m3u8", 0));
						}
					}
				}
			}
		}
		private static string RemoveInvalidFileNameChars(string name) {
			foreach (char c in System.IO.Path.GetInvalidFileNameChars()) {
				name = name.Replace(c.ToString(), "");
			}
			return name;
		}
		/// <summary>
		/// Toggles streaming. A URL ending in .ts, or one without .m3u8, gets a TSDownloader, so
		/// "live.m3u8?x=1" gets an M3U8Downloader. The first tick fills in statuses before the
		/// one-second timer fires.
		/// </summary>
		void buttonStartStop_Click(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			if (streaming) {
				SetThreadExecutionState(fPreviousExecutionState);
				foreach (SourceStream source in sources) {
					if (activeStreams.ContainsKey(source)) {
						activeStreams[source].Stop();
					}
				}
				activeStreams.Clear();
				timer1.Stop();
				buttonStartStop.Text="Start";
				streaming = false;
			} else {
				streaming = true;
				buttonStartStop.Text="Stop";
				buttonStartStop.Refresh();
				foreach (SourceStream source in sources) {
					Downloader downloader = null;
					if (source.url.EndsWith(".ts")) {
						downloader = new TSDownloader(source);
					} else if (source.url.Contains(".m3u8")) {
						downloader = new M3U8Downloader(source);
					} else {
						downloader = new TSDownloader(source);
					}
					downloader.Start();
					activeStreams[source] = downloader;
				}
				timer1_Tick(null, null);
				timer1.Start();
				// ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps the system from sleeping until the
				// flags are reset; the returned earlier state is kept for the stop branch.
				fPreviousExecutionState = SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
			}
			ShowStreams();
			this.Cursor = Cursors.Default;
		}
		void timer1_Tick(object sender, EventArgs e)
		{
			if (streaming) {
				foreach (SourceStream source in sources) {
					if (activeStreams.ContainsKey(source)) {
						string status = activeStreams[source].GetStatus();
						sourceItems[source].SubItems[2].Text = status;
						// Statuses other than Running…, Connecting and Failed… leave the row
						// colour as it was.
						if (status.StartsWith("Running")) {
							sourceItems[source].ForeColor = Color.Green;
						} else if (status=="Connecting") {
							sourceItems[source].ForeColor = Color.Orange;
						} else if (status.StartsWith("Failed")) {
							sourceItems[source].ForeColor = Color.Red;
						}
					}
				}
			}
		}
		void buttonRemove_Click(object sender, EventArgs e)
		{
			// Rows are matched back to sources by the URL in the first column, and only the first
			// source with that URL is removed for each selected row. The break leaves the foreach
			// at once, because continuing after Remove would throw.
			foreach(ListViewItem item in listViewStreams.SelectedItems) {
				string url = item.Text;
				foreach (SourceStream source in sources) {
					if (source.url==url) {
						sources.Remove(source);
						break;
					}
				}
			}
			ShowStreams();
			SaveSettings();
		}
		void listViewStreams_DragDrop(object sender, DragEventArgs e)
		{
			foreach (string url in (string[])e.Data.GetData(DataFormats.FileDrop)) {
				if (url.EndsWith(".m3u")) {
					AddFromM3U(url);
					ShowStreams();
				}
			}
		}
		void listViewStreams_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				e.Effect = DragDropEffects.Copy;
			}
		}
		public void EvalComplete() {
			if (streaming) {
				buttonStartStop_Click(null, null);
			}
		}
		/// <summary>
		/// Writes the same Streams/Stream layout that the constructor reads. The name and URL are
		/// escaped so that characters such as &amp; or &lt; survive the round trip.
		/// </summary>
		public void SaveSettings() {
			string sourcesXml = "";
			sourcesXml += "<Streams>\n";
			foreach (SourceStream source in sources) {
				sourcesXml += "  <Stream>\n";
				sourcesXml += "    <Name>"+SecurityElement.Escape(source.target)+"</Name>\n";
				sourcesXml += "    <URL>"+SecurityElement.Escape(source.url)+"</URL>\n";
				sourcesXml += "    <PreferredBitrate>"+source.bitrate+"</PreferredBitrate>\n";
				sourcesXml += "  </Stream>\n";
			}
			sourcesXml += "</Streams>\n";
			System.IO.File.WriteAllText(SettingsHelper.GetInstance().GetDataDirectory()+"streams.xml", sourcesXml);
			if (streaming) {
				// Asks again for the machine to stay awake; the saved previous state is restored
				// only when streaming stops.
				SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
			}
		}
		void listViewStreams_DoubleClick(object sender, EventArgs e)
		{
			if (listViewStreams.SelectedItems.Count==1) {
				// The row's Tag is the SourceStream itself, and the dialog receives it. After OK
				// the rows are rebuilt from sources and the list is saved.
				AddEditStreamForm dialog = new AddEditStreamForm((SourceStream)listViewStreams.SelectedItems[0].Tag);
				if(dialog.ShowDialog()==DialogResult.OK) {
					ShowStreams();
					SaveSettings();
				}
			}
		}		
		void autoStartTimer_Tick(object sender, EventArgs e)
		{
			autoStartTimer.Stop();
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoStartStreams", false)) {
				buttonStartStop_Click(null, null);
			}
		}
		void startStreamToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Reached only from the context menu, which MouseUp opens only while streaming, so
			// timer1 is already running and will replace the Starting text.
			SourceStream source = (SourceStream)listViewStreams.SelectedItems[0].Tag;
			Downloader downloader = null;
			if (source.url.EndsWith(".ts")) {
				downloader = new TSDownloader(source);
			} else if (source.url.Contains(".m3u8")) {
				downloader = new M3U8Downloader(source);
			} else {
				downloader = new TSDownloader(source);
			}
			downloader.Start();
			activeStreams[source] = downloader;
			sourceItems[source].SubItems[2].Text = "Starting";
		}
		void stopStreamToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SourceStream source = (SourceStream)listViewStreams.SelectedItems[0].Tag;
			// The menu shows Stop only when the first selected source is in activeStreams, so this
			// lookup finds it.
			activeStreams[source].Stop();
			activeStreams.Remove(source);
			sourceItems[source].SubItems[2].Text = "Stopped";
		}
		void listViewStreams_MouseDown(object sender, MouseEventArgs e)
		{
		}
		
		void listViewStreams_MouseUp(object sender, MouseEventArgs e)
		{
			// The menu is offered only while streaming and only for the first selected row. It
			// shows Start or Stop depending on whether that source has a running downloader.
			if (streaming) {
				if (e.Button == MouseButtons.Right) {
					if (listViewStreams.SelectedItems.Count>0) {
						SourceStream source = (SourceStream)listViewStreams.SelectedItems[0].Tag;
						if (activeStreams.ContainsKey(source)) {
							startStreamToolStripMenuItem.Visible = false;
							stopStreamToolStripMenuItem.Visible = true;
						} else {
							startStreamToolStripMenuItem.Visible = true;
							stopStreamToolStripMenuItem.Visible = false;
						}
						contextMenuStrip1.Show(this, this.PointToClient(Control.MousePosition));
					}
				}
			}
		}
		void listViewStreams_SelectedIndexChanged(object sender, EventArgs e)
		{
		}
		#region Designer Generated
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.labelSummary = new System.Windows.Forms.Label();
			this.buttonStartStop = new System.Windows.Forms.Button();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.listViewStreams = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.autoStartTimer = new System.Windows.Forms.Timer(this.components);
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.startStreamToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.stopStreamToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelSummary
			// 
			this.labelSummary.AutoSize = true;
			this.labelSummary.ForeColor = System.Drawing.Color.DimGray;
			this.labelSummary.Location = new System.Drawing.Point(8, 9);
			this.labelSummary.Name = "labelSummary";
			this.labelSummary.Size = new System.Drawing.Size(105, 13);
			this.labelSummary.TabIndex = 9;
			this.labelSummary.Text = "0 streams configured";
			// 
			// buttonStartStop
			// 
			this.buttonStartStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonStartStop.Location = new System.Drawing.Point(961, 337);
			this.buttonStartStop.Name = "buttonStartStop";
			this.buttonStartStop.Size = new System.Drawing.Size(75, 23);
			this.buttonStartStop.TabIndex = 8;
			this.buttonStartStop.Text = "Start";
			this.buttonStartStop.UseVisualStyleBackColor = true;
			this.buttonStartStop.Click += new System.EventHandler(this.buttonStartStop_Click);
			// 
			// buttonRemove
			// 
			this.buttonRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonRemove.Location = new System.Drawing.Point(94, 337);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Size = new System.Drawing.Size(75, 23);
			this.buttonRemove.TabIndex = 7;
			this.buttonRemove.Text = "Remove";
			this.buttonRemove.UseVisualStyleBackColor = true;
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// buttonAdd
			// 
			this.buttonAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonAdd.Location = new System.Drawing.Point(13, 337);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(75, 23);
			this.buttonAdd.TabIndex = 6;
			this.buttonAdd.Text = "Add";
			this.buttonAdd.UseVisualStyleBackColor = true;
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// listViewStreams
			// 
			this.listViewStreams.AllowDrop = true;
			this.listViewStreams.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
									| System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.listViewStreams.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
			this.listViewStreams.FullRowSelect = true;
			this.listViewStreams.HideSelection = false;
			this.listViewStreams.Location = new System.Drawing.Point(11, 25);
			this.listViewStreams.Name = "listViewStreams";
			this.listViewStreams.Size = new System.Drawing.Size(1025, 307);
			this.listViewStreams.TabIndex = 5;
			this.listViewStreams.UseCompatibleStateImageBehavior = false;
			this.listViewStreams.View = System.Windows.Forms.View.Details;
			this.listViewStreams.SelectedIndexChanged += new System.EventHandler(this.listViewStreams_SelectedIndexChanged);
			this.listViewStreams.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listViewStreams_MouseDown);
			this.listViewStreams.MouseUp += new System.Windows.Forms.MouseEventHandler(this.listViewStreams_MouseUp);
			this.listViewStreams.DragDrop += new System.Windows.Forms.DragEventHandler(this.listViewStreams_DragDrop);
			this.listViewStreams.DragEnter += new System.Windows.Forms.DragEventHandler(this.listViewStreams_DragEnter);
			this.listViewStreams.DoubleClick += new System.EventHandler(this.listViewStreams_DoubleClick);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Source URL";
			this.columnHeader1.Width = 300;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Destination";
			this.columnHeader2.Width = 160;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Status";
			this.columnHeader3.Width = 539;
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// autoStartTimer
			// 
			this.autoStartTimer.Interval = 2200;
			this.autoStartTimer.Tick += new System.EventHandler(this.autoStartTimer_Tick);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startStreamToolStripMenuItem,
            this.stopStreamToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(139, 48);
			// 
			// startStreamToolStripMenuItem
			// 
			this.startStreamToolStripMenuItem.Name = "startStreamToolStripMenuItem";
			this.startStreamToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
			this.startStreamToolStripMenuItem.Text = "Start Stream";
			this.startStreamToolStripMenuItem.Click += new System.EventHandler(this.startStreamToolStripMenuItem_Click);
			// 
			// stopStreamToolStripMenuItem
			// 
			this.stopStreamToolStripMenuItem.Name = "stopStreamToolStripMenuItem";
			this.stopStreamToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
			this.stopStreamToolStripMenuItem.Text = "Stop Stream";
			this.stopStreamToolStripMenuItem.Click += new System.EventHandler(this.stopStreamToolStripMenuItem_Click);
			// 
			// StreamsPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.labelSummary);
			this.Controls.Add(this.buttonStartStop);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.listViewStreams);
			this.Name = "StreamsPage";
			this.Size = new System.Drawing.Size(1050, 367);
			this.Load += new System.EventHandler(this.StreamsPage_Load);
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
