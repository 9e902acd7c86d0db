/*
 * Keeps shared in-memory state for several accounts and a set of small text-file settings stores.
 * One registry holds each account's normalized listing numbers and can merge them into one set,
 * and one coordinator keeps server assignments per account index so that no two accounts hold the
 * same server. The image store keeps one image per account under a folder named after index plus
 * one, and can fall back to flat files in the parent folder. Each settings store keeps one short
 * value in its own file, returns a fixed default when the file is missing, unreadable or
 * malformed, and clamps numbers to fixed ranges. All file paths come from
 * ProductAccountStorageScope.Combine.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Holds one set of listing numbers per account index; an account's set is only ever replaced
    /// whole, never edited, and readers get a merged copy.
    /// </summary>
    internal static class OwnListingNumberRegistry
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Each stored set is built locally and then assigned, and nothing changes it afterwards,
        /// so GetAll can safely union the sets while holding the lock.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> NumbersByAccount =
            new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Replaces, never merges: a null or empty input leaves the account with an empty set. Each
        /// value is normalized first, and any normalized result shorter than six characters is
        /// dropped, so a five-character result never reaches the registry. Duplicates collapse
        /// under ordinal comparison.
        /// </summary>
        internal static void ReplaceForAccount(int accountIndex, IEnumerable<string> values)
        {
            HashSet<string> normalizedValues = new HashSet<string>(StringComparer.Ordinal);
            foreach (string value in values ?? Array.Empty<string>())
            {
                string normalized = PremiumListingMonitorStore.NormalizeProductNumber(value);
                if (normalized.Length >= 6)
                    normalizedValues.Add(normalized);
            }

            // The new set is swapped in under the lock, so a concurrent GetAll sees either the
            // account's old set or its new one, never a half-built set.
            lock (SyncRoot)
            {
                NumbersByAccount[accountIndex] = normalizedValues;
            }
        }

        /// <summary>
        /// Returns a new set on every call, so the caller may change it without affecting the
        /// registry; a number held by two accounts appears once.
        /// </summary>
        internal static HashSet<string> GetAll()
        {
            lock (SyncRoot)
            {
                HashSet<string> values = new HashSet<string>(StringComparer.Ordinal);
                foreach (HashSet<string> accountValues in NumbersByAccount.Values)
                    values.UnionWith(accountValues);
                return values;
            }
        }
    }

    /// <summary>
    /// Tracks at most one server assignment per account index. The semaphore lets one caller at a
    /// time run a selection turn. The lock separately guards the dictionary, so each method here is
    /// consistent on its own even when no turn is held.
    /// </summary>
    internal static class ProtonVpnServerCoordinator
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Has a capacity of one: each successful wait must be matched by exactly one
        /// ReleaseSelectionTurn, or later waiters block. A release with no turn held exceeds the
        /// maximum and throws SemaphoreFullException.
        /// </summary>
        private static readonly SemaphoreSlim SelectionGate = new SemaphoreSlim(1, 1);
        private static readonly Dictionary<int, ProtonVpnServerAssignment> Assignments =
            new Dictionary<int, ProtonVpnServerAssignment>();

        /// <summary>
        /// If the token is cancelled, the returned task faults with OperationCanceledException and
        /// no turn is taken, so the caller must not release in that case.
        /// </summary>
        internal static Task WaitForSelectionTurnAsync(CancellationToken token)
        {
            return SelectionGate.WaitAsync(token);
        }

        internal static void ReleaseSelectionTurn()
        {
            SelectionGate.Release();
        }

        /// <summary>
        /// Lists servers held by other accounts, both reserved and confirmed, after purging expired
        /// reservations. It leaves out the caller's own entry and names that are not known, and
        /// dedups case-insensitively, so the caller can exclude the result when picking a server.
        /// </summary>
        internal static List<string> GetExcludedServers(int accountIndex)
        {
            DateTime now = DateTime.UtcNow;
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            lock (SyncRoot)
            {
                RemoveExpiredReservations(now);
                foreach (KeyValuePair<int, ProtonVpnServerAssignment> item in Assignments)
                {
                    if (item.Key == accountIndex || item.Value == null) continue;
                    string server = ProtonVpnServerPreference.NormalizeServerDisplayName(item.Value.Server);
                    if (ProtonVpnServerPreference.IsKnownServerDisplayName(server) && seen.Add(server))
                        result.Add(server);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false for a negative index, an unknown server name, or a server that another
        /// live assignment already holds, compared case-insensitively. On success it overwrites
        /// this account's entry, even a confirmed one, with an unconfirmed reservation. The index's
        /// upper bound is not checked here.
        /// </summary>
        internal static bool Reserve(int accountIndex, string server)
        {
            string normalized = ProtonVpnServerPreference.NormalizeServerDisplayName(server);
            if (accountIndex < 0 || !ProtonVpnServerPreference.IsKnownServerDisplayName(normalized))
                return false;

            lock (SyncRoot)
            {
                DateTime now = DateTime.UtcNow;
                RemoveExpiredReservations(now);
                foreach (KeyValuePair<int, ProtonVpnServerAssignment> item in Assignments)
                {
                    if (item.Key == accountIndex || item.Value == null) continue;
                    if (string.Equals(ProtonVpnServerPreference.NormalizeServerDisplayName(item.Value.Server),
                        normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                // The reservation lasts two minutes: one made at 10:00:00 UTC is purged by the
                // first call that runs at or after 10:02:00.
                Assignments[accountIndex] = new ProtonVpnServerAssignment
                {
                    Server = normalized,
                    ExpiresUtc = now.AddMinutes(2),
                    Confirmed = false
                };
                return true;
            }
        }

        /// <summary>
        /// Stores a confirmed assignment for the account even when another account holds the same
        /// server. In that case it returns false, so the caller learns of the clash while the entry
        /// stays. A confirmed entry never expires and remains until Release or ResetForSelfTest.
        /// </summary>
        internal static bool Confirm(int accountIndex, string server)
        {
            string normalized = ProtonVpnServerPreference.NormalizeServerDisplayName(server);
            if (accountIndex < 0 || !ProtonVpnServerPreference.IsKnownServerDisplayName(normalized))
                return false;

            lock (SyncRoot)
            {
                RemoveExpiredReservations(DateTime.UtcNow);
                // The loop only records the clash; the write below happens either way.
                bool duplicateFound = false;
                foreach (KeyValuePair<int, ProtonVpnServerAssignment> item in Assignments)
                {
                    if (item.Key == accountIndex || item.Value == null) continue;
                    if (string.Equals(ProtonVpnServerPreference.NormalizeServerDisplayName(item.Value.Server),
                        normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateFound = true;
                        break;
                    }
                }
                Assignments[accountIndex] = new ProtonVpnServerAssignment
                {
                    Server = normalized,
                    ExpiresUtc = DateTime.MaxValue,
                    Confirmed = true
                };
                return !duplicateFound;
            }
        }

        /// <summary>
        /// Frees the account's entry, whether reserved or confirmed; an index with no entry is a
        /// no-op.
        /// </summary>
        internal static void Release(int accountIndex)
        {
            lock (SyncRoot) Assignments.Remove(accountIndex);
        }

        /// <summary>
        /// Clears every assignment without touching the semaphore, so a turn held at the time stays
        /// held.
        /// </summary>
        internal static void ResetForSelfTest()
        {
            lock (SyncRoot) Assignments.Clear();
        }

        /// <summary>
        /// Must be called with SyncRoot held. Keys are gathered first because removing from a
        /// Dictionary during enumeration throws. Only unconfirmed entries expire, and expiry is
        /// inclusive: ExpiresUtc equal to now counts as expired.
        /// </summary>
        private static void RemoveExpiredReservations(DateTime now)
        {
            List<int> expired = null;
            foreach (KeyValuePair<int, ProtonVpnServerAssignment> item in Assignments)
            {
                ProtonVpnServerAssignment assignment = item.Value;
                if (assignment != null && !assignment.Confirmed && assignment.ExpiresUtc <= now)
                {
                    if (expired == null) expired = new List<int>();
                    expired.Add(item.Key);
                }
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++)
                Assignments.Remove(expired[i]);
        }
    }

    /// <summary>
    /// A mutable record owned by the coordinator's dictionary. ExpiresUtc only matters while
    /// Confirmed is false; Confirm sets it to DateTime.MaxValue.
    /// </summary>
    internal sealed class ProtonVpnServerAssignment
    {
        internal string Server;
        internal DateTime ExpiresUtc;
        internal bool Confirmed;
    }

    /// <summary>
    /// Keeps one product image per account in an "account-N" subfolder, where N is the index plus
    /// one. Reading falls back to flat "product-image-account-N" files in the parent folder. Only
    /// .png, .jpg and .jpeg files smaller than 5 MB count.
    /// </summary>
    internal static class AccountImageStore
    {
        /// <summary>
        /// Equals 5,242,880 bytes. The size check is strict, so a file of exactly this size is
        /// rejected.
        /// </summary>
        private const long MaximumImageBytes = 5L * 1024L * 1024L;
        private static readonly string[] SupportedExtensions = new string[] { ".png", ".jpg", ".jpeg" };

        /// <summary>
        /// Lowercases the extension before an ordinal match, so "a.JPG" passes and "a.gif" fails. A
        /// null path becomes an empty string and returns false.
        /// </summary>
        internal static bool IsSupportedImageExtension(string path)
        {
            string extension = Path.GetExtension(path ?? "").ToLowerInvariant();
            for (int index = 0; index < SupportedExtensions.Length; index++)
                if (string.Equals(extension, SupportedExtensions[index], StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Any exception while checking, such as denied access, counts as over the limit.
        /// </summary>
        internal static bool IsWithinSizeLimit(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path)
                    && File.Exists(path)
                    && new FileInfo(path).Length < MaximumImageBytes;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks existence, extension and size in that order and throws on the first failure with
        /// a user-facing message.
        /// </summary>
        internal static void ValidateImageFile(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("선택한 사진 파일을 찾을 수 없습니다.", sourcePath);
            if (!IsSupportedImageExtension(sourcePath))
                throw new InvalidOperationException("PNG, JPG, JPEG 사진만 사용할 수 있습니다.");
            if (!IsWithinSizeLimit(sourcePath))
                throw new InvalidOperationException("사진 파일은 5MB 미만만 등록할 수 있습니다.");
        }

        internal static string SaveImage(int accountIndex, string sourcePath)
        {
            return SaveImage(accountIndex, sourcePath, Path.GetFileName(sourcePath));
        }

        /// <summary>
        /// Reduces the preferred name to its file-name part, so directory components in it cannot
        /// choose the target folder. The source's name is used if the result is blank or has an
        /// unsupported extension. Index 0 saves into "account-1".
        /// </summary>
        internal static string SaveImage(int accountIndex, string sourcePath, string preferredFileName)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");
            ValidateImageFile(sourcePath);

            string name = Path.GetFileName(preferredFileName ?? "");
            if (string.IsNullOrWhiteSpace(name) || !IsSupportedImageExtension(name))
                name = Path.GetFileName(sourcePath);

            string directory = GetAccountDirectory(accountIndex);
            Directory.CreateDirectory(directory);
            string destinationPath = Path.Combine(directory, name);
            string sourceFullPath = Path.GetFullPath(sourcePath);
            string destinationFullPath = Path.GetFullPath(destinationPath);
            // Skips the copy when the source already is the destination, which would otherwise
            // overwrite a file with itself; any other file of that name is overwritten.
            if (!string.Equals(sourceFullPath, destinationFullPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(sourceFullPath, destinationFullPath, true);

            // After the copy, every other supported image in the folder is deleted, so the saved
            // file is the only image left; non-image files stay.
            foreach (string file in Directory.GetFiles(directory))
                if (!string.Equals(file, destinationFullPath, StringComparison.OrdinalIgnoreCase)
                    && IsSupportedImageExtension(file))
                    File.Delete(file);
            return destinationFullPath;
        }

        /// <summary>
        /// Ignores an invalid index silently. It removes images from the account folder and the
        /// three flat-file names in the parent folder.
        /// </summary>
        internal static void DeleteImage(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return;
            string accountDirectory = GetAccountDirectory(accountIndex);
            if (Directory.Exists(accountDirectory))
                foreach (string file in Directory.GetFiles(accountDirectory))
                    if (IsSupportedImageExtension(file))
                        File.Delete(file);

            string directory = GetDirectory();
            for (int index = 0; index < SupportedExtensions.Length; index++)
            {
                string path = Path.Combine(directory, "product-image-account-" + (accountIndex + 1) + SupportedExtensions[index]);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Prefers the newest valid image in the account folder. Only if there is none does it
        /// check the flat files. Returns null when neither has a usable image.
        /// </summary>
        internal static string GetImagePath(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return null;
            string accountCandidate = FindNewestSupportedImage(GetAccountDirectory(accountIndex));
            if (!string.IsNullOrWhiteSpace(accountCandidate)) return accountCandidate;

            string directory = GetDirectory();
            string candidate = null;
            DateTime newestWriteTime = DateTime.MinValue;
            for (int index = 0; index < SupportedExtensions.Length; index++)
            {
                // For index 4 this tries "product-image-account-5" with .png, .jpg and .jpeg in
                // that order.
                string path = Path.Combine(directory, "product-image-account-" + (accountIndex + 1) + SupportedExtensions[index]);
                if (!File.Exists(path) || !IsWithinSizeLimit(path)) continue;
                DateTime writtenAt = File.GetLastWriteTimeUtc(path);
                // The strict comparison keeps the earlier candidate when two write times are
                // equal.
                if (candidate == null || writtenAt > newestWriteTime)
                {
                    candidate = path;
                    newestWriteTime = writtenAt;
                }
            }
            return candidate;
        }

        /// <summary>
        /// Picks by UTC last-write time and skips oversized or unsupported files. A missing folder
        /// gives null, and on equal times the first file enumerated wins.
        /// </summary>
        private static string FindNewestSupportedImage(string directory)
        {
            if (!Directory.Exists(directory)) return null;
            string candidate = null;
            DateTime newestWriteTime = DateTime.MinValue;
            foreach (string file in Directory.GetFiles(directory))
            {
                if (!IsSupportedImageExtension(file) || !IsWithinSizeLimit(file)) continue;
                DateTime writtenAt = File.GetLastWriteTimeUtc(file);
                if (candidate == null || writtenAt > newestWriteTime)
                {
                    candidate = file;
                    newestWriteTime = writtenAt;
                }
            }
            return candidate;
        }

        private static string GetAccountDirectory(int accountIndex)
        {
            return Path.Combine(GetDirectory(), "account-" + (accountIndex + 1));
        }

        private static string GetDirectory()
        {
            return ProductAccountStorageScope.Combine("ProductImages");
        }
    }

    /// <summary>
    /// Stores a single word in its own file. Only "visible", trimmed and compared
    /// case-insensitively, turns the mode off. A missing file, any other text or a read error all
    /// mean true.
    /// </summary>
    internal static class ApplicationSettingsStore
    {
        internal static bool GetBackgroundMode()
        {
            try
            {
                string path = GetPath();
                if (!File.Exists(path)) return true;
                return !string.Equals(File.ReadAllText(path, Encoding.UTF8).Trim(), "visible", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Save errors are swallowed, so the choice may silently not persist.
        /// </summary>
        internal static void SaveBackgroundMode(bool enabled)
        {
            try
            {
                string path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes UTF-8 without a byte-order mark; the reader trims whitespace.
                File.WriteAllText(path, enabled ? "background" : "visible", new UTF8Encoding(false));
            }
            catch { }
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "browser-mode.txt");
        }
    }

    internal static class ApplicationThemeAccessPolicy
    {
        internal const bool BuyerLightThemeTemporarilyDisabled = true;

        /// <summary>
        /// Returns true only when a session with a license exists and that license is not an
        /// administrator's; a null session or license returns false.
        /// </summary>
        internal static bool ShouldForceDarkTheme(ProductAuthSession session)
        {
            ProductLicenseInfo license = session == null ? null : session.License;
            return license != null && !license.IsAdministrator;
        }
    }

    /// <summary>
    /// Holds the saved theme choice and a per-session flag that forces dark mode over it.
    /// </summary>
    internal static class ApplicationAppearanceSettingsStore
    {
        /// <summary>
        /// Volatile so that a value set by ConfigureForSession is seen by readers on other threads
        /// without a lock.
        /// </summary>
        private static volatile bool _forceDarkTheme;

        internal static bool IsLightThemeAvailable
        {
            get { return !_forceDarkTheme; }
        }

        /// <summary>
        /// Until this runs the flag is false, so the saved mode applies; calling it again
        /// re-evaluates for the new session.
        /// </summary>
        internal static void ConfigureForSession(ProductAuthSession session)
        {
            _forceDarkTheme = ApplicationThemeAccessPolicy.ShouldForceDarkTheme(session);
        }

        /// <summary>
        /// While forced, this returns Dark without reading the file. Otherwise "dark" or "light"
        /// map to their modes, and a missing file, any other word or an error gives System.
        /// </summary>
        internal static ApplicationThemeMode GetMode()
        {
            if (_forceDarkTheme)
                return ApplicationThemeMode.Dark;
            try
            {
                string path = GetPath();
                if (!File.Exists(path)) return ApplicationThemeMode.System;
                string value = File.ReadAllText(path, Encoding.UTF8).Trim();
                if (string.Equals(value, "dark", StringComparison.OrdinalIgnoreCase))
                    return ApplicationThemeMode.Dark;
                if (string.Equals(value, "light", StringComparison.OrdinalIgnoreCase))
                    return ApplicationThemeMode.Light;
                return ApplicationThemeMode.System;
            }
            catch { return ApplicationThemeMode.System; }
        }

        /// <summary>
        /// Under System mode this reads the current user's AppsUseLightTheme registry value: an
        /// integer 0 means dark and any other integer means light. A missing key or value, a
        /// non-integer, or an error all resolve to dark.
        /// </summary>
        internal static bool ResolveDarkTheme(ApplicationThemeMode mode)
        {
            if (_forceDarkTheme) return true;
            if (mode == ApplicationThemeMode.Dark) return true;
            if (mode == ApplicationThemeMode.Light) return false;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    return !(value is int) || ((int)value == 0);
                }
            }
            catch { return true; }
        }

        internal static bool GetDarkTheme()
        {
            return ResolveDarkTheme(GetMode());
        }

        /// <summary>
        /// Does nothing while forced, so the stored preference is not overwritten. Any mode other
        /// than Dark or Light is written as "system", and write errors are swallowed.
        /// </summary>
        internal static void SaveMode(ApplicationThemeMode mode)
        {
            if (_forceDarkTheme) return;
            try
            {
                string path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string value = mode == ApplicationThemeMode.Dark ? "dark"
                    : (mode == ApplicationThemeMode.Light ? "light" : "system");
                File.WriteAllText(path, value, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// A boolean cannot express System, so saving through this always pins Dark or Light.
        /// </summary>
        internal static void SaveDarkTheme(bool enabled)
        {
            SaveMode(enabled ? ApplicationThemeMode.Dark : ApplicationThemeMode.Light);
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "ui-theme.txt");
        }
    }

    /// <summary>
    /// Uses the same format and defaults as ApplicationSettingsStore but its own file, so the two
    /// settings change independently.
    /// </summary>
    internal static class PremiumInquiryProfileSettingsStore
    {
        internal static bool GetBackgroundMode()
        {
            try
            {
                string path = GetPath();
                if (!File.Exists(path)) return true;
                return !string.Equals(File.ReadAllText(path, Encoding.UTF8).Trim(), "visible", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        internal static void SaveBackgroundMode(bool enabled)
        {
            try
            {
                string path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, enabled ? "background" : "visible", new UTF8Encoding(false));
            }
            catch { }
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "premium-inquiry-browser-mode.txt");
        }
    }

    /// <summary>
    /// Keeps one active slot number between 0 and ProfileCount minus 1.
    /// </summary>
    internal static class PremiumInquiryProfileRotationStore
    {
        internal const int ProfileCount = 3;

        /// <summary>
        /// Clamps into 0..2: 5 becomes 2 and -1 becomes 0.
        /// </summary>
        internal static int NormalizeSlot(int value)
        {
            return Math.Max(0, Math.Min(ProfileCount - 1, value));
        }

        /// <summary>
        /// A missing file, non-numeric text or a read error gives slot 0; a stored out-of-range
        /// number is clamped.
        /// </summary>
        internal static int GetActiveSlot()
        {
            try
            {
                string path = GetPath();
                int value;
                if (File.Exists(path) && int.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(), out value))
                    return NormalizeSlot(value);
            }
            catch { }
            return 0;
        }

        internal static void SaveActiveSlot(int profileSlot)
        {
            try
            {
                string path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, NormalizeSlot(profileSlot).ToString(CultureInfo.InvariantCulture),
                    new UTF8Encoding(false));
            }
            catch { }
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "premium-inquiry-active-profile.txt");
        }
    }

    /// <summary>
    /// The file holds "enabled|start|end". Reading falls back to a disabled schedule from minute 0
    /// to minute 0.
    /// </summary>
    internal static class PremiumInspectionPauseSettingsStore
    {
        internal static AutoPremiumPauseSchedule GetSchedule()
        {
            try
            {
                string path = GetPath();
                AutoPremiumPauseSchedule schedule;
                if (File.Exists(path) && TryParse(File.ReadAllText(path, Encoding.UTF8), out schedule))
                    return schedule;
            }
            catch { }
            return new AutoPremiumPauseSchedule { Enabled = false, StartMinute = 0, EndMinute = 0 };
        }

        /// <summary>
        /// Minutes are normalized before writing. Unlike the reader, this does not catch
        /// exceptions, so file errors reach the caller.
        /// </summary>
        internal static void Save(bool enabled, int startMinute, int endMinute)
        {
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string value = (enabled ? "enabled" : "disabled") + "|" +
                AccountAutoPremiumSettingsStore.NormalizeMinute(startMinute).ToString(CultureInfo.InvariantCulture) + "|" +
                AccountAutoPremiumSettingsStore.NormalizeMinute(endMinute).ToString(CultureInfo.InvariantCulture);
            File.WriteAllText(path, value, new UTF8Encoding(false));
        }

        /// <summary>
        /// Needs exactly three '|' parts with integer minutes, parsed with the invariant culture.
        /// Otherwise it returns false and leaves the disabled 0–0 schedule. For "enabled|60|120"
        /// the minute parts are 60 and 120 before normalization.
        /// </summary>
        internal static bool TryParse(string value, out AutoPremiumPauseSchedule schedule)
        {
            schedule = new AutoPremiumPauseSchedule { Enabled = false, StartMinute = 0, EndMinute = 0 };
            string[] parts = (value ?? "").Trim().Split('|');
            int startMinute;
            int endMinute;
            if (parts.Length != 3 ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out startMinute) ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out endMinute))
            {
                return false;
            }
            schedule = new AutoPremiumPauseSchedule
            {
                Enabled = AccountAutoPremiumSettingsStore.ParseEnabled(parts[0]),
                StartMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(startMinute),
                EndMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(endMinute)
            };
            return true;
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "premium-inspection-pause.txt");
        }
    }

    /// <summary>
    /// Holds a minimum and maximum in minutes; ranges built by Normalize keep minimum not greater
    /// than maximum.
    /// </summary>
    internal sealed class PremiumInquiryIntervalRange
    {
        internal int MinimumMinutes;
        internal int MaximumMinutes;
    }

    /// <summary>
    /// Stores "minimum|maximum" minutes. The default range is 15–20, and each bound is limited to
    /// 1..1440, the number of minutes in a day.
    /// </summary>
    internal static class PremiumInquiryIntervalSettingsStore
    {
        internal const int DefaultMinimumMinutes = 15;
        internal const int DefaultMaximumMinutes = 20;
        internal const int MinimumAllowedMinutes = 1;
        internal const int MaximumAllowedMinutes = 24 * 60;

        internal static PremiumInquiryIntervalRange GetRange()
        {
            try
            {
                string path = GetPath();
                PremiumInquiryIntervalRange range;
                if (File.Exists(path) && TryParse(File.ReadAllText(path, Encoding.UTF8), out range))
                    return range;
            }
            catch { }
            return Normalize(DefaultMinimumMinutes, DefaultMaximumMinutes);
        }

        /// <summary>
        /// Normalizes before writing and returns the stored range so the caller can show what was
        /// kept; file errors propagate.
        /// </summary>
        internal static PremiumInquiryIntervalRange Save(int minimumMinutes, int maximumMinutes)
        {
            PremiumInquiryIntervalRange range = Normalize(minimumMinutes, maximumMinutes);
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path,
                range.MinimumMinutes.ToString(CultureInfo.InvariantCulture) + "|" +
                range.MaximumMinutes.ToString(CultureInfo.InvariantCulture),
                new UTF8Encoding(false));
            return range;
        }

        /// <summary>
        /// Needs exactly two integer parts; otherwise it returns false with the 15–20 default.
        /// "30|10" succeeds as 10–30 after normalization.
        /// </summary>
        internal static bool TryParse(string value, out PremiumInquiryIntervalRange range)
        {
            range = Normalize(DefaultMinimumMinutes, DefaultMaximumMinutes);
            string[] parts = (value ?? "").Trim().Split(new[] { '|' });
            int minimumMinutes;
            int maximumMinutes;
            if (parts.Length != 2 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out minimumMinutes) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out maximumMinutes))
            {
                return false;
            }
            range = Normalize(minimumMinutes, maximumMinutes);
            return true;
        }

        /// <summary>
        /// Clamps each bound to 1..1440, then swaps them if they are reversed: (0, 2000) gives
        /// 1–1440, (30, 10) gives 10–30, and (-5, -9) gives 1–1.
        /// </summary>
        internal static PremiumInquiryIntervalRange Normalize(int minimumMinutes, int maximumMinutes)
        {
            int normalizedMinimum = Math.Max(MinimumAllowedMinutes, Math.Min(MaximumAllowedMinutes, minimumMinutes));
            int normalizedMaximum = Math.Max(MinimumAllowedMinutes, Math.Min(MaximumAllowedMinutes, maximumMinutes));
            if (normalizedMinimum > normalizedMaximum)
            {
                int swap = normalizedMinimum;
                normalizedMinimum = normalizedMaximum;
                normalizedMaximum = swap;
            }
            return new PremiumInquiryIntervalRange
            {
                MinimumMinutes = normalizedMinimum,
                MaximumMinutes = normalizedMaximum
            };
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "premium-inquiry-interval.txt");
        }
    }

    /// <summary>
    /// Account indexes are valid from 0 to 99. An administrator count is clamped to 1..100, so 0
    /// becomes 1 and 250 becomes 100.
    /// </summary>
    internal static class RegularAccountIndexPolicy
    {
        internal const int DefaultAdministratorAccountCount = 3;
        internal const int MaximumBuyerAccountCount = 30;
        internal const int MaximumAccountCount = 100;

        internal static bool IsValid(int accountIndex)
        {
            return accountIndex >= 0 && accountIndex < MaximumAccountCount;
        }

        internal static int NormalizeAdministratorCount(int accountCount)
        {
            return Math.Max(1, Math.Min(MaximumAccountCount, accountCount));
        }
    }

    internal static class BuyerRegularAccountCountStore
    {
        /// <summary>
        /// With no valid saved value, the result is min(3, licensedMaximum clamped to 1..30): a
        /// licence of 2 gives 2, 0 gives 1, and 50 gives 3. A saved value is clamped only to 1..30,
        /// whatever licensedMaximum is.
        /// </summary>
        internal static int GetCount(int licensedMaximum)
        {
            int maximum = Math.Max(1, Math.Min(RegularAccountIndexPolicy.MaximumBuyerAccountCount, licensedMaximum));
            try
            {
                string path = GetPath();
                int savedValue;
                if (File.Exists(path) && int.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out savedValue))
                {
                    return Math.Max(1, Math.Min(RegularAccountIndexPolicy.MaximumBuyerAccountCount, savedValue));
                }
            }
            catch { }
            return Math.Min(3, maximum);
        }

        /// <summary>
        /// Clamps to 1..30 before writing; file errors propagate to the caller.
        /// </summary>
        internal static void SaveCount(int accountCount)
        {
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Math.Max(1, Math.Min(RegularAccountIndexPolicy.MaximumBuyerAccountCount, accountCount))
                .ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "buyer-regular-account-count.txt");
        }
    }
}
