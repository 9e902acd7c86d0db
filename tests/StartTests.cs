/*
 * Starts the built program two ways. The first runs it as a child process with the --self-test
 * switch, pointed at the tests' temporary data home. The second calls Program.Main in-process on a
 * UI thread, where a timer captures and closes the login window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class StartTests
    {
        [Fact]
        public void SelfTestSwitchRunsTheProgramsOwnChecks()
        {
            string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ItemManiaAutoRelist.exe");
            var startInfo = new ProcessStartInfo(executable, "--self-test")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = TestStorage.Home;
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read to the end before waiting, so the child cannot block on a
                // full pipe; the wait allows five minutes.
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(300000));
                Assert.True(process.ExitCode == 0, output + errors);
                Assert.Contains("SELF-TEST OK", output);
            }
        }

        [Fact]
        public void StartShowsTheLoginWindowAndEndsWhenItIsClosed()
        {
            UiThread.Run(() =>
            {
                // Reading Home sets the data-folder environment variables before Main runs.
                string unused = TestStorage.Home;
                string loginText = null;
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += delegate
                {
                    Form login = Application.OpenForms.OfType<ProductLoginDialog>().FirstOrDefault();
                    if (login == null || !login.Visible) return;
                    timer.Stop();
                    loginText = string.Join("\n", Descendants(login).Select(control => control.Text));
                    login.Close();
                };
                timer.Start();
                // Main runs the message loop until the login window closes; the timer's ticks run
                // inside that loop.
                int exitCode = Program.Main(new string[0]);
                timer.Dispose();
                Assert.Equal(0, exitCode);
                Assert.Contains("로그인 서버 설정이 아직 완료되지 않았습니다.", loginText);
                // After login closes without signing in, no main window is left open.
                Assert.Empty(Application.OpenForms.OfType<MainForm>());
            });
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child)) yield return grandChild;
            }
        }
    }
}
