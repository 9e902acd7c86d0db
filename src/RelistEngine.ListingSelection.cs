/*
 * Holds the listing-selection and housekeeping side of the relist engine. In single-listing mode
 * it keeps one "primary" listing id per server in the saved state and treats other listings as
 * unmanaged. It also deletes extra listings through the logged-in browser and rebuilds per-server
 * counts against hourly targets. The file further coordinates memory-restart requests, browser
 * opening and the background worker that replaces stored product details. Most paths mutate the
 * shared `_state` and then persist it with `_stateStore.Save` and refresh the published status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Deletes the given extra listings one at a time and returns how many succeeded plus a
        /// failure message for each that did not. It refuses to run in two-listings mode or while
        /// any other engine job is active, because those jobs also drive the browser and state.
        /// </summary>
        internal async Task<SecondaryListingCleanupResult> DeleteSecondaryListingsAsync(
            IEnumerable<SecondaryListingCleanupEntry> entries,
            CancellationToken token)
        {
            ThrowIfDisposed();
            if (_listingsPerServer >= 2)
            {
                throw new InvalidOperationException("서버당 글 2개 모드가 켜져 있어 추가 글 정리를 진행할 수 없습니다.");
            }

            if (IsRunning || IsReplacingBodyImages || IsCheckingTitles)
            {
                throw new InvalidOperationException("실행 중인 작업을 모두 중지한 뒤 추가 글 정리를 진행해 주세요.");
            }

            var result = new SecondaryListingCleanupResult();
            // Entries without any digits in their id are dropped. Duplicate ids keep only the
            // first entry. The rest are visited from the highest page number down, then by server
            // name in current-culture order.
            var targets = (entries ?? new SecondaryListingCleanupEntry[0])
                .Where(entry => entry != null && KeepDigits(entry.Id).Length > 0)
                .GroupBy(entry => entry.Id, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(entry => entry.Page)
                .ThenBy(entry => entry.Server, StringComparer.CurrentCulture)
                .ToList();
            for (var index = 0; index < targets.Count; index++)
            {
                // A cancellation thrown here skips the save below, so state removals already made
                // for deleted entries stay only in memory.
                token.ThrowIfCancellationRequested();
                var entry = targets[index];
                var failure = await DeleteSecondaryListingAsync(entry, token);
                // An empty or whitespace failure string means the delete was confirmed. Any other
                // text is the reason it failed.
                if (string.IsNullOrWhiteSpace(failure))
                {
                    RemoveDeletedSecondaryListingState(entry.Id);
                    result.DeletedCount++;
                    _log("2개 모드 추가 글 삭제: " + entry.Server + " / " + entry.Id);
                }
                else
                {
                    result.FailedEntries.Add(new SecondaryListingCleanupFailure
                    {
                        Entry = entry,
                        Message = failure
                    });
                    _log("2개 모드 추가 글 삭제 실패: " + entry.Server + " / " + entry.Id + " / " + failure);
                }
            }

            if (result.DeletedCount > 0)
            {
                // Counts and state are rebuilt and saved only when at least one delete succeeded,
                // so a run with no successes leaves the stored state untouched.
                RebuildServerCountsForCurrentMode();
                _stateStore.Save(_state);
                try
                {
                    // The rescan is best effort: any failure except cancellation is only logged.
                    // Cancellation propagates and skips the status refreshes that follow.
                    await ScanInventoryAsync(token);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    _log("추가 글 삭제 후 목록 새로고침은 다음 자동 확인 때 다시 진행합니다: " + ex.Message);
                }
                RefreshInventoryStatus();
                RefreshSuccessStatus();
                PublishStatus();
            }

            return result;
        }

        /// <summary>
        /// Deletes one listing through the page script and returns "" on confirmed removal.
        /// Otherwise it returns a reason: a script status token, the text of an alert the site
        /// raised, or a fixed fallback message.
        /// </summary>
        private async Task<string> DeleteSecondaryListingAsync(
            SecondaryListingCleanupEntry entry,
            CancellationToken token)
        {
            // Only the digits of the id are put into the script text. An id with no digits never
            // reaches the browser.
            var id = KeepDigits(entry?.Id);
            if (id.Length == 0)
            {
                return "상품 번호를 확인하지 못했습니다.";
            }

            // The page is reloaded even if it is already open, so the row lookup sees fresh
            // markup. Page numbers below 1 are clamped to 1.
            await NavigateToListingPageAsync(Math.Max(1, entry.Page), token, forceReload: true);
            var alert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Alert text is captured so that a delete the site rejects can report the site's own
            // message instead of the generic timeout text.
            Action<string, string> dialogHandler = delegate (string type, string message)
            {
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase))
                {
                    alert.TrySetResult(message ?? "");
                }
            };
            _client.DialogOpened += dialogHandler;
            // Dialogs raised by the delete click are accepted automatically while this method
            // runs. The flag is turned back off in the finally block.
            _client.AutoAcceptDialogs = true;
            try
            {
                // The script finds the checkbox whose value equals the id and searches its table
                // row for a control whose class, href, onclick or data-action mentions a delete
                // marker, or whose label contains a fixed escaped text. It skips controls
                // mentioning "reregist" and clicks the first match. It returns "clicked",
                // "missing-row", "missing-delete-control" or "missing-item".
                var clicked = await _client.EvaluateStringAsync(
                    "(function(){var id='" + id + "';function text(n){return String(n&&(n.value||n.innerText||n.textContent)||'').replace(/\\s+/g,' ').trim();}var inputs=document.querySelectorAll('input[name=\"check[]\"]');for(var i=0;i<inputs.length;i++){if(String(inputs[i].value)!==id)continue;var row=inputs[i].closest('tr');if(!row)return 'missing-row';var controls=row.querySelectorAll('a,button,input[type=button],input[type=submit]');for(var j=0;j<controls.length;j++){var control=controls[j];var meta=(String(control.className||'')+' '+String(control.getAttribute('href')||'')+' '+String(control.getAttribute('onclick')||'')+' '+String(control.getAttribute('data-action')||'')).toLowerCase();var label=text(control);if(meta.indexOf('reregist')>=0)continue;if(meta.indexOf('delete')>=0||meta.indexOf('del_')>=0||meta.indexOf('delsell')>=0||label.indexOf('\\uC0AD\\uC81C')>=0){control.click();return 'clicked';}}return 'missing-delete-control';}return 'missing-item';})()",
                    token);
                if (!string.Equals(clicked, "clicked", StringComparison.Ordinal))
                {
                    // A status token other than "clicked" becomes the failure message. A null
                    // result falls back to a fixed message.
                    return clicked ?? "삭제 버튼을 찾지 못했습니다.";
                }

                // Polls every 120 ms for up to 20 s. The delete counts as done only when no
                // checkbox carries the id and the browser is back on the sell-registration page
                // with a table present.
                var deleted = await _client.WaitForConditionAsync(
                    "(function(){var id='" + id + "';var inputs=document.querySelectorAll('input[name=\"check[]\"]');for(var i=0;i<inputs.length;i++){if(String(inputs[i].value)===id)return false;}return location.pathname.indexOf('/myroom/sell/sell_regist.html')>=0&&!!document.querySelector('table');})()",
                    TimeSpan.FromSeconds(20),
                    TimeSpan.FromMilliseconds(120),
                    token);
                if (deleted)
                {
                    return "";
                }

                // An alert is used only if it already arrived by the time polling ends. An alert
                // with empty text yields "", which the caller counts as a success.
                return alert.Task.IsCompleted ? await alert.Task : "삭제 완료 여부를 확인하지 못했습니다.";
            }
            finally
            {
                _client.AutoAcceptDialogs = false;
                _client.DialogOpened -= dialogHandler;
            }
        }

        /// <summary>
        /// Forgets every per-item record for a deleted listing: counts, remaining attempts, cached
        /// metadata, missing and hidden tracking, recovery timing, and membership in each round.
        /// Any server whose primary selection pointed at this id loses it, so the next selection
        /// pass picks a replacement.
        /// </summary>
        private void RemoveDeletedSecondaryListingState(string id)
        {
            _state.ItemCounts.Remove(id);
            _state.SiteRemainingAttempts.Remove(id);
            _state.LimitReachedItems.Remove(id);
            _state.KnownItemServers.Remove(id);
            _state.KnownItemNames.Remove(id);
            _state.KnownItemGames.Remove(id);
            _state.KnownItemGameCodes.Remove(id);
            _state.KnownItemCategories.Remove(id);
            _state.KnownItemPremiumUsage.Remove(id);
            _state.MissingScans.Remove(id);
            _state.ReportedMissing.Remove(id);
            _state.MissingDetectedCounts.Remove(id);
            _state.MissingDetectedAt.Remove(id);
            _state.HiddenDetectedAt.Remove(id);
            _state.UnhiddenRelistSuccessCounts.Remove(id);
            _state.CurrentlyHidden.Remove(id);
            _state.RecoveryLastAttemptTicks.Remove(id);
            foreach (var round in _state.RoundItems.Values)
            {
                round?.Remove(id);
            }
            // The matching keys are copied into a list first because removing entries while
            // enumerating the dictionary itself would invalidate the enumerator.
            var stalePrimaryKeys = _state.PrimaryListingIds
                .Where(pair => string.Equals(pair.Value, id, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .ToList();
            for (var i = 0; i < stalePrimaryKeys.Count; i++)
            {
                _state.PrimaryListingIds.Remove(stalePrimaryKeys[i]);
            }
        }

        /// <summary>
        /// Compares two per-server target maps after normalizing both with the same default. They
        /// are equal only when both hold the same keys with the same values, regardless of
        /// insertion order.
        /// </summary>
        private static bool AreServerTargetsEqual(
            IDictionary<string, int> left,
            IDictionary<string, int> right,
            int defaultTarget)
        {
            var normalizedLeft = AccountHourlyTargetStore.NormalizeServerTargets(left, defaultTarget);
            var normalizedRight = AccountHourlyTargetStore.NormalizeServerTargets(right, defaultTarget);
            if (normalizedLeft.Count != normalizedRight.Count)
            {
                return false;
            }

            foreach (var pair in normalizedLeft)
            {
                int rightTarget;
                if (!normalizedRight.TryGetValue(pair.Key, out rightTarget) || rightTarget != pair.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A per-server override, normalized, takes precedence. A server with no override, or a
        /// null override map, gets the engine-wide default.
        /// </summary>
        private int GetHourlyTargetForServer(string server)
        {
            var normalizedServer = NormalizeServer(server);
            int configuredTarget;
            if (_serverHourlyTargets != null && _serverHourlyTargets.TryGetValue(normalizedServer, out configuredTarget))
            {
                return AccountHourlyTargetStore.NormalizeTarget(configuredTarget);
            }

            return _hourlyTargetPerServer;
        }

        private int GetTotalHourlyTargetForServer(string server)
        {
            // The per-server target is multiplied by the listings-per-server setting, never by
            // less than 1. For example, target 3 with 2 listings gives 6, and target 3 with a
            // setting of 0 gives 3.
            return GetHourlyTargetForServer(server) * Math.Max(1, _listingsPerServer);
        }

        /// <summary>
        /// Items whose server was never recorded, or with a blank id, use the engine-wide default
        /// rather than any server override.
        /// </summary>
        private int GetHourlyTargetForItem(string id)
        {
            string server;
            return !string.IsNullOrWhiteSpace(id)
                && _state.KnownItemServers.TryGetValue(id, out server)
                ? GetHourlyTargetForServer(server)
                : _hourlyTargetPerServer;
        }

        /// <summary>
        /// Starts from the default, so the result is never lower than the default even if every
        /// override is smaller.
        /// </summary>
        private int GetMaximumConfiguredTarget()
        {
            var maximum = _hourlyTargetPerServer;
            if (_serverHourlyTargets != null)
            {
                foreach (var target in _serverHourlyTargets.Values)
                {
                    maximum = Math.Max(maximum, AccountHourlyTargetStore.NormalizeTarget(target));
                }
            }
            return maximum;
        }

        /// <summary>
        /// Returns the listing id that sorts lowest under CompareListingIds, skipping blank ids.
        /// Returns "" for a null or fully blank input.
        /// </summary>
        internal static string SelectPreferredListingId(IEnumerable<string> ids)
        {
            var selected = "";
            if (ids == null)
            {
                return selected;
            }

            foreach (var id in ids)
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }
                if (selected.Length == 0 || CompareListingIds(id, selected) < 0)
                {
                    selected = id;
                }
            }

            return selected;
        }

        /// <summary>
        /// Ids are compared by their digit content first: fewer digits sorts first, then the digits
        /// are compared ordinally. For example, "987" sorts before "1234" because 3 digits &lt; 4.
        /// Ids with equal digits, or ids lacking digits, fall back to an ordinal comparison of the
        /// full strings.
        /// </summary>
        private static int CompareListingIds(string left, string right)
        {
            var leftDigits = KeepDigits(left);
            var rightDigits = KeepDigits(right);
            if (leftDigits.Length > 0 && rightDigits.Length > 0)
            {
                var lengthComparison = leftDigits.Length.CompareTo(rightDigits.Length);
                if (lengthComparison != 0)
                {
                    return lengthComparison;
                }
                var digitComparison = string.Compare(leftDigits, rightDigits, StringComparison.Ordinal);
                if (digitComparison != 0)
                {
                    return digitComparison;
                }
            }
            return string.Compare(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// Single-listing mode only: groups the recorded items by normalized server and keeps an
        /// existing primary that is still among them. Otherwise it picks the lowest id.
        /// Registration targets and items reported missing are not candidates. A server with no
        /// candidates keeps whatever selection it had.
        /// </summary>
        private void EnsurePrimaryListingSelectionsFromKnownState()
        {
            if (_listingsPerServer >= 2)
            {
                return;
            }

            var idsByServer = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var pair in _state.KnownItemServers)
            {
                if (IsRegistrationTargetId(pair.Key) || _state.ReportedMissing.Contains(pair.Key))
                {
                    continue;
                }
                var server = NormalizeServer(pair.Value);
                List<string> ids;
                if (!idsByServer.TryGetValue(server, out ids))
                {
                    ids = new List<string>();
                    idsByServer[server] = ids;
                }
                ids.Add(pair.Key);
            }

            foreach (var pair in idsByServer)
            {
                string selected;
                if (_state.PrimaryListingIds.TryGetValue(pair.Key, out selected) && pair.Value.Contains(selected))
                {
                    continue;
                }
                var id = SelectPreferredListingId(pair.Value);
                if (id.Length > 0)
                {
                    _state.PrimaryListingIds[pair.Key] = id;
                }
            }
        }

        /// <summary>
        /// Same selection rule as the known-state pass, but the candidates come from a freshly
        /// scanned id-to-listing map. The server is taken from each scanned listing. Entries with a
        /// null value or blank key are ignored.
        /// </summary>
        private void ReconcilePrimaryListingSelections(IDictionary<string, ListingItem> current)
        {
            if (_listingsPerServer >= 2 || current == null)
            {
                return;
            }

            var idsByServer = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var pair in current)
            {
                if (pair.Value == null || string.IsNullOrWhiteSpace(pair.Key))
                {
                    continue;
                }

                var server = NormalizeServer(pair.Value.Server);
                List<string> ids;
                if (!idsByServer.TryGetValue(server, out ids))
                {
                    ids = new List<string>();
                    idsByServer[server] = ids;
                }
                ids.Add(pair.Key);
            }

            foreach (var pair in idsByServer)
            {
                string selected;
                if (_state.PrimaryListingIds.TryGetValue(pair.Key, out selected) && pair.Value.Contains(selected))
                {
                    continue;
                }

                var id = SelectPreferredListingId(pair.Value);
                if (id.Length > 0)
                {
                    _state.PrimaryListingIds[pair.Key] = id;
                }
            }
        }

        /// <summary>
        /// In two-listings mode, or for a registration target, every listing is managed. Otherwise
        /// only the server's primary listing is managed.
        /// </summary>
        private bool IsManagedListingForCurrentMode(string id, string server)
        {
            if (_listingsPerServer >= 2 || IsRegistrationTargetId(id))
            {
                return true;
            }

            var normalizedServer = NormalizeServer(server);
            EnsurePrimaryListingSelectionsFromKnownState();
            string selectedId;
            if (!_state.PrimaryListingIds.TryGetValue(normalizedServer, out selectedId)
                || string.IsNullOrWhiteSpace(selectedId))
            {
                // When the server has no primary yet, this id is adopted and stored as the
                // primary. Calling this check therefore mutates state, and the first non-blank id
                // asked about for an unselected server wins.
                if (string.IsNullOrWhiteSpace(id))
                {
                    return false;
                }
                _state.PrimaryListingIds[normalizedServer] = id;
                return true;
            }

            return string.Equals(selectedId, id, StringComparison.Ordinal);
        }

        /// <summary>
        /// In single-listing mode, clears missing, hidden and recovery tracking for every
        /// non-primary listing, so listings outside management do not keep stale missing or hidden
        /// records.
        /// </summary>
        private void SuppressInactiveListingsForSingleMode()
        {
            if (_listingsPerServer >= 2)
            {
                return;
            }

            EnsurePrimaryListingSelectionsFromKnownState();
            foreach (var pair in _state.KnownItemServers)
            {
                // The managed check may write to PrimaryListingIds, a different dictionary from
                // the one being enumerated, so the loop stays valid.
                if (IsRegistrationTargetId(pair.Key) || IsManagedListingForCurrentMode(pair.Key, pair.Value))
                {
                    continue;
                }
                _state.MissingScans.Remove(pair.Key);
                _state.ReportedMissing.Remove(pair.Key);
                _state.MissingDetectedCounts.Remove(pair.Key);
                _state.MissingDetectedAt.Remove(pair.Key);
                _state.CurrentlyHidden.Remove(pair.Key);
                _state.HiddenDetectedAt.Remove(pair.Key);
                _state.UnhiddenRelistSuccessCounts.Remove(pair.Key);
                _state.RecoveryLastAttemptTicks.Remove(pair.Key);
            }
        }

        /// <summary>
        /// Recomputes per-server counts from scratch using only managed, non-missing,
        /// non-registration items. Each server's running sum is capped at its total target, and
        /// negative item counts add nothing.
        /// </summary>
        private void RebuildServerCountsForCurrentMode()
        {
            _state.ServerCounts.Clear();
            foreach (var pair in _state.KnownItemServers)
            {
                if (IsRegistrationTargetId(pair.Key)
                    || _state.ReportedMissing.Contains(pair.Key)
                    || !IsManagedListingForCurrentMode(pair.Key, pair.Value))
                {
                    continue;
                }
                var server = NormalizeServer(pair.Value);
                var itemCount = GetItemCount(pair.Key);
                int existing;
                _state.ServerCounts.TryGetValue(server, out existing);
                // Example with target 3 and two listings per server (cap 6): items counted 4 and 5
                // give min(6, 4) = 4, then min(6, 4 + 5) = 6.
                _state.ServerCounts[server] = Math.Min(
                    GetTotalHourlyTargetForServer(server),
                    existing + Math.Max(0, itemCount));
            }
        }

        /// <summary>
        /// Clears the credential-block and attempt flags so the next connection can try
        /// saved-credential login again.
        /// </summary>
        internal void RequestAutoLoginRetry()
        {
            _credentialLoginBlocked = false;
            _credentialLoginBlockLogged = false;
            _autoLoginAttempted = false;
        }

        /// <summary>
        /// Queues a browser restart to be taken up at the next
        /// ThrowIfProactiveMemoryRestartRequested check. Returns false when the engine is not
        /// running, a request is already pending, or a restart is in progress. The log call sits
        /// outside the lock so the lock is not held while logging.
        /// </summary>
        internal bool RequestProactiveMemoryRestart(string reason)
        {
            lock (_proactiveMemoryRestartLock)
            {
                if (!IsRunning
                    || _proactiveMemoryRestartRequested
                    || _memoryRestartInProgress)
                {
                    return false;
                }

                _proactiveMemoryRestartRequested = true;
                _proactiveMemoryRestartReason = reason ?? "";
            }

            _log((reason ?? "브라우저 메모리 사용량이 높아졌습니다.")
                + " 현재 작업이 끝나는 안전한 지점에서 브라우저를 다시 시작합니다.");
            return true;
        }

        /// <summary>
        /// Consumes a pending request and marks a restart as in progress, then throws with the
        /// stored reason. Within this file, only CompleteMemoryRestart clears the in-progress flag,
        /// and new requests are refused until it runs.
        /// </summary>
        private void ThrowIfProactiveMemoryRestartRequested()
        {
            string reason;
            lock (_proactiveMemoryRestartLock)
            {
                if (!_proactiveMemoryRestartRequested)
                {
                    return;
                }

                _proactiveMemoryRestartRequested = false;
                _memoryRestartInProgress = true;
                reason = _proactiveMemoryRestartReason;
                _proactiveMemoryRestartReason = "";
            }

            throw new ProactiveMemoryRestartException(reason);
        }

        /// <summary>
        /// Drops a pending request without touching the in-progress flag, so a restart already
        /// under way is not affected.
        /// </summary>
        private void ClearProactiveMemoryRestartRequest()
        {
            lock (_proactiveMemoryRestartLock)
            {
                _proactiveMemoryRestartRequested = false;
                _proactiveMemoryRestartReason = "";
            }
        }

        /// <summary>
        /// Ends the in-progress phase and records the completion time in UTC.
        /// </summary>
        private void CompleteMemoryRestart()
        {
            lock (_proactiveMemoryRestartLock)
            {
                _memoryRestartInProgress = false;
                _lastMemoryRestartCompletedUtc = DateTime.UtcNow;
            }
        }

        internal Task<long> GetBrowserWorkingSetBytesAsync(CancellationToken token)
        {
            // The port is read before Task.Run so the background call uses the value current at
            // the time of the request.
            var debugPort = _config.DebugPort;
            return Task.Run(async () => await ChromeLauncher.GetWorkingSetBytesAsync(debugPort, token), token);
        }

        internal long GetBrowserNetworkReceivedBytes()
        {
            // Negative accumulated values are treated as 0. Interlocked.Read gives a whole 64-bit
            // read even on 32-bit processes.
            var accumulated = Math.Max(0L, Interlocked.Read(ref _accumulatedBrowserNetworkReceivedBytes));
            var current = _client?.NetworkReceivedBytes ?? 0L;
            // The sum saturates instead of overflowing. For example, accumulated = long.MaxValue −
            // 5 with current = 10 returns long.MaxValue.
            return accumulated <= long.MaxValue - current ? accumulated + current : long.MaxValue;
        }
        /// <summary>
        /// Lists, under the template lock, the normalized servers that have a usable template for
        /// the configured marketplace. Duplicates after normalization appear once, sorted in
        /// current-culture order.
        /// </summary>
        internal List<string> GetRegistrationServerSnapshot()
        {
            lock (_templateLock)
            {
                var servers = new List<string>();
                foreach (var pair in _state.ListingTemplates)
                {
                    if (pair.Value != null && pair.Value.IsUsable() && IsTemplateForConfiguredMarketplace(pair.Value))
                    {
                        var normalized = NormalizeServer(pair.Key);
                        if (!servers.Contains(normalized))
                        {
                            servers.Add(normalized);
                        }
                    }
                }
                servers.Sort((left, right) => string.Compare(left, right, StringComparison.CurrentCulture));
                return servers;
            }
        }

        /// <summary>
        /// A null provider yields null. Otherwise the provider's result for the server is returned
        /// as is.
        /// </summary>
        internal static ListingTemplate SelectAccountLocalRecoveryTemplate(
            Func<string, ListingTemplate> localTemplateProvider,
            string server)
        {
            return localTemplateProvider == null ? null : localTemplateProvider(server);
        }

        /// <summary>
        /// A template from another marketplace is treated the same as no template.
        /// </summary>
        private ListingTemplate GetRecoveryTemplate(string server)
        {
            var template = SelectAccountLocalRecoveryTemplate(GetRecoveryTemplateSnapshot, server);
            return IsTemplateForConfiguredMarketplace(template) ? template : null;
        }

        private bool HasRecoveryTemplate(string server)
        {
            var template = GetRecoveryTemplate(server);
            if (template == null)
            {
                return false;
            }
            // The template is normalized in place before the readiness check, so the check sees
            // normalized fields.
            template.Normalize();
            return IsReferenceTemplateReadyForCloning(template);
        }

        /// <summary>
        /// Builds the set of servers to show targets for from three sources: server counts in a
        /// cloned status, registration templates, and configured overrides. The unknown-server
        /// placeholder label is removed and the result is sorted in current-culture order.
        /// </summary>
        internal List<string> GetHourlyTargetServerSnapshot()
        {
            var servers = new HashSet<string>(StringComparer.Ordinal);
            var localStatus = _status.Clone();
            for (var i = 0; i < localStatus.ServerCounts.Count; i++)
            {
                var server = NormalizeServer(localStatus.ServerCounts[i].Server);
                if (!string.Equals(server, "서버 미확인", StringComparison.Ordinal))
                {
                    servers.Add(server);
                }
            }

            var registrationServers = GetRegistrationServerSnapshot();
            for (var i = 0; i < registrationServers.Count; i++)
            {
                servers.Add(NormalizeServer(registrationServers[i]));
            }
            if (_serverHourlyTargets != null)
            {
                foreach (var server in _serverHourlyTargets.Keys)
                {
                    servers.Add(NormalizeServer(server));
                }
            }

            servers.Remove("서버 미확인");
            var result = new List<string>(servers);
            result.Sort((left, right) => string.Compare(left, right, StringComparison.CurrentCulture));
            return result;
        }

        /// <summary>
        /// Requires a title, a seller character name, and an image that is either not configured or
        /// valid. Unlike the registration check, it does not require content, a game code or sale
        /// terms.
        /// </summary>
        private bool HasCompleteRecoveryProductSettings()
        {
            string imageError;
            return !string.IsNullOrWhiteSpace(AccountTitleStore.GetTitle(_config.Index))
                && !string.IsNullOrWhiteSpace(AccountCharacterStore.GetCharacterName(_config.Index))
                && HasUsableConfiguredProductImage(out imageError);
        }

        /// <summary>
        /// Checks the settings in a fixed order and stops at the first problem, leaving its message
        /// in errorMessage. Product content and image are each optional, but at least one must be
        /// present.
        /// </summary>
        private bool HasCompleteAccountRegistrationSettings(out string errorMessage)
        {
            errorMessage = "";
            if (string.IsNullOrWhiteSpace(AccountTitleStore.GetTitle(_config.Index)))
            {
                errorMessage = "계정 설정의 상품 제목이 비어 있습니다.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(AccountCharacterStore.GetCharacterName(_config.Index)))
            {
                errorMessage = "계정 설정의 판매자 캐릭터명이 비어 있습니다.";
                return false;
            }
            if (!HasUsableConfiguredProductImage(out errorMessage))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(AccountProductContentStore.GetContent(_config.Index))
                && !HasConfiguredProductImage())
            {
                errorMessage = "계정 설정의 상품 내용과 사진이 모두 비어 있습니다.";
                return false;
            }

            var scope = GetMarketplaceScopeSnapshot();
            if (string.IsNullOrWhiteSpace(scope.GameCode))
            {
                errorMessage = "계정 설정의 게임 서버코드를 확인할 수 없습니다.";
                return false;
            }

            var terms = AccountRegistrationSaleTermsStore.Load(_config.Index);
            // The final result comes from whether sale terms can be turned into a template.
            // CreateTemplate fills errorMessage when it fails.
            return AccountRegistrationSaleTermsStore.CreateTemplate(
                terms,
                scope.TradeCategory,
                "1",
                out errorMessage) != null;
        }

        /// <summary>
        /// True only when an image path is set, the file exists and it validates. Any validation
        /// exception counts as false.
        /// </summary>
        private bool HasConfiguredProductImage()
        {
            var path = AccountImageStore.GetImagePath(_config.Index);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    AccountImageStore.ValidateImageFile(path);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike HasConfiguredProductImage, having no image path configured is acceptable and
        /// returns true. Only a configured path that is missing or fails validation is an error,
        /// and the exception message becomes the error text.
        /// </summary>
        private bool HasUsableConfiguredProductImage(out string errorMessage)
        {
            errorMessage = "";
            var path = AccountImageStore.GetImagePath(_config.Index);
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
            if (!File.Exists(path))
            {
                errorMessage = "계정 설정에 저장된 사진 파일을 찾을 수 없습니다.";
                return false;
            }

            try
            {
                AccountImageStore.ValidateImageFile(path);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
        internal Task OpenBrowserAsync()
        {
            return OpenBrowserAsync(CancellationToken.None);
        }

        /// <summary>
        /// Refuses, with a log line, while shutdown is in progress or, for non-inquiry profiles,
        /// while start preparation or a relist run is active. Otherwise it counts itself in
        /// _browserOpenOperations and serializes on the lifecycle gate.
        /// </summary>
        private async Task OpenBrowserAsync(CancellationToken token)
        {
            ThrowIfDisposed();
            lock (_runLifecycleLock)
            {
                if (Volatile.Read(ref _browserShutdownInProgress) > 0)
                {
                    _log("브라우저 종료 처리가 끝난 뒤 다시 열어 주세요.");
                    return;
                }
                if (!_config.InquiryOnlyProfile && IsStartPreparationPlanActive)
                {
                    _log("자동재등록 시작 준비 중에는 같은 브라우저를 다시 열지 않습니다.");
                    return;
                }
                if (!_config.InquiryOnlyProfile && _runTask != null && !_runTask.IsCompleted)
                {
                    _log("자동재등록 중에는 같은 브라우저를 다시 열거나 목록을 다시 읽지 않습니다.");
                    return;
                }

                _browserOpenOperations++;
            }
            try
            {
                await _browserLifecycleGate.WaitAsync(token);
                try
                {
                    // Disposal and shutdown are checked again after waiting, because either may
                    // have started while this call waited on the gate.
                    ThrowIfDisposed();
                    if (Volatile.Read(ref _browserShutdownInProgress) > 0)
                    {
                        return;
                    }
                    await OpenBrowserCoreAsync(token);
                }
                finally
                {
                    _browserLifecycleGate.Release();
                }
            }
            finally
            {
                lock (_runLifecycleLock)
                {
                    // The counter is decremented in finally whether opening succeeded or threw,
                    // and floored at 0.
                    _browserOpenOperations = Math.Max(0, _browserOpenOperations - 1);
                }
            }
        }

        /// <summary>
        /// Connects and applies the requested browser mode, prepares either the VPN or the direct
        /// public IP, and then confirms a login by existing session or saved credentials. For
        /// normal profiles it then scans the inventory and rebuilds and saves the counts.
        /// </summary>
        private async Task OpenBrowserCoreAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _log(_config.BackgroundMode ? "백그라운드 로그인 브라우저를 여는 중입니다." : "로그인 브라우저 창을 여는 중입니다.");
            if (!await EnsureConnectedAsync(token, true))
            {
                return;
            }

            await EnsureRequestedBrowserModeAsync(token);

                // Without a confirmed VPN yet, the preferred-server choice and its retry time are
                // reset, so selection is attempted again right away.
                if (_config.VpnEnabled && !_hasConfirmedVpn)
                {
                    _preferredVpnServerSelected = false;
                    _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
                }

                if (_config.VpnEnabled && !await EnsureVpnReadyAsync(token, true))
                {
                    return;
                }

                if (!_config.VpnEnabled)
                {
                    await RefreshDirectPublicIpAsync(token);
                }

                _connectionUnavailableLogged = false;
                SetConnectionStatus(_config.VpnEnabled ? VpnProviderSettings.DisplayName(_config.VpnProvider) + " 확인됨" : "브라우저 연결됨");

                // The attempt flag is cleared so that saved-credential login can run during this
                // open.
                _autoLoginAttempted = false;
                var loggedIn = await ConfirmExistingSessionBeforeLoginAsync(token);
                if (!loggedIn)
                {
                    loggedIn = await TryAutoLoginWithSavedCredentialsAsync(token);
                }
                if (loggedIn)
                {
                    _hasConfirmedLogin = true;
                    _ipAccessRestrictionReconnectAttempted = false;
                    _reconnectAfterInterruption = false;
                    SetConnectionStatus(GetLoggedInConnectionStatus());
                    _log("저장된 계정으로 로그인을 확인했습니다.");
                    if (_config.InquiryOnlyProfile)
                    {
                        _log("통계·문의 전용 프로필 로그인을 완료했습니다.");
                        return;
                    }
                    try
                    {
                        _log("로그인 후 판매 물품 목록을 전체 확인하는 중입니다.");
                        try
                        {
                            // A TimeoutException gets one retry after 500 ms. A second timeout,
                            // like any other failure here including cancellation, is caught by the
                            // outer handler and only logged.
                            await ScanInventoryAsync(token);
                        }
                        catch (TimeoutException)
                        {
                            _log("로그인 직후 페이지 이동이 겹쳐 판매목록을 다시 불러옵니다.");
                            await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                            await ScanInventoryAsync(token);
                        }
                        SynchronizeDesiredRegistrationTargets();
                        RebuildServerCountsForCurrentMode();
                        _stateStore.Save(_state);
                        RefreshInventoryStatus();
                        RefreshSuccessStatus();
                        PublishStatus();
                        _log("로그인 후 판매 물품 목록 확인을 완료했습니다. 현재 서버별 글 수를 반영했습니다.");
                    }
                    catch (Exception ex)
                    {
                        _log("로그인 후 판매 물품 목록 확인을 완료하지 못했습니다: " + ex.Message);
                    }
                }
                else
                {
                    _hasConfirmedLogin = false;
                    _log(_config.BackgroundMode ? "자동 로그인이 되지 않으면 백그라운드 실행을 끄고 다시 시도해 주세요." : "브라우저에서 로그인 또는 추가 보안 확인을 완료해 주세요.");
                }
        }
        /// <summary>
        /// Replaces only the product content and images for stored listings.
        /// </summary>
        internal Task ReplaceAllBodyImagesAsync()
        {
            return StartStoredProductDetailsReplacement(false);
        }

        /// <summary>
        /// Also replaces the listing identity fields, not just content and images.
        /// </summary>
        internal Task ReplaceAllProductDetailsAsync()
        {
            return StartStoredProductDetailsReplacement(true);
        }

        /// <summary>
        /// A retry is wanted only for a real failure: the result is non-null and unsuccessful, the
        /// listing is not hidden, and the registration limit was not hit.
        /// </summary>
        internal static bool ShouldRetryBodyImageReplacement(RelistResult result, bool registrationLimitExceeded)
        {
            return result != null
                   && !result.Success
                   && !result.Hidden
                   && !registrationLimitExceeded;
        }

        /// <summary>
        /// Starts the replacement worker, or returns the one already running. A call made while a
        /// worker is active gets the existing task, and its replaceIdentity flag is ignored. Throws
        /// while a relist run is active.
        /// </summary>
        private Task StartStoredProductDetailsReplacement(bool replaceIdentity)
        {
            ThrowIfDisposed();
            lock (_bodyImageReplacementLock)
            {
                if (IsRunning)
                {
                    throw new InvalidOperationException("자동재등록을 먼저 중지해 주세요.");
                }
                if (_bodyImageReplacementTask != null && !_bodyImageReplacementTask.IsCompleted)
                {
                    return _bodyImageReplacementTask;
                }

                _bodyImageReplacementCancellation = new CancellationTokenSource();
                // The worker runs synchronously up to its first await while this lock is held. Its
                // finally block can take the same lock because Monitor locks are reentrant.
                _bodyImageReplacementTask = ReplaceAllBodyImagesWorkerAsync(
                    _bodyImageReplacementCancellation,
                    replaceIdentity);
                return _bodyImageReplacementTask;
            }
        }

        private async Task ReplaceAllBodyImagesWorkerAsync(CancellationTokenSource cancellation, bool replaceIdentity)
        {
            // Keeps sleep prevention on for the job. The hold is released only if this worker
            // acquired it and no relist run has since started that still needs it.
            var sleepAcquiredHere = false;
            var completed = false;
            try
            {
                if (!_sleepHeld)
                {
                    SleepManager.Acquire();
                    _sleepHeld = true;
                    sleepAcquiredHere = true;
                }

                _status.RunState = replaceIdentity ? "모두 변경 준비 중" : "내용·사진 변경 준비 중";
                _status.NextRun = "-";
                _status.NextRunUtcTicks = 0;
                PublishStatus();
                await ReplaceAllBodyImagesCoreAsync(cancellation.Token, replaceIdentity);
                completed = true;
            }
            finally
            {
                lock (_bodyImageReplacementLock)
                {
                    // Fields are cleared only if they still belong to this worker's
                    // CancellationTokenSource, so a later replacement's task and source are not
                    // wiped.
                    if (ReferenceEquals(_bodyImageReplacementCancellation, cancellation))
                    {
                        _bodyImageReplacementCancellation.Dispose();
                        _bodyImageReplacementCancellation = null;
                        _bodyImageReplacementTask = null;
                    }
                }

                if (sleepAcquiredHere && !IsRunning && _sleepHeld)
                {
                    SleepManager.Release();
                    _sleepHeld = false;
                }

                // A relist run that started in the meantime takes over the status. A failed or
                // cancelled job shows as stopped. A completed job keeps whatever status the core
                // step left.
                if (IsRunning)
                {
                    _status.RunState = "실행 중";
                }
                else if (!completed)
                {
                    _status.RunState = "중지됨";
                    _status.NextRun = "-";
                }
                // The next-run time is kept only when a relist run is active. Otherwise it is
                // cleared to 0.
                _status.NextRunUtcTicks = IsRunning ? _status.NextRunUtcTicks : 0;
                PublishStatus();
            }
        }
    }
}
