/*
 * Tracks listings that drop out of the scanned list and carries their counters and metadata over
 * to a replacement listing. It also drives VPN browser extensions through the CDP-connected tab:
 * connecting Proton VPN, picking a low-load Korean Proton server, reading the active server name,
 * and confirming the NordVPN route by comparing public IPs. Listing state lives in the shared
 * `_state` dictionaries. VPN state lives in engine fields such as `_hasConfirmedVpn`,
 * `_preferredVpnServerSelected`, `_vpnPublicIp` and `_status`, which several methods set and clear
 * together. Each extension routine navigates the tab to an extension page, runs or polls a script,
 * and in `finally` navigates away again so the tab is left off the extension page.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Puts a listing straight into the reported-missing state without waiting for scans. It
        /// sets the scan count to 2, the threshold `MarkListingMissing` uses, and adds the id to
        /// `ReportedMissing` once. The detection count and time are written only when absent, so
        /// repeated calls keep the first snapshot.
        /// </summary>
        private void EnsureRegistrationTargetPending(string id, string server)
        {
            _state.MissingScans[id] = 2;
            if (!_state.ReportedMissing.Contains(id)) _state.ReportedMissing.Add(id);
            if (!_state.MissingDetectedCounts.ContainsKey(id)) _state.MissingDetectedCounts[id] = GetServerCount(server);
            if (!_state.MissingDetectedAt.ContainsKey(id))
                _state.MissingDetectedAt[id] = KoreaNow().ToString("MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Counts the scans in which a listing was not found and reports it once, on the scan that
        /// brings the count to 2. Example: first miss stores 1 and returns; second miss stores 2,
        /// adds the id, snapshots the server count and time, and logs; a third miss stores 3 but
        /// returns because the id is already reported.
        /// </summary>
        private void MarkListingMissing(string id, string server)
        {
            int count;
            // `TryGetValue` leaves `count` at 0 for an unseen id, so the first miss stores 1.
            _state.MissingScans.TryGetValue(id, out count);
            count++;
            _state.MissingScans[id] = count;
            if (count < 2 || _state.ReportedMissing.Contains(id)) return;
            _state.ReportedMissing.Add(id);
            int completed = GetServerCount(server);
            _state.MissingDetectedCounts[id] = completed;
            _state.MissingDetectedAt[id] = KoreaNow().ToString("MM-dd HH:mm:ss");
            _log("⚠ 목록에서 사라진 글 감지: " + server + " / 이번 시간 재등록 " + completed + "회");
        }

        /// <summary>
        /// Moves per-listing state from `oldId` to `newId` when one listing replaces another. The
        /// count for `newId` is only ever raised, never lowered. For a registration target the
        /// carried count comes from `CalculateCountAfterProductRegistration`; otherwise it is
        /// min(hourly target, max(old, new)). Example: old 5, new 2, target 4 gives 4, which is
        /// written because 4 &gt; 2.
        /// </summary>
        private void MigrateListingStateToReplacement(string oldId, string newId, string server, ListingItem currentItem)
        {
            int oldCount = GetItemCount(oldId);
            int newCount = GetItemCount(newId);
            bool registrationTarget = _state.ReportedMissing.Contains(oldId) || IsRegistrationTargetId(oldId);
            // Primary tracking applies only in single-listing mode (`_listingsPerServer` < 2) and
            // only when the server's recorded primary is exactly `oldId`.
            bool wasPrimary = _listingsPerServer < 2
                && _state.PrimaryListingIds.TryGetValue(server, out string previousPrimaryId)
                && string.Equals(previousPrimaryId, oldId, StringComparison.Ordinal);
            int hourlyTarget = GetHourlyTargetForServer(server);
            int carried = registrationTarget
                ? CalculateCountAfterProductRegistration(oldCount, newCount, hourlyTarget)
                : Math.Min(hourlyTarget, Math.Max(oldCount, newCount));
            if (carried > newCount) _state.ItemCounts[newId] = carried;

            // Remaining-attempt counters are copied even if `newId` already has values,
            // overwriting them. `newId` is also dropped from `LimitReachedItems` so it is not
            // treated as exhausted.
            if (_state.SiteRemainingAttempts.TryGetValue(oldId, out int oldAttempts))
                _state.SiteRemainingAttempts[newId] = oldAttempts;
            if (_state.SiteInitialRemainingAttempts.TryGetValue(oldId, out int oldInitialAttempts))
                _state.SiteInitialRemainingAttempts[newId] = oldInitialAttempts;
            _state.LimitReachedItems.Remove(newId);

            // Game, game code and category are copied only where `newId` has no value or a blank
            // one, so metadata already known for the new listing wins; the category is normalized
            // on copy.
            if (_state.KnownItemGames.TryGetValue(oldId, out string game) && !string.IsNullOrWhiteSpace(game))
            {
                if (!_state.KnownItemGames.TryGetValue(newId, out string newGame) || string.IsNullOrWhiteSpace(newGame))
                    _state.KnownItemGames[newId] = game;
            }
            if (_state.KnownItemGameCodes.TryGetValue(oldId, out string gameCode) && !string.IsNullOrWhiteSpace(gameCode))
            {
                if (!_state.KnownItemGameCodes.TryGetValue(newId, out string newGameCode) || string.IsNullOrWhiteSpace(newGameCode))
                    _state.KnownItemGameCodes[newId] = gameCode;
            }
            if (_state.KnownItemCategories.TryGetValue(oldId, out string itemCategory) && !string.IsNullOrWhiteSpace(itemCategory))
            {
                if (!_state.KnownItemCategories.TryGetValue(newId, out string newCategory) || string.IsNullOrWhiteSpace(newCategory))
                    _state.KnownItemCategories[newId] = MarketplaceTradeCategory.Normalize(itemCategory);
            }
            // Premium usage is copied only when `newId` has no entry at all; an existing false
            // counts as present and is kept.
            if (_state.KnownItemPremiumUsage.TryGetValue(oldId, out bool oldPremiumUsage) && !_state.KnownItemPremiumUsage.ContainsKey(newId))
                _state.KnownItemPremiumUsage[newId] = oldPremiumUsage;

            // Recomputes the server total as the carried count plus the counts of every other
            // listing on the same normalized server, skipping `oldId`, `newId` and other
            // registration targets. The result is at least the current count + 1 and is capped by
            // the total hourly target. Example: carried 3, others 2 and 1 give 6; current 4 gives
            // max(5, 6) = 6; a total target of 8 keeps 6. The cap is applied last, so a total
            // target below current + 1 wins.
            if (registrationTarget)
            {
                int serverTarget = carried;
                foreach (KeyValuePair<string, string> entry in _state.KnownItemServers)
                {
                    if (string.Equals(entry.Key, oldId, StringComparison.Ordinal)
                        || string.Equals(entry.Key, newId, StringComparison.Ordinal)
                        || IsRegistrationTargetId(entry.Key)) continue;
                    if (string.Equals(NormalizeServer(entry.Value), server, StringComparison.Ordinal))
                        serverTarget += Math.Max(0, GetItemCount(entry.Key));
                }
                _state.ServerCounts[server] = Math.Min(GetTotalHourlyTargetForServer(server), Math.Max(GetServerCount(server) + 1, serverTarget));
            }

            // Keeps whichever hidden-detected string compares ordinally larger of the two ids'
            // values, or takes the old one when `newId` has none.
            if (_state.HiddenDetectedAt.TryGetValue(oldId, out string oldHiddenAt))
            {
                if (!_state.HiddenDetectedAt.TryGetValue(newId, out string newHiddenAt) || string.CompareOrdinal(oldHiddenAt, newHiddenAt) > 0)
                    _state.HiddenDetectedAt[newId] = oldHiddenAt;
            }
            // The unhide success count moves only when the current item is present and not hidden,
            // and the larger of the two ids' counts is kept.
            if (currentItem != null && !currentItem.Hidden && _state.UnhiddenRelistSuccessCounts.TryGetValue(oldId, out int unhideSuccesses))
            {
                _state.UnhiddenRelistSuccessCounts.TryGetValue(newId, out int newUnhideSuccesses);
                _state.UnhiddenRelistSuccessCounts[newId] = Math.Max(newUnhideSuccesses, unhideSuccesses);
            }

            // Runs after all copying so the old id's registration-target data is still readable
            // above.
            RemoveRegistrationTarget(_state, oldId);
            // `newId` becomes the primary when `oldId` was primary or no primary exists for the
            // server; server counts are then rebuilt for the current mode.
            if (_listingsPerServer < 2 && (wasPrimary || !_state.PrimaryListingIds.ContainsKey(server)))
            {
                _state.PrimaryListingIds[server] = newId;
                RebuildServerCountsForCurrentMode();
            }
            if (registrationTarget)
            {
                // In multi-listing mode the last known listing page is raised to at least 10.
                if (_listingsPerServer >= 2) _lastKnownListingPage = Math.Max(_lastKnownListingPage, 10);
                _log("새 상품등록 확인: " + server + " / 기존 재등록 횟수를 이어갑니다.");
            }
        }

        /// <summary>
        /// Logs the selection fallback at most once. It stays silent until
        /// `_preferredVpnServerSelectionFailureLogged` is cleared, which happens after a successful
        /// selection and when a duplicate server triggers reselection.
        /// </summary>
        private void LogPreferredVpnServerSelectionFallback(string detail)
        {
            if (_preferredVpnServerSelectionFailureLogged) return;
            _preferredVpnServerSelectionFailureLogged = true;
            _log("Proton VPN 최저 부하 한국 서버를 자동으로 선택하지 못해 현재 연결 또는 기존 자동 연결을 유지합니다." + (string.IsNullOrWhiteSpace(detail) ? "" : " " + detail));
        }

        /// <summary>
        /// Opens the Proton VPN popup and either detects an existing connection or clicks a connect
        /// button. It returns true for "clicked" or "already", and false when the client is
        /// missing, the page does not load within 10 s, no button matches, or any non-cancellation
        /// exception occurs. Cancellation is rethrown.
        /// </summary>
        private async Task<bool> TryStartProtonVpnConnectionAsync(CdpClient client, CancellationToken token)
        {
            if (client == null || !client.IsConnected) return false;
            bool openedPopup = false;
            try
            {
                await client.NavigateAsync("chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html", token, false);
                openedPopup = true;
                bool loaded = await client.WaitForConditionAsync("document.readyState !== 'loading' && !!document.body", TimeSpan.FromSeconds(10.0), TimeSpan.FromMilliseconds(120.0), token);
                if (!loaded) return false;
                // A fixed 4 s pause before the script, giving the popup time to render its
                // controls after `readyState` settles.
                await Task.Delay(TimeSpan.FromSeconds(4.0), token);
                // The script returns "already" when a success-style connection status element
                // exists. Otherwise it clicks the first visible, enabled button-like element whose
                // text, aria-label, title or class matches a connect phrase. Disconnect labels are
                // skipped first because "연결 해제" also contains "연결" and would otherwise match the
                // connect pattern.
                string result = await client.EvaluateStringAsync("(function(){function visible(n){if(!n)return false;var s=window.getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}var connected=document.querySelector('.connection-status.success, [class*=connection][class*=success], [data-testid*=connected]');if(connected)return 'already';var nodes=Array.prototype.slice.call(document.querySelectorAll('button,[role=button],a,input[type=button],input[type=submit]'));for(var i=0;i<nodes.length;i++){var n=nodes[i];if(!visible(n)||n.disabled)continue;var text=(String(n.innerText||n.textContent||n.value||'')+' '+String(n.getAttribute('aria-label')||'')+' '+String(n.getAttribute('title')||'')+' '+String(n.className||'')).replace(/\\s+/g,' ').trim();if(/disconnect|연결 해제|연결끊기/i.test(text))continue;if(/quick\\s*connect|fast\\s*connect|connect\\s*now|quick-connect|빠른\\s*연결|자동\\s*연결|연결하기|연결/i.test(text)){n.click();return 'clicked';}}return 'not-found';})()", token);
                // After a click, waits 3 s before the popup is left.
                if (string.Equals(result, "clicked", StringComparison.OrdinalIgnoreCase)) await Task.Delay(TimeSpan.FromSeconds(3.0), token);
                return string.Equals(result, "clicked", StringComparison.OrdinalIgnoreCase) || string.Equals(result, "already", StringComparison.OrdinalIgnoreCase);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
            finally
            {
                // Cleanup runs only if the popup was opened and the client is still connected. It
                // returns to about:blank rather than any earlier page, and swallows errors other
                // than cancellation.
                if (openedPopup && client.IsConnected)
                {
                    try { await client.NavigateAsync("about:blank", token, false); }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Selects the lowest-load Korean Proton server not in use by other accounts, through
        /// `ProtonVpnServerCoordinator`. The flow is: wait for the shared selection turn, fetch
        /// excluded servers, open the popup, search Korean terms, wait for Korean results, run the
        /// selection script, parse it, and reserve the name. It then releases the turn, resets VPN
        /// state and waits for the connection. It returns true once the reservation succeeds and
        /// false on any failed step.
        /// </summary>
        private async Task<bool> TrySelectPreferredProtonVpnServerAsync(CdpClient client, CancellationToken token)
        {
            if (client == null || !client.IsConnected) return false;
            // Set before any step, so whether the attempt succeeds or fails, the next selection
            // attempt is deferred 30 s.
            _nextPreferredVpnServerSelectionAttemptUtc = DateTime.UtcNow.AddSeconds(30.0);
            bool openedPopup = false;
            bool selectionTurnHeld = false;
            try
            {
                await ProtonVpnServerCoordinator.WaitForSelectionTurnAsync(token);
                // Marks that the turn is held so `finally` releases it on every exit path taken
                // before the explicit release below.
                selectionTurnHeld = true;
                List<string> excludedServers = ProtonVpnServerCoordinator.GetExcludedServers(_config.Index);
                SetConnectionStatus("Proton VPN 최저 부하 한국 서버 검색 중");
                await client.NavigateAsync("chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html", token, false);
                openedPopup = true;
                bool popupReady = false;
                // Up to two readiness waits of 8 s each; the popup is reloaded after a 750 ms
                // pause only between them, not after the last one.
                for (int popupAttempt = 0; popupAttempt < 2 && !popupReady; popupAttempt++)
                {
                    popupReady = await client.WaitForConditionAsync("document.readyState !== 'loading' && !!document.body && !!document.querySelector('#logged-view, .logged-view, [data-testid*=logged], #search-input, input[type=search], #menu, [class*=connection-status]')", TimeSpan.FromSeconds(8.0), TimeSpan.FromMilliseconds(120.0), token);
                    if (!popupReady && popupAttempt < 1)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(750.0), token);
                        await client.NavigateAsync("chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html", token, false);
                    }
                }
                if (!popupReady)
                {
                    LogPreferredVpnServerSelectionFallback("Proton VPN 로그인 또는 서버 목록 준비 상태를 확인해 주세요.");
                    return false;
                }
                // The script tries "Korea", "South Korea", then "Seoul". For each term it sets the
                // input through the native value setter and fires input/change events, then polls
                // four times at 150 ms for a Korean marker. It returns "searching|<last term>"
                // even when nothing matched, so the wait below is the real check. "not-logged-in"
                // and "missing-search" fail the prefix test.
                string searchResult = await client.EvaluateStringAsync(@"(async function () {
    var loggedView = document.querySelector('#logged-view, .logged-view, [data-testid*=logged], #menu, [class*=connection-status]');
    if (!loggedView) return 'not-logged-in';
    var input = document.querySelector('#search-input, input[type=search], input[placeholder*=Search], input[placeholder*=search], input[placeholder*=server], input[placeholder*=Server]');
    if (!input) return 'missing-search';
    var terms = ['Korea', 'South Korea', 'Seoul'];
    function hasKoreanMarker() {
        var nodes = Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name, [data-country-code], [class*=country] [class*=name], [class*=server] [class*=name]'));
        return nodes.some(function (node) {
            var code = String(node.getAttribute('data-country-code') || '').toUpperCase();
            var text = String(node.textContent || '').replace(/\s+/g, ' ').trim();
            return code === 'KR' || /(^|\s)(south\s+)?korea($|\s)|한국|대한민국|seoul|서울/i.test(text) || /^KR\s*#\s*\d+/i.test(text);
        });
    }
    function search(term) {
        input.focus();
        var descriptor = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value');
        if (descriptor && descriptor.set) descriptor.set.call(input, term);
        else input.value = term;
        input.dispatchEvent(new Event('input', { bubbles: true }));
        input.dispatchEvent(new Event('change', { bubbles: true }));
    }
    for (var i = 0; i < terms.length; i++) {
        search(terms[i]);
        for (var poll = 0; poll < 4; poll++) {
            await new Promise(function (resolve) { setTimeout(resolve, 150); });
            if (hasKoreanMarker()) return 'searching|' + terms[i];
        }
    }
    return 'searching|' + terms[terms.length - 1];
})()", token);
                if (string.IsNullOrWhiteSpace(searchResult) || !searchResult.StartsWith("searching", StringComparison.Ordinal))
                {
                    LogPreferredVpnServerSelectionFallback("한국 서버 검색창을 불러오지 못했습니다.");
                    return false;
                }
                // Same Korean-marker test as inside the search script, polled for up to 12 s at
                // 100 ms intervals.
                bool hasKoreanResult = await client.WaitForConditionAsync(@"(function () {
    var nodes = Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name, [data-country-code], [class*=country] [class*=name], [class*=server] [class*=name]'));
    return nodes.some(function (node) {
        var code = String(node.getAttribute('data-country-code') || '').toUpperCase();
        var text = String(node.textContent || '').replace(/\s+/g, ' ').trim();
        return code === 'KR' || /(^|\s)(south\s+)?korea($|\s)|한국|대한민국|seoul|서울/i.test(text) || /^KR\s*#\s*\d+/i.test(text);
    });
})()", TimeSpan.FromSeconds(12.0), TimeSpan.FromMilliseconds(100.0), token);
                if (!hasKoreanResult)
                {
                    LogPreferredVpnServerSelectionFallback("한국·South Korea·Seoul 검색 결과에서 서버 후보를 찾지 못했습니다.");
                    return false;
                }
                string result = await client.EvaluateStringAsync(ProtonVpnServerPreference.BuildSelectKoreanServerScript(excludedServers), token);
                string selectedName;
                int classifiedCandidates, eligibleCandidates;
                string loadDetail;
                // A result starting with "no-available" means every candidate was excluded as in
                // use; any other parse failure is logged as missing server buttons.
                if (!ProtonVpnServerPreference.TryParseSelectionResult(result, out selectedName, out classifiedCandidates, out eligibleCandidates, out loadDetail))
                {
                    LogPreferredVpnServerSelectionFallback(result != null && result.StartsWith("no-available", StringComparison.Ordinal)
                        ? "다른 계정이 사용 중인 서버를 제외한 뒤 선택 가능한 한국 서버가 없습니다."
                        : "한국 서버 목록을 펼쳤지만 개별 서버 버튼을 찾지 못했습니다.");
                    return false;
                }
                string normalizedName = ProtonVpnServerPreference.NormalizeServerDisplayName(selectedName);
                // `Reserve` can fail if another account claimed the same name after the exclusion
                // list was read; the turn is then released in `finally`.
                if (!ProtonVpnServerCoordinator.Reserve(_config.Index, normalizedName))
                {
                    LogPreferredVpnServerSelectionFallback("선택 직전에 다른 계정이 같은 서버를 사용해 다시 검색합니다.");
                    return false;
                }
                ProtonVpnServerCoordinator.ReleaseSelectionTurn();
                // Cleared right after the explicit release so `finally` does not release the turn
                // a second time.
                selectionTurnHeld = false;
                _preferredVpnServerSelected = true;
                _preferredVpnServerSelectionFailureLogged = false;
                // Clearing confirmation and the public IP forces the next VPN check to re-confirm
                // the new route from scratch.
                _hasConfirmedVpn = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = string.IsNullOrWhiteSpace(normalizedName) ? selectedName : normalizedName;
                ResetConnectionMetrics();
                SetConnectionStatus("Proton VPN 연결 중");
                _log("Proton VPN 한국 서버 자동 선택: " + _status.VpnServer + " (다른 계정 서버 " + excludedServers.Count + "개 제외, 남은 후보 " + eligibleCandidates + "개 중 최저 부하" + (string.IsNullOrWhiteSpace(loadDetail) ? "" : " " + loadDetail) + ")");
                await Task.Delay(TimeSpan.FromMilliseconds(500.0), token);
                // The outcome of this 25 s wait is not checked; the method returns true once the
                // server was reserved and clicked.
                await client.WaitForConditionAsync("!!document.querySelector('.connection-status.success')", TimeSpan.FromSeconds(25.0), TimeSpan.FromMilliseconds(150.0), token);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                LogPreferredVpnServerSelectionFallback("오류: " + ex.Message);
                return false;
            }
            finally
            {
                // Any exception from this cleanup, cancellation included, is swallowed so that the
                // selection turn below is still released.
                if (openedPopup && client.IsConnected)
                {
                    try
                    {
                        await client.NavigateAsync("about:blank", token, false);
                        await client.WaitForConditionAsync("location.href === 'about:blank'", TimeSpan.FromSeconds(5.0), TimeSpan.FromMilliseconds(100.0), token);
                    }
                    catch { }
                }
                if (selectionTurnHeld)
                    ProtonVpnServerCoordinator.ReleaseSelectionTurn();
            }
        }

        /// <summary>
        /// Reads the connected Proton server name from the popup, normalized by
        /// `NormalizeServerDisplayName`. It returns "" when the client is missing, when the
        /// logged-in view with a success status and server name is not visible within 8 s, or on
        /// any non-cancellation error.
        /// </summary>
        private async Task<string> TryReadCurrentProtonVpnServerAsync(CdpClient client, CancellationToken token)
        {
            if (client == null || !client.IsConnected) return "";
            string returnUrl = "about:blank";
            bool openedPopup = false;
            try
            {
                string currentUrl = await client.EvaluateStringAsync("String(location.href || '')", token);
                if (!string.IsNullOrWhiteSpace(currentUrl) && currentUrl.IndexOf("chrome-extension://", StringComparison.OrdinalIgnoreCase) != 0)
                    returnUrl = currentUrl;
                await client.NavigateAsync("chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html", token, false);
                openedPopup = true;
                bool ready = await client.WaitForConditionAsync("document.readyState !== 'loading' && !!document.querySelector('#logged-view') && window.getComputedStyle(document.querySelector('#logged-view')).display !== 'none' && !!document.querySelector('.connection-status.success .current-server-name')", TimeSpan.FromSeconds(8.0), TimeSpan.FromMilliseconds(100.0), token);
                if (!ready) return "";
                string serverName = await client.EvaluateStringAsync(@"(function () {
    var status = document.querySelector('.connection-status.success');
    if (!status) return '';
    var name = status.querySelector('.current-server-name');
    return name ? String(name.textContent || '').replace(/\s+/g, ' ').trim() : '';
})()", token);
                return ProtonVpnServerPreference.NormalizeServerDisplayName(serverName);
            }
            catch (OperationCanceledException) { throw; }
            catch { return ""; }
            finally
            {
                if (openedPopup && client.IsConnected)
                {
                    try
                    {
                        // Navigates back to the page that was open before the popup and waits up
                        // to 5 s for it to leave the loading state.
                        await client.NavigateAsync(returnUrl, token, false);
                        await client.WaitForConditionAsync("document.readyState !== 'loading'", TimeSpan.FromSeconds(5.0), TimeSpan.FromMilliseconds(100.0), token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads the connected NordVPN server from the extension page. It opens the page, tries to
        /// activate the VPN tab, waits up to 10 s for a "Seoul #n" or "서울 n" pattern in the body
        /// text, and extracts it. It returns "" on timeout or any non-cancellation error, and
        /// restores the previous non-extension URL afterwards.
        /// </summary>
        private async Task<string> TryReadCurrentNordVpnServerAsync(CdpClient client, CancellationToken token)
        {
            if (client == null || !client.IsConnected) return "";
            string returnUrl = "about:blank";
            bool openedPopup = false;
            try
            {
                string currentUrl = await client.EvaluateStringAsync("String(location.href || '')", token);
                if (!string.IsNullOrWhiteSpace(currentUrl) && currentUrl.IndexOf("chrome-extension://", StringComparison.OrdinalIgnoreCase) != 0)
                    returnUrl = currentUrl;
                await client.NavigateAsync("chrome-extension://fjoaledfpmneenckfbpdfhkmimnjocfa/index.html", token, false);
                openedPopup = true;
                await client.WaitForConditionAsync("document.readyState !== 'loading' && !!document.body", TimeSpan.FromSeconds(6.0), TimeSpan.FromMilliseconds(100.0), token);
                // The script's result is ignored. It makes two passes: the first activates an
                // element whose label or hint is exactly "VPN", the second one starting with
                // "VPN". Containers already tried are remembered in `seen` so the same tab is not
                // activated twice. Activation dispatches pointer and mouse events followed by
                // `click()`.
                await client.EvaluateStringAsync(@"(function(){function visible(n){if(!n)return false;var s=window.getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}function text(n){return String(n&&(n.innerText||n.textContent)||'').replace(/\s+/g,' ').trim();}function hint(n){return (String(n&&n.getAttribute('aria-label')||'')+' '+String(n&&n.getAttribute('title')||'')+' '+String(n&&n.getAttribute('data-testid')||'')).replace(/\s+/g,' ').trim();}function activate(n){var t=n.closest('[role=tab],button,a,[role=button],li')||n;if(!visible(t))return false;try{t.scrollIntoView({block:'center',inline:'center'});}catch(e){}try{t.dispatchEvent(new PointerEvent('pointerdown',{bubbles:true,cancelable:true}));t.dispatchEvent(new MouseEvent('mousedown',{bubbles:true,cancelable:true}));t.dispatchEvent(new MouseEvent('mouseup',{bubbles:true,cancelable:true}));t.dispatchEvent(new MouseEvent('click',{bubbles:true,cancelable:true,view:window}));t.click();return true;}catch(e){try{t.click();return true;}catch(x){return false;}}}var nodes=Array.prototype.slice.call(document.querySelectorAll('[role=tab],button,a,[role=button],[data-testid],nav *'));var seen=[];for(var pass=0;pass<2;pass++){for(var i=0;i<nodes.length;i++){var n=nodes[i];if(!visible(n))continue;var label=text(n),meta=hint(n);var exact=(label==='VPN'||meta==='VPN');var named=/^(?:VPN)(?:\s|$)/i.test(label)||/^(?:VPN)(?:\s|$)/i.test(meta);if((pass===0?!exact:!named))continue;var target=n.closest('[role=tab],button,a,[role=button],li')||n;if(seen.indexOf(target)>=0)continue;seen.push(target);if(activate(n))return 'vpn-tab-clicked';}}return 'vpn-tab-not-found';})()", token);
                bool connected = await client.WaitForConditionAsync("(function(){if(document.readyState==='loading'||!document.body)return false;var text=String(document.body.innerText||document.body.textContent||'');return /(?:Seoul|서울)\\s*#?\\s*\\d{1,4}/i.test(text);})()", TimeSpan.FromSeconds(10.0), TimeSpan.FromMilliseconds(120.0), token);
                if (!connected) return "";
                string bodyText = await client.EvaluateStringAsync("String(document.body && (document.body.innerText || document.body.textContent) || '')", token);
                return ExtractNordVpnConnectedServer(bodyText);
            }
            catch (OperationCanceledException) { throw; }
            catch { return ""; }
            finally
            {
                if (openedPopup && client.IsConnected)
                {
                    try
                    {
                        await client.NavigateAsync(returnUrl, token, false);
                        await client.WaitForConditionAsync("document.readyState !== 'loading'", TimeSpan.FromSeconds(5.0), TimeSpan.FromMilliseconds(100.0), token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the first Seoul match as "Seoul #" plus its digits, or "" when there is none.
        /// Example: "Connected 서울 45" gives "Seoul #45"; null gives "". With no boundary after
        /// `\d{1,4}`, "Seoul #12345" gives "Seoul #1234".
        /// </summary>
        internal static string ExtractNordVpnConnectedServer(string value)
        {
            Match match = Regex.Match(value ?? "", @"(?:Seoul|서울)\s*#?\s*(\d{1,4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success ? "Seoul #" + match.Groups[1].Value : "";
        }

        /// <summary>
        /// Returns true when the displayed server name is not a known server name, or when the
        /// coordinator confirms this account's claim. On a conflict it clears confirmation and
        /// selection, sets the next attempt time to `DateTime.MinValue` so reselection is not
        /// delayed, shows a reselection status, logs once, and returns false.
        /// </summary>
        private bool ConfirmVpnServerAssignmentOrScheduleReselection()
        {
            if (!ProtonVpnServerPreference.IsKnownServerDisplayName(_status.VpnServer)) return true;
            if (ProtonVpnServerCoordinator.Confirm(_config.Index, _status.VpnServer))
            {
                // Re-arms the one-time duplicate log so a later conflict is reported again.
                _duplicateVpnServerReselectionLogged = false;
                return true;
            }
            _hasConfirmedVpn = false;
            _preferredVpnServerSelected = false;
            _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
            _preferredVpnServerSelectionFailureLogged = false;
            _status.VpnServer = "중복 서버 재선택 중";
            SetConnectionStatus("VPN 서버 중복 · 최저 부하 서버 재선택 중");
            if (!_duplicateVpnServerReselectionLogged)
            {
                _log("다른 계정과 동일한 Proton VPN 서버가 감지되어 해당 서버를 제외하고 다시 선택합니다.");
                _duplicateVpnServerReselectionLogged = true;
            }
            return false;
        }

        /// <summary>
        /// Clears VPN and login confirmation, the auto-login attempt flag and browser memory
        /// preparation, and sets `_reconnectAfterInterruption`. After a route change the session
        /// must be re-established from scratch; the message is logged only when non-blank.
        /// </summary>
        private void InvalidateLoginForVpnRouteChange(string message)
        {
            _hasConfirmedVpn = false;
            _hasConfirmedLogin = false;
            _autoLoginAttempted = false;
            _reconnectAfterInterruption = true;
            _browserMemoryPrepared = false;
            _vpnPublicIp = "";
            _status.PublicIp = "-";
            ResetConnectionMetrics();
            if (!string.IsNullOrWhiteSpace(message)) _log(message);
        }

        /// <summary>
        /// Chooses the NordVPN path when the configured provider is Nord, and the Proton path for
        /// every other value.
        /// </summary>
        private Task<bool> EnsureVpnReadyAsync(CancellationToken token, bool showSetupPage)
        {
            return VpnProviderSettings.IsNord(_config.VpnProvider)
                ? EnsureNordVpnReadyAsync(token, showSetupPage)
                : EnsureProtonVpnReadyAsync(token, showSetupPage);
        }

        /// <summary>
        /// Returns true without checks when VPN is disabled. It returns false when there is no
        /// connected client or the NordVPN extension is not installed; in that case it shows the
        /// setup page or logs guidance once. Otherwise it may request a connection, then polls
        /// every 2 s until a deadline: 60 s with the setup page shown, or
        /// `DefaultRoundDurationSeconds` otherwise.
        /// </summary>
        private async Task<bool> EnsureNordVpnReadyAsync(CancellationToken token, bool showSetupPage)
        {
            if (!_config.VpnEnabled)
            {
                _hasConfirmedVpn = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "-";
                ResetConnectionMetrics();
                return true;
            }
            CdpClient client = _client;
            if (client == null || !client.IsConnected)
            {
                _hasConfirmedVpn = false;
                ResetConnectionMetrics();
                return false;
            }
            if (!ChromeLauncher.IsNordVpnExtensionInstalled(_config.ChromeProfileFolder))
            {
                _hasConfirmedVpn = false;
                _hasConfirmedLogin = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "-";
                ResetConnectionMetrics();
                SetConnectionStatus("NordVPN 설치 필요");
                if (showSetupPage) await ShowNordVpnSetupAsync(client, token);
                else if (!_vpnSetupGuidanceLogged)
                {
                    _log("NordVPN 확장 프로그램이 설치되지 않았습니다. [선택 계정 로그인]을 눌러 설치를 진행해 주세요.");
                    _vpnSetupGuidanceLogged = true;
                }
                return false;
            }
            // A connection is requested only when the VPN is not yet confirmed; the polling below
            // runs whether or not the request succeeded.
            if (!_hasConfirmedVpn)
            {
                bool started = await TryStartNordVpnConnectionAsync(client, token);
                if (started) SetConnectionStatus("NordVPN 자동 연결 요청됨");
            }
            try
            {
                SetConnectionStatus("NordVPN 연결 확인 중");
                string observedVpnIp = "";
                int vpnConfirmations = 0;
                int hostMatchingAttempts = 0;
                DateTime attemptStarted = DateTime.UtcNow;
                DateTime deadlineUtc = attemptStarted.AddSeconds(showSetupPage ? 60.0 : DefaultRoundDurationSeconds);
                while (DateTime.UtcNow < deadlineUtc)
                {
                    string hostPublicIp = await PublicIpProbe.GetHostPublicIpAsync(token);
                    string browserPublicIp = await ReadNordExtensionRoutedPublicIpAsync(client, token);
                    // Confirmation needs two polls in a row that return the same VPN browser IP.
                    // Example: A then A confirms; A then B restarts the streak at 1 for B.
                    if (PublicIpProbe.IsVpnAddress(hostPublicIp, browserPublicIp))
                    {
                        vpnConfirmations = string.Equals(observedVpnIp, browserPublicIp, StringComparison.OrdinalIgnoreCase)
                            ? vpnConfirmations + 1
                            : 1;
                        observedVpnIp = browserPublicIp;
                        if (vpnConfirmations >= 2)
                        {
                            // Metrics are reset and the success is logged only when the confirmed
                            // IP differs from the previously stored one.
                            bool changed = !string.Equals(_vpnPublicIp, browserPublicIp, StringComparison.OrdinalIgnoreCase);
                            if (changed) ResetConnectionMetrics();
                            _hasConfirmedVpn = true;
                            _vpnPublicIp = browserPublicIp;
                            _status.PublicIp = browserPublicIp;
                            string currentServer = await TryReadCurrentNordVpnServerAsync(client, token);
                            _status.VpnServer = string.IsNullOrWhiteSpace(currentServer) ? "서버 번호 확인 중" : currentServer;
                            _vpnSetupGuidanceLogged = false;
                            // Background mode and window visibility are applied only after the
                            // route is confirmed.
                            ChromeLauncher.SetPortBackgroundMode(_config.DebugPort, _config.BackgroundMode);
                            await client.SetWindowVisibilityAsync(!_config.BackgroundMode, token, true);
                            SetConnectionStatus("NordVPN 확인됨");
                            if (changed) _log("NordVPN 브라우저 연결을 확인했습니다. 공인 IP: " + browserPublicIp);
                            await RefreshConnectionMetricsAsync(token, true);
                            return true;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(hostPublicIp) && !string.IsNullOrWhiteSpace(browserPublicIp))
                    {
                        hostMatchingAttempts++;
                        vpnConfirmations = 0;
                        observedVpnIp = "";
                    }
                    await Task.Delay(TimeSpan.FromSeconds(2.0), token);
                }
                _hasConfirmedVpn = false;
                _hasConfirmedLogin = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "확인 필요";
                ResetConnectionMetrics();
                // Two or more host-matching polls lead to a setup-needed message; fewer lead to a
                // retry message. The log is written once until a later success clears
                // `_vpnSetupGuidanceLogged`.
                SetConnectionStatus(hostMatchingAttempts >= 2 ? "NordVPN 설정 필요" : "NordVPN 확인 재시도 중");
                if (!_vpnSetupGuidanceLogged)
                {
                    _log(hostMatchingAttempts >= 2
                        ? "NordVPN 연결을 확인하지 못했습니다. 이 계정 브라우저에서 전용 IP 또는 사용할 서버에 연결한 뒤 다시 시도해 주세요."
                        : "NordVPN 공인 IP 확인이 지연되어 잠시 후 자동으로 다시 시도합니다.");
                    _vpnSetupGuidanceLogged = true;
                }
                return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Unlike the timeout path, this path keeps `_vpnPublicIp` and `PublicIp` and only
                // clears the confirmation flags.
                _hasConfirmedVpn = false;
                _hasConfirmedLogin = false;
                _status.VpnServer = "확인 지연";
                SetConnectionStatus("NordVPN 확인 지연");
                if (!_vpnSetupGuidanceLogged)
                {
                    _log("NordVPN 연결 확인이 지연되어 잠시 후 자동으로 다시 시도합니다: " + ex.Message);
                    _vpnSetupGuidanceLogged = true;
                }
                return false;
            }
        }
    }
}
