/*
 * Hosts a streams page and a settings page in one panel and switches between them, restores and
 * saves its window position and size under the current user's registry, and ends evaluation
 * sessions. The constructor settles the temp-files folder setting, publishes the static instance,
 * builds the controls and then reads the saved geometry. Load shows the streams page and starts
 * the evaluation poll if unlicensed; only after Load can closing write the geometry back. Both
 * page objects live as long as the form and are swapped in and out rather than rebuilt, so their
 * state survives page changes.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;


namespace Restreamer
{
    public class RestreamerForm : Form
    {
        /// <summary>
        /// Set by the constructor, so GetInstance returns null until a form is built, and the most
        /// recently built form after that.
        /// </summary>
        static RestreamerForm singleton;

        /// <summary>
        /// Created once and reused on every page switch, so their contents persist while hidden.
        /// </summary>
        StreamsPage streamsPage = new StreamsPage();
        SettingsPage settingsPage = new SettingsPage();

        /// <summary>
        /// Set only at the end of Form1_Load, so a form that closes before loading never overwrites
        /// the stored geometry.
        /// </summary>
        bool loaded;

        private System.ComponentModel.IContainer components;
        private Panel panelActivePage;
        private Panel panelStreams;
        private Label labelStreams;
        private Panel panelSettings;
        private Label labelSettings;
        private Timer evalTimer;
        private Timer closeTimer;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem stopStreamToolStripMenuItem;
        private ToolStripMenuItem startStreamToolStripMenuItem;

        public RestreamerForm()
        {
            singleton = this;

            // The stored path is normalised to end in a backslash before the existence check, so
            // it can be used directly as a folder prefix.
            String tempFilesDirectory = SettingsHelper.GetInstance().GetSetting(@"/Settings/General/TempFilesDirectory", "default");
            if (!tempFilesDirectory.EndsWith(@"\"))
            {
                tempFilesDirectory += @"\";
            }
            // A folder that no longer exists is replaced with the user's Videos folder, and the
            // replacement is saved at once.
            if (System.IO.Directory.Exists(tempFilesDirectory) == false || tempFilesDirectory == "default")
            {
                tempFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                if (!tempFilesDirectory.EndsWith(@"\"))
                {
                    tempFilesDirectory += @"\";
                }
                SettingsHelper.GetInstance().SetSetting(@"/Settings/General/TempFilesDirectory", tempFilesDirectory);
                SettingsHelper.GetInstance().Save();
            }

            VersionChecker.GetInstance();

            // Raises the per-host limit on concurrent HTTP connections well above the default.
            System.Net.ServicePointManager.DefaultConnectionLimit = 200;

            InitializeComponent();

            // The saved geometry is read after InitializeComponent, so it overrides the designer
            // size; with no key, the designer defaults stand.
            RegistryKey appKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SYVATRA");
            if (appKey != null)
            {
                try
                {
                    var position = new System.Drawing.Point(50, 50);
                    String sPosition = (String)appKey.GetValue("Position", "");
                    if (sPosition != "")
                    {
                        // Values are stored as "x,y", for example "120,80". Malformed text throws,
                        // and the catch skips the rest of the restore: a bad position also leaves
                        // the size unapplied.
                        String[] parts = sPosition.Split(',');
                        var x = Int32.Parse(parts[0]);
                        var y = Int32.Parse(parts[1]);
                        position = new System.Drawing.Point(x, y);
                    }

                    String sSize = (String)appKey.GetValue("Size", "");
                    if (sSize != "")
                    {
                        String[] parts = sSize.Split(',');
                        var x = Int32.Parse(parts[0]);
                        var y = Int32.Parse(parts[1]);
                        this.Size = new System.Drawing.Size(x, y);
                    }

                    // The location is applied only if the saved top-left corner lies on some
                    // connected screen. For example, -2000,100 with a single 1920x1080 screen at
                    // 0,0 is on no screen, so the default placement stays.
                    Screen[] screens = Screen.AllScreens;
                    foreach (Screen screen in screens)
                    {
                        if (screen.Bounds.Contains(position))
                        {
                            this.Location = position;
                            break;
                        }
                    }
                }
                catch (Exception)
                {

                }

                appKey.Close();
            }
        }

        public static RestreamerForm GetInstance()
        {
            return singleton;
        }

        public void NotifyUserOfNewVersion()
        {
            // Called from other threads, so it re-enters itself on the UI thread via a blocking
            // Invoke before showing the dialog.
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    NotifyUserOfNewVersion();
                });
                return;
            }
            if (MessageBox.Show("A new version of SyvaTra is available at http://www.streaming-app.example.\r\n\r\nWould you like to download " + VersionChecker.GetInstance().CurrentOnlineVersion() + " now?", "SyvaTra", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start(@"http://www.streaming-app.example");
                // Choosing Yes opens the download page and then closes the form, which runs the
                // normal save-on-close path.
                Close();
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Reuses the Streams tab handler so the first page shown goes through the same
            // save-and-swap steps as a click.
            labelStreams_Click(sender, e);

            if (settingsPage.Licensed() == false)
            {
                evalTimer.Start();
            }

            loaded = true;
        }

        /// <summary>
        /// Settings are saved, then the settings page is taken off screen and flushes its values.
        /// </summary>
        private void labelStreams_Click(object sender, EventArgs e)
        {
            SettingsHelper.GetInstance().Save();

            panelStreams.BackColor = System.Drawing.Color.White;
            labelStreams.ForeColor = System.Drawing.Color.Black;

            panelSettings.BackColor = System.Drawing.Color.Transparent;
            labelSettings.ForeColor = System.Drawing.Color.White;

            // Removing children detaches the current page without disposing it, so the page can be
            // added back later.
            while (panelActivePage.Controls.Count > 0)
            {
                panelActivePage.Controls.RemoveAt(0);
            }

            settingsPage.SaveSettings();
            // Pages are sized to the host panel when added; RestreamerForm_Resize keeps them
            // matched afterwards.
            streamsPage.Size = panelActivePage.ClientSize;
            panelActivePage.Controls.Add(streamsPage);
        }

        private void labelSettings_Click(object sender, EventArgs e)
        {
            panelSettings.BackColor = System.Drawing.Color.White;
            labelSettings.ForeColor = System.Drawing.Color.Black;

            panelStreams.BackColor = System.Drawing.Color.Transparent;
            labelStreams.ForeColor = System.Drawing.Color.White;

            while (panelActivePage.Controls.Count > 0)
            {
                panelActivePage.Controls.RemoveAt(0);
            }

            settingsPage.Size = panelActivePage.ClientSize;
            panelActivePage.Controls.Add(settingsPage);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Both pages write their values into the settings store first, and the store is saved
            // last, so nothing written by the pages is lost.
            streamsPage.SaveSettings();
            settingsPage.SaveSettings();
            SettingsHelper.GetInstance().Save();

            base.OnClosing(e);
        }

        /// <summary>
        /// Polls every 2000 ms. Once the evaluation limit is reached, streams are told to finish,
        /// the title changes, and closeTimer closes the form 2500 ms later.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (settingsPage.EvalExit())
            {
                evalTimer.Stop();
                streamsPage.EvalComplete();
                Text = "SyvaTra - Eval Session Complete";
                closeTimer.Start();
            }
        }

        private void closeTimer_Tick(object sender, EventArgs e)
        {
            Close();
        }

        private void stopStreamToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void startStreamToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void RestreamerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (loaded)
            {
                RegistryKey appKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SYVATRA");
                if (appKey != null)
                {
                    // Skips saving when the window lies wholly left of the screen origin. For
                    // example, X = -32000 with width 1049 sums to -30951, so nothing is stored.
                    if (this.Location.X + this.Size.Width > 0)
                    {
                        try
                        {
                            appKey.SetValue("Position", this.Location.X + "," + this.Location.Y);
                            appKey.SetValue("Size", this.Size.Width + "," + this.Size.Height);
                            Logger.Debug("storing Position (2):" + this.Location.X + "," + this.Location.Y);
                            Logger.Debug("storing Size (2):" + this.Size.Width + "," + this.Size.Height);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    appKey.Close();
                }
            }
        }

        private void RestreamerForm_Resize(object sender, EventArgs e)
        {
            // Keeps whichever page is hosted the same size as the panel.
            foreach (System.Windows.Forms.Control c in this.panelActivePage.Controls)
            {
                c.Size = this.panelActivePage.ClientSize;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns both timers and the context menu, so they are disposed with the
            // form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RestreamerForm));
            this.panelActivePage = new System.Windows.Forms.Panel();
            this.panelStreams = new System.Windows.Forms.Panel();
            this.labelStreams = new System.Windows.Forms.Label();
            this.panelSettings = new System.Windows.Forms.Panel();
            this.labelSettings = new System.Windows.Forms.Label();
            this.evalTimer = new System.Windows.Forms.Timer(this.components);
            this.closeTimer = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.stopStreamToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startStreamToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panelStreams.SuspendLayout();
            this.panelSettings.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelActivePage
            // 
            this.panelActivePage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelActivePage.BackColor = System.Drawing.Color.White;
            this.panelActivePage.Location = new System.Drawing.Point(8, 51);
            this.panelActivePage.Name = "panelActivePage";
            this.panelActivePage.Size = new System.Drawing.Size(1035, 326);
            this.panelActivePage.TabIndex = 0;
            // 
            // panelStreams
            // 
            this.panelStreams.BackColor = System.Drawing.Color.White;
            this.panelStreams.Controls.Add(this.labelStreams);
            this.panelStreams.Location = new System.Drawing.Point(8, 12);
            this.panelStreams.Name = "panelStreams";
            this.panelStreams.Size = new System.Drawing.Size(115, 45);
            this.panelStreams.TabIndex = 1;
            // 
            // labelStreams
            // 
            this.labelStreams.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStreams.Location = new System.Drawing.Point(2, 1);
            this.labelStreams.Name = "labelStreams";
            this.labelStreams.Size = new System.Drawing.Size(113, 36);
            this.labelStreams.TabIndex = 3;
            this.labelStreams.Text = "Streams";
            this.labelStreams.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelStreams.Click += new System.EventHandler(this.labelStreams_Click);
            // 
            // panelSettings
            // 
            this.panelSettings.BackColor = System.Drawing.Color.Transparent;
            this.panelSettings.Controls.Add(this.labelSettings);
            this.panelSettings.Location = new System.Drawing.Point(123, 12);
            this.panelSettings.Name = "panelSettings";
            this.panelSettings.Size = new System.Drawing.Size(115, 45);
            this.panelSettings.TabIndex = 2;
            // 
            // labelSettings
            // 
            this.labelSettings.BackColor = System.Drawing.Color.Transparent;
            this.labelSettings.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSettings.ForeColor = System.Drawing.Color.White;
            this.labelSettings.Location = new System.Drawing.Point(1, 1);
            this.labelSettings.Name = "labelSettings";
            this.labelSettings.Size = new System.Drawing.Size(113, 36);
            this.labelSettings.TabIndex = 4;
            this.labelSettings.Text = "Settings";
            this.labelSettings.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelSettings.Click += new System.EventHandler(this.labelSettings_Click);
            // 
            // evalTimer
            // 
            this.evalTimer.Interval = 2000;
            this.evalTimer.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // closeTimer
            // 
            this.closeTimer.Interval = 2500;
            this.closeTimer.Tick += new System.EventHandler(this.closeTimer_Tick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.stopStreamToolStripMenuItem,
            this.startStreamToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(139, 48);
            // 
            // stopStreamToolStripMenuItem
            // 
            this.stopStreamToolStripMenuItem.Name = "stopStreamToolStripMenuItem";
            this.stopStreamToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.stopStreamToolStripMenuItem.Text = "Stop Stream";
            this.stopStreamToolStripMenuItem.Click += new System.EventHandler(this.stopStreamToolStripMenuItem_Click);
            // 
            // startStreamToolStripMenuItem
            // 
            this.startStreamToolStripMenuItem.Name = "startStreamToolStripMenuItem";
            this.startStreamToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.startStreamToolStripMenuItem.Text = "Start Stream";
            this.startStreamToolStripMenuItem.Click += new System.EventHandler(this.startStreamToolStripMenuItem_Click);
            // 
            // RestreamerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(1049, 384);
            this.Controls.Add(this.panelActivePage);
            this.Controls.Add(this.panelStreams);
            this.Controls.Add(this.panelSettings);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(678, 332);
            this.Name = "RestreamerForm";
            this.Text = "SyvaTra";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RestreamerForm_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Resize += new System.EventHandler(this.RestreamerForm_Resize);
            this.panelStreams.ResumeLayout(false);
            this.panelSettings.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
