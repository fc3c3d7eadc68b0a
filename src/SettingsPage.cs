/*
 * A settings page that lets the user pick the upload target, edit a few stream options, and see
 * whether the install is licensed or running on a timed evaluation. It keeps one instance of each
 * of the three target controls and swaps the chosen one into the panel when the drop-down changes;
 * the choice is saved at once as "/Settings/General/UploadMethod". The license is a stored Base64
 * string that DecryptString turns back into text, and the install counts as licensed when that
 * text starts with "LICENSED:". The constructor and the Load handler both do this check. The Load
 * handler also fills the controls, and until it finishes, the loaded flag keeps handlers and
 * SaveSettings from writing settings. Unlicensed runs show a countdown, and EvalExit reports when
 * 60 minutes have passed since construction.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;


using Renci.SshNet;


using System.Security;
using System.Security.Cryptography;

using System.Management;


namespace Restreamer
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Kept for the page's lifetime so switching targets reuses the same control, and
        /// SaveSettings can save all three whatever is selected.
        /// </summary>
        FolderTargetControl folderTargetControl = new FolderTargetControl();
        SFTPTargetControl sftpTargetControl = new SFTPTargetControl();
        FTPTargetControl ftpTargetControl = new FTPTargetControl();

        bool       loaded = false;

        private const int     evalMinutes = 60;

        bool       licensed = false;
        /// <summary>
        /// Start of the evaluation period; both the countdown and EvalExit measure from this
        /// moment.
        /// </summary>
        DateTime   runningSince = DateTime.Now;

        /// <summary>
        /// Hashed by DecryptString to make the TripleDES key used for the stored license.
        /// </summary>
        string     passphrase = "LICENSE_PASSPHRASE_PLACEHOLDER";

        public SettingsPage()
        {
            // The license is checked here too, so Licensed() and EvalExit give correct answers
            // even if the page is never loaded.
            string temp = SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none");

            //this bit is to support an older license format
            string[] badstrings = new string[] { "REVOKED_LICENSE_KEY_PLACEHOLDER" };
            // A stored value that matches a listed entry is treated as "none", so it never counts
            // as licensed.
            foreach (string check in badstrings)
            {
                if (check == temp)
                {
                    temp = "none";
                }
            }

            // If the stored text is not valid ciphertext, DecryptString returns an empty string,
            // which fails this prefix test.
            if (DecryptString(temp, passphrase).StartsWith("LICENSED:"))
            {
                licensed = true;
            }

            InitializeComponent();
        }


        private void SettingsPage_Load(object sender, EventArgs e)
        {
            // Setting SelectedIndex raises SelectedIndexChanged, which puts the matching control
            // in the panel and writes the method back. An unrecognised value leaves nothing
            // selected and the panel empty.
            string uploadMethod = SettingsHelper.GetInstance().GetSetting("/Settings/General/UploadMethod", "FOLDER");

            if(uploadMethod == "FOLDER")
                comboBoxTargetPlugin.SelectedIndex = 0;
            else if(uploadMethod == "SFTP")
                comboBoxTargetPlugin.SelectedIndex = 1;
            else if(uploadMethod == "FTP")
                comboBoxTargetPlugin.SelectedIndex = 2;

            string license = SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none");

            //this bit is to support an older license format
            string[] badstrings = new string[] { "REVOKED_LICENSE_KEY_PLACEHOLDER" };
            foreach (string check in badstrings)
            {
                if (check == license)
                {
                    license = "none";
                }
            }

            // These are set while loaded is still false, so their CheckedChanged handlers return
            // early and don't write the values straight back.
            checkBoxAutoStartStreams.Checked = SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoStartStreams", false);
            checkBoxRenumberSegments.Checked = SettingsHelper.GetInstance().GetSetting("/Settings/General/RenumberSegments", false);
            numericUpDownSegmentCount.Value = SettingsHelper.GetInstance().GetSetting("/Settings/General/SegmentCount", 20);

            labelVersion.Text = "v" + SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "1.0.0");

            string check2 = DecryptString(license, passphrase);

            if (check2.StartsWith("LICENSED:"))
            {
                licensed = true;
                labelEvalTimer.Visible = false;
                labelLicensed.ForeColor = Color.Black;
                // Substring(9) skips the nine characters of "LICENSED:", leaving the licensee
                // text.
                labelLicensed.Text = "Licensed to " + check2.Substring(9);
                buttonLicense.Visible = false;
                groupBoxMisc.Visible = true;
            }
            else
            {
                licensed = false;
                groupBoxMisc.Visible = false;
                labelEvalTimer.Visible = true;
                // Called once directly so the label shows the remaining time at once instead of
                // after the first 1000 ms tick.
                timer1_Tick(null, null);
                timer1.Start();
            }

            loaded = true;
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            AddEditStreamForm form = new AddEditStreamForm(null);
            form.ShowDialog();
        }

        private void comboBoxTargetPlugin_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clears the panel first so exactly one target control is shown.
            while (panelTarget.Controls.Count > 0)
            {
                panelTarget.Controls.RemoveAt(0);
            }

            string uploadMethod = "FOLDER";

            if (comboBoxTargetPlugin.SelectedIndex == 0)
            {
                uploadMethod = "FOLDER";
                panelTarget.Controls.Add(folderTargetControl);
            }
            else if (comboBoxTargetPlugin.SelectedIndex == 1)
            {
                uploadMethod = "SFTP";
                panelTarget.Controls.Add(sftpTargetControl);
            }
            else if (comboBoxTargetPlugin.SelectedIndex == 2)
            {
                uploadMethod = "FTP";
                panelTarget.Controls.Add(ftpTargetControl);
            }

            // Saved at once, even during Load; with no selection (-1) "FOLDER" is stored while the
            // panel stays empty.
            SettingsHelper.GetInstance().SetSetting("/Settings/General/UploadMethod",uploadMethod);
        }

        public void SaveSettings()
        {
            if(loaded)
            {
                // Each control checks its own loaded flag, so only controls that have been shown
                // write their folder or server values.
                folderTargetControl.SaveSetting();
                sftpTargetControl.SaveSetting();
                ftpTargetControl.SaveSetting();

                int segmentCount = Convert.ToInt32(numericUpDownSegmentCount.Value);
                SettingsHelper.GetInstance().SetSetting("/Settings/General/SegmentCount",segmentCount);

                // Also stores the checkbox values, which the CheckedChanged handlers set in memory
                // but did not save to disk.
                SettingsHelper.GetInstance().Save();
            }
        }

        private void buttonLicense_Click(object sender, EventArgs e)
        {
            LicenseForm form = new LicenseForm();

            if (form.ShowDialog() == DialogResult.OK)
            {
                // Reads the license back from settings instead of taking it from the form, and
                // applies the same prefix check used at startup.
                string check = DecryptString(SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none"), passphrase);

                if (check.StartsWith("LICENSED:"))
                {
                    labelLicensed.Text = "Licensed to " + check.Substring(9);
                    labelLicensed.ForeColor = Color.Black;
                    buttonLicense.Visible = false;
                    labelEvalTimer.Visible = false;
                    timer1.Stop();
                    licensed = true;

                    SettingsHelper.GetInstance().Save();
                }
            }
        }

        /// <summary>
        /// Returns the decrypted UTF-8 text, or an empty string if any step throws (bad Base64, a
        /// length that is not a multiple of the 8-byte block, or bad padding). Callers only test
        /// the result for the "LICENSED:" prefix.
        /// </summary>
        public static string DecryptString(string Message, string Passphrase)
        {
            byte[] Results;
            System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();

            // Step 1. We hash the passphrase using MD5
            // We use the MD5 hash generator as the result is a 128 bit byte array
            // which is a valid length for the TripleDES encoder we use below

            try
            {
                MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
                byte[] TDESKey = HashProvider.ComputeHash(UTF8.GetBytes(Passphrase));

                // Step 2. Create a new TripleDESCryptoServiceProvider object
                TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();

                // Step 3. Setup the decoder
                TDESAlgorithm.Key = TDESKey;
                // ECB mode needs no IV, so the ciphertext is just the Base64-decoded bytes.
                TDESAlgorithm.Mode = CipherMode.ECB;
                TDESAlgorithm.Padding = PaddingMode.PKCS7;

                // Step 4. Convert the input string to a byte[]
                byte[] DataToDecrypt = Convert.FromBase64String(Message);

                // Step 5. Attempt to decrypt the string
                try
                {
                    ICryptoTransform Decryptor = TDESAlgorithm.CreateDecryptor();
                    Results = Decryptor.TransformFinalBlock(DataToDecrypt, 0, DataToDecrypt.Length);
                }
                finally
                {
                    // Clear the TripleDes and Hashprovider services of any sensitive information
                    TDESAlgorithm.Clear();
                    HashProvider.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Invalid license key: " + ex.Message);
                return "";
            }
            return UTF8.GetString(Results);
        }


        private void timer1_Tick(object sender, EventArgs e)
        {
            // Measured from runningSince. For example, after 15 min 30 s, timeLeft is 44 min 30 s
            // and the label shows "00:44:30".
            TimeSpan runningFor = new TimeSpan(DateTime.Now.Ticks - runningSince.Ticks);

            TimeSpan timeLeft = TimeSpan.FromMinutes(evalMinutes) - runningFor;

            string checkTime = String.Format("{0:D2}:{1:D2}:{2:D2}", timeLeft.Hours, timeLeft.Minutes, timeLeft.Seconds);

            labelEvalTimer.Text = checkTime;
        }

        public bool Licensed()
        {
            return licensed;
        }

        public bool EvalExit()
        {
            // True only for an unlicensed install that has run longer than evalMinutes since the
            // page was constructed; a licensed install always gets false.
            if (!licensed && (runningSince.AddMinutes(evalMinutes) < DateTime.Now))
            {
                return true;
            }

            return false;
        }

        private void checkBoxAutoStartStreams_CheckedChanged(object sender, EventArgs e)
        {
            // Skips the change made while Load fills the checkbox; only user clicks are recorded.
            if (!loaded)
                return;
            SettingsHelper.GetInstance().SetSetting("/Settings/General/AutoStartStreams", checkBoxAutoStartStreams.Checked);
        }

        private void checkBoxRenumberSegments_CheckedChanged(object sender, EventArgs e)
        {
            if (!loaded)
                return;

            SettingsHelper.GetInstance().SetSetting("/Settings/General/RenumberSegments", checkBoxRenumberSegments.Checked);
        }
    }
}
