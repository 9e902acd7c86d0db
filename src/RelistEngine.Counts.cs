/*
 * Tracks how many times each listing and server was relisted in the current clock hour, and turns
 * those counts into the status rows and alert text the UI shows. ResetStateForHour clears the
 * hourly data when the hour changes. Successful relists pass through IncrementItemCount and
 * IncrementServerCount, and site replies pass through UpdateSiteRemainingAttempts and
 * HandleRegistrationLimitExceeded. The static calculators combine local success counts with the
 * remaining count the site reports, always capped by a normalized hourly target.
 * RefreshInventoryStatus reads the shared _state to build, sort and publish ServerCounter rows
 * into _status; several mutators here leave saving to their callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// The key is formatted to the hour, so any two times in the same clock hour produce the
        /// same key. Only crossing an hour boundary reaches the full reset below.
        /// </summary>
        private void ResetStateForHour(DateTime now)
        {
            string currentHourKey = now.ToString("yyyyMMddHH");
            if (string.Equals(_state.HourKey, currentHourKey, StringComparison.Ordinal))
            {
                // Within the same hour, existing counts are kept. Only an unset schedule start
                // (zero or less) is filled in, the next-round time is set only if it is also
                // unset, and the state is saved only when something changed.
                if (_state.ScheduleStartTicks <= 0)
                {
                    _state.ScheduleStartTicks = now.Ticks;
                    if (_state.NextRoundTicks <= 0)
                    {
                        _state.NextRoundTicks = now.Ticks;
                    }

                    _stateStore.Save(_state);
                }

                return;
            }

            // On a new hour, every per-hour collection is cleared and scheduling restarts from
            // now. KnownItemServers, CurrentlyHidden, HiddenDetectedAt and ReportedMissing are not
            // touched, so listing identity and hidden or missing tracking carry over into the new
            // hour.
            _state.HourKey = currentHourKey;
            _state.ScheduleStartTicks = now.Ticks;
            _state.NextRoundTicks = now.Ticks;
            _state.ItemCounts.Clear();
            _state.SiteRemainingAttempts.Clear();
            _state.SiteInitialRemainingAttempts.Clear();
            _state.LimitReachedItems.Clear();
            _state.ServerCounts.Clear();
            _state.CompletedRounds.Clear();
            _state.RoundItems.Clear();
            // Moves the next hidden-visibility check to the earliest possible time.
            _nextHiddenVisibilityCheck = DateTime.MinValue;
            ResetThroughputMeasurement();
            // Saves before RefreshInventoryStatus, so the status rebuild reads the already-cleared
            // and persisted counts.
            _stateStore.Save(_state);
            RefreshInventoryStatus();
            _log("정각이 되어 서버별 설정 횟수에 맞춰 재등록 횟수를 초기화했습니다.");
        }

        /// <summary>
        /// Drops per-server counts when the program starts; the save is skipped when there is
        /// nothing to clear.
        /// </summary>
        private void ResetServerCountsForProgramStart()
        {
            if (_state.ServerCounts.Count == 0)
            {
                return;
            }
            _state.ServerCounts.Clear();
            _stateStore.Save(_state);
        }

        private int GetItemCount(string id)
        {
            int count;
            // An id with no entry counts as 0 successes.
            return _state.ItemCounts.TryGetValue(id, out count) ? count : 0;
        }

        /// <summary>
        /// Adds one success for the listing and credits it to the listing's known server. It falls
        /// back to the same unknown-server label that NormalizeServer uses. Nothing is saved here.
        /// </summary>
        private void IncrementItemCount(string id)
        {
            _state.ItemCounts[id] = GetItemCount(id) + 1;
            string countedServer;
            countedServer = _state.KnownItemServers.TryGetValue(id, out countedServer) ? countedServer : "서버 미확인";
            RecordSuccessfulOperation(countedServer);
        }

        /// <summary>
        /// Only counts relists of a listing that was seen hidden (it has a HiddenDetectedAt entry)
        /// and is no longer hidden. After the second such success, both the counter and the hidden
        /// timestamp are removed, so that row stops showing a hidden time.
        /// </summary>
        private void RecordSuccessfulRelistAfterUnhide(string id, string server)
        {
            if (_state.CurrentlyHidden.Contains(id) || !_state.HiddenDetectedAt.ContainsKey(id))
            {
                return;
            }

            int successCount;
            // When the id is absent, TryGetValue leaves successCount at 0, so the first success
            // stores 1 and returns; the next success reaches 2 and clears both entries.
            _state.UnhiddenRelistSuccessCounts.TryGetValue(id, out successCount);
            successCount = successCount + 1;
            if (successCount < 2)
            {
                _state.UnhiddenRelistSuccessCounts[id] = successCount;
                return;
            }

            _state.UnhiddenRelistSuccessCounts.Remove(id);
            _state.HiddenDetectedAt.Remove(id);
            _log("숨김 해제 후 재등록 2회 성공: " + NormalizeServer(server) + " / 마지막 숨김 시간을 초기화했습니다.");
        }

        /// <summary>
        /// Takes one of three paths. In multi-listing mode (_listingsPerServer at least 2) it uses
        /// only local counts. In single mode, a stored site figure goes through
        /// CalculateCompletedAttemptsFromSignals; otherwise it falls back to local counts. Example:
        /// target 10, 3 local successes, site remaining 5, baseline 9 gives completed = max(3,
        /// 10-5, 9-5) = 5, so 5 remain.
        /// </summary>
        private int GetItemRemainingAttempts(string id)
        {
            int hourlyTarget = GetHourlyTargetForItem(id);
            if (_listingsPerServer >= 2)
            {
                return CalculateLocalRemainingAttempts(GetItemCount(id), hourlyTarget, _state.LimitReachedItems.Contains(id));
            }

            int siteRemaining;
            if (!string.IsNullOrWhiteSpace(id)
                && _state.SiteRemainingAttempts.TryGetValue(id, out siteRemaining))
            {
                int itemCount = Math.Max(0, GetItemCount(id));
                int initialRemaining;
                // -1 tells CalculateCompletedAttemptsFromSignals to skip the baseline comparison
                // when no initial site figure was recorded.
                int initial = _state.SiteInitialRemainingAttempts.TryGetValue(id, out initialRemaining)
                    ? initialRemaining
                    : -1;
                int completed = CalculateCompletedAttemptsFromSignals(itemCount, siteRemaining, hourlyTarget, initial);
                return Math.Max(0, hourlyTarget - Math.Min(hourlyTarget, completed));
            }

            int successfulCount = GetItemCount(id);
            return CalculateLocalRemainingAttempts(successfulCount, hourlyTarget, _state.LimitReachedItems.Contains(id));
        }

        /// <summary>
        /// Uses the same branching as GetItemRemainingAttempts but returns the completed side,
        /// capped at the hourly target. With the numbers in the example above it shows 5.
        /// </summary>
        private int GetDisplayedItemCount(string id)
        {
            int hourlyTarget = GetHourlyTargetForItem(id);
            if (_listingsPerServer >= 2)
            {
                return Math.Min(hourlyTarget, Math.Max(0, GetItemCount(id)));
            }

            int siteRemaining;
            if (!string.IsNullOrWhiteSpace(id)
                && _state.SiteRemainingAttempts.TryGetValue(id, out siteRemaining))
            {
                int initialRemaining;
                int initial = _state.SiteInitialRemainingAttempts.TryGetValue(id, out initialRemaining)
                    ? initialRemaining
                    : -1;
                int siteCompleted = CalculateCompletedAttemptsFromSignals(GetItemCount(id), siteRemaining, hourlyTarget, initial);
                return Math.Min(hourlyTarget, siteCompleted);
            }

            int successfulCount = Math.Max(0, GetItemCount(id));
            return Math.Min(hourlyTarget, successfulCount);
        }

        /// <summary>
        /// Called with a site reply after a relist. The old site figure and any limit flag are
        /// always dropped first, so a reply without a "해당 ID로 N개" figure sends the listing back to
        /// local counting. Multi-listing mode stops after that clearing.
        /// SiteInitialRemainingAttempts is kept, and nothing is saved here.
        /// </summary>
        private void UpdateSiteRemainingAttempts(string id, string message)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            int previousRemaining;
            bool hadPreviousRemaining = _state.SiteRemainingAttempts.TryGetValue(id, out previousRemaining);
            _state.SiteRemainingAttempts.Remove(id);
            _state.LimitReachedItems.Remove(id);
            if (_listingsPerServer >= 2)
            {
                return;
            }

            int hourlyTarget = GetHourlyTargetForItem(id);
            int reportedRemaining;
            if (TryExtractSiteRemainingAttempts(message, out reportedRemaining))
            {
                // Negative reported figures are treated as 0 before storing.
                reportedRemaining = Math.Max(0, reportedRemaining);
                _state.SiteRemainingAttempts[id] = reportedRemaining;
                // The implied starting figure is the current site figure plus the local successes,
                // for example 6 reported after 2 successes gives 8.
                int impliedInitial = reportedRemaining + Math.Max(0, GetItemCount(id));
                int initialRemaining;
                // The baseline is replaced by the implied value when none exists, when the implied
                // value is higher, or when the site figure rose since the last reply. In that last
                // case the baseline is replaced even if the new value is lower.
                if (!_state.SiteInitialRemainingAttempts.TryGetValue(id, out initialRemaining)
                    || impliedInitial > initialRemaining
                    || hadPreviousRemaining && reportedRemaining > previousRemaining)
                {
                    initialRemaining = impliedInitial;
                    _state.SiteInitialRemainingAttempts[id] = initialRemaining;
                }
                // Computes the display value only to write it to the log next to the raw site
                // figure.
                int displayed = CalculateCompletedAttemptsFromSignals(
                    GetItemCount(id), reportedRemaining, hourlyTarget, initialRemaining);
                _log("계정 " + (_config.Index + 1) + " 사이트 안내 잔여 " + reportedRemaining + "회 / 화면 표시 "
                    + displayed + "/" + hourlyTarget + "회");
                RequestInventoryStatusRefresh(false);
            }
        }

        /// <summary>
        /// Treats the reply as a limit hit when the parsed site figure is 0 or less, or when the
        /// keyword test matches. Marking the listing in LimitReachedItems makes
        /// CalculateLocalRemainingAttempts return 0 until the hourly reset clears that set. Returns
        /// false and changes nothing when neither test matches.
        /// </summary>
        private bool HandleRegistrationLimitExceeded(string id, string server, string message)
        {
            int siteRemaining;
            bool signalsMatch = TryExtractSiteRemainingAttempts(message, out siteRemaining) && siteRemaining <= 0;
            bool messageMatches = IsRegistrationLimitExceededMessage(message);
            if (!signalsMatch && !messageMatches)
            {
                return false;
            }

            // With an empty id the state is left alone, but the status is still refreshed and the
            // limit is still logged.
            if (!string.IsNullOrWhiteSpace(id))
            {
                _state.SiteRemainingAttempts.Remove(id);
                // The Contains check keeps the listing from being added twice.
                if (!_state.LimitReachedItems.Contains(id))
                {
                    _state.LimitReachedItems.Add(id);
                }
                _stateStore.Save(_state);
            }
            RefreshInventoryStatus();
            PublishStatus();
            _log("등록횟수 한도 도달: " + NormalizeServer(server) + " / 정각까지 이 글의 재등록을 제외합니다."
                + (string.IsNullOrWhiteSpace(message) ? "" : " / " + OneLine(message)));
            return true;
        }

        /// <summary>
        /// Whitespace is stripped first so spaced and unspaced wording match alike. The text must
        /// contain "등록", at least one quota word and at least one exhaustion word.
        /// </summary>
        internal static bool IsRegistrationLimitExceededMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            string compact = Regex.Replace(message, @"\s+", "", RegexOptions.CultureInvariant);
            if (compact.IndexOf("등록", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            bool quotaTarget =
                compact.IndexOf("횟수", StringComparison.Ordinal) >= 0
                || compact.IndexOf("한도", StringComparison.Ordinal) >= 0
                || compact.IndexOf("제한", StringComparison.Ordinal) >= 0;
            bool exhausted =
                compact.IndexOf("초과", StringComparison.Ordinal) >= 0
                || compact.IndexOf("소진", StringComparison.Ordinal) >= 0
                || compact.IndexOf("모두사용", StringComparison.Ordinal) >= 0
                || compact.IndexOf("도달", StringComparison.Ordinal) >= 0
                || compact.IndexOf("더이상", StringComparison.Ordinal) >= 0
                || compact.IndexOf("없습니다", StringComparison.Ordinal) >= 0
                || compact.IndexOf("없음", StringComparison.Ordinal) >= 0
                || compact.IndexOf("불가", StringComparison.Ordinal) >= 0
                || Regex.IsMatch(compact, @"(?:횟수|한도|제한)[^0-9]*0(?:회|개)?", RegexOptions.CultureInvariant);
            return quotaTarget && exhausted;
        }

        /// <summary>
        /// Both phrases must appear after whitespace is removed. Either one alone returns false.
        /// </summary>
        internal static bool IsTemporaryServerRegistrationUnavailableMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            string compact = Regex.Replace(message, @"\s+", "", RegexOptions.CultureInvariant);
            return compact.IndexOf("해당서버", StringComparison.Ordinal) >= 0
                && compact.IndexOf("아직등록할수없습니다", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Same as the overload below, with MaximumConfigurablePerServerPerHour as the hourly
        /// target.
        /// </summary>
        internal static bool TryCalculateAutomaticRemainingAttempts(
            int accountIndex, string message, out int siteRemaining, out int automaticRemaining)
        {
            return TryCalculateAutomaticRemainingAttempts(
                accountIndex, MaximumConfigurablePerServerPerHour, message, out siteRemaining, out automaticRemaining);
        }

        /// <summary>
        /// Returns false, with both outputs at 0, when the reply has no site figure. Otherwise the
        /// figure is clamped into 0..target after normalization. For example, a site figure of 15
        /// with target 10 gives 10, and -2 gives 0.
        /// </summary>
        internal static bool TryCalculateAutomaticRemainingAttempts(
            int accountIndex, int hourlyTarget, string message, out int siteRemaining, out int automaticRemaining)
        {
            siteRemaining = 0;
            automaticRemaining = 0;
            if (!TryExtractSiteRemainingAttempts(message, out siteRemaining))
            {
                return false;
            }

            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            automaticRemaining = Math.Min(hourlyTarget, Math.Max(0, siteRemaining));
            return true;
        }

        internal static bool TryExtractSiteRemainingAttempts(string message, out int siteRemaining)
        {
            siteRemaining = 0;
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Captures N from text like "해당 ID로 N개", allowing any spacing. IgnoreCase lets "id"
            // match too.
            Match match = Regex.Match(message, @"해당\s*ID\s*로\s*(\d+)\s*개", RegexOptions.IgnoreCase);
            // int.TryParse fails on digit runs too large for an int, so the method returns false
            // and siteRemaining is 0.
            return match.Success && int.TryParse(match.Groups[1].Value, out siteRemaining);
        }

        internal static int CalculateCompletedAttemptsFromRemaining(int remaining)
        {
            // Uses MaximumConfigurablePerServerPerHour as the hourly target.
            return CalculateCompletedAttemptsFromRemaining(remaining, MaximumConfigurablePerServerPerHour);
        }

        /// <summary>
        /// completed = target minus the remaining count clamped to 0..target. For example, target
        /// 10 with 4 remaining gives 6, 12 remaining gives 0, and a negative remaining gives 10.
        /// </summary>
        internal static int CalculateCompletedAttemptsFromRemaining(int remaining, int hourlyTarget)
        {
            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            int completed = hourlyTarget - Math.Min(hourlyTarget, Math.Max(0, remaining));
            return completed;
        }

        /// <summary>
        /// Uses the same arithmetic as CalculateCompletedAttemptsFromRemaining.
        /// CalculateCompletedAttemptsFromSignals calls this one.
        /// </summary>
        internal static int CalculateCompletedAttemptsFromSiteRemaining(int siteRemaining, int hourlyTarget)
        {
            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            return hourlyTarget - Math.Min(hourlyTarget, Math.Max(0, siteRemaining));
        }

        /// <summary>
        /// Progress is measured as the drop from the first site figure of the hour. For example, 9
        /// at first and 5 now gives 4. A current figure above the initial one gives 0, and the
        /// result never exceeds the target.
        /// </summary>
        internal static int CalculateCompletedAttemptsFromBaseline(
            int initialRemaining, int currentRemaining, int hourlyTarget)
        {
            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            int delta = Math.Max(0, Math.Max(0, initialRemaining) - Math.Max(0, currentRemaining));
            return Math.Min(hourlyTarget, delta);
        }

        /// <summary>
        /// Takes the largest of the local success count, the target-minus-remaining estimate and
        /// the baseline drop, so whichever signal shows the most progress wins. The result is then
        /// capped at the target.
        /// </summary>
        internal static int CalculateCompletedAttemptsFromSignals(
            int successfulCount, int currentRemaining, int hourlyTarget, int initialRemaining = -1)
        {
            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            int completed = Math.Max(
                Math.Max(0, successfulCount),
                CalculateCompletedAttemptsFromSiteRemaining(currentRemaining, hourlyTarget));
            if (initialRemaining >= 0)
            {
                completed = Math.Max(
                    completed,
                    CalculateCompletedAttemptsFromBaseline(initialRemaining, currentRemaining, hourlyTarget));
            }
            return Math.Min(hourlyTarget, completed);
        }

        /// <summary>
        /// A listing flagged as limit-reached always has 0 remaining, before the target is even
        /// normalized. Otherwise remaining is the target minus the successes, never below 0.
        /// </summary>
        internal static int CalculateLocalRemainingAttempts(int successfulCount, int hourlyTarget, bool limitReached)
        {
            if (limitReached)
            {
                return 0;
            }

            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            return Math.Max(0, hourlyTarget - Math.Max(0, successfulCount));
        }

        private int GetServerCount(string server)
        {
            string normalizedServer = NormalizeServer(server);
            int count;
            // Looks up the normalized name, so " A " and "A" share one counter and a blank name
            // uses the unknown-server label.
            return _state.ServerCounts.TryGetValue(normalizedServer, out count) ? count : 0;
        }

        private void IncrementServerCount(string server, bool refreshInventory = true)
        {
            string normalizedServer = NormalizeServer(server);
            int hourlyTarget = GetTotalHourlyTargetForServer(normalizedServer);
            // The stored count never exceeds the server's total hourly target, so extra successes
            // past the cap are not recorded. Nothing is saved here.
            _state.ServerCounts[normalizedServer] = Math.Min(hourlyTarget, GetServerCount(normalizedServer) + 1);
            if (refreshInventory)
            {
                RequestInventoryStatusRefresh(false);
            }
        }

        /// <summary>
        /// Uses MaximumConfigurablePerServerPerHour as the hourly target.
        /// </summary>
        internal static int CalculateExpectedPerServerPerHour(
            int recentHourlyThroughput, int activeServerCount,
            double estimatedRoundSeconds, bool hasCompletedRound)
        {
            return CalculateExpectedPerServerPerHour(
                recentHourlyThroughput, activeServerCount, estimatedRoundSeconds, hasCompletedRound,
                MaximumConfigurablePerServerPerHour);
        }

        /// <summary>
        /// Returns -1 as "no estimate" when there are no active servers, or when there is no recent
        /// throughput and no finished round yet.
        /// </summary>
        internal static int CalculateExpectedPerServerPerHour(
            int recentHourlyThroughput, int activeServerCount,
            double estimatedRoundSeconds, bool hasCompletedRound, int hourlyTarget)
        {
            if (activeServerCount <= 0)
            {
                return -1;
            }

            hourlyTarget = AccountHourlyTargetStore.NormalizeTarget(hourlyTarget);
            if (recentHourlyThroughput > 0)
            {
                // Splits recent throughput evenly across the active servers. For example, 25 per
                // hour over 4 servers is 6.25, which becomes 6. Math.Round rounds halves to even,
                // so 2.5 becomes 2; the result is at least 1 and at most the target.
                double perServer = (double)recentHourlyThroughput / activeServerCount;
                return Math.Min(hourlyTarget, Math.Max(1, (int)Math.Round(perServer)));
            }

            if (!hasCompletedRound)
            {
                return -1;
            }

            // With no throughput data, it estimates how many rounds fit in an hour. For example, a
            // 240-second round gives 15. Rounds shorter than 1 second are treated as 1 second, so
            // the value is then capped by the target.
            int rounds = Math.Max(1, (int)Math.Round(3600d / Math.Max(1d, estimatedRoundSeconds)));
            return Math.Min(hourlyTarget, rounds);
        }

        /// <summary>
        /// Returns an empty string when there are no submitted-but-unverified registrations.
        /// Otherwise it names up to three distinct normalized servers.
        /// </summary>
        private string BuildSubmittedUnverifiedRegistrationAlert()
        {
            if (_state?.SubmittedUnverifiedRegistrations == null || _state.SubmittedUnverifiedRegistrations.Count == 0)
            {
                return "";
            }

            List<string> serverNames = _state.SubmittedUnverifiedRegistrations.Values
                .Where(value => value != null)
                .Select(value => NormalizeServer(value.ServerName))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .Take(3)
                .ToList();
            // If no entry has a usable server name, it shows only the entry count.
            string list = serverNames.Count > 0
                ? string.Join(", ", serverNames.ToArray())
                : _state.SubmittedUnverifiedRegistrations.Count.ToString() + "건";
            // The "others" figure subtracts shown server names from the number of entries, not of
            // servers. For example, 5 entries across servers A and B read as "A, B 외 3건".
            int remaining = _state.SubmittedUnverifiedRegistrations.Count - serverNames.Count;
            if (serverNames.Count > 0 && remaining > 0)
            {
                list += " 외 " + remaining.ToString() + "건";
            }

            return "⚠ 상품등록 여부 직접 확인 필요: " + list + "\r\n"
                + "판매목록을 직접 확인하기 전에는 자동재등록을 시작하지 않습니다.";
        }

        private void RefreshInventoryStatus()
        {
            string inventoryAlert = BuildSubmittedUnverifiedRegistrationAlert();
            // Until the inventory pass for this session completes, show no counters
            // instead of inferring deletions.
            if (!_inventoryLoadedForSession)
            {
                _status.ServerCounts = new List<ServerCounter>();
                _status.Alert = inventoryAlert.Length > 0 ? inventoryAlert : "삭제·사라짐 감지 없음";
                return;
            }

            // In single-listing mode a row is keyed by server name. In multi-listing mode it is
            // keyed by server plus a unit separator plus listing id. displayedCounts sums per row,
            // expectedServers holds rows that still expect relists, and postingsByServer numbers
            // the rows within each server.
            Dictionary<string, ServerCounter> counters = new Dictionary<string, ServerCounter>(StringComparer.Ordinal);
            Dictionary<string, int> displayedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> expectedServers = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, int> postingsByServer = new Dictionary<string, int>(StringComparer.Ordinal);
            // PrimaryListingIds is read in the loop below, so it is prepared first.
            EnsurePrimaryListingSelectionsFromKnownState();
            foreach (KeyValuePair<string, string> pair in _state.KnownItemServers)
            {
                string server = NormalizeServer(pair.Value);
                bool targetId = IsRegistrationTargetId(pair.Key);
                // In single-listing mode only the target id or the server's primary listing gets a
                // row. The first listing met for a server without a primary becomes its primary;
                // this changes _state without saving.
                bool showListing = _listingsPerServer >= 2 || targetId;
                if (!showListing)
                {
                    string primaryItemId;
                    if (!_state.PrimaryListingIds.TryGetValue(server, out primaryItemId)
                        || string.IsNullOrWhiteSpace(primaryItemId))
                    {
                        _state.PrimaryListingIds[server] = pair.Key;
                        showListing = true;
                    }
                    else
                    {
                        showListing = string.Equals(primaryItemId, pair.Key, StringComparison.Ordinal);
                    }
                }

                if (showListing)
                {
                    // The game name comes from the stored game first, then from the listing name
                    // via ExtractGameName, and otherwise stays "-".
                    string knownGame = "-";
                    string knownGameValue;
                    string knownItemNameValue;
                    if (_state.KnownItemGames.TryGetValue(pair.Key, out knownGameValue)
                        && !string.IsNullOrWhiteSpace(knownGameValue))
                    {
                        knownGame = knownGameValue.Trim();
                    }
                    else if (_state.KnownItemNames.TryGetValue(pair.Key, out knownItemNameValue)
                        && !string.IsNullOrWhiteSpace(knownItemNameValue))
                    {
                        knownGame = ExtractGameName(knownItemNameValue, server);
                    }
                    string knownPremium = "확인 중";
                    bool premiumKnown;
                    // A target id never takes a premium value and keeps the "확인 중" placeholder.
                    if (!targetId && _state.KnownItemPremiumUsage.TryGetValue(pair.Key, out premiumKnown))
                    {
                        knownPremium = premiumKnown ? "사용" : "미사용";
                    }

                    string counterKey = _listingsPerServer >= 2 ? (server + "\u001F" + pair.Key) : server;
                    ServerCounter counter;
                    if (!counters.TryGetValue(counterKey, out counter))
                    {
                        int rowNumber = 0;
                        string label = server;
                        // Multi-listing rows are labelled "글 1", "글 2" and so on in the order
                        // KnownItemServers enumerates each server's listings.
                        if (_listingsPerServer >= 2)
                        {
                            postingsByServer.TryGetValue(server, out rowNumber);
                            rowNumber++;
                            postingsByServer[server] = rowNumber;
                            label = server + " · 글 " + rowNumber.ToString();
                        }
                        counter = new ServerCounter { Game = knownGame, Server = label, State = "정상", Premium = knownPremium };
                        counters[counterKey] = counter;
                    }
                    else if (string.Equals(counter.Game, "-", StringComparison.Ordinal) && !string.Equals(knownGame, "-", StringComparison.Ordinal))
                    {
                        counter.Game = knownGame;
                    }

                    if (string.Equals(counter.Premium, "확인 중", StringComparison.Ordinal) && !string.Equals(knownPremium, "확인 중", StringComparison.Ordinal))
                    {
                        counter.Premium = knownPremium;
                    }

                    // Target ids add nothing to the displayed count.
                    if (!targetId)
                    {
                        int displayed;
                        displayedCounts.TryGetValue(counterKey, out displayed);
                        displayedCounts[counterKey] = displayed + GetDisplayedItemCount(pair.Key);
                    }

                    // A row expects relists only if some listing on it is neither hidden nor
                    // reported missing and still has remaining attempts.
                    if (!_state.CurrentlyHidden.Contains(pair.Key)
                        && !_state.ReportedMissing.Contains(pair.Key)
                        && GetItemRemainingAttempts(pair.Key) > 0)
                    {
                        expectedServers.Add(counterKey);
                    }

                    string hiddenAt;
                    if (_state.HiddenDetectedAt.TryGetValue(pair.Key, out hiddenAt))
                    {
                        // Keeps the ordinally greatest timestamp string, replacing the "-"
                        // placeholder the first time.
                        if (string.Equals(counter.HiddenAt, "-", StringComparison.Ordinal)
                            || string.CompareOrdinal(hiddenAt, counter.HiddenAt) > 0)
                        {
                            counter.HiddenAt = hiddenAt;
                        }
                    }
                    if (_state.CurrentlyHidden.Contains(pair.Key))
                    {
                        counter.State = "숨김";
                    }
                    // This check runs after the hidden check, so a missing state overrides "숨김". A
                    // missing listing not yet reported shows "확인 중".
                    int missingScans;
                    if (_state.MissingScans.TryGetValue(pair.Key, out missingScans) && missingScans > 0)
                    {
                        if (_state.ReportedMissing.Contains(pair.Key))
                        {
                            // Which settings must be complete depends on whether the server has a
                            // recovery template. The server currently being recovered shows "복구중"
                            // regardless.
                            bool recoveryReady = HasRecoveryTemplate(server)
                                ? HasCompleteRecoveryProductSettings()
                                : HasCompleteAccountRegistrationSettings(out _);
                            counter.State = string.Equals(_recoveringServer, server, StringComparison.Ordinal)
                                ? "복구중" : recoveryReady ? "복구대기" : "등록정보 필요";
                        }
                        else
                        {
                            counter.State = "확인 중";
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, ServerCounter> pair in counters)
            {
                int countedItems;
                displayedCounts.TryGetValue(pair.Key, out countedItems);
                // Multi-listing rows are capped by the per-server target of the base server.
                // Single-listing rows are capped by the server's total target, since their label
                // is the plain server name.
                int rowTarget = _listingsPerServer >= 2
                    ? GetHourlyTargetForServer(GetBaseServerName(pair.Key))
                    : GetTotalHourlyTargetForServer(pair.Value.Server);
                pair.Value.Count = Math.Min(rowTarget, Math.Max(0, countedItems));
            }

            // Adds rows for servers that have counts but no listing row. In multi-listing mode a
            // server is skipped if any of its listing rows exists.
            foreach (KeyValuePair<string, int> pair in _state.ServerCounts)
            {
                string server = NormalizeServer(pair.Key);
                ServerCounter counter = null;
                bool multiListingDisplayPresent = false;
                if (_listingsPerServer >= 2)
                {
                    string serverPrefix = server + "\u001F";
                    foreach (string displayedKey in counters.Keys)
                    {
                        if (displayedKey.StartsWith(serverPrefix, StringComparison.Ordinal))
                        {
                            multiListingDisplayPresent = true;
                            break;
                        }
                    }
                }
                if (!multiListingDisplayPresent && !counters.TryGetValue(server, out counter))
                {
                    counter = new ServerCounter { Server = server, State = "정상" };
                    counters[server] = counter;
                }

                // A stored server count only fills a row whose listing-based count is still 0, and
                // it is capped by the server's total target.
                if (!multiListingDisplayPresent && counter.Count == 0)
                {
                    counter.Count = Math.Min(GetTotalHourlyTargetForServer(server), Math.Max(0, pair.Value));
                }
            }

            // Counts the rows that are in the "정상" state and still expect relists. This number is
            // used as the divisor for per-server throughput.
            int normalExpected = 0;
            foreach (KeyValuePair<string, ServerCounter> pair in counters)
            {
                if (string.Equals(pair.Value.State, "정상", StringComparison.Ordinal)
                    && expectedServers.Contains(pair.Key))
                {
                    normalExpected++;
                }
            }

            int recentThroughput = GetRecentHourlyThroughput();
            double estimatedRoundSeconds = GetEstimatedRoundDurationSeconds();
            bool hasCompletedRound = _state.CompletedRounds.Count > 0;
            foreach (KeyValuePair<string, ServerCounter> pair in counters)
            {
                ServerCounter counter = pair.Value;
                int rowHourlyTarget = _listingsPerServer >= 2
                    ? GetHourlyTargetForServer(GetBaseServerName(pair.Key))
                    : GetTotalHourlyTargetForServer(counter.Server);
                // Only normal rows that expect relists get an estimate; every other row shows -1.
                counter.ExpectedPerHour = string.Equals(counter.State, "정상", StringComparison.Ordinal)
                    && expectedServers.Contains(pair.Key)
                    ? CalculateExpectedPerServerPerHour(
                        recentThroughput, normalExpected, estimatedRoundSeconds, hasCompletedRound, rowHourlyTarget)
                    : -1;
            }

            List<ServerCounter> servers = new List<ServerCounter>(counters.Values);
            // Sort order is: rows using premium first, then hidden rows, then higher counts, then
            // StateOrder, then server label by current culture.
            servers.Sort(delegate (ServerCounter left, ServerCounter right)
            {
                int leftPremium = string.Equals(left.Premium, "사용", StringComparison.Ordinal) ? 0 : 1;
                int rightPremium = string.Equals(right.Premium, "사용", StringComparison.Ordinal) ? 0 : 1;
                int premiumCompare = leftPremium.CompareTo(rightPremium);
                if (premiumCompare != 0)
                {
                    return premiumCompare;
                }

                int leftHiddenAttention = string.Equals(left.State, "숨김", StringComparison.Ordinal) ? 0 : 1;
                int rightHiddenAttention = string.Equals(right.State, "숨김", StringComparison.Ordinal) ? 0 : 1;
                int hiddenAttentionCompare = leftHiddenAttention.CompareTo(rightHiddenAttention);
                if (hiddenAttentionCompare != 0)
                {
                    return hiddenAttentionCompare;
                }

                int countCompare = right.Count.CompareTo(left.Count);
                if (countCompare != 0)
                {
                    return countCompare;
                }

                int leftState = StateOrder(left.State);
                int rightState = StateOrder(right.State);
                int stateCompare = leftState.CompareTo(rightState);
                if (stateCompare != 0)
                {
                    return stateCompare;
                }

                return string.Compare(left.Server, right.Server, StringComparison.CurrentCulture);
            });
            _status.ServerCounts = servers;
            _status.PremiumRemainingUntilKoreaTicks = CalculateVisiblePremiumRemainingUntilKoreaTicks();

            // Collects distinct servers of reported-missing listings in report order. Ids without
            // a known server are skipped.
            List<string> missingServers = new List<string>();
            HashSet<string> seenMissing = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < _state.ReportedMissing.Count; i++)
            {
                string missingId = _state.ReportedMissing[i];
                string missingServer;
                if (_state.KnownItemServers.TryGetValue(missingId, out missingServer))
                {
                    missingServer = NormalizeServer(missingServer);
                    if (seenMissing.Add(missingServer))
                    {
                        missingServers.Add(missingServer);
                    }
                }
            }

            if (missingServers.Count == 0)
            {
                _status.Alert = "삭제·사라짐 감지 없음";
            }
            else if (missingServers.Count == 1)
            {
                // For a single missing server, details come from the first reported id on that
                // server.
                string serverName = missingServers[0];
                string missingId = "";
                for (int i = 0; i < _state.ReportedMissing.Count; i++)
                {
                    string storedId = _state.ReportedMissing[i];
                    string storedServer;
                    if (_state.KnownItemServers.TryGetValue(storedId, out storedServer)
                        && string.Equals(NormalizeServer(storedServer), serverName, StringComparison.Ordinal))
                    {
                        missingId = storedId;
                        break;
                    }
                }
                int detectedCount;
                // When no count was recorded at detection time, the current server count is shown
                // instead.
                if (!_state.MissingDetectedCounts.TryGetValue(missingId, out detectedCount))
                {
                    detectedCount = GetServerCount(serverName);
                }
                string detectedAt;
                // A missing or blank detection time is left out of the alert.
                _state.MissingDetectedAt.TryGetValue(missingId, out detectedAt);
                bool recoveryReady = HasRecoveryTemplate(serverName)
                    ? HasCompleteRecoveryProductSettings()
                    : HasCompleteAccountRegistrationSettings(out _);
                string recoveryPrefix = string.Equals(_recoveringServer, serverName, StringComparison.Ordinal)
                    ? "↻ 상품등록 중: " : recoveryReady ? "↻ 자동 상품등록 대기: " : "⚙ 등록정보 필요: ";
                _status.Alert = recoveryPrefix + serverName + "\r\n감지 당시 " + detectedCount.ToString() + "회" + (string.IsNullOrWhiteSpace(detectedAt) ? "" : " · " + detectedAt);
            }
            else
            {
                _status.Alert = "⚠ 사라진 글 " + missingServers.Count.ToString() + "개: " + string.Join(", ", missingServers.ToArray());
            }

            // The unverified-registration alert replaces any missing-listing alert.
            if (inventoryAlert.Length > 0)
            {
                _status.Alert = inventoryAlert;
            }
        }

        /// <summary>
        /// Lower values sort first. Any state not listed here, including "정상", gets 6.
        /// </summary>
        private static int StateOrder(string state)
        {
            if (string.Equals(state, "복구중", StringComparison.Ordinal)) return 0;
            if (string.Equals(state, "복구대기", StringComparison.Ordinal)) return 1;
            if (string.Equals(state, "등록정보 필요", StringComparison.Ordinal) || string.Equals(state, "설정 필요", StringComparison.Ordinal)) return 2;
            if (string.Equals(state, "사라짐", StringComparison.Ordinal)) return 3;
            if (string.Equals(state, "숨김", StringComparison.Ordinal)) return 4;
            if (string.Equals(state, "확인 중", StringComparison.Ordinal)) return 5;
            return 6;
        }

        /// <summary>
        /// Blank or null names map to the unknown-server label; other names are trimmed.
        /// </summary>
        private static string NormalizeServer(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "서버 미확인" : value.Trim();
        }

        /// <summary>
        /// Returns the text before the first unit separator, or the whole key when there is none. A
        /// null key normalizes to the unknown-server label.
        /// </summary>
        private static string GetBaseServerName(string counterKey)
        {
            string key = counterKey ?? "";
            int separator = key.IndexOf('\u001F');
            return NormalizeServer(separator >= 0 ? key.Substring(0, separator) : key);
        }

        /// <summary>
        /// For example, "GameX - Server1 - gold" with server "Server1" gives "GameX". When the
        /// server name leads the text, the part after it is used instead. If nothing is left, or
        /// the server is unknown or absent from the name, the full cleaned name is returned.
        /// </summary>
        private static string ExtractGameName(string itemName, string server)
        {
            string value = (itemName ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            string serverName = NormalizeServer(server);
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }
            if (string.IsNullOrWhiteSpace(serverName) || string.Equals(serverName, "서버 미확인", StringComparison.Ordinal))
            {
                return value;
            }

            int serverIndex = value.IndexOf(serverName, StringComparison.CurrentCulture);
            if (serverIndex < 0)
            {
                return value;
            }
            string before = value.Substring(0, serverIndex).Trim(new char[] { ' ', '-', '/', '|', ':' });
            if (!string.IsNullOrWhiteSpace(before))
            {
                return before;
            }
            string after = value.Substring(serverIndex + serverName.Length).Trim(new char[] { ' ', '-', '/', '|', ':' });
            return string.IsNullOrWhiteSpace(after) ? value : after;
        }

        /// <summary>
        /// Clears recent successes and restarts the throughput window at the current UTC time. The
        /// last publish time is set to MinValue.
        /// </summary>
        private void ResetThroughputMeasurement()
        {
            _recentSuccessUtc.Clear();
            _throughputStartUtc = DateTime.UtcNow;
            _lastProgressPublishUtc = DateTime.MinValue;
            RefreshSuccessStatus();
        }

        private void StartRuntimeStatistics()
        {
            // The start time is set only when statistics are stopped, so repeated calls do not
            // move it.
            lock (_runtimeStatisticsLock)
            {
                if (_runtimeStatisticsActiveStartedUtc == DateTime.MinValue)
                {
                    _runtimeStatisticsActiveStartedUtc = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Returns the latest future premium expiry among visible listings that use premium and
        /// have a purchase time, or 0 when there is none. The duration hours are looked up by
        /// listing id in the map grouped by product number, falling back to
        /// GetAutoPremiumPurchaseHours.
        /// </summary>
        private long CalculateVisiblePremiumRemainingUntilKoreaTicks()
        {
            long best = 0;
            long nowKoreaTicks = KoreaNow().Ticks;
            Dictionary<string, int> hoursByProductNumber = AutoPremiumRegistrationHistoryStore
                .GetEntries(_config.Index)
                .GroupBy(entry => entry.ProductNumber ?? "", StringComparer.Ordinal)
                .Where(group => group.Key.Length > 0)
                .ToDictionary(
                    group => group.Key,
                    group => AccountAutoPremiumSettingsStore.NormalizeHours(group.First().Hours),
                    StringComparer.Ordinal);
            foreach (KeyValuePair<string, bool> premiumPair in _state.KnownItemPremiumUsage)
            {
                long purchasedTicks;
                if (premiumPair.Value
                    && !_state.CurrentlyHidden.Contains(premiumPair.Key)
                    && !_state.ReportedMissing.Contains(premiumPair.Key)
                    && _state.AutoPremiumPurchaseTicks.TryGetValue(premiumPair.Key, out purchasedTicks)
                    && purchasedTicks > 0)
                {
                    int purchaseHours;
                    long durationTicks = TimeSpan.FromHours(
                        hoursByProductNumber.TryGetValue(premiumPair.Key, out purchaseHours)
                            ? purchaseHours
                            : GetAutoPremiumPurchaseHours(premiumPair.Key)).Ticks;
                    long untilTicks;
                    // An expiry that would overflow a long is skipped instead of throwing.
                    try { untilTicks = checked(purchasedTicks + durationTicks); } catch (OverflowException) { continue; }
                    // The expiry is compared with KoreaNow().Ticks, so only expiries after that
                    // time count.
                    if (untilTicks > nowKoreaTicks && untilTicks > best)
                    {
                        best = untilTicks;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Adds the elapsed active time to the total and marks statistics as stopped. It does
        /// nothing when already stopped, and it uses the same lock as StartRuntimeStatistics.
        /// </summary>
        private void PauseRuntimeStatistics()
        {
            lock (_runtimeStatisticsLock)
            {
                if (_runtimeStatisticsActiveStartedUtc != DateTime.MinValue)
                {
                    _runtimeStatisticsAccumulatedActiveTime += DateTime.UtcNow - _runtimeStatisticsActiveStartedUtc;
                    _runtimeStatisticsActiveStartedUtc = DateTime.MinValue;
                }
            }
        }
    }
}
