using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Restreamer.Tests
{
    /// <summary>
    /// Every test starts from the master settings, no stream list, and its own temp and target
    /// folders. The tests' folder is the program's data directory.
    /// </summary>
    public abstract class ProgramTest
    {
        protected static readonly string DataDirectory = SettingsHelper.GetInstance().GetDataDirectory();
        protected readonly string tempFolder = NewFolder();
        protected readonly string targetFolder = NewFolder();

        protected ProgramTest()
        {
            File.Delete(DataDirectory + "Config.xml");
            File.Delete(DataDirectory + "streams.xml");
            SettingsHelper.GetInstance().Reload();
            Set("/Settings/Version/OnlineVersionCheck", "false");
            Set("/Settings/General/TempFilesDirectory", tempFolder);
            Set("/Settings/General/Folder", targetFolder);
        }

        protected static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "restreamer-" + Guid.NewGuid().ToString("N").Substring(0, 8)) + "/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        protected static void Set(string xpath, string value)
        {
            SettingsHelper.GetInstance().SetSetting(xpath, value);
        }

        protected static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }

        protected static T Field<T>(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return (T)field.GetValue(target);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>
        /// Answers the next modal window (a dialog or a message box) from a timer in its loop.
        /// </summary>
        protected static System.Windows.Forms.Timer AnswerNextDialog(Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog != null)
                {
                    timer.Stop();
                    answer(dialog);
                }
            };
            timer.Start();
            return timer;
        }

        protected static void Click(Form dialog, string button)
        {
            Field<Button>(dialog, button).PerformClick();
        }

        /// <summary>
        /// The text of a message box and closes it with the given answer.
        /// </summary>
        protected static string CloseMessageBox(Form box, DialogResult answer)
        {
            string text = box.Text + ": " + Field<string>(box, "msgbox_text");
            box.DialogResult = answer;
            return text;
        }

        /// <summary>
        /// Shows the Settings page with the given Web Target selected, and returns its control.
        /// </summary>
        protected static UserControl ShowWebTarget(int index, out SettingsPage page)
        {
            page = new SettingsPage();
            Form host = new Form();
            host.Controls.Add(page);
            host.Show();
            Field<ComboBox>(page, "comboBoxTargetPlugin").SelectedIndex = index;
            Application.DoEvents();
            return (UserControl)Field<Panel>(page, "panelTarget").Controls[0];
        }

        /// <summary>
        /// Clicks a target's Test Connection button and returns what the message box said.
        /// </summary>
        protected static string TestConnection(UserControl target)
        {
            string message = null;
            AnswerNextDialog(box => message = CloseMessageBox(box, DialogResult.OK));
            Call(target, "buttonTest_Click", null, EventArgs.Empty);
            return message;
        }

        /// <summary>
        /// What Test Connection says with the right settings, then a missing directory, then also a
        /// wrong password, then also no address.
        /// </summary>
        protected static string[] TestConnectionOutcomes(UserControl target, string missingDirectory)
        {
            string passed = TestConnection(target);
            Field<TextBox>(target, "textBoxDirectory").Text = missingDirectory;
            string missing = TestConnection(target);
            Field<TextBox>(target, "textBoxPassword").Text = "wrong";
            string refused = TestConnection(target);
            Field<TextBox>(target, "textBoxAddress").Text = "";
            return new[] { passed, missing, refused, TestConnection(target) };
        }

        /// <summary>
        /// Starts a TSDownloader on a 30-second test stream served at once and held open, so its
        /// seven whole segments are published within moments.
        /// </summary>
        internal static TSDownloader StartTransportStream(string target, out SourceServer server)
        {
            server = new SourceServer(Path.GetDirectoryName(TransportStream.Value), FreePort());
            server.Live.Add("source.ts");
            TSDownloader downloader = new TSDownloader(new SourceStream(server.Url + "source.ts", target, 0));
            downloader.Start();
            return downloader;
        }

        /// <summary>
        /// Starts a second stream once the first one's target is made: libgdiplus's text layout,
        /// which building a target control runs, crashes when two threads first reach it at once.
        /// </summary>
        internal static TSDownloader StartSecondTransportStream(TSDownloader first, string target, out SourceServer server)
        {
            Xunit.Assert.True(WaitFor(() => Field<Segmenter>(first, "segmenter") != null, 5));
            return StartTransportStream(target, out server);
        }

        /// <summary>
        /// The names of a folder's files that start with the prefix, in order.
        /// </summary>
        protected static string[] Published(string folder, string prefix)
        {
            return Directory.GetFiles(folder, prefix + "*").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        protected static readonly Lazy<string> TransportStream = new Lazy<string>(() => MakeTransportStream(30));

        /// <summary>
        /// Pumps the window messages until the condition holds or the time is up.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }

        protected static string ReadShared(string file)
        {
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static string RepositoryFolder()
        {
            DirectoryInfo folder = new DirectoryInfo(DataDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent;
            return folder.FullName;
        }

        protected static Process Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            return Process.Start(start);
        }

        /// <summary>
        /// A test stream from ffmpeg's test sources: keyframes every second, 90 kHz time stamps.
        /// </summary>
        protected static string MakeTransportStream(int seconds)
        {
            string file = NewFolder() + "source.ts";
            Process ffmpeg = Run("ffmpeg", "-loglevel error -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine -t " + seconds + " -c:v libx264 -g 25 -c:a aac -f mpegts " + file);
            ffmpeg.WaitForExit();
            return file;
        }
    }
}
