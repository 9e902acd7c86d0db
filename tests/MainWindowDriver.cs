using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// The main window as the login dialog hands it over, driven from the tests through its own
    /// controls: found by their text or through the window's own fields.
    /// </summary>
    internal sealed class MainWindowDriver
    {
        internal MainWindowDriver(MainForm form)
        {
            Form = form;
        }

        internal MainForm Form { get; }

        /// <summary>
        /// Opens the window for the listed accounts, with the accounts' saved settings already in
        /// place and no Chromium profile left from an earlier test.
        /// </summary>
        internal static MainWindowDriver Open(string role, int licensedAccounts, int listedAccounts)
        {
            BuyerRegularAccountCountStore.SaveCount(listedAccounts);
            AdministratorRegularAccountCountStore.SaveCount(listedAccounts);
            DeleteBrowserProfiles();
            return new MainWindowDriver(OpenMainWindow(role, "테스트 사용자", licensedAccounts));
        }

        /// <summary>Shows the main window for an active licence of the role, as the login dialog hands it over.</summary>
        internal static MainForm OpenMainWindow(string role, string displayName, int licensedAccounts)
        {
            var session = new ProductAuthSession
            {
                UserId = role + "-user-id",
                Email = role + "@example.com",
                IdToken = "test-id-token",
                RefreshToken = "test-refresh-token",
                License = new ProductLicenseInfo
                {
                    Role = role,
                    Status = "active",
                    DisplayName = displayName,
                    MaximumAccounts = licensedAccounts,
                    ExpiresAtUtc = DateTime.UtcNow.AddDays(30)
                }
            };
            var form = new MainForm(new FirebaseProductAuthClient(), session);
            form.Show();
            Pump();
            return form;
        }

        internal RelistEngine Engine(int index)
        {
            return ((RelistEngine[])PrivateField(Form, "_engines"))[index];
        }

        internal AccountDashboard Dashboard(int index)
        {
            return ((AccountDashboard[])PrivateField(Form, "_dashboards"))[index];
        }

        internal string AccountLog(int index)
        {
            return ((TextBox[])PrivateField(Form, "_accountLogBoxes"))[index].Text;
        }

        /// <summary>Every log text box the window holds, the premium page's included.</summary>
        internal string AllLogs()
        {
            var texts = Descendants(Form).OfType<TextBox>().Select(box => box.Text).ToList();
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (open != Form) texts.AddRange(Descendants(open).OfType<TextBox>().Select(box => box.Text));
            }
            return string.Join(Environment.NewLine, texts);
        }

        internal Button ButtonNamed(string text)
        {
            return ButtonNamed(Form, text);
        }

        internal static Button ButtonNamed(Control root, string text)
        {
            return Descendants(root).OfType<Button>().First(button => button.Text == text);
        }

        /// <summary>Clicks an enabled button as the user would; a button out of view is clicked through its own handler.</summary>
        internal void Click(Button button)
        {
            Assert.True(button.Enabled, "'" + button.Text + "' is not enabled.");
            if (button.CanSelect)
            {
                button.PerformClick();
            }
            else
            {
                typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
            }
            Pump();
        }

        /// <summary>Closing stops every engine and browser first; messages are pumped until the window has gone.</summary>
        internal void Close()
        {
            int[] ports = AccountConfig.CreateDefaults(((RelistEngine[])PrivateField(Form, "_engines")).Length).Select(config => config.DebugPort)
                .Concat(Enumerable.Range(0, 3).Select(slot => AccountConfig.CreatePremiumInquiryProfile(slot).DebugPort)).ToArray();
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (open != Form && !open.IsDisposed) open.Close();
            }
            CloseMainWindow(Form, TimeSpan.FromSeconds(30));
            foreach (int port in ports) ChromeLauncher.TerminateTrackedProcesses(port);
            DeleteBrowserProfiles();
        }

        /// <summary>
        /// Closing stops every engine in the background first, so messages are pumped until the
        /// window has really gone.
        /// </summary>
        internal static void CloseMainWindow(MainForm form, TimeSpan timeout)
        {
            form.Close();
            PumpUntil(() => form.IsDisposed, timeout);
        }

        internal static bool PumpUntil(Func<bool> condition, TimeSpan timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                if (waited.Elapsed > timeout) return false;
                for (int pass = 0; pass < 10; pass++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            return true;
        }

        internal static void Pump()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Near the end of an hour the engine spreads the hour's remaining relists over the minutes
        /// left, and a new hour starts a round at once, so a test of relist rounds waits out the
        /// hour's last minutes before it starts. The clock is the one the engine reads: Mono has no
        /// "Korea Standard Time", so the engine falls back to the local clock.
        /// </summary>
        internal static void WaitOutTheHoursLastMinutes()
        {
            DateTime now = DateTime.Now;
            if (now.Minute >= 56) Thread.Sleep(TimeSpan.FromSeconds((60 - now.Minute) * 60 - now.Second + 2));
        }

        /// <summary>The accounts' Chromium profiles live outside the per-user storage, so each test starts with none.</summary>
        internal static void DeleteBrowserProfiles()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ItemManiaAutoRelist", "ChromeProfiles");
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal static object PrivateField(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        internal static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
