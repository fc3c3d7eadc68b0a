using System;
using System.Windows.Forms;

namespace Restreamer
{
    /// <summary>
    /// Asks for a stream's source URL, destination name and preferred bitrate. Given a source, it
    /// is prefilled from it and OK writes the boxes back into it; Cancel changes nothing.
    /// </summary>
    public partial class AddEditStreamForm : Form
    {
        public string url = "";
        public string target = "";
        public int bitrate = 0;

        SourceStream source;

        public AddEditStreamForm(SourceStream source)
        {
            this.source = source;

            InitializeComponent();

            if (source != null)
            {
                textBoxURL.Text = source.url;
                textBoxTarget.Text = source.target;
                numericUpDownBitrate.Value = source.bitrate;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            url = textBoxURL.Text.Trim();
            target = textBoxTarget.Text.Trim();
            bitrate = Convert.ToInt32(numericUpDownBitrate.Value);

            if (source != null)
            {
                source.url = url;
                source.target = target;
                source.bitrate = bitrate;
            }
        }
    }
}
