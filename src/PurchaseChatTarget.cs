/*
 * Models purchase-chat trades read from a JSON response and tracks them between polls.
 * PurchaseChatTarget keeps the raw lower-case properties and exposes normalised ones, and the
 * trade ID is the identity used everywhere. PurchaseChatTargetSnapshotTracker remembers the last
 * committed list and a bounded set of already-sent trades, so PreviewNew returns only unseen ones,
 * and callers must Commit afterwards to record them. PurchaseTradeCompletionTracker reports a
 * trade as completed once it has been absent for two polls in a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ItemManiaAutoRelist
{
    internal sealed class PurchaseChatTarget
    {
        public string tradeId { get; set; }
        public string channelNo { get; set; }
        public string tradeType { get; set; }
        public string subject { get; set; }

        /// <summary>
        /// Keeps only the digits, capped at 24, so "A-123456" becomes "123456".
        /// </summary>
        internal string TradeId { get { return NormalizeDigits(tradeId, 24); } }
        internal string ChannelNo { get { return NormalizeDigits(channelNo, 24); } }
        internal string TradeType
        {
            get
            {
                // Any value other than "buy", including null, is treated as "sell".
                return String.Equals(tradeType, "buy", StringComparison.OrdinalIgnoreCase)
                    ? "buy"
                    : "sell";
            }
        }
        internal string Subject { get { return (subject ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); } }
        /// <summary>
        /// A trade needs at least six digits to be tracked. Invalid items are dropped by both
        /// trackers.
        /// </summary>
        internal bool IsValid { get { return TradeId.Length >= 6; } }

        private static string NormalizeDigits(string value, int maximumLength)
        {
            return new string((value ?? "").Where(Char.IsDigit).Take(maximumLength).ToArray());
        }
    }

    internal sealed class PurchaseChatTargetResponse
    {
        public bool ok { get; set; }
        public string error { get; set; }
        public List<PurchaseChatTarget> items { get; set; }
    }

    internal sealed class PurchaseChatTargetSnapshotTracker
    {
        /// <summary>
        /// Caps the sent history. When it is exceeded, the oldest keys are forgotten first, in
        /// insertion order.
        /// </summary>
        private const int MaximumSentKeys = 500;
        private readonly object _syncRoot = new object();
        private readonly HashSet<string> _snapshot = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _sent = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _sentOrder = new Queue<string>();
        private bool _initialized;

        internal bool IsInitialized
        {
            get { lock (_syncRoot) return _initialized; }
        }

        internal void CaptureBaseline(IEnumerable<PurchaseChatTarget> current)
        {
            Commit(current, Array.Empty<PurchaseChatTarget>());
        }

        /// <summary>
        /// Seeds the tracker and returns the first maximumCount valid trades, in input order, with
        /// a minimum of one. Those trades are marked as sent at the same time they become the
        /// baseline.
        /// </summary>
        internal List<PurchaseChatTarget> CaptureInitialAndSelectRecent(
            IEnumerable<PurchaseChatTarget> current,
            int maximumCount)
        {
            List<PurchaseChatTarget> normalized = Normalize(current);
            List<PurchaseChatTarget> selected = normalized
                .Take(Math.Max(1, maximumCount))
                .ToList();
            Commit(normalized, selected);
            return selected;
        }

        /// <summary>
        /// Read-only: a trade is returned when it is neither in the last snapshot nor in the sent
        /// history. The result is empty until some Commit has run. Nothing is recorded, so the same
        /// items come back until Commit is called.
        /// </summary>
        internal List<PurchaseChatTarget> PreviewNew(IEnumerable<PurchaseChatTarget> current, int maximumCount)
        {
            List<PurchaseChatTarget> normalized = Normalize(current);
            lock (_syncRoot)
            {
                if (!_initialized) return new List<PurchaseChatTarget>();
                return normalized
                    .Where(item => !_snapshot.Contains(Key(item)) && !_sent.Contains(Key(item)))
                    .Take(Math.Max(1, maximumCount))
                    .ToList();
            }
        }

        internal void Commit(IEnumerable<PurchaseChatTarget> current, IEnumerable<PurchaseChatTarget> sent)
        {
            List<PurchaseChatTarget> normalized = Normalize(current);
            List<PurchaseChatTarget> sentItems = Normalize(sent);
            lock (_syncRoot)
            {
                // The snapshot is replaced, not merged, so a trade that leaves the list and later
                // returns is treated as new unless it is still in the sent history.
                _snapshot.Clear();
                foreach (PurchaseChatTarget item in normalized) _snapshot.Add(Key(item));
                _initialized = true;
                foreach (PurchaseChatTarget item in sentItems)
                {
                    string key = Key(item);
                    if (_sent.Add(key)) _sentOrder.Enqueue(key);
                }
                while (_sentOrder.Count > MaximumSentKeys) _sent.Remove(_sentOrder.Dequeue());
            }
        }

        private static List<PurchaseChatTarget> Normalize(IEnumerable<PurchaseChatTarget> items)
        {
            // Drops null and invalid items and keeps the first item for each trade ID, so
            // duplicates never affect the keys.
            return (items ?? Enumerable.Empty<PurchaseChatTarget>())
                .Where(item => item != null && item.IsValid)
                .GroupBy(Key, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
        }

        private static string Key(PurchaseChatTarget item) { return item.TradeId; }
    }

    internal sealed class PurchaseTradeCompletionTracker
    {
        private const int RequiredMissingObservations = 2;
        private readonly object _syncRoot = new object();
        private readonly HashSet<string> _active = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _missing = new Dictionary<string, int>(StringComparer.Ordinal);
        private bool _initialized;

        /// <summary>
        /// The first call only seeds the active set. After that, a trade is reported completed
        /// once, on its second consecutive poll absent, and is then forgotten. From {A, B}, two
        /// polls of {A} report B on the second poll. An empty or null list counts every active
        /// trade as missing.
        /// </summary>
        internal List<string> Observe(IEnumerable<PurchaseChatTarget> current)
        {
            HashSet<string> currentIds = new HashSet<string>(
                (current ?? Enumerable.Empty<PurchaseChatTarget>())
                    .Where(item => item != null && item.IsValid)
                    .Select(item => item.TradeId),
                StringComparer.Ordinal);
            lock (_syncRoot)
            {
                if (!_initialized)
                {
                    _active.UnionWith(currentIds);
                    _initialized = true;
                    return new List<string>();
                }

                foreach (string tradeId in currentIds)
                {
                    _active.Add(tradeId);
                    // Reappearing resets the absence count, so two absences must be consecutive.
                    _missing.Remove(tradeId);
                }

                List<string> completed = new List<string>();
                foreach (string tradeId in _active.Where(id => !currentIds.Contains(id)).ToList())
                {
                    int observations = _missing.TryGetValue(tradeId, out observations)
                        ? observations + 1
                        : 1;
                    if (observations < RequiredMissingObservations)
                    {
                        _missing[tradeId] = observations;
                        continue;
                    }

                    _active.Remove(tradeId);
                    _missing.Remove(tradeId);
                    completed.Add(tradeId);
                }
                return completed;
            }
        }
    }
}
