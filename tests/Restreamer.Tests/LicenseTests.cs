/*
 * Checks evaluation licensing through the real forms. A timer answers the license dialog, the
 * settings page shows the licensed or evaluation state, and an unlicensed streaming session ends
 * after one hour.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Restreamer.Tests
{
    public class LicenseTests : ProgramTest, IDisposable
    {
        /// <summary>
        /// Removes the registry key tree the program writes under the current user after each test;
        /// false means no error if the key is absent.
        /// </summary>
        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SYVATRA", false);
        }

        /// <summary>
        /// The answer is queued before the dialog opens, because the click handler blocks in the
        /// modal loop until the dialog closes.
        /// </summary>
        static void AnswerLicenseDialog(string key, string button)
        {
            AnswerNextDialog(dialog =>
            {
                Field<TextBox>(dialog, "textBoxLicense").Text = key;
                Click(dialog, button);
            });
        }

        [Fact]
        public void InvalidKeyIsStoredAndTheEvaluationGoesOn()
        {
            RestreamerForm form = new RestreamerForm();
            form.Show();
            Call(form, "labelSettings_Click", null, null);
            SettingsPage settings = Field<SettingsPage>(form, "settingsPage");

            // Cancelling stores none as the license setting.
            AnswerLicenseDialog("cancelled", "buttonCancel");
            Call(settings, "buttonLicense_Click", null, EventArgs.Empty);
            Assert.Equal("none", SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", ""));

            // The invalid key is stored trimmed, and the page stays in evaluation: the license
            // button is shown, the label is red and the timer runs.
            AnswerLicenseDialog("  not-a-valid-key  ", "buttonOK");
            Call(settings, "buttonLicense_Click", null, EventArgs.Empty);
            Assert.False(settings.Licensed());
            Assert.True(Field<Button>(settings, "buttonLicense").Visible);
            Assert.Equal(Color.Red, Field<Label>(settings, "labelLicensed").ForeColor);
            Assert.True(Field<Timer>(settings, "timer1").Enabled);
            form.Close();
            // Config.xml holds the key once the form has closed.
            Assert.Contains("<License>not-a-valid-key</License>", File.ReadAllText(DataDirectory + "Config.xml"));
        }

        [Fact]
        public void UnlicensedSessionEndsAfterAnHour()
        {
            File.WriteAllText(DataDirectory + "streams.xml", "<Streams><Stream><Name>a.m3u8</Name><URL>http://127.0.0.1:9/a.ts</URL></Stream></Streams>");
            RestreamerForm form = new RestreamerForm();
            form.Show();
            StreamsPage streams = Field<StreamsPage>(form, "streamsPage");
            Call(streams, "buttonStartStop_Click", null, EventArgs.Empty);
            SettingsPage settings = Field<SettingsPage>(form, "settingsPage");
            // Starting a stream arms the evaluation timer, and EvalExit is false within the first
            // hour.
            Assert.True(Field<Timer>(form, "evalTimer").Enabled);
            Assert.False(settings.EvalExit());

            // Moving runningSince back 61 minutes puts the session past the hour, so a timer tick
            // ends it: the title changes, streaming stops and the form is disposed.
            typeof(SettingsPage).GetField("runningSince", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, DateTime.Now.AddMinutes(-61));
            Assert.True(WaitFor(() => form.Text == "SyvaTra - Eval Session Complete", 5));
            Assert.False(Field<bool>(streams, "streaming"));
            Assert.True(WaitFor(() => form.IsDisposed, 5));
        }
    }
}
