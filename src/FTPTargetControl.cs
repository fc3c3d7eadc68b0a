/*
 * Serves as both the settings panel for an FTP upload target and the target itself. The panel's
 * fields load from and save to SettingsHelper under fixed XPaths. The streaming side reads the
 * same settings in Start and opens one shared FtpClient. PublishM3U8, PublishFile and
 * PublishSegment upload through that client, and ExpireSegment deletes segments through it. Stop
 * hands disconnection to a background task that the next Start waits on. Uploaded segments are
 * registered with TempFileManager under a key that joins streamID and the remote path, so
 * AsyncStop can remove any segments left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Xml;
using System.IO;

using FluentFTP;

namespace Restreamer
{
    public partial class FTPTargetControl : UserControl, BaseStreamTarget
    {
        /// <summary>
        /// Set only after Load has filled the boxes, so SaveSetting does nothing before then and
        /// cannot overwrite stored values with the designer's defaults.
        /// </summary>
        private bool loaded=false;
        /// <summary>
        /// Prefix for every remote path. It is set only in Start when a new connection is made.
        /// </summary>
        private string uploadDirectory = "";
        /// <summary>
        /// Part of the "FTP:&lt;streamID&gt;:" key that links TempFileManager entries to this
        /// stream.
        /// </summary>
        private string streamID = "";

        /// <summary>
        /// The connection shared by every publish and expire call. It is null while unconnected, is
        /// set by Start, and is cleared by AsyncStop.
        /// </summary>
        private FtpClient ftp;
        /// <summary>
        /// The task from the latest Stop. It stays null until Stop is first called.
        /// </summary>
        private Task stopping;
        XmlDocument doc = new XmlDocument();

        public FTPTargetControl()
        {
            InitializeComponent();
        }

        private void FTPTargetControl_Load(object sender, EventArgs e)
        {
            textBoxAddress.Text = GetSetting("/Settings/General/FTPHost", "example.com");
            // int.Parse throws on a non-numeric stored value. A number outside the control's 1 to
            // 65535 range makes the Value setter throw ArgumentOutOfRangeException.
            numericUpDownPort.Value = int.Parse(GetSetting("/Settings/General/FTPPort", "22"));
            textBoxUsername.Text = GetSetting("/Settings/General/FTPUsername", "username");
            textBoxPassword.Text = GetSetting("/Settings/General/FTPPassword", "password");
            textBoxDirectory.Text = GetSetting("/Settings/General/FTPDirectory", "/var/www/example.com/hls/");
            loaded = true;
        }

        string GetSetting(string xpath, string defaultValue)
        {
            return SettingsHelper.GetInstance().GetSetting(xpath, defaultValue);
        }
        private void SetSetting(string xpath, string newValue)
        {
            SettingsHelper.GetInstance().SetSetting(xpath, newValue);
        }

        /// <summary>
        /// Writes the five boxes back under the same XPaths that Load and Start read. The port is
        /// stored as its decimal text, for example "21".
        /// </summary>
        public void SaveSetting()
        {
            if (loaded)
            {
                SetSetting("/Settings/General/FTPHost", textBoxAddress.Text);
                SetSetting("/Settings/General/FTPPort", numericUpDownPort.Value.ToString());
                SetSetting("/Settings/General/FTPUsername", textBoxUsername.Text);
                SetSetting("/Settings/General/FTPPassword", textBoxPassword.Text);
                SetSetting("/Settings/General/FTPDirectory", textBoxDirectory.Text);
            }
        }

        /// <summary>
        /// Runs on the UI thread, so the control blocks while connecting. Each exit path restores
        /// the default cursor before showing its message.
        /// </summary>
        private void buttonTest_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;

            // This local hides the ftp field, so a test never touches the connection used for
            // streaming.
            FtpClient ftp = null;
            try
            {
                // Only host and username are required. An empty password is sent as is.
                if (textBoxAddress.Text.Length == 0)
                {
                    Cursor = Cursors.Default;
                    MessageBox.Show("Hostname not specified", "Test Failed");
                    return;
                }
                if (textBoxUsername.Text.Length == 0)
                {
                    Cursor = Cursors.Default;
                    MessageBox.Show("Username not specified", "Test Failed");
                    return;
                }

                ftp = new FtpClient();
                ftp.Host = textBoxAddress.Text;
                ftp.Port = Convert.ToInt32(numericUpDownPort.Value);
                ftp.Credentials = new System.Net.NetworkCredential(textBoxUsername.Text, textBoxPassword.Text);
                ftp.Connect();
            }
            catch (Exception ex)
            {
                // Any connect failure lands here, including bad credentials, and the test ends
                // before the directory check.
                ftp = null;
                Cursor = Cursors.Default;
                MessageBox.Show("Unable to connect to host:\r\n\r\nnMessage: " + ex.Message, "Test Failed");
                return;
            }

            
            try
            {
                // The directory is checked exactly as typed, without the trailing separator that
                // Start adds.
                if (ftp.DirectoryExists(textBoxDirectory.Text)==false)
                {
                    // The connection is closed before every return after a successful connect.
                    ftp.Disconnect();
                    ftp = null;
                    Cursor = Cursors.Default;
                    MessageBox.Show("Successfully connected, but unable to locate specified directory on host:\r\n\r\n", "Test Failed");
                    return;
                }
            }
            catch (Exception ex)
            {
                ftp.Disconnect();
                ftp = null;
                Cursor = Cursors.Default;
                MessageBox.Show("Successfully connected, but unable to locate specified directory on host:\r\n\r\nMessage: " + ex.Message, "Test Failed");
                return;
            }
            
            ftp.Disconnect();
            Cursor = Cursors.Default;
            MessageBox.Show("Successfully connected, and directory exists.", "Test Passed");
        }

        /// <summary>
        /// Waits for the cleanup of an earlier Stop, which ends by disconnecting. An existing
        /// connection is then reused as is, and settings are read only when none exists. streamID
        /// is stored either way.
        /// </summary>
        public bool Start(string streamID, out string reason)
        {
            if (stopping != null)
                stopping.Wait();
            this.streamID = streamID;
            reason = "";
            if (ftp == null)
            {

                string host = this.GetSetting("/Settings/General/FTPHost", "example.com");
                int port = int.Parse(this.GetSetting("/Settings/General/FTPPort", "22"));
                string username = this.GetSetting("/Settings/General/FTPUsername", "username");
                string password = this.GetSetting("/Settings/General/FTPPassword", "password");
                this.uploadDirectory = this.GetSetting("/Settings/General/FTPDirectory", "/var/www/example.com/hls/");
                // For example, "/hls" becomes "/hls/" and "\\hls" becomes "\\hls\\". A value that
                // starts with neither separator is left unchanged.
                if (this.uploadDirectory.StartsWith("/") && this.uploadDirectory.EndsWith("/") == false)
                {
                    this.uploadDirectory += "/";
                }
                else if (this.uploadDirectory.StartsWith("\\") && this.uploadDirectory.EndsWith("\\") == false)
                {
                    this.uploadDirectory += "\\";
                }
                try
                {
                    ftp = new FtpClient();
                    ftp.Host = host;
                    ftp.Port = port;
                    ftp.Credentials = new System.Net.NetworkCredential(username, password);
                    ftp.Connect();
                }
                catch (Exception ex)
                {
                    // Leaving ftp null lets the next Start or PublishFile try to connect again.
                    ftp = null;
                    reason = "Unable to connect to host:\r\n\r\nnMessage: " + ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The writer is not disposed, because disposing it would also close the MemoryStream.
        /// Rewinding to 0 makes the later copy start at the first byte.
        /// </summary>
        private Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        /// <summary>
        /// No try block, so upload errors reach the caller. The return value is the character
        /// count, which equals the byte count only for single-byte text.
        /// </summary>
        public int PublishM3U8(string m3u8Filename, string m3u8)
        {
            Stream s = GenerateStreamFromString(m3u8);
            UploadFile(s, uploadDirectory + m3u8Filename);
            s.Close();
            return m3u8.Length;
        }
        public Stream StartPublishFile(string filename, string relative)
        {
            return null;
        }
        /// <summary>
        /// Uploads a file at its relative path beneath uploadDirectory, creating parent folders
        /// first. It returns 0 whether the upload succeeds or fails, and errors are only logged.
        /// </summary>
        public int PublishFile(string filename, string relative)
        {
            try
            {
                if (ftp == null)
                {
                    string reason = "";
                    // Any connect failure is ignored here. This call also sets streamID to "0". If
                    // ftp stays null, the upload below throws and the catch logs it.
                    Start("0", out reason);
                }

                string rootRelative = relative;
                if (rootRelative.StartsWith("."))
                {
                    // Substring(2) drops a two-character "./" or ".\" prefix. With "/hls/",
                    // ".\\sub\\a.ts" becomes "/hls/sub/a.ts". Paths that do not start with "." are
                    // used unchanged.
                    rootRelative = this.uploadDirectory + rootRelative.Substring(2).Replace('\\', '/');
                }

                Stack<string> directories = new Stack<string>();

                if(rootRelative.Contains("/"))
                {
                    // Walks parent folders from the deepest one up and stops once a folder is no
                    // longer than uploadDirectory. With "/hls/" and "/hls/a/b/x.ts" it
                    // pushes "/hls/a/b" and then "/hls/a", and stops at "/hls".
                    for(string s = rootRelative.Substring(0, rootRelative.LastIndexOf('/')); s.Length > this.uploadDirectory.Length; s = s.Substring(0, s.LastIndexOf('/')))
                    {
                        directories.Push(s);
                    }

                    // Stack enumeration follows pop order, so "/hls/a" is handled before
                    // "/hls/a/b" and each parent exists before its child.
                    foreach(string s in directories)
                    {
                        // A failed check or create is swallowed for that folder alone. The upload
                        // is still attempted.
                        try
                        {
                            if(ftp.DirectoryExists(s) == false)
                            {
                                ftp.CreateDirectory(s);
                            }
                        }
                        catch(Exception ex)
                        {
                            // Already Exists
                        }
                    }
                }

                using (FileStream stream = File.OpenRead(filename))
                    UploadFile(stream, rootRelative);
                Logger.Debug("Uploaded: " + rootRelative);

            }
            catch (Exception ex)
            {
                Logger.Error("Error uploading M3U8: " + ex.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Copies from the reader's current position to its end into a remote file opened for
        /// writing. The caller keeps ownership of the reader. ftp must be connected.
        /// </summary>
        private void UploadFile(Stream reader, string dest)
        {
            using(Stream ftpStream = ftp.OpenWrite(dest))
            {
                try
                {
                    reader.CopyTo(ftpStream);
                }
                finally
                {
                    ftpStream.Close();
                }
            }
        }
        public int PublishSegment(string filename)
        {
            int bytes = 0;
            try
            {
                // Only the file name is kept, so segments land flat in uploadDirectory. For
                // example, "C:\\tmp\\seg5.ts" goes to "/hls/seg5.ts".
                string dest = this.uploadDirectory + Path.GetFileName(filename);
                Logger.Debug("About to upload: " + filename + " to: " + dest);
                DateTime start = DateTime.Now;

                using (FileStream stream = File.OpenRead(filename))
                {
                    UploadFile(stream, dest);
                    // Length is read before the stream is closed. The int cast limits the reported
                    // size to files under 2 GB.
                    bytes = (int)stream.Length;
                }

                // The elapsed time is used only for the log line.
                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - start.Ticks);
                Logger.Debug("Completed upload of: " + dest + " in " + span.TotalSeconds + " seconds");

                // Recorded as "FTP:<streamID>:<remote path>", so AsyncStop can delete whatever
                // ExpireSegment did not already remove.
                TempFileManager.GetInstance().AddTempFile(0, "FTP:" + streamID + ":" + dest);
            }
            catch (Exception ex)
            {
                Logger.Error("Error uploading segment: " + ex.ToString());
            }
            return bytes;
        }
        /// <summary>
        /// Builds dest the same way as PublishSegment, so the TempFileManager key matches.
        /// </summary>
        public void ExpireSegment(string filename)
        {
            try
            {
                string dest = this.uploadDirectory + Path.GetFileName(filename);
                // If the delete throws, the entry is not removed, and AsyncStop tries that path
                // again later.
                ftp.DeleteFile(dest);
                TempFileManager.GetInstance().RemoveFromTempFileList("FTP:" + streamID + ":" + dest);
            }
            catch (Exception ex)
            {
                Logger.Error("Error expiring segment: " + ex.ToString());
            }
        }
        /// <summary>
        /// Deletes this stream's segments that ExpireSegment did not already remove, recorded as
        /// "FTP:<streamID>:/hls/a.ts".
        /// </summary>
        public void AsyncStop()
        {
            // Runs before the disconnect below, because the delete callback uses this connection.
            TempFileManager.GetInstance().DeleteTempFiles("FTP:" + streamID + ":", path => ftp.DeleteFile(path));

            try
            {
                // Disconnect errors are ignored. ftp is cleared either way, so the next Start
                // reconnects and rereads the settings.
                ftp.Disconnect();
                ftp = null;
            }
            catch (Exception)
            {
            }
            ftp = null;
        }
        /// <summary>
        /// Returns true at once. Cleanup runs on the thread pool; a later Start waits for it.
        /// </summary>
        public bool Stop()
        {
            // Stored so that Start can wait on it. A second Stop replaces the stored task with the
            // newer one.
            stopping = Task.Factory.StartNew(() =>
            {
                AsyncStop();
            });

            return true;
        }
        /// <summary>
        /// Returns an empty string until Start has read the directory setting.
        /// </summary>
        public string GetM3U8Path()
        {
            return uploadDirectory;
        }
        public bool AlreadyHasPlayer()
        {
            return false;
        }
    }
}
