/*
 * Keeps a JSON log of customer inquiry submissions, newest first and capped at 500, together with
 * the product numbers found in each inquiry's text. All reads go through ReadEntries, which
 * normalizes every receipt in memory, and the public queries build views from that list: copies,
 * the set of every submitted number, or the latest submission time per number. Record inserts
 * under the same lock, copies an unreadable file to .bak, and rewrites the whole file.
 * GetChangeToken lets callers detect a change from file metadata without parsing the JSON.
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
    /// ProductNumberCount is stored separately from ProductNumbers; ReadEntries only ever raises it
    /// to at least the list length.
    /// </summary>
    internal sealed class CustomerInquiryReceipt
    {
        public string SubmittedAt { get; set; } = "";
        public string AccountId { get; set; } = "";
        public int ProductNumberCount { get; set; }
        public List<string> ProductNumbers { get; set; } = new List<string>();
    }

    internal static class CustomerInquiryReceiptStore
    {
        /// <summary>
        /// Serializes file access and the lastReadFailed flag that Record checks right after its
        /// read.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private const int MaximumEntries = 500;
        private static bool lastReadFailed;

        /// <summary>
        /// Each receipt and its number list are copied, and a negative stored count is shown as 0.
        /// </summary>
        internal static List<CustomerInquiryReceipt> GetEntries()
        {
            lock (SyncRoot)
            {
                return ReadEntries().Select(value => new CustomerInquiryReceipt
                {
                    SubmittedAt = value.SubmittedAt ?? "",
                    AccountId = value.AccountId ?? "",
                    ProductNumberCount = Math.Max(0, value.ProductNumberCount),
                    ProductNumbers = new List<string>(value.ProductNumbers ?? new List<string>())
                }).ToList();
            }
        }

        internal static Dictionary<string, string> GetLatestSubmittedAtByProductNumber()
        {
            lock (SyncRoot) return BuildLatestSubmittedAtByProductNumber(ReadEntries());
        }

        /// <summary>
        /// Receipts are visited newest first by SubmittedAt text, and ContainsKey skips later hits,
        /// so each number keeps its newest time. If receipts A (newer) and B both list 123456, the
        /// map holds A's time. Null receipts and blank times are skipped, and a null sequence gives
        /// an empty map.
        /// </summary>
        internal static Dictionary<string, string> BuildLatestSubmittedAtByProductNumber(
            IEnumerable<CustomerInquiryReceipt> entries)
        {
            var latest = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var receipt in (entries ?? Array.Empty<CustomerInquiryReceipt>()).Where(value =>
                value != null && !string.IsNullOrWhiteSpace(value.SubmittedAt)).OrderByDescending(value => value.SubmittedAt))
            {
                foreach (var value in receipt.ProductNumbers ?? new List<string>())
                {
                    var productNumber = PremiumListingMonitorStore.NormalizeProductNumber(value);
                    if (productNumber.Length >= 6 && !latest.ContainsKey(productNumber))
                        latest[productNumber] = receipt.SubmittedAt;
                }
            }
            return latest;
        }

        /// <summary>
        /// The token joins last-write ticks and length in invariant culture; an empty string means
        /// the file is missing or its metadata could not be read.
        /// </summary>
        internal static string GetChangeToken()
        {
            lock (SyncRoot)
            {
                try
                {
                    var file = new FileInfo(GetPath());
                    return file.Exists
                        ? file.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "|" + file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "";
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Numbers from all stored receipts, normalized and kept only if they have at least six
        /// digits; duplicates across receipts collapse in the ordinal set.
        /// </summary>
        internal static HashSet<string> GetSubmittedProductNumbers()
        {
            lock (SyncRoot)
            {
                var numbers = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in ReadEntries())
                {
                    foreach (var value in entry.ProductNumbers ?? new List<string>())
                    {
                        var productNumber = PremiumListingMonitorStore.NormalizeProductNumber(value);
                        if (productNumber.Length >= 6) numbers.Add(productNumber);
                    }
                }
                return numbers;
            }
        }

        /// <summary>
        /// Each run of six or more digits becomes one number, and repeats collapse; "orders
        /// 1234567, 89 and 1234567" yields only "1234567". Normalizing a match returns the match
        /// unchanged.
        /// </summary>
        internal static List<string> ExtractProductNumbers(string inquiryText)
        {
            return Regex.Matches(inquiryText ?? "", @"\d{6,}")
                .Cast<Match>()
                .Select(match => PremiumListingMonitorStore.NormalizeProductNumber(match.Value))
                .Where(number => number.Length >= 6)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// No argument is validated: a null id becomes "", and text without numbers still records a
        /// receipt with a count of 0.
        /// </summary>
        internal static void Record(DateTime submittedAt, string accountId, string inquiryText)
        {
            lock (SyncRoot)
            {
                var entries = ReadEntries();
                // An unreadable file is copied aside before the save below replaces it.
                if (lastReadFailed)
                    File.Copy(GetPath(), GetPath() + ".bak", true);
                // The count stored with the receipt equals the number of distinct numbers
                // extracted at this point.
                var productNumbers = ExtractProductNumbers(inquiryText);
                entries.Insert(0, new CustomerInquiryReceipt
                {
                    SubmittedAt = submittedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    AccountId = (accountId ?? "").Trim(),
                    ProductNumberCount = productNumbers.Count,
                    ProductNumbers = productNumbers
                });
                // Trims the oldest receipts beyond 500 before the whole list is rewritten.
                if (entries.Count > MaximumEntries) entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries);
                SaveEntries(entries);
            }
        }

        /// <summary>
        /// Sorting and the 500-row cap are applied before the numbers are cleaned, so receipts
        /// whose lists end up empty still count toward the cap.
        /// </summary>
        private static List<CustomerInquiryReceipt> ReadEntries()
        {
            lastReadFailed = false;
            try
            {
                var path = GetPath();
                var entries = File.Exists(path) ? Serializer.Deserialize<List<CustomerInquiryReceipt>>(File.ReadAllText(path, Encoding.UTF8)) : new List<CustomerInquiryReceipt>();
                if (entries == null) entries = new List<CustomerInquiryReceipt>();
                var validEntries = entries.Where(value => value != null && !string.IsNullOrWhiteSpace(value.SubmittedAt)).OrderByDescending(value => value.SubmittedAt).Take(MaximumEntries).ToList();
                foreach (var entry in validEntries)
                {
                    entry.AccountId = (entry.AccountId ?? "").Trim();
                    entry.ProductNumbers = (entry.ProductNumbers ?? new List<string>())
                        .Select(PremiumListingMonitorStore.NormalizeProductNumber)
                        .Where(number => number.Length >= 6)
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                    // The stored count is never lowered: a stored 5 with 3 valid numbers stays 5,
                    // and a stored 0 with 3 numbers becomes 3.
                    entry.ProductNumberCount = Math.Max(entry.ProductNumberCount, entry.ProductNumbers.Count);
                }
                return validEntries;
            }
            catch
            {
                lastReadFailed = true;
                return new List<CustomerInquiryReceipt>();
            }
        }

        private static void SaveEntries(List<CustomerInquiryReceipt> entries)
        {
            var path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes without a byte order mark; any backup has already been made by Record.
            File.WriteAllText(path, Serializer.Serialize(entries ?? new List<CustomerInquiryReceipt>()), new UTF8Encoding(false));
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine(@"CustomerInquiryReceipts.json");
        }
    }
}
