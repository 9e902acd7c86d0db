/*
 * Keeps run statistics and plans when each round runs within the current clock hour. Each
 * successful operation feeds a 60-second queue used for a recent hourly rate, plus a per-server
 * tally. That tally is guarded by _runtimeStatisticsLock and copied into a sorted snapshot on
 * request. Round times are hour-bounded DateTimes of Unspecified kind: a persisted time inside the
 * current hour is reused; otherwise the hour's remaining seconds are split across the remaining
 * attempts using a smoothed round duration. In high performance mode, state saves and inventory
 * refreshes are rate-limited and marked pending, so the Flush methods must be called to write that
 * deferred work. Dispose cancels background work and releases connection, VPN, browser-process and
 * sleep holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Items are keyed with ordinal comparison, so ids that differ only in case are separate
        /// entries.
        /// </summary>
        private sealed class InventorySnapshot
        {
            internal int HighestPageWithItems;
            internal readonly Dictionary<string, ListingItem> Items = new Dictionary<string, ListingItem>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Clears the totals; if a session is active (start time not MinValue), its start moves to
        /// now so time before the reset is not counted again, while an inactive session keeps
        /// MinValue.
        /// </summary>
        internal void ResetRuntimeStatistics()
        {
            lock (_runtimeStatisticsLock)
            {
                _runtimeStatisticsAccumulatedActiveTime = TimeSpan.Zero;
                _runtimeStatisticsSuccessByServer.Clear();
                if (_runtimeStatisticsActiveStartedUtc != DateTime.MinValue)
                {
                    _runtimeStatisticsActiveStartedUtc = DateTime.UtcNow;
                }
            }
        }

        internal RuntimeStatisticsSnapshot GetRuntimeStatisticsSnapshot()
        {
            List<ServerCounter> configuredServers = _status.ServerCounts;
            lock (_runtimeStatisticsLock)
            {
                TimeSpan activeTime = _runtimeStatisticsAccumulatedActiveTime;
                // Active time is the stored total plus the still-running interval of the current
                // session.
                if (_runtimeStatisticsActiveStartedUtc != DateTime.MinValue)
                {
                    activeTime += DateTime.UtcNow - _runtimeStatisticsActiveStartedUtc;
                }
                RuntimeStatisticsSnapshot snapshot = new RuntimeStatisticsSnapshot();
                // A negative total, possible if the system clock moves backward, is clamped to
                // zero.
                snapshot.ActiveTime = activeTime < TimeSpan.Zero ? TimeSpan.Zero : activeTime;
                double activeHours = Math.Max(0.0, snapshot.ActiveTime.TotalHours);

                // Takes the union of servers that have counts and servers in the configuration, so
                // a configured server with no successes still appears with 0.
                HashSet<string> displayedServers = new HashSet<string>(
                    _runtimeStatisticsSuccessByServer.Keys,
                    StringComparer.Ordinal);
                if (configuredServers != null)
                {
                    for (int i = 0; i < configuredServers.Count; i++)
                    {
                        if (configuredServers[i] != null)
                        {
                            // Normalizing here makes these keys match the ones
                            // RecordSuccessfulOperation writes.
                            displayedServers.Add(NormalizeServer(configuredServers[i].Server));
                        }
                    }
                }

                foreach (string server in displayedServers)
                {
                    int count;
                    _runtimeStatisticsSuccessByServer.TryGetValue(server, out count);
                    int displayedCount = Math.Max(0, count);
                    snapshot.SuccessCount += displayedCount;
                    snapshot.Servers.Add(new ServerRuntimeStatistic
                    {
                        Server = server,
                        SuccessCount = displayedCount,
                        HourlyAverage = activeHours > 0.0 ? displayedCount / activeHours : 0.0
                    });
                }
                // Sorts by hourly average, highest first; equal averages fall back to
                // culture-aware name order.
                snapshot.Servers.Sort(delegate(ServerRuntimeStatistic left, ServerRuntimeStatistic right)
                {
                    int order = right.HourlyAverage.CompareTo(left.HourlyAverage);
                    if (order == 0)
                    {
                        return string.Compare(left.Server, right.Server, StringComparison.CurrentCulture);
                    }
                    return order;
                });

                if (activeHours > 0.0 && snapshot.Servers.Count > 0)
                {
                    // With 30 successes over 2 active hours across 3 listed servers, this gives 30
                    // / 2 / 3 = 5.
                    snapshot.AveragePerServerPerHour = snapshot.SuccessCount / activeHours / snapshot.Servers.Count;
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Every success feeds the 60-second rate queue and the audit counter, but the per-server
        /// tally only grows while a statistics session is active.
        /// </summary>
        private void RecordSuccessfulOperation(string server)
        {
            DateTime now = DateTime.UtcNow;
            if (_throughputStartUtc == DateTime.MinValue)
            {
                _throughputStartUtc = now;
            }
            _recentSuccessUtc.Enqueue(now);
            _successfulOperationsSinceInventoryAudit++;
            TrimThroughputWindow(now);
            lock (_runtimeStatisticsLock)
            {
                if (_runtimeStatisticsActiveStartedUtc != DateTime.MinValue)
                {
                    string serverKey = NormalizeServer(server);
                    int currentCount;
                    _runtimeStatisticsSuccessByServer.TryGetValue(serverKey, out currentCount);
                    _runtimeStatisticsSuccessByServer[serverKey] = currentCount + 1;
                }
            }
        }

        /// <summary>
        /// Drops timestamps older than 60 seconds from the front; the queue is in time order
        /// because entries are only ever enqueued with the current time.
        /// </summary>
        private void TrimThroughputWindow(DateTime now)
        {
            DateTime cutoff = now.AddSeconds(-60.0);
            while (_recentSuccessUtc.Count > 0 && _recentSuccessUtc.Peek() < cutoff)
            {
                _recentSuccessUtc.Dequeue();
            }
        }

        /// <summary>
        /// With 5 timestamps in the window and the oldest 40 s ago, this returns (5-1)*3600/40 =
        /// 360; fewer than 3 timestamps, or a span under 2 s, gives 0 so that early bursts do not
        /// inflate the rate.
        /// </summary>
        private int GetRecentHourlyThroughput()
        {
            DateTime now = DateTime.UtcNow;
            TrimThroughputWindow(now);
            if (_recentSuccessUtc.Count < 3)
            {
                return 0;
            }
            double span = (now - _recentSuccessUtc.Peek()).TotalSeconds;
            if (span < 2.0)
            {
                return 0;
            }
            double successCount = Math.Max(1, _recentSuccessUtc.Count - 1);
            return (int)Math.Max(0.0, Math.Round(successCount * 3600.0 / span));
        }

        /// <summary>
        /// A forced save, or normal mode, writes at once; in high performance mode, writes happen
        /// at most once per 750 ms and a skipped write only sets the pending flag.
        /// </summary>
        private void SaveStateCheckpoint(bool force = false)
        {
            if (force || !_config.HighPerformanceMode)
            {
                _stateStore.Save(_state);
                _stateCheckpointPending = false;
                _lastStateCheckpointUtc = DateTime.UtcNow;
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (_lastStateCheckpointUtc == DateTime.MinValue
                || now - _lastStateCheckpointUtc >= TimeSpan.FromMilliseconds(750.0))
            {
                _stateStore.Save(_state);
                _stateCheckpointPending = false;
                _lastStateCheckpointUtc = now;
            }
            else
            {
                _stateCheckpointPending = true;
            }
        }

        /// <summary>
        /// Writes a save that was deferred by the 750 ms limit; this does nothing when no save is
        /// pending.
        /// </summary>
        private void FlushStateCheckpoint()
        {
            if (_stateCheckpointPending)
            {
                SaveStateCheckpoint(true);
            }
        }

        /// <summary>
        /// Uses the same throttling pattern as state saves, but with a 1000 ms interval for
        /// inventory status refreshes.
        /// </summary>
        private void RequestInventoryStatusRefresh(bool force = false)
        {
            DateTime now = DateTime.UtcNow;
            if (force
                || !_config.HighPerformanceMode
                || _lastInventoryStatusRefreshUtc == DateTime.MinValue
                || now - _lastInventoryStatusRefreshUtc >= TimeSpan.FromMilliseconds(1000.0))
            {
                RefreshInventoryStatus();
                _inventoryStatusRefreshPending = false;
                _lastInventoryStatusRefreshUtc = now;
            }
            else
            {
                _inventoryStatusRefreshPending = true;
            }
        }

        private void FlushPendingInventoryStatusRefresh()
        {
            if (_inventoryStatusRefreshPending)
            {
                RequestInventoryStatusRefresh(true);
            }
        }

        private void RefreshSuccessStatus()
        {
            int successCount = GetTotalSuccessThisHour();
            int throughput = GetRecentHourlyThroughput();
            // Produces text such as "12회 · 360회/h"; the rate part is left out when the recent
            // throughput is 0.
            _status.SuccessCount = successCount.ToString() + "회" + (throughput > 0 ? " · " + throughput.ToString("N0") + "회/h" : "");
        }

        /// <summary>
        /// Rate-limits by ProgressPublishIntervalMilliseconds, and PublishStatus then drops updates
        /// whose text is unchanged.
        /// </summary>
        private void PublishProgressStatus(bool force = false)
        {
            DateTime now = DateTime.UtcNow;
            if (!force
                && _lastProgressPublishUtc != DateTime.MinValue
                && now - _lastProgressPublishUtc < TimeSpan.FromMilliseconds(ProgressPublishIntervalMilliseconds))
            {
                return;
            }
            _lastProgressPublishUtc = now;
            PublishStatus();
        }

        /// <summary>
        /// Sums every value in _state.ItemCounts, across all items.
        /// </summary>
        private int GetTotalSuccessThisHour()
        {
            int total = 0;
            foreach (int count in _state.ItemCounts.Values)
            {
                total += count;
            }
            return total;
        }

        /// <summary>
        /// With no known items, this falls back to the configured target; otherwise it takes the
        /// largest remaining count among managed items that are neither hidden nor reported
        /// missing, and gives 0 if no item qualifies.
        /// </summary>
        private int GetMaximumRemainingVisibleAttempts()
        {
            if (_state.KnownItemServers.Count == 0)
            {
                return GetMaximumConfiguredTarget();
            }

            int maximum = 0;
            foreach (string id in _state.KnownItemServers.Keys)
            {
                if (IsManagedListingForCurrentMode(id, _state.KnownItemServers[id])
                    && !_state.CurrentlyHidden.Contains(id)
                    && !_state.ReportedMissing.Contains(id))
                {
                    maximum = Math.Max(maximum, GetItemRemainingAttempts(id));
                }
            }
            return maximum;
        }
        /// <summary>
        /// Uses MaximumConfigurablePerServerPerHour as the hourly target.
        /// </summary>
        internal static int CalculateMaximumRemainingAttempts(
            Dictionary<string, string> knownItems,
            Dictionary<string, int> itemCounts,
            List<string> hiddenItems,
            List<string> missingItems)
        {
            return CalculateMaximumRemainingAttempts(
                knownItems,
                itemCounts,
                hiddenItems,
                missingItems,
                MaximumConfigurablePerServerPerHour);
        }

        /// <summary>
        /// For target 10, with item A at count 3, B hidden and C at count 12, A leaves 7 and C
        /// leaves -2, so the result is 7; null or empty knownItems returns the target itself.
        /// </summary>
        internal static int CalculateMaximumRemainingAttempts(
            Dictionary<string, string> knownItems,
            Dictionary<string, int> itemCounts,
            List<string> hiddenItems,
            List<string> missingItems,
            int hourlyTarget)
        {
            int target = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            if (knownItems == null || knownItems.Count == 0)
            {
                return target;
            }

            int maximum = 0;
            foreach (string id in knownItems.Keys)
            {
                if (hiddenItems != null && hiddenItems.Contains(id))
                {
                    continue;
                }
                if (missingItems != null && missingItems.Contains(id))
                {
                    continue;
                }
                int count = 0;
                if (itemCounts != null)
                {
                    itemCounts.TryGetValue(id, out count);
                }
                int remaining = target - count;
                if (remaining > maximum)
                {
                    maximum = remaining;
                }
            }
            // A maximum that is not positive becomes 0, so the result is never negative.
            return maximum < 1 ? 0 : maximum;
        }

        /// <summary>
        /// True when some hidden item is not reported missing and still has attempts left.
        /// </summary>
        private bool HasIncompleteHiddenItems()
        {
            for (int i = 0; i < _state.CurrentlyHidden.Count; i++)
            {
                string id = _state.CurrentlyHidden[i];
                if (!_state.ReportedMissing.Contains(id) && GetItemRemainingAttempts(id) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private DateTime KoreaNow()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _koreaTimeZone);
        }

        /// <summary>
        /// Setting the kind to Unspecified is needed because ConvertTimeToUtc throws when a Local
        /// or Utc kind disagrees with the source zone.
        /// </summary>
        private long ConvertKoreaTimeToUtcTicks(DateTime koreaTime)
        {
            DateTime unspecified = DateTime.SpecifyKind(koreaTime, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(unspecified, _koreaTimeZone).Ticks;
        }

        /// <summary>
        /// Builds a key from the hour stamp, a dash and a two-digit index, so index 3 ends in
        /// "-03"; indexes of 100 or more come out with three digits.
        /// </summary>
        private static string BuildRoundKey(DateTime now, int roundIndex)
        {
            return now.ToString("yyyyMMddHH") + "-" + roundIndex.ToString("00");
        }

        /// <summary>
        /// Returns the first index from 0 upward whose key for this hour is not yet completed, or
        /// 1000 once 0 through 999 are all taken.
        /// </summary>
        private int GetNextRoundIndex(DateTime now)
        {
            for (int index = 0; index < 1000; index++)
            {
                string key = BuildRoundKey(now, index);
                if (!_state.CompletedRounds.Contains(key))
                {
                    return index;
                }
            }
            return 1000;
        }

        // 일시정지나 중지 이후 같은 정시 내부에서 재개하는 경우 예정 라운드는 계속 일정해야 한다.
        private DateTime EnsureNextRoundTime(DateTime now, int roundIndex, int maximumRemaining)
        {
            // With nothing left to do, this returns the next hour's start and leaves the persisted
            // time alone.
            if (maximumRemaining <= 0)
            {
                return StartOfNextHour(now);
            }

            DateTime currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Unspecified);
            DateTime nextHour = currentHour.AddHours(1.0);
            // A persisted time is reused only when it falls inside the current hour; a time from
            // an earlier or later hour is recalculated.
            if (_state.NextRoundTicks > 0)
            {
                DateTime persisted = new DateTime(_state.NextRoundTicks, DateTimeKind.Unspecified);
                if (persisted >= currentHour && persisted < nextHour)
                {
                    return persisted;
                }
            }

            // When no round has ever completed, the first round runs right away; otherwise the
            // adaptive spacing applies, and the result is saved.
            DateTime target = _state.CompletedRounds.Count == 0
                ? now
                : CalculateAdaptiveNextRoundTime(now, maximumRemaining, GetEstimatedRoundDurationSeconds());
            _state.NextRoundTicks = target.Ticks;
            _stateStore.Save(_state);
            return target;
        }

        /// <summary>
        /// Unlike EnsureNextRoundTime, this always recalculates; when nothing remains, it clears
        /// the persisted time to 0.
        /// </summary>
        private DateTime SetNextRoundTime(DateTime now, int roundIndex, int maximumRemaining, bool logAdjustment = true)
        {
            if (maximumRemaining <= 0)
            {
                _state.NextRoundTicks = 0;
                _stateStore.Save(_state);
                return StartOfNextHour(now);
            }
            DateTime target = CalculateAdaptiveNextRoundTime(now, maximumRemaining, GetEstimatedRoundDurationSeconds());
            _state.NextRoundTicks = target.Ticks;
            _stateStore.Save(_state);
            if (logAdjustment)
            {
                _log("글별 남은 횟수(최대 " + maximumRemaining + "회)에 맞춰 다음 실행을 "
                    + target.ToString("HH:mm:ss") + "로 자동 조정했습니다.");
            }
            return target;
        }

        private double GetEstimatedRoundDurationSeconds()
        {
            return _state.EstimatedRoundSeconds > 0.0
                ? _state.EstimatedRoundSeconds
                : DefaultRoundDurationSeconds;
        }

        /// <summary>
        /// Measurements outside 5–900 s are ignored; otherwise the estimate moves 40% toward the
        /// new value, e.g. a previous 60 s and a measured 30 s give 36 + 12 = 48 s.
        /// </summary>
        private void UpdateEstimatedRoundDuration(DateTime started, DateTime finished)
        {
            double measured = (finished - started).TotalSeconds;
            if (measured < 5.0 || measured > 900.0)
            {
                return;
            }
            double previous = GetEstimatedRoundDurationSeconds();
            _state.EstimatedRoundSeconds = (previous * 0.6) + (measured * 0.4);
            _stateStore.Save(_state);
        }

        // 한 시간의 남은 시간을 다음 실행에 균등하게 나눈다.
        internal static DateTime CalculateAdaptiveNextRoundTime(
            DateTime now,
            int maximumRemaining,
            double estimatedRoundSeconds)
        {
            if (maximumRemaining <= 0)
            {
                return StartOfNextHour(now);
            }

            // At hh:30:00 with a 60 s round and 10 remaining attempts, 1800 s remain and 600 s go
            // to work, so each gap is (1200 - RoundSafetyMarginSeconds) / 10 seconds.
            DateTime nextHour = StartOfNextHour(now);
            double remainingHourSeconds = (nextHour - now).TotalSeconds;
            double roundSeconds = estimatedRoundSeconds > 0.0
                ? estimatedRoundSeconds
                : DefaultRoundDurationSeconds;
            // Limits the per-round estimate to between 1 and 600 seconds.
            roundSeconds = Math.Max(1.0, Math.Min(600.0, roundSeconds));
            double estimatedWorkSeconds = roundSeconds * maximumRemaining;
            double availableWaitSeconds = remainingHourSeconds
                - estimatedWorkSeconds
                - RoundSafetyMarginSeconds;

            // If the remaining work fills the rest of the hour, or the gap would be under 0.25 s,
            // the next round starts now.
            if (availableWaitSeconds <= 0.0)
            {
                return now;
            }
            double gapSeconds = availableWaitSeconds / maximumRemaining;
            if (gapSeconds < 0.25)
            {
                return now;
            }
            return now.AddSeconds(gapSeconds);
        }

        private static DateTime StartOfNextHour(DateTime now)
        {
            // Truncates to the hour and returns a time of Unspecified kind.
            DateTime currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Unspecified);
            return currentHour.AddHours(1.0);
        }

        private static TimeZoneInfo FindKoreaTimeZone()
        {
            // If the zone lookup throws for any reason, the machine's local zone is used instead.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
            }
            catch
            {
                return TimeZoneInfo.Local;
            }
        }

        private static string KeepDigits(string value)
        {
            StringBuilder text = new StringBuilder();
            if (value != null)
            {
                for (int index = 0; index < value.Length; index++)
                {
                    // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
                    if (char.IsDigit(value[index]))
                    {
                        text.Append(value[index]);
                    }
                }
            }
            return text.ToString();
        }

        private static string OneLine(string value)
        {
            // Turns CR and LF into spaces and trims the ends; null becomes "".
            return (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private string GetLoggedInConnectionStatus()
        {
            return _config.VpnEnabled ? "VPN·로그인 확인됨" : "로그인 확인됨";
        }

        private void SetConnectionStatus(string value)
        {
            _status.Connection = value;
            PublishStatus();
        }

        // 상태 문구가 실제로 바뀌는 경우에만 상태 변경을 알린다.
        private void PublishStatus()
        {
            // Compares a signature of the status text with the last one published, and notifies
            // only when it has changed.
            string signature = _status.CreateSignature();
            if (string.Equals(
                signature,
                _lastPublishedStatusSignature,
                StringComparison.Ordinal))
            {
                return;
            }
            _lastPublishedStatusSignature = signature;
            _statusChanged(_status.Clone());
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("RelistEngine");
            }
        }

        /// <summary>
        /// A second call returns at once; the first cancels each token source under its own lock
        /// and then releases the connection, VPN server, tracked Chrome processes and sleep hold.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            ClearProactiveMemoryRestartRequest();

            lock (_bodyImageReplacementLock)
            {
                if (_bodyImageReplacementCancellation != null)
                {
                    _bodyImageReplacementCancellation.Cancel();
                }
            }

            lock (_titleCheckLock)
            {
                if (_titleCheckCancellation != null)
                {
                    _titleCheckCancellation.Cancel();
                }
            }

            lock (_premiumStatisticsMonitorLock)
            {
                CancellationTokenSource monitorCancellation = _premiumStatisticsMonitorCancellation;
                if (monitorCancellation != null)
                {
                    monitorCancellation.Cancel();
                }
            }

            lock (_runLifecycleLock)
            {
                try
                {
                    // The run's token source may already be disposed, so that exception is
                    // swallowed.
                    if (_runCancellation != null) _runCancellation.Cancel();
                }
                catch (ObjectDisposedException) { }
            }
            ResetConnection();
            ProtonVpnServerCoordinator.Release(_config.Index);
            ChromeLauncher.TerminateTrackedProcesses(_config.DebugPort);
            // The sleep hold is released only if this engine took it, and the flag is cleared
            // afterward.
            if (_sleepHeld)
            {
                SleepManager.Release();
                _sleepHeld = false;
            }
        }

        /// <summary>
        /// Starting at startIndex (a negative value is treated as 0), adds each remaining target's
        /// display name, or "서버 미확인" when the name is missing, skipping names already listed.
        /// </summary>
        private static void AddRemainingFailedServers(
            int startIndex,
            IList<MarketplaceServerOption> targets,
            SelectedServerRegistrationResult result)
        {
            for (int index = Math.Max(0, startIndex); index < targets.Count; index++)
            {
                string server = (targets[index] == null ? null : targets[index].DisplayName) ?? "서버 미확인";
                if (!result.FailedServers.Contains(server))
                {
                    result.FailedServers.Add(server);
                }
            }
        }

        /// <summary>
        /// Removes commas, trims, and applies NFKC so full-width digits become ASCII;
        /// NumberStyles.None then allows digits only, so "１,２００" gives 1200, while "0", "-5" and
        /// "1.5" fail.
        /// </summary>
        internal static bool TryParsePositiveWholeNumber(string value, out decimal number)
        {
            return decimal.TryParse(
                       (value ?? "").Replace(",", "").Trim().Normalize(NormalizationForm.FormKC),
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out number)
                   && number > 0m
                   && number == decimal.Truncate(number);
        }

        /// <summary>
        /// NumberStyles.Number allows a sign, a decimal point and whitespace, so "1,234.5" gives
        /// 1234.5; "-3" parses but is rejected by the greater-than-zero check, and no NFKC step is
        /// applied here.
        /// </summary>
        internal static bool TryParsePositiveNumber(string value, out decimal number)
        {
            return decimal.TryParse(
                       (value ?? "").Replace(",", "").Trim(),
                       NumberStyles.Number,
                       CultureInfo.InvariantCulture,
                       out number)
                   && number > 0m;
        }
    }

    internal sealed class AutoPremiumTarget
    {
        internal ListingItem Item;
        internal int Page;
    }

    /// <summary>
    /// Three flags describe the result, and the text fields default to "" rather than null.
    /// </summary>
    internal sealed class AutoPremiumRegistrationOutcome
    {
        internal bool Submitted;
        internal bool Success;
        internal bool NoLongerNeeded;
        internal string Game = "";
        internal string Server = "";
        internal string Title = "";
        internal string Name = "";
        internal string Message = "";
    }
}
