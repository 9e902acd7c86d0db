/*
 * Starts the program as a single instance per user session, asks for a product login and runs the
 * main window; it also keeps the remembered login and the per-account storage folder on disk. Main
 * either runs the self-test or takes a named mutex, first signalling any running instance through
 * a named event so it closes its forms and lets go of the mutex. ProductSessionStore encrypts the
 * email and refresh token with DPAPI for the current Windows user. ProductAccountStorageScope must
 * be initialised with the account id before GetRootPath or Combine are used. It hashes that id,
 * and the account recorded in the owner file keeps the top-level folder while other accounts get a
 * subfolder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal static class Program
    {
        /// <summary>
        /// Passed to a restarted copy so that it waits for the old process to exit instead of
        /// signalling it to close.
        /// </summary>
        private const string RestartWaitArgument = "--restart-wait";
        private const string SelfTestArgument = "--self-test";
        // The running instance holds the mutex until it exits. A second start sets the exit event,
        // which asks the running instance to close, and then waits for the mutex.
        private const string InstanceMutexName = @"Local\ItemManiaAutoRelist.Instance";
        private const string ExitEventName = @"Local\ItemManiaAutoRelist.Exit";

        [STAThread]
        internal static int Main(string[] args)
        {
            // A null array is replaced so the Contains checks below cannot throw.
            args = args ?? new string[0];
            // The self-test returns before the instance mutex is taken, so it can run while a
            // normal instance is open.
            if (args.Contains(SelfTestArgument, StringComparer.OrdinalIgnoreCase))
            {
                return SelfTest.Run();
            }

            Application.EnableVisualStyles();
            // Both calls must come before the first window is created, or
            // SetCompatibleTextRenderingDefault throws.
            Application.SetCompatibleTextRenderingDefault(false);
            bool restartWait = args.Contains(RestartWaitArgument, StringComparer.OrdinalIgnoreCase);
            bool createdNewEvent;
            // createdNewEvent is false when another process already holds the event, which is how
            // a running instance is detected. AutoReset means one Set releases one waiter.
            using (var exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName, out createdNewEvent))
            using (var instanceMutex = new Mutex(false, InstanceMutexName))
            {
                // After a log-out the previous instance is already closing, so it is only awaited.
                if (!createdNewEvent && !restartWait)
                {
                    // The event is set before waiting, so the running instance can close its forms
                    // and release the mutex within the 60-second wait below.
                    exitEvent.Set();
                }
                bool ownsMutex;
                try
                {
                    // If the other instance has not released the mutex after 60 seconds, this
                    // start gives up with exit code 1.
                    ownsMutex = instanceMutex.WaitOne(TimeSpan.FromSeconds(60));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous holder ended without releasing it.
                    // WaitOne still hands ownership to this thread in that case, so startup
                    // continues.
                    ownsMutex = true;
                }
                if (!ownsMutex)
                {
                    return 1;
                }
                // Once it owns the mutex, this instance listens for the exit event itself so that
                // a later start can close it. The callback runs at most once on a thread-pool
                // thread, which is why CloseOpenForms goes through BeginInvoke.
                RegisteredWaitHandle exitWait = ThreadPool.RegisterWaitForSingleObject(
                    exitEvent,
                    delegate { CloseOpenForms(); },
                    null,
                    Timeout.Infinite,
                    true);
                try
                {
                    var client = new FirebaseProductAuthClient();
                    ProductAuthSession session;
                    using (var loginDialog = new ProductLoginDialog(client))
                    {
                        // Cancelling the dialog, or pressing OK without a session, ends the
                        // program with exit code 0.
                        if (loginDialog.ShowDialog() != DialogResult.OK || loginDialog.Session == null)
                        {
                            return 0;
                        }
                        session = loginDialog.Session;
                    }
                    // Blocks until the main form closes, whether the user closes it or the exit
                    // event does.
                    Application.Run(new MainForm(client, session));
                    return 0;
                }
                finally
                {
                    // Unregistering first keeps a later exit signal from running the callback. The
                    // mutex is released on the same thread that acquired it, as Mutex requires.
                    exitWait.Unregister(null);
                    instanceMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Starts a copy of this executable with only the restart-wait argument, so the copy skips
        /// setting the exit event and just waits for the mutex.
        /// </summary>
        internal static ProcessStartInfo CreateRestartWaitStartInfo()
        {
            return new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = RestartWaitArgument,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// Starts a new instance that waits until this one has exited and then opens the login
        /// window again.
        /// </summary>
        internal static bool TryScheduleRestartAfterCurrentProcessExits(out string error)
        {
            error = "";
            try
            {
                // The Process handle is disposed at once. The new process keeps running and blocks
                // in Main for up to 60 seconds until this one releases the mutex.
                using (Process.Start(CreateRestartWaitStartInfo()))
                {
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any start failure comes back as false with the exception message instead of
                // being thrown.
                error = exception.Message;
                return false;
            }
        }

        private static void CloseOpenForms()
        {
            // The forms are copied to an array because closing them changes Application.OpenForms.
            // They are then closed in the reverse of that order.
            Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
            foreach (Form form in forms.Reverse())
            {
                try
                {
                    // BeginInvoke posts Close to each form's UI thread, because this code runs on
                    // a thread-pool thread. A failure on one form is ignored so the rest are still
                    // closed.
                    form.BeginInvoke(new Action(form.Close));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Keeps one product login between runs in a single file, storing only the email and the
    /// refresh token.
    /// </summary>
    internal static class ProductSessionStore
    {
        /// <summary>
        /// The same entropy bytes go to both Protect and Unprotect. A file protected with different
        /// entropy cannot be read back.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ItemManiaAutoRelist.ProductAuth.Session.v1");
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        internal static bool Exists()
        {
            return File.Exists(GetPath());
        }

        internal static void Save(ProductAuthSession session)
        {
            // A session without a refresh token is refused, matching Load, which rejects such a
            // file.
            if (session == null || string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                throw new InvalidOperationException("저장할 로그인 세션이 없습니다.");
            }

            var remembered = new RememberedProductSession
            {
                Email = (session.Email ?? "").Trim(),
                RefreshToken = session.RefreshToken
            };
            byte[] plainBytes = Encoding.UTF8.GetBytes(Serializer.Serialize(remembered));
            byte[] protectedBytes = null;
            try
            {
                // With CurrentUser scope, only the same Windows user can decrypt the file.
                protectedBytes = ProtectedData.Protect(
                    plainBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                string path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, protectedBytes);
            }
            finally
            {
                // The buffers that held the token are zeroed whether the write succeeded or threw.
                // The token strings themselves cannot be cleared, so only the object's reference
                // is replaced.
                Array.Clear(plainBytes, 0, plainBytes.Length);
                if (protectedBytes != null)
                {
                    Array.Clear(protectedBytes, 0, protectedBytes.Length);
                }
                remembered.RefreshToken = "";
            }
        }

        internal static RememberedProductSession Load()
        {
            string path = GetPath();
            if (!File.Exists(path))
            {
                return null;
            }

            byte[] protectedBytes = File.ReadAllBytes(path);
            // Empty files and files over 131072 bytes (128 KiB) are rejected before decryption is
            // tried.
            if (protectedBytes.Length == 0 || protectedBytes.Length > 131072)
            {
                throw new InvalidDataException("저장된 프로그램 로그인 정보의 크기가 올바르지 않습니다.");
            }

            byte[] plainBytes = null;
            try
            {
                // A file written by another user or with other entropy makes Unprotect throw. That
                // exception and the InvalidDataException below are passed on to the caller.
                plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                var remembered = Serializer.Deserialize<RememberedProductSession>(
                    Encoding.UTF8.GetString(plainBytes));
                if (remembered == null || string.IsNullOrWhiteSpace(remembered.RefreshToken))
                {
                    throw new InvalidDataException("저장된 프로그램 로그인 정보가 올바르지 않습니다.");
                }
                // Email is trimmed on load as well as on save, so a missing email comes back as an
                // empty string.
                remembered.Email = (remembered.Email ?? "").Trim();
                return remembered;
            }
            finally
            {
                Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (plainBytes != null)
                {
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }
            }
        }

        internal static void Delete()
        {
            string path = GetPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Checks that DPAPI and the serializer round-trip a sample session in memory, without
        /// touching the session file.
        /// </summary>
        internal static bool TestRoundTrip()
        {
            var remembered = new RememberedProductSession
            {
                Email = "buyer@example.com",
                RefreshToken = "test-refresh-token"
            };
            byte[] plainBytes = Encoding.UTF8.GetBytes(Serializer.Serialize(remembered));
            byte[] protectedBytes = null;
            byte[] unprotectedBytes = null;
            try
            {
                protectedBytes = ProtectedData.Protect(
                    plainBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                unprotectedBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                var restored = Serializer.Deserialize<RememberedProductSession>(
                    Encoding.UTF8.GetString(unprotectedBytes));
                return restored != null
                    && restored.Email == remembered.Email
                    && restored.RefreshToken == remembered.RefreshToken;
            }
            finally
            {
                Array.Clear(plainBytes, 0, plainBytes.Length);
                if (protectedBytes != null)
                {
                    Array.Clear(protectedBytes, 0, protectedBytes.Length);
                }
                if (unprotectedBytes != null)
                {
                    Array.Clear(unprotectedBytes, 0, unprotectedBytes.Length);
                }
                remembered.RefreshToken = "";
            }
        }

        private static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ItemManiaAutoRelist",
                "ProductAuth",
                "session.dat");
        }
    }

    /// <summary>
    /// Chooses the folder for account-specific data once the product login is known. The chosen
    /// path is static state guarded by Sync.
    /// </summary>
    internal static class ProductAccountStorageScope
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Both fields stay empty until Initialize succeeds, and GetRootPath throws until then.
        /// </summary>
        private static string _activeUserFingerprint = "";
        private static string _rootPath = "";

        internal static void Initialize(string firebaseUserId)
        {
            if (string.IsNullOrWhiteSpace(firebaseUserId))
            {
                throw new InvalidOperationException(
                    "프로그램 로그인 계정의 식별값을 확인하지 못했습니다.");
            }

            string userFingerprint = CreateUserFingerprint(firebaseUserId);
            string localApplicationData = GetLegacyRootPath();
            string ownerPath = Path.Combine(
                localApplicationData,
                "ProductAuth",
                "settings-owner-v1.txt");

            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ownerPath));
                string ownerFingerprint = ReadOwnerFingerprint(ownerPath);
                // Only a missing owner file is claimed by the current account. An existing file
                // with unreadable or invalid content leaves the owner empty, so every account,
                // this one included, gets a Users subfolder.
                if (ownerFingerprint.Length == 0 && !File.Exists(ownerPath))
                {
                    File.WriteAllText(ownerPath, userFingerprint, new UTF8Encoding(false));
                    // The file is read back so the owner value comes from what is on disk.
                    ownerFingerprint = ReadOwnerFingerprint(ownerPath);
                }

                // Example: if the owner file holds fingerprint F1, user F1 gets the
                // ItemManiaAutoRelist folder itself, while user F2 gets
                // ItemManiaAutoRelist\Users\F2.
                _rootPath = ResolveRootPath(
                    localApplicationData,
                    ownerFingerprint,
                    userFingerprint);
                Directory.CreateDirectory(_rootPath);
                _activeUserFingerprint = userFingerprint;
            }
        }

        internal static string GetRootPath()
        {
            lock (Sync)
            {
                if (_rootPath.Length == 0 || _activeUserFingerprint.Length == 0)
                {
                    throw new InvalidOperationException(
                        "프로그램 계정별 저장 공간이 아직 준비되지 않았습니다.");
                }
                return _rootPath;
            }
        }

        /// <summary>
        /// Null, empty or whitespace segments are skipped, so Combine("a", "", "b") gives root\a\b.
        /// A null array returns the root itself.
        /// </summary>
        internal static string Combine(params string[] segments)
        {
            string value = GetRootPath();
            if (segments == null)
            {
                return value;
            }
            for (int index = 0; index < segments.Length; index++)
            {
                if (!string.IsNullOrWhiteSpace(segments[index]))
                {
                    value = Path.Combine(value, segments[index]);
                }
            }
            return value;
        }

        /// <summary>
        /// Gives the self-test access to the private hashing, with the same result Initialize would
        /// compute.
        /// </summary>
        internal static string CreateUserFingerprintForSelfTest(string firebaseUserId)
        {
            return CreateUserFingerprint(firebaseUserId);
        }

        internal static string ResolveRootPathForSelfTest(
            string legacyRoot,
            string ownerFingerprint,
            string userFingerprint)
        {
            return ResolveRootPath(legacyRoot, ownerFingerprint, userFingerprint);
        }

        private static string GetLegacyRootPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ItemManiaAutoRelist");
        }

        private static string ReadOwnerFingerprint(string ownerPath)
        {
            try
            {
                if (!File.Exists(ownerPath))
                {
                    return "";
                }
                // The text is trimmed and lower-cased so that uppercase hex or a trailing newline
                // still matches. Any read error counts as having no owner.
                string value = File.ReadAllText(ownerPath, Encoding.UTF8).Trim().ToLowerInvariant();
                return IsValidFingerprint(value) ? value : "";
            }
            catch
            {
                return "";
            }
        }

        private static string CreateUserFingerprint(string firebaseUserId)
        {
            // The id is trimmed and prefixed with fixed text before hashing, so the same id always
            // maps to the same fingerprint.
            byte[] bytes = Encoding.UTF8.GetBytes(
                "ItemManiaAutoRelist.ProductAccountStorage.v1|" + firebaseUserId.Trim());
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Each of the 32 hash bytes becomes two lower-case hex digits, giving the 64
                    // characters that IsValidFingerprint expects.
                    return string.Concat(sha256.ComputeHash(bytes).Select(
                        value => value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        private static bool IsValidFingerprint(string value)
        {
            // Accepts exactly 64 characters from 0-9 and a-f. Uppercase hex fails, which is why
            // ReadOwnerFingerprint lower-cases first.
            return value != null
                && value.Length == 64
                && value.All(character => (character >= '0' && character <= '9')
                    || (character >= 'a' && character <= 'f'));
        }

        private static string ResolveRootPath(
            string legacyRoot,
            string ownerFingerprint,
            string userFingerprint)
        {
            if (string.IsNullOrWhiteSpace(legacyRoot))
            {
                throw new ArgumentException("기본 저장 경로가 비어 있습니다.", "legacyRoot");
            }
            if (!IsValidFingerprint(userFingerprint))
            {
                throw new ArgumentException("프로그램 계정 저장 식별값이 올바르지 않습니다.", "userFingerprint");
            }
            // The comparison is ordinal and exact. An empty owner never equals a valid
            // fingerprint, so it always leads to the Users subfolder below.
            if (string.Equals(ownerFingerprint, userFingerprint, StringComparison.Ordinal))
            {
                return Path.GetFullPath(legacyRoot);
            }
            return Path.Combine(Path.GetFullPath(legacyRoot), "Users", userFingerprint);
        }
    }
}
