using System;
using System.Windows.Forms;

namespace Restreamer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Runs before any window is created so a required upgrade is handled ahead of the
            // form's settings and version checks.
            UpdateManager.CheckForRequiredUpgrade();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new RestreamerForm());
        }
    }
}
