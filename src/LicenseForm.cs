using System;
using System.Windows.Forms;

namespace Restreamer
{
    /// <summary>
    /// Takes a licence key. OK stores it, trimmed, under /Settings/Version/License; the Settings
    /// page decides whether it is valid. Cancel stores nothing.
    /// </summary>
    public partial class LicenseForm : Form
    {
        public LicenseForm()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Version/License", textBoxLicense.Text.Trim());
        }
    }
}
