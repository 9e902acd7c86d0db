/*
 * Stores per-account settings as small UTF-8 text files and provides the rules that interpret
 * them: purchase-alert options, auto-premium enable/hours/pause window, VPN enable and provider,
 * and listing-review and premium-listing exclusion words. Every file path comes from
 * ProductAccountStorageScope.Combine under an "AccountSettings" folder, with the account index
 * shifted by one in the file name. Most readers return a default on an invalid index, a missing
 * file, unparsable text or any exception, but the alert store's Load throws on an invalid index.
 * Writers throw on an invalid index, create the folder and write a normalized value with no
 * byte-order mark. The pause policy turns a stored minute window into a paused/not-paused
 * decision, and the exclusion policy caps how often each word can exclude a listing during one
 * scan, using a counter dictionary owned by the caller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Speech.Synthesis;
using System.Windows.Forms;
using System.Media;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Reads and writes one alert settings line per account in the form "enabled|volume|popup". A
    /// missing or bad file yields a fresh PurchaseApplicationAlertSettings.
    /// </summary>
    internal static class AccountPurchaseApplicationAlertSettingsStore
    {
        /// <summary>
        /// Also serves as the upper bound in NormalizeVolume, so volumes are kept in the range 0 to
        /// 100.
        /// </summary>
        internal const int DefaultVolume = 100;

        /// <summary>
        /// Clamps to 0..100. For example, 150 becomes 100 and -7 becomes 0.
        /// </summary>
        internal static int NormalizeVolume(int value)
        {
            return Math.Max(0, Math.Min(DefaultVolume, value));
        }

        /// <summary>
        /// ValidateIndex runs before the try block, so an invalid index throws here instead of
        /// falling back to defaults. Read errors and parse failures do fall back to defaults.
        /// </summary>
        internal static PurchaseApplicationAlertSettings Load(int accountIndex)
        {
            ValidateIndex(accountIndex);
            try
            {
                string path = GetPath(accountIndex);
                PurchaseApplicationAlertSettings settings;
                if (File.Exists(path) &&
                    TryParse(File.ReadAllText(path, Encoding.UTF8), out settings))
                {
                    // TryParse may fill some fields before it fails, so only a successful parse is
                    // returned. A failed parse falls through to a brand-new object below.
                    return settings;
                }
            }
            catch
            {
            }
            return new PurchaseApplicationAlertSettings();
        }

        /// <summary>
        /// Volume is clamped inside Serialize, not here. I/O exceptions propagate to the caller.
        /// </summary>
        internal static void Save(int accountIndex, bool enabled, int volume, bool popupEnabled)
        {
            ValidateIndex(accountIndex);
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // new UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
            // the "1" or "0" that TryParse expects.
            File.WriteAllText(path, Serialize(enabled, volume, popupEnabled), new UTF8Encoding(false));
        }

        /// <summary>
        /// Produces three fields joined by '|'. For example, enabled=true, volume=150, popup=false
        /// gives "1|100|0". The volume is written with the invariant culture to match the invariant
        /// parse in TryParse.
        /// </summary>
        internal static string Serialize(bool enabled, int volume, bool popupEnabled)
        {
            return (enabled ? "1" : "0") + "|" +
                NormalizeVolume(volume).ToString(CultureInfo.InvariantCulture) + "|" +
                (popupEnabled ? "1" : "0");
        }

        /// <summary>
        /// Accepts two fields (enabled|volume) or three (enabled|volume|popup). With two fields,
        /// PopupEnabled keeps the value a fresh settings object starts with.
        /// </summary>
        internal static bool TryParse(string value, out PurchaseApplicationAlertSettings settings)
        {
            settings = new PurchaseApplicationAlertSettings();
            // Null becomes an empty string, and Split then yields one element. That fails the
            // length check, so null and empty input return false.
            string[] parts = (value ?? "").Trim().Split('|');
            int parsedVolume;
            // The length test short-circuits first, so parts[1] is only read when at least two
            // fields exist. For example, " 1|40 " parses as enabled with volume 40.
            if ((parts.Length != 2 && parts.Length != 3) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedVolume))
            {
                return false;
            }

            if (!TryParseBoolean(parts[0], out settings.Enabled))
            {
                return false;
            }

            // A stored volume outside 0..100 is clamped rather than rejected. For example,
            // "1|250|1" loads as volume 100.
            settings.Volume = NormalizeVolume(parsedVolume);
            if (parts.Length == 3 &&
                !TryParseBoolean(parts[2], out settings.PopupEnabled))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only "1", "0" and "true"/"false" in any letter case. Anything else, such as
        /// "yes" or " 1" with an inner space, fails the whole parse.
        /// </summary>
        private static bool TryParseBoolean(string value, out bool result)
        {
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }
            if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                result = false;
                return true;
            }
            result = false;
            return false;
        }

        /// <summary>
        /// The file name uses the index plus one, so index 0 maps to
        /// "purchase-application-alert-account-1.txt".
        /// </summary>
        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "purchase-application-alert-account-" + (accountIndex + 1).ToString() + ".txt");
        }

        private static void ValidateIndex(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
        }
    }

    /// <summary>
    /// Keeps three separate files per account for auto-premium: an on/off flag, an hour count, and
    /// a daily pause window stored as minutes after midnight.
    /// </summary>
    internal static class AccountAutoPremiumSettingsStore
    {
        internal const int MinimumHours = 1;
        internal const int MaximumHours = 24;
        /// <summary>
        /// 180 and 480 minutes after midnight, which FormatMinute renders as 03:00 and 08:00.
        /// </summary>
        internal const int DefaultPauseStartMinute = 3 * 60;
        internal const int DefaultPauseEndMinute = 8 * 60;

        /// <summary>
        /// Returns false for an invalid index, a missing file, unreadable text or any exception.
        /// Only text that ParseEnabled accepts turns the flag on.
        /// </summary>
        internal static bool GetEnabled(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return false;
            }
            try
            {
                string path = GetPath(accountIndex);
                return File.Exists(path) && ParseEnabled(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                return false;
            }
        }

        internal static void SaveEnabled(int accountIndex, bool enabled)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only "enabled" or "disabled" is written, though ParseEnabled also reads "true", "1"
            // and "on".
            File.WriteAllText(path, enabled ? "enabled" : "disabled", new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns MinimumHours (1) when the index is invalid, the file is missing, the text is not
        /// an integer or reading fails. A stored value outside 1..24 is clamped on read.
        /// </summary>
        internal static int GetHours(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return MinimumHours;
            }
            try
            {
                string path = GetHoursPath(accountIndex);
                int parsed;
                if (File.Exists(path) &&
                    int.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    return NormalizeHours(parsed);
                }
            }
            catch
            {
            }
            return MinimumHours;
        }

        /// <summary>
        /// Clamps before writing, so the file always holds a value that GetHours reads back
        /// unchanged.
        /// </summary>
        internal static void SaveHours(int accountIndex, int hours)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetHoursPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path,
                NormalizeHours(hours).ToString(CultureInfo.InvariantCulture),
                new UTF8Encoding(false));
        }

        /// <summary>
        /// For example, 0 becomes 1, 30 becomes 24 and 6 stays 6.
        /// </summary>
        internal static int NormalizeHours(int hours)
        {
            return Math.Max(MinimumHours, Math.Min(MaximumHours, hours));
        }

        /// <summary>
        /// Case-insensitive after trimming. Any text other than the four accepted tokens, including
        /// null, counts as disabled.
        /// </summary>
        internal static bool ParseEnabled(string value)
        {
            string normalized = (value ?? "").Trim();
            return string.Equals(normalized, "enabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts from the defaults (enabled, 03:00 to 08:00), so an invalid index, a missing file
        /// or an unparsable line all yield the default window, not a disabled one.
        /// </summary>
        internal static AutoPremiumPauseSchedule GetPauseSchedule(int accountIndex)
        {
            AutoPremiumPauseSchedule defaults = CreateDefaultPauseSchedule();
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return defaults;
            }
            try
            {
                string path = GetPausePath(accountIndex);
                AutoPremiumPauseSchedule schedule;
                if (File.Exists(path) &&
                    TryParsePauseSchedule(File.ReadAllText(path, Encoding.UTF8), out schedule))
                {
                    return schedule;
                }
            }
            catch
            {
            }
            return defaults;
        }

        /// <summary>
        /// Writes "enabled|start|end" or "disabled|start|end". Both minutes are clamped to 0..1439
        /// first, so the saved text always passes the range checks in TryParsePauseSchedule.
        /// </summary>
        internal static void SavePauseSchedule(int accountIndex, bool enabled,
            int startMinute, int endMinute)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPausePath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string value = (enabled ? "enabled" : "disabled") + "|" +
                NormalizeMinute(startMinute).ToString() + "|" +
                NormalizeMinute(endMinute).ToString();
            File.WriteAllText(path, value, new UTF8Encoding(false));
        }

        /// <summary>
        /// Needs exactly three '|'-separated fields. Unlike the save path, it rejects minutes
        /// outside 0..1439 instead of clamping them. An unrecognized first field does not fail the
        /// parse; it just leaves the schedule disabled.
        /// </summary>
        internal static bool TryParsePauseSchedule(string value,
            out AutoPremiumPauseSchedule schedule)
        {
            schedule = CreateDefaultPauseSchedule();
            string[] parts = (value ?? "").Trim().Split('|');
            int start;
            int end;
            // Any failed check returns false with the out value still set to the default schedule.
            if (parts.Length != 3 ||
                !int.TryParse(parts[1], out start) ||
                !int.TryParse(parts[2], out end) ||
                start < 0 || start >= 1440 || end < 0 || end >= 1440)
            {
                return false;
            }
            schedule = new AutoPremiumPauseSchedule
            {
                Enabled = ParseEnabled(parts[0]),
                StartMinute = start,
                EndMinute = end
            };
            return true;
        }

        /// <summary>
        /// Clamps to a valid minute of the day, 0..1439 (23:59). For example, 1500 becomes 1439.
        /// </summary>
        internal static int NormalizeMinute(int value)
        {
            return Math.Max(0, Math.Min(24 * 60 - 1, value));
        }

        internal static AutoPremiumPauseSchedule CreateDefaultPauseSchedule()
        {
            return new AutoPremiumPauseSchedule
            {
                Enabled = true,
                StartMinute = DefaultPauseStartMinute,
                EndMinute = DefaultPauseEndMinute
            };
        }

        /// <summary>
        /// Named "one-hour" although GetHours stores the hour count in a separate file.
        /// </summary>
        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "auto-premium-one-hour-account-" +
                (accountIndex + 1).ToString() + ".txt");
        }

        private static string GetPausePath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "auto-premium-pause-account-" +
                (accountIndex + 1).ToString() + ".txt");
        }

        private static string GetHoursPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "auto-premium-hours-account-" +
                (accountIndex + 1).ToString() + ".txt");
        }
    }

    /// <summary>
    /// A plain holder for a pause window. StartMinute and EndMinute count minutes after local
    /// midnight.
    /// </summary>
    internal sealed class AutoPremiumPauseSchedule
    {
        internal bool Enabled;
        internal int StartMinute;
        internal int EndMinute;
    }

    /// <summary>
    /// Decides whether the current local time falls inside a daily pause window and when that
    /// window ends. The window may cross midnight.
    /// </summary>
    internal static class AutoPremiumPausePolicy
    {
        /// <summary>
        /// Normalizes both bounds before comparing them. The start is inclusive, the end is
        /// exclusive, and seconds are ignored.
        /// </summary>
        internal static bool IsPaused(DateTime localNow, bool enabled, int startMinute,
            int endMinute)
        {
            if (!enabled)
            {
                return false;
            }

            startMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(startMinute);
            endMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(endMinute);
            // Equal bounds mean an empty window, so nothing is ever paused, not a 24-hour pause.
            if (startMinute == endMinute)
            {
                return false;
            }

            int localMinute = localNow.Hour * 60 + localNow.Minute;
            // Same-day window. With the default 180..480, 03:00 (180) is paused and 08:00 (480) is
            // not.
            if (startMinute < endMinute)
            {
                return localMinute >= startMinute && localMinute < endMinute;
            }
            // The window crosses midnight. With start 1320 (22:00) and end 360 (06:00), 23:30
            // (1410) and 05:00 (300) are paused, but 12:00 (720) is not.
            return localMinute >= startMinute || localMinute < endMinute;
        }

        /// <summary>
        /// Returns false with DateTime.MinValue when not paused. Otherwise the end falls on today's
        /// date, or tomorrow's when the window crosses midnight and the clock has already passed
        /// its start.
        /// </summary>
        internal static bool TryGetCurrentPauseEnd(DateTime localNow, bool enabled,
            int startMinute, int endMinute, out DateTime pauseEnd)
        {
            pauseEnd = DateTime.MinValue;
            if (!IsPaused(localNow, enabled, startMinute, endMinute))
            {
                return false;
            }

            startMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(startMinute);
            endMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(endMinute);
            DateTime endDate = localNow.Date;
            int localMinute = localNow.Hour * 60 + localNow.Minute;
            // With 22:00 to 06:00: at 23:30 the end is 06:00 tomorrow. At 05:00 the same-day 06:00
            // is used, because that time is before the start.
            if (startMinute > endMinute && localMinute >= startMinute)
            {
                endDate = endDate.AddDays(1);
            }
            // AddMinutes on the date at midnight gives the exact end time. The kind of localNow
            // carries through from Date.
            pauseEnd = endDate.AddMinutes(endMinute);
            return true;
        }

        /// <summary>
        /// For example, (1320, 360) gives "22:00~06:00". Out-of-range inputs are clamped the same
        /// way IsPaused clamps them.
        /// </summary>
        internal static string FormatRange(int startMinute, int endMinute)
        {
            return FormatMinute(startMinute) + "~" + FormatMinute(endMinute);
        }

        /// <summary>
        /// Splits into hours and minutes with zero padding. 75 gives "01:15", -5 gives "00:00" and
        /// 2000 gives "23:59".
        /// </summary>
        internal static string FormatMinute(int minute)
        {
            int normalized = AccountAutoPremiumSettingsStore.NormalizeMinute(minute);
            return (normalized / 60).ToString("00") + ":" + (normalized % 60).ToString("00");
        }
    }

    /// <summary>
    /// A per-account on/off flag stored as "enabled"/"disabled". Reads fail closed to false.
    /// </summary>
    internal static class AccountVpnSettingsStore
    {
        internal static bool GetEnabled(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return false;
            }
            try
            {
                string path = GetPath(accountIndex);
                return File.Exists(path) && ParseEnabled(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                return false;
            }
        }

        internal static void SaveEnabled(int accountIndex, bool enabled)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, enabled ? "enabled" : "disabled", new UTF8Encoding(false));
        }

        /// <summary>
        /// Accepts the same tokens as the auto-premium and listing-review parsers.
        /// </summary>
        internal static bool ParseEnabled(string value)
        {
            string normalized = (value ?? "").Trim();
            return string.Equals(normalized, "enabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "vpn-enabled-account-" + (accountIndex + 1).ToString() + ".txt");
        }
    }

    /// <summary>
    /// Reduces any provider text to one of two canonical constants. Text that is not recognized
    /// maps to the default constant.
    /// </summary>
    internal static class VpnProviderSettings
    {
        internal const string Proton = "Proton";
        internal const string Nord = "Nord";

        internal static string Normalize(string value)
        {
            // Everything that IsNord rejects, including null, empty or misspelled text, becomes
            // the default constant, so stored values stay within the two known strings.
            return IsNord(value) ? Nord : Proton;
        }

        /// <summary>
        /// Trims and ignores case, and accepts either the short constant or its longer display
        /// spelling.
        /// </summary>
        internal static bool IsNord(string value)
        {
            return string.Equals((value ?? "").Trim(), Nord, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((value ?? "").Trim(), "NordVPN",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a display label only. These labels are not what Save writes, and only the second
        /// label is also accepted back by IsNord.
        /// </summary>
        internal static string DisplayName(string value)
        {
            return IsNord(value) ? "NordVPN" : "Proton VPN";
        }
    }

    /// <summary>
    /// Keeps each account's provider choice in its own file. The default constant is returned on an
    /// invalid index, a missing file or a read error.
    /// </summary>
    internal static class AccountVpnProviderSettingsStore
    {
        internal static string GetProvider(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return VpnProviderSettings.Proton;
            }
            try
            {
                string path = GetPath(accountIndex);
                return File.Exists(path)
                    ? VpnProviderSettings.Normalize(File.ReadAllText(path, Encoding.UTF8))
                    : VpnProviderSettings.Proton;
            }
            catch
            {
                return VpnProviderSettings.Proton;
            }
        }

        internal static void SaveProvider(int accountIndex, string provider)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Normalizing before writing means the file holds only one of the two canonical
            // strings.
            File.WriteAllText(path, VpnProviderSettings.Normalize(provider),
                new UTF8Encoding(false));
        }

        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "vpn-provider-account-" + (accountIndex + 1).ToString() + ".txt");
        }
    }

    /// <summary>
    /// Stores the listing-review flag for regular accounts and for one extra sentinel index. Each
    /// case uses a different file-name scheme.
    /// </summary>
    internal static class AccountOtherListingReviewSettingsStore
    {
        /// <summary>
        /// A sentinel index accepted in addition to the regular ones. It is not a position in any
        /// account list.
        /// </summary>
        private const int CompositeMonitorAccountIndex = 10000;

        internal static bool GetEnabled(int accountIndex)
        {
            if (!IsSupportedIndex(accountIndex))
            {
                return false;
            }
            try
            {
                string path = GetPath(accountIndex);
                if (File.Exists(path))
                {
                    return ParseEnabled(File.ReadAllText(path, Encoding.UTF8));
                }

                // With no file for the sentinel, it falls back to the "account-4" file, which no
                // index produces under GetPath. The value found there is written to the sentinel's
                // own path, so later reads take the first branch.
                if (accountIndex == CompositeMonitorAccountIndex)
                {
                    string legacyPath = ProductAccountStorageScope.Combine(
                        "AccountSettings",
                        "other-listing-review-enabled-account-4.txt");
                    if (File.Exists(legacyPath))
                    {
                        bool migratedValue = ParseEnabled(File.ReadAllText(legacyPath, Encoding.UTF8));
                        // If this write throws, the catch below returns false even though the
                        // fallback file held a value.
                        SaveEnabled(accountIndex, migratedValue);
                        return migratedValue;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        internal static void SaveEnabled(int accountIndex, bool enabled)
        {
            if (!IsSupportedIndex(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, enabled ? "enabled" : "disabled", new UTF8Encoding(false));
        }

        internal static bool ParseEnabled(string value)
        {
            string normalized = (value ?? "").Trim();
            return string.Equals(normalized, "enabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Three naming schemes: the sentinel gets a fixed name, index 3 and up gets a
        /// "regular-account" name, and indexes below 3 keep the plain name. For example, index 2
        /// gives "...-account-3.txt" and index 3 gives "...-regular-account-4.txt".
        /// </summary>
        private static string GetPath(int accountIndex)
        {
            if (accountIndex == CompositeMonitorAccountIndex)
            {
                return ProductAccountStorageScope.Combine(
                    "AccountSettings",
                    "premium-inquiry-auto-collection-enabled.txt");
            }

            if (accountIndex >= 3)
            {
                return ProductAccountStorageScope.Combine(
                    "AccountSettings",
                    "other-listing-review-enabled-regular-account-" +
                    (accountIndex + 1).ToString() + ".txt");
            }

            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "other-listing-review-enabled-account-" + (accountIndex + 1).ToString() + ".txt");
        }

        /// <summary>
        /// Lets the sentinel through alongside whatever RegularAccountIndexPolicy accepts. The
        /// other stores in this file, which call RegularAccountIndexPolicy directly, reject the
        /// sentinel.
        /// </summary>
        private static bool IsSupportedIndex(int accountIndex)
        {
            return RegularAccountIndexPolicy.IsValid(accountIndex) ||
                accountIndex == CompositeMonitorAccountIndex;
        }
    }

    /// <summary>
    /// Keeps a comma-separated list of excluded words per regular account. The list is normalized
    /// both when saving and when reading.
    /// </summary>
    internal static class AccountOtherListingReviewExcludedWordsStore
    {
        internal static string GetWords(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return "";
            }
            try
            {
                string path = GetPath(accountIndex);
                return File.Exists(path)
                    ? NormalizeWords(File.ReadAllText(path, Encoding.UTF8))
                    : "";
            }
            catch
            {
                return "";
            }
        }

        internal static void SaveWords(int accountIndex, string words)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, NormalizeWords(words), new UTF8Encoding(false));
        }

        /// <summary>
        /// Splits on commas and drops empty pieces. Each piece goes through NormalizeText, and
        /// pieces that come out empty are dropped. Duplicates are removed case-insensitively,
        /// keeping the first spelling. For example, if "Sword" and "sword" both normalize to
        /// themselves, "Sword,sword" yields just "Sword".
        /// </summary>
        internal static string NormalizeWords(string value)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string part in (value ?? "").Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string normalized = NonTransactionReviewDraft.NormalizeText(part);
                if (normalized.Length > 0 && seen.Add(normalized))
                {
                    result.Add(normalized);
                }
            }
            // The ", " separator is accepted back by the comma split, so normalizing an already
            // normalized list gives the same list.
            return string.Join(", ", result.ToArray());
        }

        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "other-listing-review-excluded-words-account-" +
                (accountIndex + 1).ToString() + ".txt");
        }
    }

    /// <summary>
    /// Premium-listing excluded words, using the same word normalization and the same sentinel and
    /// fallback-copy scheme as the listing-review flag store.
    /// </summary>
    internal static class AccountPremiumListingExcludedWordsStore
    {
        private const int CompositeMonitorAccountIndex = 10000;

        internal static string GetWords(int accountIndex)
        {
            if (!IsSupportedIndex(accountIndex))
            {
                return "";
            }
            try
            {
                string path = GetPath(accountIndex);
                if (File.Exists(path))
                {
                    return NormalizeWords(File.ReadAllText(path, Encoding.UTF8));
                }

                if (accountIndex == CompositeMonitorAccountIndex)
                {
                    // The fallback path is a fixed "account-4" file. When it exists, its
                    // normalized words are copied to the sentinel path on first read.
                    string legacyPath = GetLegacyPath(accountIndex);
                    if (File.Exists(legacyPath))
                    {
                        string migrated = NormalizeWords(File.ReadAllText(legacyPath, Encoding.UTF8));
                        SaveWords(accountIndex, migrated);
                        return migrated;
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        internal static void SaveWords(int accountIndex, string words)
        {
            if (!IsSupportedIndex(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string normalized = NormalizeWords(words);
            File.WriteAllText(path, normalized, new UTF8Encoding(false));
        }

        /// <summary>
        /// Shares one normalization with the listing-review words, so both lists use the same
        /// separator and deduplication.
        /// </summary>
        internal static string NormalizeWords(string value)
        {
            return AccountOtherListingReviewExcludedWordsStore.NormalizeWords(value);
        }

        private static string GetPath(int accountIndex)
        {
            if (accountIndex == CompositeMonitorAccountIndex)
            {
                return ProductAccountStorageScope.Combine(
                    "AccountSettings",
                    "premium-listing-excluded-words.txt");
            }

            if (accountIndex >= 3)
            {
                return ProductAccountStorageScope.Combine(
                    "AccountSettings",
                    "premium-listing-excluded-words-regular-account-" +
                    (accountIndex + 1).ToString() + ".txt");
            }

            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "premium-listing-excluded-words-account-" + (accountIndex + 1).ToString() + ".txt");
        }

        /// <summary>
        /// Ignores its argument and always returns the same file.
        /// </summary>
        private static string GetLegacyPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "premium-listing-excluded-words-account-4.txt");
        }

        private static bool IsSupportedIndex(int accountIndex)
        {
            return RegularAccountIndexPolicy.IsValid(accountIndex) ||
                accountIndex == CompositeMonitorAccountIndex;
        }
    }

    /// <summary>
    /// One remembered premium listing, keyed by product number. The timestamps are kept as strings
    /// exactly as supplied.
    /// </summary>
    internal sealed class PremiumListingMonitorEntry
    {
        public string ProductNumber { get; set; }
        public string Title { get; set; }
        public string FirstSeenAt { get; set; }
        public string LastSeenAt { get; set; }
        /// <summary>
        /// Clamped at zero by PremiumListingMonitorSnapshot.Normalize. Nothing shown here
        /// increments it.
        /// </summary>
        public int MissingConfirmations { get; set; }
    }

    /// <summary>
    /// The result of examining one listing card. The string properties default to "", so callers
    /// can test Length without null checks.
    /// </summary>
    internal sealed class PremiumListingCardDetail
    {
        public string ProductNumber { get; set; } = "";
        public string Title { get; set; } = "";
        public bool ShouldSave { get; set; }
        public bool ExcludedByKeyword { get; set; }
        public bool ExcludedAsOwnListing { get; set; }
        public bool KeywordMatched { get; set; }
        public string MatchedExcludedWord { get; set; } = "";
    }

    /// <summary>
    /// Matches listing titles against excluded words. ReserveMatchingWord limits how many listings
    /// any single word may exclude in one scan.
    /// </summary>
    internal static class PremiumListingExclusionPolicy
    {
        /// <summary>
        /// The per-word cap on exclusions that ReserveMatchingWord enforces within one counter
        /// dictionary.
        /// </summary>
        internal const int MaximumExclusionsPerWordPerScan = 3;

        /// <summary>
        /// Returns the distinct words, in list order, whose normalized form appears anywhere in the
        /// normalized title as a case-insensitive substring. An empty title matches nothing.
        /// </summary>
        internal static List<string> GetMatchingWords(string title, string excludedWords)
        {
            string normalizedTitle = NonTransactionReviewDraft.NormalizeText(title);
            var words = new List<string>();
            if (normalizedTitle.Length == 0)
            {
                return words;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty pieces are not removed by the split but are skipped by the Length check. The
            // HashSet stops a repeated word from being returned twice.
            foreach (string part in (excludedWords ?? "").Split(','))
            {
                string word = NonTransactionReviewDraft.NormalizeText(part);
                if (word.Length > 0 &&
                    seen.Add(word) &&
                    normalizedTitle.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    words.Add(word);
                }
            }
            return words;
        }

        /// <summary>
        /// Returns the first matching word whose count is still below the cap and adds one to its
        /// count. Returns "" when nothing matches, when every match is capped, or when no
        /// dictionary is given.
        /// </summary>
        internal static string ReserveMatchingWord(string title, string excludedWords,
            IDictionary<string, int> excludedCounts)
        {
            if (excludedCounts == null)
            {
                return "";
            }

            List<string> words = GetMatchingWords(title, excludedWords);
            for (int index = 0; index < words.Count; index++)
            {
                string word = words[index];
                int count;
                // A missing key leaves count at 0, so a word's first reservation stores 1. Whether
                // keys match case-insensitively depends on the comparer of the caller's
                // dictionary.
                excludedCounts.TryGetValue(word, out count);
                // Example: a title matches "a" and "b" with counts a=3 and b=1. "a" is skipped as
                // capped, and "b" is reserved and becomes 2.
                if (count >= MaximumExclusionsPerWordPerScan)
                {
                    continue;
                }

                excludedCounts[word] = count + 1;
                return word;
            }
            return "";
        }
    }

    /// <summary>
    /// The saved state of the premium-listing monitor. The constructor and Normalize both ensure no
    /// string or list property is left null.
    /// </summary>
    internal sealed class PremiumListingMonitorSnapshot
    {
        public string LastCheckedAt { get; set; }
        public int LastNewCount { get; set; }
        public List<PremiumListingMonitorEntry> Entries { get; set; }

        public PremiumListingMonitorSnapshot()
        {
            LastCheckedAt = "";
            LastNewCount = 0;
            Entries = new List<PremiumListingMonitorEntry>();
        }

        /// <summary>
        /// Rebuilds Entries into new objects. Null strings become "", negative counts become 0, and
        /// entries whose normalized product number is shorter than six characters are dropped.
        /// </summary>
        internal void Normalize()
        {
            LastCheckedAt = LastCheckedAt ?? "";
            LastNewCount = Math.Max(0, LastNewCount);
            if (Entries == null)
            {
                Entries = new List<PremiumListingMonitorEntry>();
            }
            var productNumbers = new HashSet<string>(StringComparer.Ordinal);
            var normalized = new List<PremiumListingMonitorEntry>();
            foreach (PremiumListingMonitorEntry entry in Entries)
            {
                string productNumber = PremiumListingMonitorStore.NormalizeProductNumber(
                    entry == null ? null : entry.ProductNumber);
                // Duplicates are detected with ordinal comparison after normalization, and the
                // first entry for each product number wins.
                if (productNumber.Length >= 6 && productNumbers.Add(productNumber))
                {
                    normalized.Add(new PremiumListingMonitorEntry
                    {
                        ProductNumber = productNumber,
                        Title = entry.Title ?? "",
                        FirstSeenAt = entry.FirstSeenAt ?? "",
                        LastSeenAt = entry.LastSeenAt ?? "",
                        MissingConfirmations = Math.Max(0, entry.MissingConfirmations)
                    });
                }
            }
            // The list is replaced rather than edited, so a caller holding the old list reference
            // does not see these changes.
            Entries = normalized;
        }
    }
}
