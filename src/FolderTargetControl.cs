/*
 * Publishes an HTTP live-streaming output into a local or network directory by writing the
 * playlist text and copying segment and extra files there. The target directory is read from the
 * "/Settings/General/Folder" setting in the constructor and again in Start, and it always ends
 * with a backslash. Copied files are recorded with TempFileManager under keys of the form "LOCAL:"
 * + streamID + ":" + full path. ExpireSegment deletes one of these files and drops its key, and
 * Stop deletes every still-existing file whose key carries this stream's prefix. The control's
 * text box and Browse button edit the directory, and SaveSetting writes it back.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

namespace Restreamer
{
    public partial class FolderTargetControl : UserControl, BaseStreamTarget
    {
        /// <summary>
        /// Set by the Load handler; until then SaveSetting does nothing, so a control never shown
        /// cannot overwrite the stored folder with the designer's default text.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Always kept with a trailing backslash, so file names can be appended directly.
        /// </summary>
        string uploadDirectory = "";

        /// <summary>
        /// Bit values for the Win32 MoveFileEx call declared below; being [Flags], they can be
        /// combined with '|'.
        /// </summary>
        [Flags]
        internal enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32,
        }

        /// <summary>
        /// P/Invoke declarations for kernel32; SetLastError = true on MoveFileEx keeps its error
        /// code available after a failed call.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

            [DllImport("kernel32.dll")]
            public static extern uint GetLastError();
        }

        /// <summary>
        /// Closed by Stop if it has been set.
        /// </summary>
        FileStream m3u8File = null;

        /// <summary>
        /// Set by Start and embedded in every temp-file key, so Stop removes only this stream's
        /// entries.
        /// </summary>
        string streamID = "";

        XmlDocument doc = new XmlDocument();

        public FolderTargetControl()
        {
            // For example, a stored "d:\out" becomes "d:\out\".
            uploadDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/General/Folder", "c:\\temp\\");

            if(!uploadDirectory.EndsWith("\\"))
                uploadDirectory += "\\";

            InitializeComponent();
        }

        private void FolderTargetControl_Load(object sender, EventArgs e)
        {
            // The text box shows the value read in the constructor, not a value saved later; Start
            // reads the setting again.
            textBoxDirectory.Text = uploadDirectory;
            loaded = true;
        }

        public void SaveSetting()
        {
            if (loaded)
            {
                SettingsHelper.GetInstance().SetSetting("/Settings/General/Folder", textBoxDirectory.Text);
            }
        }

        /// <summary>
        /// Re-reads the folder setting so a directory saved after construction is used, and fails
        /// with a reason if it doesn't exist. A path that exists but cannot be written passes here
        /// and only fails later, when files are published.
        /// </summary>
        public bool Start(string streamID, out string reason)
        {
            this.streamID = streamID;
            reason = "";

            uploadDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/General/Folder", "c:\\temp\\");

            if (!uploadDirectory.EndsWith("\\"))
                uploadDirectory += "\\";

            if (!System.IO.Directory.Exists(uploadDirectory))
            {
                reason = "Local directory does not exist: " + uploadDirectory;
                Logger.Error(reason);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the playlist under the directory using only the file-name part of filename, and
        /// returns the playlist's character count, or 0 on failure.
        /// </summary>
        public int PublishM3U8(string filename, string m3u8)
        {
            int length = m3u8.Length;

            try
            {
                string targetFile;

                targetFile = uploadDirectory + System.IO.Path.GetFileName(filename);
                
                // Up to 10 attempts, 20 ms apart, so a short-lived lock on the file does not lose
                // the update.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        System.IO.File.WriteAllText(targetFile, m3u8);
                        break;
                    }
                    catch (Exception)
                    {
                        // The last failure goes to the handler below, which logs it and returns 0.
                        if (i == 9)
                            throw;
                    }

                    System.Threading.Thread.Sleep(20);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to publish segment: " + e.ToString());
                length = 0;
            }

            return length;
        }

        /// <summary>
        /// Always returns null; this target publishes files only through PublishFile.
        /// </summary>
        public Stream StartPublishFile(string filename, string relative)
        {
            //not needed
            return null;
        }
        /// <summary>
        /// Copies a file to a subpath of the directory, creating missing folders, and always
        /// returns 0, even on success.
        /// </summary>
        public int PublishFile(string filename, string relative)
        {
            try
            {
                // The first two characters of relative are dropped: for uploadDirectory "c:\out\"
                // and relative ".\a\b\f.ts", target is "c:\out\a\b\f.ts".
                string target=uploadDirectory + relative.Substring(2);

                Stack<string> createDirs = new Stack<string>();

                if (target.Contains("\\"))
                {
                    string parent = target.Substring(0, target.LastIndexOf('\\'));

                    // Walks up from the parent folder while it is still longer than the root. In
                    // the example above, "c:\out\a\b" (10 chars) and "c:\out\a" (8) are pushed,
                    // and "c:\out" (6) stops the loop.
                    while(parent.Length > uploadDirectory.Length)
                    {
                        createDirs.Push(parent);
                        parent = parent.Substring(0, parent.LastIndexOf('\\'));
                    }

                    // Enumerating a Stack yields the last item pushed first, so the shallowest
                    // folder ("c:\out\a") is created before the deeper one.
                    foreach(string dir in createDirs)
                    {
                        if (Directory.Exists(dir))
                            continue;

                        Directory.CreateDirectory(dir);
                    }
                }

                // Overwrites an existing file, unlike PublishSegment.
                File.Copy(filename, target, true);
                TempFileManager.GetInstance().AddTempFile(0,"LOCAL:" + streamID + ":" + target);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to publish segment: " + e.ToString());                
            }

            return 0;
        }

        public int PublishSegment(String filename)
        {
            int length = 0;

            try
            {   
                // There is no overwrite flag, so an existing file with the same name throws. The
                // error is logged and 0 is returned, and the file is not recorded.
                System.IO.File.Copy(filename, uploadDirectory + System.IO.Path.GetFileName(filename));
                FileInfo fi = new FileInfo(filename);
                // The cast to int assumes the segment is under 2 GB.
                length = (int)fi.Length;
                TempFileManager.GetInstance().AddTempFile(0,"LOCAL:" + streamID + ":" + uploadDirectory + System.IO.Path.GetFileName(filename));
            }
            catch (Exception e)
            {
                Logger.Error("Unable to publish segment: " + e.ToString());
                length = 0;
            }

            return length;
        }

        public void ExpireSegment(string filename)
        {
            try
            {
                // Deletes the file and its key together, so Stop won't try to delete it again.
                System.IO.File.Delete(uploadDirectory + System.IO.Path.GetFileName(filename));
                TempFileManager.GetInstance().RemoveFromTempFileList("LOCAL:" + streamID + ":" + uploadDirectory + System.IO.Path.GetFileName(filename));
            }
            catch (Exception e)
            {
                Logger.Error("Unable to expire old segment: " + e.ToString());
            }
        }

        public bool Stop()
        {
            Logger.Debug("Folder target stopping");
            try
            {
                if (m3u8File != null)
                {
                    m3u8File.Close();
                }

                List<string> templist = TempFileManager.GetInstance().GetTempFileList();
                List<string> removelist = new List<string>();

                // The list is locked only while the keys are collected; the deletes below run
                // outside the lock.
                lock (templist)
                {
                    foreach(string temp in templist)
                    {
                        if(temp.StartsWith("LOCAL:" + streamID))
                        {
                            removelist.Add(temp);
                        }
                    }
                }

                foreach(string item in removelist)
                {
                    string directory=item.Substring(6); //remove LOCAL:
                    // Everything up to and including the next colon is removed. For
                    // "LOCAL:s1:c:\out\a.ts" this leaves "c:\out\a.ts".
                    directory=directory.Substring(directory.IndexOf(':')+1);

                    // Keys whose file is already gone stay in the temp-file list.
                    if(System.IO.File.Exists(directory))
                    {
                        System.IO.File.Delete(directory);
                        TempFileManager.GetInstance().RemoveFromTempFileList(item);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to expire old segment: " + e.ToString());
            }

            // Returns true even when the cleanup threw.
            return true;
        }


        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string selected = dlg.SelectedPath;

                    // The trailing backslash matches the form that Start and the constructor
                    // produce.
                    if (!selected.EndsWith("\\"))
                        selected += "\\";

                    textBoxDirectory.Text = selected;
                }
            }
        }

        /// <summary>
        /// Returns the directory (with trailing backslash), not the playlist file path.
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
