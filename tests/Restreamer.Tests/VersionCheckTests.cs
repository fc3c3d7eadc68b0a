/*
 * Tests the online version check against a Python stub server. The stub is reached by making it
 * the default web proxy, so every update request goes to it. Each check runs the updater's thread
 * method on its own thread and answers the first message box with No. Lines the stub prints are
 * collected as the requests it received. The tests check when a prompt appears and what version is
 * recorded afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Restreamer.Tests
{
    /// <summary>
    /// Runs the update check against stubs/update_server.py, reached as the process's proxy.
    /// </summary>
    public class VersionCheckTests : ProgramTest, IDisposable
    {
        readonly int port = FreePort();
        readonly List<string> requests = new List<string>();
        Process stub;

        public VersionCheckTests()
        {
            // Setting the default proxy routes the checker's HTTP request to the stub's port
            // whatever host it names.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            Set("/Settings/Version/OnlineVersionCheck", "true");
            // The stored baseline: only a version other than 1.0.0 should prompt.
            Set("/Settings/Version/LastNotifiedVersion", "1.0.0");
        }

        public void Dispose()
        {
            if (stub != null)
                stub.Kill();
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SYVATRA", false);
        }

        void StartStub(string version)
        {
            stub = Run("python3", RepositoryFolder() + "/stubs/update_server.py " + port + " " + version);
            // Each output line from the stub is kept, so requests[0] is the first request the stub
            // reported.
            stub.OutputDataReceived += (sender, e) => { lock (requests) if (e.Data != null) requests.Add(e.Data); };
            stub.BeginOutputReadLine();
            // Waits until the stub accepts TCP connections, so the first check cannot fail only
            // because the stub is still starting.
            Assert.True(WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 5));
        }

        /// <summary>
        /// Runs one check and returns the new-version prompt it showed, answered No, or null.
        /// </summary>
        static string Check()
        {
            string prompt = null;
            // The returned timer is stopped below so it cannot answer a dialog from a later step.
            System.Windows.Forms.Timer answer = AnswerNextDialog(box => prompt = CloseMessageBox(box, DialogResult.No));
            Thread check = new Thread(VersionChecker.GetInstance().WebUpdaterThread);
            check.Start();
            // Up to 20 seconds for the request and any prompt to finish.
            Assert.True(WaitFor(() => !check.IsAlive, 20));
            answer.Stop();
            return prompt;
        }

        [Fact]
        public void NewVersionIsOfferedOnce()
        {
            StartStub("2.0.0");
            RestreamerForm form = new RestreamerForm();
            form.Show();

            // No is chosen, so nothing is downloaded.
            Assert.Contains("Would you like to download 2.0.0 now?", Check());
            // The offered version is recorded even though the user declined it.
            Assert.Contains("<LastNotifiedVersion>2.0.0</LastNotifiedVersion>", File.ReadAllText(DataDirectory + "Config.xml"));
            Assert.True(form.Visible);
            Assert.Contains("current=1.0.0", requests[0]);

            // The second check reads the stored 2.0.0 from disk; since that equals the stub's
            // version, there is no prompt.
            SettingsHelper.GetInstance().Reload();
            Assert.Null(Check());
            form.Close();
        }

        [Fact]
        public void NotifiedVersionIsNotOfferedAndDisabledCheckAsksNothing()
        {
            StartStub("1.0.0");
            new RestreamerForm().Show();
            Assert.Null(Check());
            // Exactly one request reached the stub and no prompt was shown, because the stub's
            // version equals the notified one.
            Assert.Single(requests);

            Set("/Settings/Version/OnlineVersionCheck", "false");
            // With checking off, no request is sent, so the count stays at one.
            Assert.Null(Check());
            Assert.Single(requests);
        }

        [Fact]
        public void UnreachableServerIsLoggedAndTheProgramGoesOn()
        {
            // No stub is started, so the proxy port refuses connections. The failure goes to the
            // log, and no prompt or exception reaches the test.
            Assert.Null(Check());
            Assert.Contains("Unexpected error check for new versions", ReadShared(DataDirectory + "logs/restream.log"));
        }
    }
}
