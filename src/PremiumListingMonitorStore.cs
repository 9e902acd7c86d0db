/*
 * Tracks, per account index, which product numbers have shown up in premium listings, with one
 * JSON snapshot file per account. RecordSeenNumbers adds or refreshes entries,
 * ConfirmUnseenNumbers drops entries that are absent from two checks in a row, and the other
 * updaters change titles or remove given numbers; each reads the snapshot, changes it and writes
 * it back under one static lock. GetSnapshot returns a serialized round-trip copy, and
 * GetCombinedSnapshot merges several accounts by product number. Index 10000 is an inquiry profile
 * with its own file, which is copied from an older file name when that file is missing.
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
    internal static class PremiumListingMonitorStore
    {
        /// <summary>
        /// One lock for every account's file; each read-change-write sequence runs while holding
        /// it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Per-snapshot cap applied only in RecordSeenNumbers, the one method that adds entries.
        /// </summary>
        private const int MaximumEntries = 5000;
        /// <summary>
        /// Sentinel index that SaveSnapshot accepts alongside regular indexes and GetPath maps to
        /// its own file.
        /// </summary>
        private const int InquiryAccountIndex = 10000;
        /// <summary>
        /// Indexes from 3 up use the "regular-account-" file name, lower ones the "account-" name,
        /// and both add one: index 3 maps to regular-account-4.json, index 0 to account-1.json.
        /// </summary>
        private const int FirstRegularAccountIndex = 3;

        /// <summary>
        /// No index check on read; a missing or unreadable file yields an empty snapshot.
        /// </summary>
        internal static PremiumListingMonitorSnapshot GetSnapshot(int accountIndex)
        {
            lock (SyncRoot)
            {
                return Clone(ReadSnapshot(accountIndex));
            }
        }

        /// <summary>
        /// Each account is read through GetSnapshot, which takes and releases the lock per index,
        /// so the merge is not one atomic view across accounts. A null index sequence yields an
        /// empty snapshot.
        /// </summary>
        internal static PremiumListingMonitorSnapshot GetCombinedSnapshot(IEnumerable<int> accountIndexes)
        {
            var entriesByNumber = new Dictionary<string, PremiumListingMonitorEntry>(StringComparer.Ordinal);
            var latestCheckedAt = DateTime.MinValue;
            var latestNewCount = 0;
            foreach (var accountIndex in accountIndexes ?? Array.Empty<int>())
            {
                var snapshot = GetSnapshot(accountIndex);
                DateTime checkedAt;
                // Unparseable or empty times are ignored, and >= lets a later account with the
                // same time supply LastNewCount.
                if (DateTime.TryParse(snapshot.LastCheckedAt, out checkedAt) && checkedAt >= latestCheckedAt)
                {
                    latestCheckedAt = checkedAt;
                    latestNewCount = snapshot.LastNewCount;
                }
                foreach (var entry in snapshot.Entries)
                {
                    // A null entry normalizes to "" and is skipped, so the entry is non-null
                    // below.
                    var productNumber = NormalizeProductNumber(entry?.ProductNumber);
                    if (productNumber.Length < 6) continue;

                    PremiumListingMonitorEntry currentEntry;
                    if (!entriesByNumber.TryGetValue(productNumber, out currentEntry))
                    {
                        entriesByNumber[productNumber] = new PremiumListingMonitorEntry
                        {
                            ProductNumber = productNumber,
                            Title = entry.Title ?? "",
                            FirstSeenAt = entry.FirstSeenAt ?? "",
                            LastSeenAt = entry.LastSeenAt ?? "",
                            MissingConfirmations = Math.Max(0, entry.MissingConfirmations)
                        };
                        continue;
                    }
                    // Merge rules: a later non-blank title wins, the earlier FirstSeenAt and later
                    // LastSeenAt win, and the larger miss count wins.
                    if (!string.IsNullOrWhiteSpace(entry.Title)) currentEntry.Title = entry.Title;
                    // Ordinal comparison of timestamp text; an empty value compares smaller than
                    // any timestamp, so it wins this minimum.
                    if (string.Compare(entry.FirstSeenAt ?? "", currentEntry.FirstSeenAt ?? "", StringComparison.Ordinal) < 0)
                        currentEntry.FirstSeenAt = entry.FirstSeenAt ?? "";
                    if (string.Compare(entry.LastSeenAt ?? "", currentEntry.LastSeenAt ?? "", StringComparison.Ordinal) > 0)
                        currentEntry.LastSeenAt = entry.LastSeenAt ?? "";
                    currentEntry.MissingConfirmations = Math.Max(currentEntry.MissingConfirmations, Math.Max(0, entry.MissingConfirmations));
                }
            }
            // Newest LastSeenAt first, ties broken by FirstSeenAt; MinValue means no parseable
            // check time, reported as "".
            return new PremiumListingMonitorSnapshot
            {
                Entries = entriesByNumber.Values.OrderByDescending(entry => entry.LastSeenAt ?? "").ThenByDescending(entry => entry.FirstSeenAt ?? "").ToList(),
                LastCheckedAt = latestCheckedAt == DateTime.MinValue ? "" : latestCheckedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                LastNewCount = latestNewCount
            };
        }

        /// <summary>
        /// New numbers are inserted at the top with both times set to seenAt and are counted in
        /// newCount; known numbers get a fresh LastSeenAt, a non-blank title and a reset miss
        /// count. Numbers not passed in are left alone here, since ConfirmUnseenNumbers handles
        /// absences. Each lookup scans the entry list linearly.
        /// </summary>
        internal static PremiumListingMonitorSnapshot RecordSeenNumbers(
            int accountIndex,
            IEnumerable<string> productNumbers,
            IDictionary<string, string> titlesByNumber,
            DateTime seenAt,
            out int newCount)
        {
            lock (SyncRoot)
            {
                var snapshot = ReadSnapshot(accountIndex);
                var observedNumbers = new HashSet<string>(StringComparer.Ordinal);
                newCount = 0;
                var seenAtText = seenAt.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (var value in productNumbers ?? Array.Empty<string>())
                {
                    var productNumber = NormalizeProductNumber(value);
                    // HashSet.Add returns false for a repeat, so "A123456" and "123456" in one
                    // call produce a single entry.
                    if (productNumber.Length < 6 || !observedNumbers.Add(productNumber))
                    {
                        continue;
                    }
                    var existing = snapshot.Entries.FirstOrDefault(entry => string.Equals(entry.ProductNumber, productNumber, StringComparison.Ordinal));
                    var title = GetTitle(titlesByNumber, productNumber);
                    if (existing == null)
                    {
                        snapshot.Entries.Insert(0, new PremiumListingMonitorEntry
                        {
                            ProductNumber = productNumber,
                            Title = title,
                            FirstSeenAt = seenAtText,
                            LastSeenAt = seenAtText
                        });
                        newCount += 1;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(title)) existing.Title = title;
                        existing.LastSeenAt = seenAtText;
                        existing.MissingConfirmations = 0;
                    }
                }
                // Removes entries beyond 5000 from the end of the list, away from the newly
                // inserted ones at the front.
                if (snapshot.Entries.Count > MaximumEntries)
                {
                    snapshot.Entries.RemoveRange(MaximumEntries, snapshot.Entries.Count - MaximumEntries);
                }
                // Set even when no numbers were passed, so an empty check still records its time
                // with a new count of 0.
                snapshot.LastCheckedAt = seenAtText;
                snapshot.LastNewCount = newCount;
                SaveSnapshot(accountIndex, snapshot);
                return Clone(snapshot);
            }
        }

        /// <summary>
        /// Only retitles entries that already exist, never overwrites with a blank title, and
        /// writes the file only when some title actually differs.
        /// </summary>
        internal static void UpdateExistingTitles(int accountIndex, IDictionary<string, string> titlesByNumber)
        {
            if (titlesByNumber == null || titlesByNumber.Count == 0) return;
            lock (SyncRoot)
            {
                var snapshot = ReadSnapshot(accountIndex);
                var changed = false;
                foreach (var entry in snapshot.Entries)
                {
                    var title = GetTitle(titlesByNumber, entry.ProductNumber);
                    if (string.IsNullOrWhiteSpace(title)) continue;
                    if (!string.Equals(entry.Title ?? "", title, StringComparison.Ordinal))
                    {
                        entry.Title = title;
                        changed = true;
                    }
                }
                if (changed) SaveSnapshot(accountIndex, snapshot);
            }
        }

        /// <summary>
        /// When no argument normalizes to six or more digits, the method returns 0 without touching
        /// the file; otherwise it saves only when something was removed.
        /// </summary>
        internal static int RemoveEntriesByProductNumbers(int accountIndex, IEnumerable<string> productNumbers)
        {
            var definiteExclusionNumbers = new HashSet<string>(
                (productNumbers ?? Array.Empty<string>())
                    .Select(NormalizeProductNumber)
                    .Where(value => value.Length >= 6),
                StringComparer.Ordinal);
            if (definiteExclusionNumbers.Count == 0) return 0;

            lock (SyncRoot)
            {
                var snapshot = ReadSnapshot(accountIndex);
                var removedCount = snapshot.Entries.RemoveAll(entry =>
                    definiteExclusionNumbers.Contains(NormalizeProductNumber(entry?.ProductNumber)));
                if (removedCount > 0) SaveSnapshot(accountIndex, snapshot);
                return removedCount;
            }
        }

        /// <summary>
        /// Two-strike removal: the first check that misses an entry sets MissingConfirmations to 1
        /// and counts it as pending, the next miss removes it, and seeing it in between resets it
        /// to 0. An empty observed set therefore marks or removes every entry. Returns the number
        /// removed.
        /// </summary>
        internal static int ConfirmUnseenNumbers(int accountIndex, IEnumerable<string> observedProductNumbers, out int pendingRemovalCount)
        {
            var observedNumbers = new HashSet<string>(
                (observedProductNumbers ?? Array.Empty<string>())
                    .Select(NormalizeProductNumber)
                    .Where(value => value.Length >= 6),
                StringComparer.Ordinal);

            lock (SyncRoot)
            {
                var snapshot = ReadSnapshot(accountIndex);
                var removedCount = 0;
                pendingRemovalCount = 0;
                var changed = false;
                // Walking backwards means RemoveAt shifts only entries already visited.
                for (var index = snapshot.Entries.Count - 1; index >= 0; index--)
                {
                    var entry = snapshot.Entries[index];
                    if (observedNumbers.Contains(NormalizeProductNumber(entry?.ProductNumber)))
                    {
                        if (entry.MissingConfirmations != 0)
                        {
                            entry.MissingConfirmations = 0;
                            changed = true;
                        }
                    }
                    else if (entry.MissingConfirmations >= 1)
                    {
                        snapshot.Entries.RemoveAt(index);
                        removedCount += 1;
                        changed = true;
                    }
                    else
                    {
                        entry.MissingConfirmations = 1;
                        pendingRemovalCount += 1;
                        changed = true;
                    }
                }

                if (changed) SaveSnapshot(accountIndex, snapshot);
                return removedCount;
            }
        }

        /// <summary>
        /// Overwrites the file with an empty snapshot; SaveSnapshot throws for an index it does not
        /// accept.
        /// </summary>
        internal static void Clear(int accountIndex)
        {
            lock (SyncRoot)
            {
                SaveSnapshot(accountIndex, new PremiumListingMonitorSnapshot());
            }
        }

        /// <summary>
        /// Takes only the first run of six or more digits and keeps leading zeros: "#A-0012345x"
        /// gives "0012345", "123456-7890123" gives "123456", and "12345" gives "".
        /// </summary>
        internal static string NormalizeProductNumber(string value)
        {
            var match = Regex.Match(value ?? "", @"\d{6,}");
            return match.Success ? match.Value : "";
        }

        internal static bool ContainsExcludedTitle(string title, string excludedWords)
        {
            return PremiumListingExclusionPolicy.GetMatchingWords(title, excludedWords).Count > 0;
        }

        /// <summary>
        /// The key is normalized before lookup, which uses the comparer of the caller's dictionary;
        /// a missing key or null title gives "".
        /// </summary>
        private static string GetTitle(IDictionary<string, string> titlesByNumber, string productNumber)
        {
            if (titlesByNumber == null) return "";
            var key = NormalizeProductNumber(productNumber);
            string title;
            return titlesByNumber.TryGetValue(key, out title) ? (title ?? "").Trim() : "";
        }

        /// <summary>
        /// Any exception, including a failed migration copy or bad JSON, yields an empty snapshot.
        /// </summary>
        private static PremiumListingMonitorSnapshot ReadSnapshot(int accountIndex)
        {
            try
            {
                var path = GetPath(accountIndex);
                // When the inquiry profile has no file yet, the older account-4 file is copied in;
                // overwrite is false, and once the new file exists this branch no longer runs.
                if (accountIndex == InquiryAccountIndex && !File.Exists(path))
                {
                    var previousInquiryPath = ProductAccountStorageScope.Combine("AccountSettings", "premium-other-listings-account-4.json");
                    if (File.Exists(previousInquiryPath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.Copy(previousInquiryPath, path, false);
                    }
                }
                var snapshot = File.Exists(path)
                    ? Serializer.Deserialize<PremiumListingMonitorSnapshot>(File.ReadAllText(path, Encoding.UTF8))
                    : new PremiumListingMonitorSnapshot();
                if (snapshot == null) snapshot = new PremiumListingMonitorSnapshot();
                snapshot.Normalize();
                return snapshot;
            }
            catch
            {
                return new PremiumListingMonitorSnapshot();
            }
        }

        /// <summary>
        /// Writes are the only place the index is checked; reads accept any index and map it to a
        /// path.
        /// </summary>
        private static void SaveSnapshot(int accountIndex, PremiumListingMonitorSnapshot snapshot)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex) && accountIndex != InquiryAccountIndex)
                throw new ArgumentOutOfRangeException(nameof(accountIndex));

            Directory.CreateDirectory(Path.GetDirectoryName(GetPath(accountIndex)));
            File.WriteAllText(GetPath(accountIndex), Serializer.Serialize(snapshot), new UTF8Encoding(false));
        }

        /// <summary>
        /// A serialize and deserialize round trip yields a fully independent copy, entry list
        /// included.
        /// </summary>
        private static PremiumListingMonitorSnapshot Clone(PremiumListingMonitorSnapshot snapshot)
        {
            return Serializer.Deserialize<PremiumListingMonitorSnapshot>(Serializer.Serialize(snapshot));
        }

        /// <summary>
        /// Index 10000 maps to the inquiry profile file, and other indexes map to numbered files
        /// split at FirstRegularAccountIndex.
        /// </summary>
        private static string GetPath(int accountIndex)
        {
            if (accountIndex == InquiryAccountIndex)
                return ProductAccountStorageScope.Combine("AccountSettings", "premium-other-listings-inquiry-profile.json");
            return accountIndex >= FirstRegularAccountIndex
                ? ProductAccountStorageScope.Combine("AccountSettings", "premium-other-listings-regular-account-" + (accountIndex + 1) + ".json")
                : ProductAccountStorageScope.Combine("AccountSettings", "premium-other-listings-account-" + (accountIndex + 1) + ".json");
        }
    }
}
