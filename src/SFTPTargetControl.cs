/*
 * Uploads HLS output to an SFTP server and provides the settings panel for it. The Load handler
 * fills the fields from stored settings, SaveSetting writes them back, and the test button tries a
 * throwaway connection. For streaming, Start opens one shared client from the stored settings. The
 * publish methods push files through that client and rebuild it when it is gone or an upload
 * fails. Each segment is recorded with TempFileManager under a per-stream key, so ExpireSegment or
 * the background Stop can delete it later. Start waits for any pending Stop before it reuses the
 * client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet;

namespace Restreamer
{
    public partial class SFTPTargetControl : UserControl, BaseStreamTarget
    {
        /// <summary>
        /// Set only once the Load handler has filled the fields, so SaveSetting on a control that
        /// never loaded does not overwrite stored settings with the designer's placeholder values.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Remote folder that every upload path is built on; it gets a trailing separator when it
        /// is filled, and an empty value tells GetM3U8Path to load it lazily.
        /// </summary>
        string uploadDirectory = "";
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

        public SFTPTargetControl()
        {
            InitializeComponent();
        }

        private void SFTPTargetControl_Load(object sender, EventArgs e)
        {
            this.textBoxAddress.Text = GetSetting("/Settings/General/SFTPHost", "example.com");
            this.numericUpDownPort.Value = int.Parse(GetSetting("/Settings/General/SFTPPort", "22"));
            this.textBoxUsername.Text = GetSetting("/Settings/General/SFTPUsername", "username");
            this.textBoxPassword.Text = GetSetting("/Settings/General/SFTPPassword", "password");
            this.textBoxDirectory.Text = GetSetting("/Settings/General/SFTPDirectory", "/var/www/example.com/hls/");

            this.loaded = true;
        }

        string GetSetting(string xpath, string defaultValue)
        {
            return Restreamer.SettingsHelper.GetInstance().GetSetting(xpath, defaultValue);
        }

        void SetSetting(string xpath, string newValue)
        {
            Restreamer.SettingsHelper.GetInstance().SetSetting(xpath, newValue);
        }

        public void SaveSetting()
        {
            if (loaded)
            {
                this.SetSetting("/Settings/General/SFTPHost", this.textBoxAddress.Text);
                this.SetSetting("/Settings/General/SFTPPort", this.numericUpDownPort.Value.ToString());
                this.SetSetting("/Settings/General/SFTPUsername", this.textBoxUsername.Text);
                this.SetSetting("/Settings/General/SFTPPassword", this.textBoxPassword.Text);
                this.SetSetting("/Settings/General/SFTPDirectory", this.textBoxDirectory.Text);
            }
        }

        /// <summary>
        /// The one client shared by all upload methods; it is null until Start succeeds and is set
        /// back to null on failure or stop.
        /// </summary>
        SftpClient sftp = null;
        /// <summary>
        /// Background task of the most recent Stop, kept so that Start can wait for it to finish.
        /// </summary>
        Task stopping;

        private void buttonTest_Click(object sender, EventArgs e)
        {
            // Every exit path below resets the cursor before showing its message box.
            this.Cursor = Cursors.WaitCursor;
            SftpClient testClient = null;
            try
            {
                if (this.textBoxAddress.Text.Length == 0)
                {
                    this.Cursor = Cursors.Default;
                    MessageBox.Show("Hostname not specified", "Test Failed");
                    return;
                }
                if (this.textBoxUsername.Text.Length == 0)
                {
                    this.Cursor = Cursors.Default;
                    MessageBox.Show("Username not specified", "Test Failed");
                    return;
                }
                string username = this.textBoxUsername.Text;
                string password = this.textBoxPassword.Text;
                // The test uses the values currently in the text boxes, not the saved settings,
                // and a separate client so the streaming client field is left untouched.
                testClient = new SftpClient(this.textBoxAddress.Text, System.Convert.ToInt32(this.numericUpDownPort.Value), username, password);
                testClient.Connect();
            }
            catch (Exception ex)
            {
                testClient = null;
                this.Cursor = Cursors.Default;
                MessageBox.Show("Unable to connect to host:\r\n\r\nnMessage: " + ex.Message, "Test Failed");
                return;
            }

            try
            {
                // Listing the directory serves only as an existence check; the result is discarded
                // and any failure means the path could not be read.
                testClient.ListDirectory(this.textBoxDirectory.Text);
            }
            catch (Exception ex)
            {
                testClient.Disconnect();
                testClient = null;
                this.Cursor = Cursors.Default;
                MessageBox.Show("Successfully connected, but unable to locate specified directory on host:\r\n\r\nMessage: " + ex.Message, "Test Failed");
                return;
            }

            testClient.Disconnect();
            this.Cursor = Cursors.Default;
            MessageBox.Show("Successfully connected to " + this.textBoxAddress.Text + " using SFTP, and confirmed " + this.textBoxDirectory.Text + " directory exists.", "Test Passed");
        }

        string streamID = "";

        public bool Start(string streamID, out string reason)
        {
            // The cleanup of an earlier Stop disconnects and drops the client, so it must end
            // before the client is reused.
            if (stopping != null)
                stopping.Wait();
            // Stored so that reconnects from the publish methods and the TempFileManager keys use
            // the same stream.
            this.streamID = streamID;

            reason = "";

            // An existing client is reused as is; a dropped connection is handled later by
            // CheckConnected.
            if (sftp == null)
            {
                string host = GetSetting("/Settings/General/SFTPHost", "example.com");
                int port = int.Parse(GetSetting("/Settings/General/SFTPPort", "22"));
                string username = GetSetting("/Settings/General/SFTPUsername", "username");
                string password = GetSetting("/Settings/General/SFTPPassword", "password");

                this.uploadDirectory = GetSetting("/Settings/General/SFTPDirectory", "/var/www/example.com/hls/");

                lock (this)
                {
                    // A missing trailing separator is added in the path's own style, so "/var/hls"
                    // becomes "/var/hls/"; a path starting with neither separator is left
                    // unchanged.
                    if (this.uploadDirectory.StartsWith("/") && !this.uploadDirectory.EndsWith("/"))
                        this.uploadDirectory += "/";
                    else
                    if (this.uploadDirectory.StartsWith("\\") && !this.uploadDirectory.EndsWith("\\"))
                        this.uploadDirectory += "\\";
                }

                try
                {
                    this.sftp = new SftpClient(host, port, username, password);
                    this.sftp.ErrorOccurred += new EventHandler<Renci.SshNet.Common.ExceptionEventArgs>(sftp_ErrorOccurred);
                    // Each SFTP operation gives up after 10 seconds instead of blocking the
                    // publishing thread indefinitely.
                    this.sftp.OperationTimeout = new TimeSpan(0, 0, 0, 10);
                    this.sftp.Connect();
                }
                catch (System.Exception ex)
                {
                    Logger.Debug("Unable to connect via SFTP: \n" + ex.ToString());
                    // The half-built client is dropped, so the next Start or CheckConnected
                    // creates a fresh one.
                    this.sftp = null;
                    reason = "Unable to connect to host:\r\n\r\nnMessage: " + ex.Message;
                    return false;
                }
            }

            return true;
        }

        void sftp_ErrorOccurred(object sender, Renci.SshNet.Common.ExceptionEventArgs e)
        {
            Logger.Error("SFTP error occurred");
        }

        private Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            // The writer is flushed rather than disposed, because disposing it would also close
            // the MemoryStream; Position is rewound so the upload reads from the first byte.
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public int PublishM3U8(string m3u8Filename, string m3u8)
        {
            this.CheckConnected();

            Stream m3u8Stream = this.GenerateStreamFromString(m3u8);

            try
            {
                // Writing to a ".tmp" name first and then renaming over the real name means the
                // playlist path never holds a partly written file.
                this.sftp.UploadFile(m3u8Stream, this.uploadDirectory + m3u8Filename + ".tmp");

                this.sftp.RenameFile(this.uploadDirectory + m3u8Filename + ".tmp", this.uploadDirectory + m3u8Filename, true);

                m3u8Stream.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Error uploading M3U8: " + ex.ToString());
            }

            // Returns the string's character count whether or not the upload succeeded.
            return m3u8.Length;
        }

        public int PublishFile(string filename, string relative)
        {
            try
            {
                this.CheckConnected();

                string uploadsPath = relative;
                // A relative path such as ".\a\b\seg.ts" loses its first two characters and has
                // its backslashes turned into slashes, so with uploadDirectory "/hls/" it becomes
                // "/hls/a/b/seg.ts".
                if (uploadsPath.StartsWith("."))
                    uploadsPath = this.uploadDirectory + uploadsPath.Substring(2).Replace('\\', '/');

                Stack<string> directoriesToCheck = new Stack<string>();

                if (uploadsPath.Contains("/"))
                {
                    string dirJoin = uploadsPath.Substring(0, uploadsPath.LastIndexOf('/'));
                    // Walks up from the file's folder, pushing each level below uploadDirectory:
                    // for "/hls/a/b/seg.ts" it pushes "/hls/a/b" and then "/hls/a", and stops at
                    // "/hls".
                    while (dirJoin.Length > this.uploadDirectory.Length)
                    {
                        directoriesToCheck.Push(dirJoin);
                        dirJoin = dirJoin.Substring(0, dirJoin.LastIndexOf('/'));
                    }

                    // A Stack enumerates the last item pushed first, so parents such as "/hls/a"
                    // are checked and created before "/hls/a/b".
                    foreach (string dir in directoriesToCheck)
                    {
                        try
                        {
                            this.sftp.ListDirectory(dir);
                        }
                        catch (Exception ex)
                        {
                            // Any listing failure is taken to mean the directory is missing.
                            this.sftp.CreateDirectory(dir);
                        }
                    }
                }

                int len;
                using (FileStream fs = File.OpenRead(filename))
                {
                    len = (int)fs.Length;
                    this.sftp.UploadFile(fs, uploadsPath);
                }

                Logger.Debug("Uploaded: " + uploadsPath);

                return len;
            }
            catch (Exception e)
            {
                Logger.Error("Error uploading:  " + relative + "\n" + e.ToString());
                // Dropping the client makes the following Start call build and connect a new one;
                // the Start result is ignored and 0 is returned.
                this.sftp = null;

                string failureReason = "";
                this.Start(this.streamID, out failureReason);
            }
            return 0;
        }

        public Stream StartPublishFile(string filename, string relative)
        {
            try
            {
                string uploadsPath = relative;
                if (uploadsPath.StartsWith("."))
                    uploadsPath = this.uploadDirectory + uploadsPath.Substring(2).Replace('\\', '/');

                // Creates any missing remote subdirectories in the same way as PublishFile, from
                // the parent downwards.
                if (uploadsPath.Contains("/"))
                {
                    Stack<string> directoriesToCheck = new Stack<string>();

                    string dirJoin = uploadsPath.Substring(0, uploadsPath.LastIndexOf('/'));
                    while (dirJoin.Length > this.uploadDirectory.Length)
                    {
                        directoriesToCheck.Push(dirJoin);
                        dirJoin = dirJoin.Substring(0, dirJoin.LastIndexOf('/'));
                    }

                    foreach (string dir in directoriesToCheck)
                    {
                        try
                        {
                            this.sftp.ListDirectory(dir);
                        }
                        catch (Exception ex)
                        {
                            this.sftp.CreateDirectory(dir);
                        }
                    }
                }

                // Opening the local file only checks that it exists and can be read; a missing
                // file throws and goes to the catch before any remote file is created.
                FileStream fs = File.OpenRead(filename);
                fs.Close();
                // Returns a writable remote stream that the caller must fill and close; on failure
                // the client is rebuilt and null is returned.
                return this.sftp.Create(uploadsPath);
            }
            catch (Exception e)
            {
                Logger.Error("Error uploading:  " + relative + "\n" + e.ToString());
                this.sftp = null;

                string failureReason = "";
                this.Start(this.streamID, out failureReason);
            }
            return null;
        }

        private void CheckConnected()
        {
            // This reconnect reads the same "/Settings/General/..." keys as Start and the settings
            // panel.
            if (this.sftp == null || !this.sftp.IsConnected)
            {
                // reconnect!

                try
                {
                    Logger.Debug("Connection is gone. Attempting reconnect.");

                    string host = GetSetting("/Settings/General/SFTPHost", "www.somewhere.com");
                    int port = int.Parse(GetSetting("/Settings/General/SFTPPort", "22"));
                    string username = GetSetting("/Settings/General/SFTPUsername", "username");
                    string password = GetSetting("/Settings/General/SFTPPassword", "password");

                    lock (this)
                    {
                        this.uploadDirectory = GetSetting("/Settings/General/SFTPDirectory", "/var/www/example.com/hls/");

                        // Normalises the trailing separator in the same way as Start.
                        if (this.uploadDirectory.StartsWith("/") && !this.uploadDirectory.EndsWith("/"))
                            this.uploadDirectory += "/";
                        else
                        if (this.uploadDirectory.StartsWith("\\") && !this.uploadDirectory.EndsWith("\\"))
                            this.uploadDirectory += "\\";
                    }

                    // A client that lost its connection is disposed before it is replaced.
                    if (this.sftp != null)
                        this.sftp.Dispose();
                    this.sftp = new SftpClient(host, port, username, password);
                    this.sftp.ErrorOccurred += new EventHandler<Renci.SshNet.Common.ExceptionEventArgs>(sftp_ErrorOccurred);
                    this.sftp.OperationTimeout = new TimeSpan(0, 0, 0, 10);

                    this.sftp.Connect();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error reconnecting: " + ex.ToString());
                    // A failed reconnect is only logged, so the caller goes on to use the
                    // unconnected client and its own try/catch handles the error.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public int PublishSegment(string filename)
        {
            this.CheckConnected();

            int len = 0;

            try
            {
                // Segments are always written directly into uploadDirectory under their bare file
                // name; any local folder structure is discarded.
                string uploadsPath = uploadDirectory + Path.GetFileName(filename);

                Logger.Debug("About to upload: " + filename + " to: " + uploadsPath);

                DateTime startTime = System.DateTime.Now;

                using (FileStream fs = File.OpenRead(filename))
                {
                    this.sftp.UploadFile(fs, uploadsPath);
                    len = (int)fs.Length;
                }

                // The elapsed upload time is measured in wall-clock ticks and used only for the
                // debug log.
                TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);
                Logger.Debug("Completed upload of: " + uploadsPath + " in " + diff.TotalSeconds + " seconds");

                // The key combines the "SFTP:" prefix, the stream ID and the full remote path,
                // which lets AsyncStop find all of this stream's segments by prefix and lets
                // ExpireSegment remove the exact entry.
                TempFileManager.GetInstance().AddTempFile(0, "SFTP:" + streamID + ":" + uploadDirectory + Path.GetFileName(filename));
            }
            catch (Exception ex)
            {
                Logger.Error("Error uploading segment: " + ex.ToString());
            }

            return len;
        }

        public void ExpireSegment(string filename)
        {
            try
            {
                string uploadsPath = uploadDirectory + Path.GetFileName(filename);

                // Deletes through the current client without checking the connection first; any
                // failure is only logged, and the TempFileManager entry then stays in place for
                // AsyncStop.
                sftp.DeleteFile(uploadsPath);

                TempFileManager.GetInstance().RemoveFromTempFileList("SFTP:" + streamID + ":" + uploadDirectory + Path.GetFileName(filename));
            }
            catch (Exception ex)
            {
                Logger.Error("Error expiring segment: " + ex.ToString());
            }
        }

        public void AsyncStop()
        {
            // Deletes this stream's segments that ExpireSegment did not already remove.
            TempFileManager.GetInstance().DeleteTempFiles("SFTP:" + streamID + ":", path => sftp.DeleteFile(path));
            try
            {
                // Errors while disconnecting are ignored, and the client is cleared whatever
                // happens.
                this.sftp.Disconnect();
                this.sftp = null;
            }
            catch (System.Exception ex)
            {
            }
            sftp = null;
        }

        public bool Stop()
        {
            // The remote deletes run on a background task and Stop returns at once; a later Start
            // waits for them.
            stopping = Task.Factory.StartNew(() =>
            {
                AsyncStop();
            });

            return true;
        }

        public string GetM3U8Path()
        {
            // Loads and normalises the directory only when no Start or reconnect has set it yet,
            // so the returned path always ends with a separator whenever it starts with one.
            if (this.uploadDirectory == "")
            {
                lock (this)
                {
                    this.uploadDirectory = GetSetting("/Settings/General/SFTPDirectory", "/var/www/example.com/hls/");

                    if (this.uploadDirectory.StartsWith("/") && !this.uploadDirectory.EndsWith("/"))
                        this.uploadDirectory += "/";
                    else
                    if (this.uploadDirectory.StartsWith("\\") && !this.uploadDirectory.EndsWith("\\"))
                        this.uploadDirectory += "\\";
                }
            }
            return this.uploadDirectory;
        }

        public bool AlreadyHasPlayer()
        {
            // Always reports that no player is present at the target.
            return false;
        }
    }
}
