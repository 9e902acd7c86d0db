/*
 * Keeps a JSON history of premium registrations for each account index, newest first and capped at
 * 2000 entries. Each method that touches the file takes one static lock, loads the whole list
 * through ReadEntries, and either returns copies or writes the full list back through SaveEntries.
 * ReadEntries sets the shared lastReadFailed flag, and SaveEntries checks it inside the same lock,
 * so an unreadable file is copied to a .bak path before it is overwritten. Product numbers are
 * reduced to their first run of six or more digits, and rows without one are dropped on both
 * record and read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Record writes RegisteredAt as fixed-width "yyyy-MM-dd HH:mm:ss" text, and ReadEntries sorts
    /// on that text, so ordinal string order stands in for time order.
    /// </summary>
    internal sealed class AutoPremiumRegistrationHistoryEntry
    {
        public string RegisteredAt { get; set; } = "";
        public int AccountIndex { get; set; }
        public int Hours { get; set; } = 1;
        public string Game { get; set; } = "";
        public string Server { get; set; } = "";
        public string Title { get; set; } = "";
        public string ProductNumber { get; set; } = "";
    }

    internal static class AutoPremiumRegistrationHistoryStore
    {
        /// <summary>
        /// Guards the file and lastReadFailed; ReadEntries and SaveEntries must run within one hold
        /// of this lock so the flag describes the read that came just before the save.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Shared cap used both when trimming on save and when taking rows on read.
        /// </summary>
        private const int MaximumEntries = 2000;
        private static bool lastReadFailed;

        /// <summary>
        /// An invalid index returns an empty list without reading the file. Clone hands back fresh
        /// objects with null strings turned into empty strings.
        /// </summary>
        internal static List<AutoPremiumRegistrationHistoryEntry> GetEntries(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                return new List<AutoPremiumRegistrationHistoryEntry>();
            lock (SyncRoot)
            {
                return ReadEntries()
                    .Where(entry => entry.AccountIndex == accountIndex)
                    .Select(Clone)
                    .ToList();
            }
        }

        internal static void Record(
            DateTime registeredAt,
            int accountIndex,
            int hours,
            string game,
            string server,
            string title,
            string productNumber)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return;
            // NormalizeProductNumber returns an empty string when no run of six or more digits
            // exists, so "No. 12345" becomes "" and the registration is ignored.
            var normalizedProductNumber = PremiumListingMonitorStore.NormalizeProductNumber(productNumber);
            if (normalizedProductNumber.Length < 6) return;

            lock (SyncRoot)
            {
                var entries = ReadEntries();
                // Seconds precision: two registrations within the same second share this text.
                var registeredAtText = registeredAt.ToString("yyyy-MM-dd HH:mm:ss");
                // Same account, same second and same product number count as one registration, so
                // a repeated call adds nothing and the file is not rewritten.
                if (entries.Any(entry =>
                    entry.AccountIndex == accountIndex &&
                    string.Equals(entry.RegisteredAt, registeredAtText, StringComparison.Ordinal) &&
                    string.Equals(entry.ProductNumber, normalizedProductNumber, StringComparison.Ordinal)))
                {
                    return;
                }

                // Inserting at index 0 keeps the newest first; an older registeredAt lands at the
                // top for now but moves to its sorted place on the next read.
                entries.Insert(0, new AutoPremiumRegistrationHistoryEntry
                {
                    RegisteredAt = registeredAtText,
                    AccountIndex = accountIndex,
                    Hours = AccountAutoPremiumSettingsStore.NormalizeHours(hours),
                    Game = Clean(game, 100),
                    Server = Clean(server, 160),
                    Title = Clean(title, 500),
                    ProductNumber = normalizedProductNumber
                });
                // Drops the oldest tail: with 2001 entries, RemoveRange(2000, 1) removes the last
                // one.
                if (entries.Count > MaximumEntries)
                {
                    entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries);
                }
                SaveEntries(entries);
            }
        }

        /// <summary>
        /// Keeps indexes contiguous after an account is deleted: the deleted account's rows are
        /// removed and the last account's rows take over its index. Example: deleting 4 with last 6
        /// removes rows for 4 and relabels rows for 6 as 4, leaving 5 untouched; when both are
        /// equal, only the removal happens. Invalid indexes, or a deleted index above the last one,
        /// throw before anything is read.
        /// </summary>
        internal static void DeleteAndReindexAccount(int deletedAccountIndex, int lastAccountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(deletedAccountIndex)
                || !RegularAccountIndexPolicy.IsValid(lastAccountIndex)
                || deletedAccountIndex > lastAccountIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(deletedAccountIndex));
            }

            lock (SyncRoot)
            {
                var entries = ReadEntries();
                entries.RemoveAll(entry => entry.AccountIndex == deletedAccountIndex);
                if (deletedAccountIndex != lastAccountIndex)
                {
                    foreach (var entry in entries)
                    {
                        if (entry.AccountIndex == lastAccountIndex)
                            entry.AccountIndex = deletedAccountIndex;
                    }
                }
                SaveEntries(entries);
            }
        }

        private static List<AutoPremiumRegistrationHistoryEntry> ReadEntries()
        {
            // Reset first so a successful read clears a failure left by an earlier call.
            lastReadFailed = false;
            try
            {
                var path = GetPath();
                // A missing file is not a failure; it yields an empty list and leaves the flag
                // false.
                var entries = File.Exists(path)
                    ? Serializer.Deserialize<List<AutoPremiumRegistrationHistoryEntry>>(File.ReadAllText(path, Encoding.UTF8))
                    : new List<AutoPremiumRegistrationHistoryEntry>();
                // A file holding JSON null deserializes to null and is treated as empty. Rows with
                // a bad index, a blank time or no six-digit number are dropped before normalizing
                // and sorting.
                return (entries ?? new List<AutoPremiumRegistrationHistoryEntry>())
                    .Where(entry => entry != null
                        && RegularAccountIndexPolicy.IsValid(entry.AccountIndex)
                        && !string.IsNullOrWhiteSpace(entry.RegisteredAt)
                        && PremiumListingMonitorStore.NormalizeProductNumber(entry.ProductNumber).Length >= 6)
                    .Select(Normalize)
                    .OrderByDescending(entry => entry.RegisteredAt)
                    .Take(MaximumEntries)
                    .ToList();
            }
            catch
            {
                // A read failure yields an empty list. The next Record or reindex copies the
                // unreadable file aside before it saves over it.
                lastReadFailed = true;
                return new List<AutoPremiumRegistrationHistoryEntry>();
            }
        }

        /// <summary>
        /// Mutates the deserialized entry in place; RegisteredAt is capped at 40 characters, and
        /// the other text fields use the same limits as Record.
        /// </summary>
        private static AutoPremiumRegistrationHistoryEntry Normalize(AutoPremiumRegistrationHistoryEntry entry)
        {
            entry.RegisteredAt = Clean(entry.RegisteredAt, 40);
            entry.Hours = AccountAutoPremiumSettingsStore.NormalizeHours(entry.Hours);
            entry.Game = Clean(entry.Game, 100);
            entry.Server = Clean(entry.Server, 160);
            entry.Title = Clean(entry.Title, 500);
            entry.ProductNumber = PremiumListingMonitorStore.NormalizeProductNumber(entry.ProductNumber);
            return entry;
        }

        private static AutoPremiumRegistrationHistoryEntry Clone(AutoPremiumRegistrationHistoryEntry entry)
        {
            return new AutoPremiumRegistrationHistoryEntry
            {
                RegisteredAt = entry.RegisteredAt ?? "",
                AccountIndex = entry.AccountIndex,
                Hours = AccountAutoPremiumSettingsStore.NormalizeHours(entry.Hours),
                Game = entry.Game ?? "",
                Server = entry.Server ?? "",
                Title = entry.Title ?? "",
                ProductNumber = entry.ProductNumber ?? ""
            };
        }

        /// <summary>
        /// Collapses every whitespace run to one space, trims, then truncates; "  Sword \t\n Shield
        /// " becomes "Sword Shield".
        /// </summary>
        private static string Clean(string value, int maximumLength)
        {
            var text = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            return text.Length <= maximumLength ? text : text.Substring(0, maximumLength);
        }

        private static void SaveEntries(List<AutoPremiumRegistrationHistoryEntry> entries)
        {
            var path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Copy overwrites any earlier .bak, so only the latest unreadable file is kept.
            if (lastReadFailed)
                File.Copy(path, path + ".bak", true);
            // UTF8Encoding(false) writes the JSON without a byte order mark.
            File.WriteAllText(path, Serializer.Serialize(entries ?? new List<AutoPremiumRegistrationHistoryEntry>()), new UTF8Encoding(false));
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine(@"AutoPremiumRegistrationHistory.json");
        }
    }
}
