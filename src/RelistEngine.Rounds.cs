/*
 * Runs one hourly relist round in a browser session reached through _client, and reads the seller
 * listing pages that feed it. RunRoundAsync keeps asking FindLastEligibleCandidateAsync for the
 * bottom row of the highest populated page that it has not yet handled, relists that item, and
 * records each success in _state and in the status. Listing reads inject JavaScript that scrapes
 * table rows into JSON. ObservePurchaseApplicationCountAsync then watches the on-sale count and
 * the pending purchase links, and raises the purchase-application and trade-completion callbacks.
 * Some failure messages put the engine into a VPN or login reconnect by resetting shared flags and
 * throwing. The public premium helpers search for a game, detect the premium listing page and tick
 * its filter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Returns the script's status string: 'submitted', 'search-box-not-found' or
        /// 'search-submit-not-found'. Callers compare strings, so the script and its callers must
        /// use the same texts.
        /// </summary>
        private async Task<string> SubmitPublicPremiumGameSearchAsync(
            CancellationToken token)
        {
            // The script first picks a visible search or text input whose name, id, placeholder or
            // class hints at search, and otherwise takes the first visible input. It fires input
            // and change events so page scripts see the fixed keyword. It then submits through the
            // form's first button, requestSubmit or submit; only when there is no form does it
            // click a visible control labelled search.
            return await _client.EvaluateStringAsync(@"(function () {
  function visible(node) { if (!node) return false; var s=window.getComputedStyle(node); return s.display!=='none' && s.visibility!=='hidden' && node.getClientRects().length>0; }
  function fire(node,type) { var e=document.createEvent('HTMLEvents'); e.initEvent(type,true,false); node.dispatchEvent(e); }
  var inputs=Array.prototype.slice.call(document.querySelectorAll('input[type=search], input[type=text]')), search=null;
  for(var i=0;i<inputs.length;i++){ var h=String(inputs[i].name||'')+' '+String(inputs[i].id||'')+' '+String(inputs[i].placeholder||'')+' '+String(inputs[i].className||''); if(visible(inputs[i])&&/search|keyword|query|검색/i.test(h)){search=inputs[i];break;} }
  if(!search){ for(var j=0;j<inputs.length;j++){if(visible(inputs[j])){search=inputs[j];break;}} }
  if(!search)return 'search-box-not-found'; search.focus();search.value='아이온2';fire(search,'input');fire(search,'change');
  var form=search.closest('form'); if(form){var submit=form.querySelector('button[type=submit], input[type=submit], button, input[type=button]');if(submit){submit.click();return 'submitted';}if(typeof form.requestSubmit==='function'){form.requestSubmit();return 'submitted';}form.submit();return 'submitted';}
  var controls=Array.prototype.slice.call(document.querySelectorAll('button, a, [role=button], input[type=button], input[type=submit]'));for(var k=0;k<controls.length;k++){if(visible(controls[k])&&/검색|search/i.test(String(controls[k].innerText||controls[k].textContent||controls[k].value||''))){controls[k].click();return 'submitted';}}return 'search-submit-not-found';
})()", token);
        }
        /// <summary>
        /// True only when some element's whitespace-collapsed text equals the premium-products
        /// heading exactly; a longer text that contains the heading does not count.
        /// </summary>
        private async Task<bool> IsPublicPremiumListingPageOpenAsync(
            CancellationToken token)
        {
            // The ordinal case-insensitive compare against "true" turns any other result,
            // including null, into false.
            return string.Equals(await _client.EvaluateStringAsync(
                @"(function () { var nodes=Array.prototype.slice.call(document.querySelectorAll('h1,h2,h3,h4,strong,b,div,span,p')); for(var i=0;i<nodes.length;i++){var text=String(nodes[i].innerText||nodes[i].textContent||'').replace(/\s+/g,' ').trim();if(text==='프리미엄 상품')return 'true';}return 'false'; })()",
                token), "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns 'already-enabled' without clicking when the input is already checked, because a
        /// click would toggle a checkbox off. Returns 'enabled' after one click, or
        /// 'premium-filter-not-found'.
        /// </summary>
        private async Task<string> EnablePublicPremiumFilterAsync(
            CancellationToken token)
        {
            // Labels are tried first, through a nested input or the input named by the label's
            // htmlFor. Only then are bare visible checkboxes or radios whose name, id or class
            // mentions premium considered.
            return await _client.EvaluateStringAsync(@"(function () {
  function textOf(node) { return String(node && (node.innerText || node.textContent || node.value) || '').replace(/\s+/g, ' ').trim(); }
  function visible(node) { if (!node) return false; var style = window.getComputedStyle(node); return style.display !== 'none' && style.visibility !== 'hidden' && node.getClientRects().length > 0; }
  var labels = Array.prototype.slice.call(document.querySelectorAll('label'));
  for (var i = 0; i < labels.length; i++) {
    if (!visible(labels[i]) || textOf(labels[i]).indexOf('프리미엄') < 0) continue;
    var input = labels[i].querySelector('input[type=checkbox], input[type=radio]') || (labels[i].htmlFor ? document.getElementById(labels[i].htmlFor) : null);
    if (input && (input.type === 'checkbox' || input.type === 'radio')) { if (input.checked) return 'already-enabled'; input.click(); return 'enabled'; }
  }
  var inputs = Array.prototype.slice.call(document.querySelectorAll('input[type=checkbox], input[type=radio]'));
  for (var j = 0; j < inputs.length; j++) {
    var hint = String(inputs[j].name || '') + ' ' + String(inputs[j].id || '') + ' ' + String(inputs[j].className || '');
    if (/premium|프리미엄/i.test(hint) && visible(inputs[j])) { if (inputs[j].checked) return 'already-enabled'; inputs[j].click(); return 'enabled'; }
  }
  return 'premium-filter-not-found';
})()", token);
        }
        /// <summary>
        /// Decides whether a failed relist needs a session reconnect: either a per-server
        /// listing-count limit notice or a relist completion response timeout. Any other message
        /// returns false.
        /// </summary>
        private static bool ShouldReconnectAfterRelistFailure(string message)
        {
            // All whitespace is removed first so the phrases match however the site spaces or
            // wraps them. A null message becomes empty and gives false.
            string normalized = Regex.Replace(
                message ?? "",
                @"\s+",
                "",
                RegexOptions.CultureInvariant);
            // These are the two wordings of the listing-count limit notice, checked as ordinal
            // substrings of the squeezed text.
            if (normalized.IndexOf(
                "해당서버에등록할수있는물품개수가초과",
                StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf(
                "등록가능물품개수가초과",
                StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            // These are the two wordings of the completion response timeout.
            return normalized.IndexOf(
                "완료응답시간이초과",
                StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf(
                "재등록완료응답시간",
                StringComparison.Ordinal) >= 0;
        }
        /// <summary>
        /// Resets connection state after a reconnect-worthy relist failure. RunRoundAsync then
        /// throws to leave the round, so the reconnect happens outside it.
        /// </summary>
        private void RequestReconnectAfterRelistCompletionTimeout(
            Candidate candidate)
        {
            // The server label appears only in the messages; a null candidate gets a placeholder
            // label instead of throwing.
            string server = candidate == null
                ? "서버 미확인"
                : NormalizeServer(candidate.Server);
            // With VPN enabled, both the VPN route and the login are reset. Without VPN, only the
            // login flags are cleared and the message is logged directly.
            if (_config.VpnEnabled)
            {
                // The message passed on includes the server label.
                // InvalidateLoginForVpnRouteChange handles it in place of the _log call used in
                // the non-VPN branch.
                InvalidateLoginForVpnRouteChange(
                    "재등록 응답 지연 또는 서버 등록 한도 안내가 발생해 " +
                    "VPN 재연결과 로그인 재접속을 시작합니다: " + server);
                // A timeout can happen after the server changed the item, or
                // after an unknown VPN-internal route change, so deliberately
                // retrigger the saved-route timing measurement.
                _preferredVpnServerSelected = false;
                // MinValue makes the next preferred-server selection attempt due at once instead
                // of waiting for a scheduled time.
                _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
                // Lets a new selection failure be logged again after this reconnect.
                _preferredVpnServerSelectionFailureLogged = false;
                _status.VpnServer = "재연결 중";
                _status.RunState = "재등록 응답 지연 · VPN 재접속 중";
            }
            else
            {
                // Clearing both login flags lets the login check and the automatic login run again
                // from the start.
                _hasConfirmedLogin = false;
                _autoLoginAttempted = false;
                _reconnectAfterInterruption = true;
                // _browserMemoryPrepared is cleared so the browser memory preparation step runs
                // again after reconnecting.
                _browserMemoryPrepared = false;
                _status.RunState = "재등록 응답 지연 · 로그인 재접속 중";
                _log(
                    "재등록 응답 지연 또는 서버 등록 한도 안내가 발생해 " +
                    "로그인 세션을 다시 연결합니다: " + server);
            }
            // Both branches clear this flag, so a fresh inventory scan follows the reconnect.
            _initialInventoryScanned = false;
            PublishStatus();
        }
        /// <summary>
        /// Returns only the relists that succeeded during this call. Items already stored for
        /// roundKey by an earlier, interrupted call are not counted. The first ten characters of
        /// roundKey are read as the Korea-time hour stamp yyyyMMddHH.
        /// </summary>
        private async Task<int> RunRoundAsync(string roundKey, int roundIndex, CancellationToken token)
        {
            // The counter is raised on entry and lowered in finally, so it stays balanced when the
            // round throws for a reconnect or a cancellation.
            Interlocked.Increment(ref _relistRoundInProgress);
            // Reset here so that the early return below reacts only to a yield requested during
            // this round.
            _autoPremiumBoundaryYieldRequested = false;
            try
            {
                List<string> processed;
                // The processed list lives in _state. A round resumed after a reconnect or restart
                // therefore skips ids it already relisted.
                if (!_state.RoundItems.TryGetValue(roundKey, out processed))
                {
                    processed = new List<string>();
                    _state.RoundItems[roundKey] = processed;
                }

                // An ordinal hash set copy gives fast lookups. The set and the list must both be
                // updated on each success.
                HashSet<string> processedSet = new HashSet<string>(processed, StringComparer.Ordinal);
                // Failures are kept only for this call and are not saved. A later call for the
                // same roundKey tries those items again.
                HashSet<string> failedSet = new HashSet<string>(StringComparer.Ordinal);
                // Starts from earlier progress, so the completion log shows the whole round. For
                // example, 3 items from an earlier call plus 2 now logs 5, while the method
                // returns 2.
                int roundSuccess = processedSet.Count;
                int newSuccessCount = 0;
                bool roundStartLogged = false;
                int safetyCount = 0;
                // A key shorter than ten characters falls back to the current hour, so the
                // hour-change check below still has a value to compare against.
                string expectedHour = roundKey.Length >= 10 ? roundKey.Substring(0, 10) : KoreaNow().ToString("yyyyMMddHH");

                // The cap of 250 counts every candidate tried, failures included. It stops endless
                // rescans if the page keeps offering new ids.
                while (!token.IsCancellationRequested && safetyCount < 250)
                {
                    // Checked at the start and end of each iteration, so a memory restart
                    // interrupts between items and never in the middle of a relist.
                    ThrowIfProactiveMemoryRestartRequested();
                    // When the Korea hour no longer matches expectedHour, the round stops.
                    // Unprocessed items are left for the next hour's roundKey.
                    if (!string.Equals(KoreaNow().ToString("yyyyMMddHH"), expectedHour, StringComparison.Ordinal))
                    {
                        _log("정각이 되어 이전 시간 회차를 종료합니다.");
                        break;
                    }

                    safetyCount++;
                    // The listing pages are read again on every iteration, so each candidate
                    // reflects the page after the previous relist.
                    Candidate candidate = await FindLastEligibleCandidateAsync(processedSet, failedSet, token);
                    // Null means no page offers an eligible item; the round continues to the audit
                    // and completion steps.
                    if (candidate == null)
                    {
                        break;
                    }

                    // The start message is logged once, and only after a candidate is found, so
                    // empty rounds produce no log.
                    if (!roundStartLogged)
                    {
                        roundStartLogged = true;
                        _log((roundIndex + 1).ToString() + "회차를 고속 처리로 시작합니다.");
                    }

                    // The count is read before relisting; the success log below turns it into the
                    // "n/target" figure.
                    int currentCount = GetItemCount(candidate.Id);
                    RelistResult result = await RelistOneAsync(candidate, token);
                    // A temporary server-unavailable notice gets exactly one retry after 120 ms.
                    // If the retry fails the same way, the item is skipped in the failure branch
                    // below.
                    if (!result.Success &&
                        IsTemporaryServerRegistrationUnavailableMessage(result.Message))
                    {
                        _log("서버 등록 처리 대기 안내: " + candidate.Server +
                        " / 팝업을 닫고 같은 글을 바로 다시 시도합니다.");
                        await Task.Delay(TimeSpan.FromMilliseconds(120.0), token);
                        result = await RelistOneAsync(candidate, token);
                    }

                    // Checked after any retry. NextRoundTicks is set to now and saved so the round
                    // is due again at once after the reconnect, and the saved processed list keeps
                    // its progress.
                    if (!result.Success && ShouldReconnectAfterRelistFailure(result.Message))
                    {
                        RequestReconnectAfterRelistCompletionTimeout(candidate);
                        _state.NextRoundTicks = KoreaNow().Ticks;
                        _stateStore.Save(_state);
                        // The exception type tells the caller which reconnect to run: VPN plus
                        // login, or login only.
                        if (_config.VpnEnabled)
                        {
                            throw new VpnReconnectRequiredException();
                        }
                        throw new LoginRequiredException();
                    }

                    if (result.Success)
                    {
                        // The hourly target is read before the counters change, for the log
                        // message below.
                        int hourlyTarget = GetHourlyTargetForServer(candidate.Server);
                        IncrementItemCount(candidate.Id);
                        UpdateSiteRemainingAttempts(candidate.Id, result.Message);
                        RecordSuccessfulRelistAfterUnhide(candidate.Id, candidate.Server);
                        IncrementServerCount(candidate.Server, false);
                        // Both the set and the saved list get the id, so the item is excluded from
                        // later scans in this call and after a restart.
                        processedSet.Add(candidate.Id);
                        processed.Add(candidate.Id);
                        roundSuccess++;
                        newSuccessCount++;
                        // Each success is checkpointed with false; the end-of-round paths below
                        // use SaveStateCheckpoint(true).
                        SaveStateCheckpoint(false);
                        RefreshSuccessStatus();
                        RequestInventoryStatusRefresh(false);
                        PublishProgressStatus(false);
                        // The figure is capped at the target. For example, count 4 and target 3
                        // prints 3/3.
                        _log("재등록 성공: " + candidate.Name + " (글 " +
                            Math.Min(hourlyTarget, currentCount + 1).ToString() + "/" +
                            hourlyTarget.ToString() + ")");
                    }
                    else
                    {
                        // Failed ids are skipped for the rest of this call, so one broken listing
                        // cannot consume the 250-iteration cap.
                        failedSet.Add(candidate.Id);
                        // This is reached only when the immediate retry above also got the
                        // temporary notice.
                        if (IsTemporaryServerRegistrationUnavailableMessage(result.Message))
                        {
                            _log("서버 등록 처리 대기: " + candidate.Server +
                                " / 즉시 재시도 후에도 등록할 수 없어 이번 회차만 건너뜁니다.");
                        }
                        else if (!HandleRegistrationLimitExceeded(candidate.Id, candidate.Server, result.Message))
                        {
                            // Reached only when HandleRegistrationLimitExceeded returned false.
                            // Hidden listings are logged as excluded rather than as failures.
                            if (result.Hidden)
                            {
                                _log("숨김 글 제외: " + candidate.Name);
                            }
                            else
                            {
                                _log("재등록 실패: " + candidate.Name + " / " + result.Message);
                            }
                        }
                    }

                    // An optional pause between items; it uses the round's token, so cancellation
                    // also cuts the wait short.
                    if (InterItemDelayMilliseconds > 0)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(InterItemDelayMilliseconds), token);
                    }

                    // On every 20th iteration the connection metrics are refreshed. With VPN, an
                    // unconfirmed VPN or a requested latency reselection saves state and throws so
                    // the caller reconnects mid-round.
                    if (safetyCount % 20 == 0)
                    {
                        await RefreshConnectionMetricsAsync(token, false);
                        if (_config.VpnEnabled)
                        {
                            if (!_hasConfirmedVpn || _vpnLatencyReselectionRequested)
                            {
                                _stateStore.Save(_state);
                                throw new VpnReconnectRequiredException();
                            }
                        }
                    }

                    // When an automatic premium boundary check is due, the round yields. The flag
                    // routes it to the early return below instead of the completion path.
                    if (IsAutoPremiumBoundaryCheckDue(DateTime.UtcNow))
                    {
                        _autoPremiumBoundaryYieldRequested = true;
                        break;
                    }

                    ThrowIfProactiveMemoryRestartRequested();
                }

                // The yield path saves and publishes but skips the audit, missing-product recovery
                // and completion. roundKey stays open, so a later call resumes it with the saved
                // processed list.
                if (_autoPremiumBoundaryYieldRequested)
                {
                    SaveStateCheckpoint(true);
                    FlushPendingInventoryStatusRefresh();
                    RefreshSuccessStatus();
                    PublishProgressStatus(true);
                    return newSuccessCount;
                }

                // The audit and recovery run only if the hour has not changed; after an hour
                // change the round is simply marked complete.
                if (string.Equals(KoreaNow().ToString("yyyyMMddHH"), expectedHour, StringComparison.Ordinal))
                {
                    // The second argument is false only in high-performance mode after at least
                    // one new success this call; in every other case it is true.
                    await EnsureInventoryAuditAsync(token,
                        !_config.HighPerformanceMode || newSuccessCount == 0);
                    // Short-circuiting means recovery is attempted only when ReportedMissing has
                    // entries.
                    if (_state.ReportedMissing.Count > 0 && await TryRecoverOneMissingProductAsync(token))
                    {
                        // Recover at most one item per round boundary. Otherwise
                        // a long audit of missing products can delay the next
                        // scheduled hourly target during the current wall-clock hour.
                        _state.NextRoundTicks = KoreaNow().Ticks;
                        _stateStore.Save(_state);
                        // This return skips adding roundKey to CompletedRounds, leaving the round
                        // open with NextRoundTicks at the current time.
                        return newSuccessCount;
                    }
                }

                // The guard keeps CompletedRounds free of duplicates when the same key completes
                // again after a resumed run.
                if (!_state.CompletedRounds.Contains(roundKey))
                {
                    _state.CompletedRounds.Add(roundKey);
                }
                // The final checkpoint is saved with true, and pending inventory refreshes are
                // flushed before the status is published.
                SaveStateCheckpoint(true);
                FlushPendingInventoryStatusRefresh();
                RefreshSuccessStatus();
                PublishProgressStatus(true);
                // The completion message is logged only if the start message was, so the two
                // messages always appear as a pair.
                if (roundStartLogged)
                {
                    _log((roundIndex + 1).ToString() + "회차 완료: " + roundSuccess.ToString() + "개 처리");
                }
                return newSuccessCount;
            }
            finally
            {
                // Runs on every exit, including the reconnect throws, so the in-progress counter
                // cannot stay raised.
                Interlocked.Decrement(ref _relistRoundInProgress);
            }
        }

        /// <summary>
        /// Walks from the cached last page down to page 1, and within each page from the bottom row
        /// up. It returns the first row that is visible, relistable, managed in the current mode,
        /// not yet processed or failed this round, and still has remaining attempts. It returns
        /// null after checking every page. A page that reports a logged-out state throws
        /// LoginRequiredException.
        /// </summary>
        private async Task<Candidate> FindLastEligibleCandidateAsync(
            HashSet<string> processedThisRound,
            HashSet<string> failedThisRound,
            CancellationToken token)
        {
            // The inventory audit already discovers the last populated listing
            // page. Reuse that observation for ordinary relist rounds instead
            // of issuing another "last page" command before every interval.
            int lastPage = Math.Max(
                1,
                Math.Min(MaximumListingScanPages, _lastKnownListingPage));
            // lastPage is the cached _lastKnownListingPage clamped to 1..MaximumListingScanPages,
            // so 0 becomes 1. The flag lets the first non-empty page met while walking down lower
            // the cache when trailing pages have emptied. The cache cannot grow here, since the
            // scan never starts above lastPage.
            bool highestPopulatedPageFound = false;
            for (int page = lastPage; page >= 1; page--)
            {
                PageItems pageItems = await ReadRelistCandidatePageAsync(page, token);
                // The login check runs on every page read, so a session that drops mid-scan ends
                // the round through the caller's login handling.
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                if (!highestPopulatedPageFound && pageItems.Items.Count > 0)
                {
                    _lastKnownListingPage = page;
                    highestPopulatedPageFound = true;
                }
                // Scanning rows from the end picks the lowest row on the page before rows above
                // it.
                for (int i = pageItems.Items.Count - 1; i >= 0; i--)
                {
                    ListingItem item = pageItems.Items[i];
                    // The cheap flag tests come first, so the mode, set and remaining-attempt
                    // lookups run only for visible, relistable rows.
                    if (!item.Hidden && item.CanRelist &&
                        IsManagedListingForCurrentMode(item.Id, item.Server) &&
                        !processedThisRound.Contains(item.Id) &&
                        !failedThisRound.Contains(item.Id) &&
                        GetItemRemainingAttempts(item.Id) > 0)
                    {
                        // The candidate records the page it was found on and is marked
                        // ListingPageReady, since the browser was just navigated to that page.
                        return new Candidate
                        {
                            Id = item.Id,
                            Game = item.Game,
                            GameCode = item.GameCode,
                            Goods = item.goods,
                            Name = item.Name,
                            Title = item.Title,
                            Server = item.Server,
                            Page = page,
                            ListingPageReady = true
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Performs a fuller read than ReadRelistCandidatePageAsync. It also captures the title,
        /// the relist onclick, the title link, the raw row count and premium usage, can force a
        /// reload, and can skip the marketplace filter.
        /// </summary>
        private async Task<PageItems> ReadPageItemsAsync(
            int page,
            CancellationToken token,
            bool forceReload = false,
            bool filterConfiguredMarketplace = true)
        {
            // The page is loaded before evaluating, so the script reads that page's table.
            await NavigateToListingPageAsync(page, token, forceReload);
            // loggedIn means any logout control exists. activeSaleCount is the number after an
            // on-sale label in the first short text of 80 characters or less, with commas removed,
            // so "(1,234)" gives 1234; it is -1 when none is found. Only table rows containing a
            // check[] checkbox become items, with the checkbox value as id. Server comes from the
            // first cell's first p element, and game is that cell without p elements, or the name
            // minus the server.
            string json = await _client.EvaluateStringAsync(
                @"
(function () {
    function readActiveSaleCount() {
        var nodes = Array.prototype.slice.call(document.querySelectorAll('a, button, li, dt, dd, span, strong, em'));
        for (var i = 0; i < nodes.length; i++) {
            var text = String(nodes[i].innerText || nodes[i].textContent || '').replace(/\s+/g, ' ').trim();
            if (text.length === 0 || text.length > 80 || !/판매\s*중(?:인\s*물품)?/.test(text)) continue;
            var match = text.match(/판매\s*중(?:인\s*물품)?\s*[\(\[\:]?\s*([0-9][0-9,]*)/);
            if (!match) continue;
            var count = parseInt(match[1].replace(/,/g, ''), 10);
            if (isFinite(count) && count >= 0) return count;
        }
        return -1;
    }
    function marketMeta(row, text) {
        var html = String(row.innerHTML || '');
        var meta = text + ' ' + html;
        var goods = '';
        if (/(?:user_goods|search_goods|data-goods)[^a-z0-9]{0,8}money/i.test(meta) || /게임머니/.test(text)) goods = 'money';
        else if (/(?:user_goods|search_goods|data-goods)[^a-z0-9]{0,8}item/i.test(meta) || /(?:^|\s)아이템(?:\s|$)/.test(text)) goods = 'item';
        else if (/(?:user_goods|search_goods|data-goods)[^a-z0-9]{0,8}etc/i.test(meta) || /(?:^|\s)기타(?:\s|$)/.test(text)) goods = 'etc';
        var codeMatch = meta.match(/(?:game_code|search_game|data-game(?:-code)?)[^0-9]{0,12}([0-9]{2,16})/i);
        return { goods: goods, gameCode: codeMatch ? codeMatch[1] : '' };
    }
    var result = {
        loggedIn: !!document.querySelector('a[href*=""logout""], [onclick*=""logout""], [data-action*=""logout""], [data-logout]'),
        activeSaleCount: readActiveSaleCount(),
        items: []
    };
    var rows = Array.prototype.slice.call(document.querySelectorAll('table tr'));
    rows.forEach(function (row) {
        var input = row.querySelector('input[name=""check[]""]');
        if (!input) return;
        var text = (row.innerText || row.textContent || '').replace(/\s+/g, ' ').trim();
        var titleLink = row.querySelector('a[href*=""sell_regist_view.html?id=""]');
        var title = titleLink ? String(titleLink.getAttribute('title') || titleLink.innerText || titleLink.textContent || '').replace(/\s+/g, ' ').trim() : '';
        var gameCell = row.querySelector('td:first-child');
        var name = gameCell ? (gameCell.innerText || gameCell.textContent || '').replace(/\s+/g, ' ').trim() : input.value;
        var serverNode = gameCell ? gameCell.querySelector('p') : null;
        var server = serverNode ? (serverNode.innerText || serverNode.textContent || '').replace(/\s+/g, ' ').trim() : name;
        var game = '';
        if (gameCell) {
            var gameClone = gameCell.cloneNode(true);
            var serverNodes = Array.prototype.slice.call(gameClone.querySelectorAll('p'));
            for (var n = 0; n < serverNodes.length; n++) {
                if (serverNodes[n].parentNode) serverNodes[n].parentNode.removeChild(serverNodes[n]);
            }
            game = (gameClone.innerText || gameClone.textContent || '').replace(/\s+/g, ' ').trim();
        }
        if (!game && server && name.indexOf(server) >= 0) {
            game = name.replace(server, '').replace(/\s+/g, ' ').trim();
        }
        var market = marketMeta(row, text);
        var relist = row.querySelector('a.list_icon.reregist');
        result.items.push({
            id: String(input.value || ''),
            name: name,
            game: game,
            gameCode: market.gameCode,
            goods: market.goods,
            title: title,
            server: server,
            hidden: text.indexOf('숨김상태') >= 0,
            canRelist: !!relist,
            onclick: relist ? String(relist.getAttribute('onclick') || '') : '',
            titleHref: titleLink ? String(titleLink.getAttribute('href') || '') : ''
        });
    });
    return JSON.stringify(result);
})()",
                token);
            // An empty or whitespace result cannot be parsed into items, so it throws instead of
            // returning an empty page.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("판매 글 목록을 읽지 못했습니다.");
            }
            PageItems result = PageItems.FromJson(json);
            // RawItemCount is set before filtering, so it keeps the number of scraped rows even
            // after the marketplace filter removes some.
            result.RawItemCount = result.Items.Count;
            // Purchase observation uses the page-wide active sale count, not the filtered items.
            await ObservePurchaseApplicationCountAsync(result, token);
            if (filterConfiguredMarketplace)
            {
                FilterPageItemsForConfiguredMarketplace(result);
            }
            // Premium usage is read after filtering, so only the kept items receive flags.
            await PopulatePremiumUsageAsync(result, token);
            return result;
        }

        /// <summary>
        /// A second script maps each row's checkbox value to whether premium appears to be in use.
        /// Only items present in that map get premiumKnown and premium set; every other item keeps
        /// its current values. An empty result leaves all items unchanged.
        /// </summary>
        private async Task PopulatePremiumUsageAsync(
            PageItems pageItems,
            CancellationToken token)
        {
            // A null or empty page skips the extra script round trip.
            if (pageItems == null || pageItems.Items.Count == 0)
            {
                return;
            }
            try
            {
                // A row counts as premium when its text contains a usage phrase, or when a visible
                // marked node shows premium. Such a node must not sit inside a premium
                // registration or purchase action, and must have a truthy data-premium, a
                // premium_on or icon-premium style class, id or src, or an exact premium label on
                // an image, a badge or a non-control node. Excluding registration actions keeps a
                // buy-premium button from reading as premium in use.
                string json = await _client.EvaluateStringAsync(
                    @"
(function () {
    function visible(node) {
        if (!node) return false;
        var style = window.getComputedStyle(node);
        return style.display !== 'none' && style.visibility !== 'hidden' && node.getClientRects().length > 0;
    }
    function clean(value) {
        return String(value || '').replace(/\s+/g, ' ').trim();
    }
    function isRegistrationAction(node) {
        var action = node ? (node.closest('a,button,input,[role=""button""]') || node) : null;
        var value = clean((action && (action.innerText || action.textContent || action.value)) || '') + ' '
            + clean(action && action.getAttribute('href')) + ' '
            + clean(action && action.getAttribute('onclick')) + ' '
            + clean(action && action.getAttribute('data-action'));
        return /(?:프리미엄\s*(?:등록|신청|구매|추가)|premium[^ ]*(?:reg|apply|buy|add))/i.test(value);
    }
    function hasPremium(row) {
        var rowText = clean(row.innerText || row.textContent || '');
        if (/(?:프리미엄\s*(?:사용|이용|적용|등록)\s*(?:중|완료)|(?:사용|이용|적용)\s*중인\s*프리미엄)/.test(rowText)) return true;
        var nodes = row.querySelectorAll('[data-premium],[data-service],[class*=""premium""],[id*=""premium""],img[src*=""premium""],img[alt*=""프리미엄""],[title*=""프리미엄""]');
        for (var i = 0; i < nodes.length; i++) {
            var node = nodes[i];
            if (!visible(node) || isRegistrationAction(node)) continue;
            var dataValue = clean(node.getAttribute('data-premium')).toLowerCase();
            if (/^(?:y|yes|true|1|on|active|used)$/.test(dataValue)) return true;
            var meta = (clean(node.className) + ' ' + clean(node.id) + ' ' + clean(node.getAttribute('data-service')) + ' ' + clean(node.getAttribute('src'))).toLowerCase();
            if (/premium[_-]?(?:on|active|used|apply|ing|badge|icon)|(?:badge|icon)[_-]?premium/.test(meta)) return true;
            var label = clean(node.innerText || node.textContent || node.getAttribute('alt') || node.getAttribute('title'));
            if (label === '프리미엄' && (!node.closest('a,button,input,[role=""button""]') || node.tagName === 'IMG' || /badge|icon/i.test(meta))) return true;
        }
        return false;
    }
    var result = {};
    var rows = Array.prototype.slice.call(document.querySelectorAll('table tr'));
    for (var i = 0; i < rows.length; i++) {
        var input = rows[i].querySelector('input[name=""check[]""]');
        if (!input) continue;
        result[String(input.value || '')] = hasPremium(rows[i]);
    }
    return JSON.stringify(result);
})()",
                    token);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }
                // The script returns a JSON object keyed by id, which JavaScriptSerializer turns
                // into the id-to-bool map.
                Dictionary<string, bool> usageByItem =
                    new JavaScriptSerializer().Deserialize<
                        Dictionary<string, bool>>(json);
                if (usageByItem == null)
                {
                    return;
                }
                for (int i = 0; i < pageItems.Items.Count; i++)
                {
                    ListingItem item = pageItems.Items[i];
                    bool premium;
                    // Rows missing from the map, for example when ids differ, keep their earlier
                    // premium state.
                    if (usageByItem.TryGetValue(item.Id, out premium))
                    {
                        item.premiumKnown = true;
                        item.premium = premium;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation still propagates; only other errors are swallowed, as the comment
                // below explains.
                throw;
            }
            catch
            {
                // A missing premium column can occur after a browser restart,
                // a page-layout correction, or while another browser command is
                // still settling.  Preserve the positional fallback instead of
                // dropping an observed listing and blocking included relist.
            }
        }

        /// <summary>
        /// Writes the item's premium observation into _state.KnownItemPremiumUsage, keyed by id.
        /// Items whose premium state is unknown, and items without an id, are ignored.
        /// </summary>
        private void UpdateKnownPremiumUsage(ListingItem item)
        {
            if (item == null || !item.PremiumKnown || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }
            bool existing;
            if (item.Hidden && !item.Premium &&
                _state.KnownItemPremiumUsage.TryGetValue(item.Id, out existing) && existing)
            {
                // Only a conclusive on-sale observation may clear an earlier
                // premium fact.  Hidden-state scans are treated as uncertain,
                // preventing a false negative from activating a new premium
                // slot for an already premium item.
                return;
            }
            // Apart from the hidden-state exception above, the newest observation wins; a visible
            // listing can turn true into false.
            _state.KnownItemPremiumUsage[item.Id] = item.Premium;
        }

        /// <summary>
        /// Performs a lighter read for relist rounds. It never forces a reload, skips title,
        /// onclick and premium data, and always applies the marketplace filter.
        /// </summary>
        private async Task<PageItems> ReadRelistCandidatePageAsync(
            int page,
            CancellationToken token)
        {
            // Passing false avoids a reload, so consecutive candidate scans reuse the loaded page
            // when the navigation allows it.
            await NavigateToListingPageAsync(page, token, false);
            string json = await _client.EvaluateStringAsync(
                @"
(function () {
    function readActiveSaleCount() {
        var nodes = Array.prototype.slice.call(document.querySelectorAll('a, button, li, dt, dd, span, strong, em'));
        for (var i = 0; i < nodes.length; i++) {
            var text = String(nodes[i].innerText || nodes[i].textContent || '').replace(/\s+/g, ' ').trim();
            if (text.length === 0 || text.length > 80 || !/판매\s*중(?:인\s*물품)?/.test(text)) continue;
            var match = text.match(/판매\s*중(?:인\s*물품)?\s*[\(\[\:]?\s*([0-9][0-9,]*)/);
            if (!match) continue;
            var count = parseInt(match[1].replace(/,/g, ''), 10);
            if (isFinite(count) && count >= 0) return count;
        }
        return -1;
    }
    function marketMeta(row, text) {
        var html = String(row.innerHTML || '');
        var meta = text + ' ' + html;
        var goods = '';
        if (/(?:user_goods|search_goods|data-goods)[^a-z0-9]{0,8}money/i.test(meta) || /게임머니/.test(text)) goods = 'money';
        else if (/(?:user_goods|search_goods|data-goods)[^a-z0-9]{0,8}item/i.test(meta) || /(?:^|\s)아이템(?:\s|$)/.test(text)) goods = 'item';
        else if (/(?:user_goods|search_goods|data-goods)[^a-z0-9]{0,8}etc/i.test(meta) || /(?:^|\s)기타(?:\s|$)/.test(text)) goods = 'etc';
        var codeMatch = meta.match(/(?:game_code|search_game|data-game(?:-code)?)[^0-9]{0,12}([0-9]{2,16})/i);
        return { goods: goods, gameCode: codeMatch ? codeMatch[1] : '' };
    }
    var result = {
        loggedIn: !!document.querySelector('a[href*=""logout""], [onclick*=""logout""], [data-action*=""logout""], [data-logout]'),
        activeSaleCount: readActiveSaleCount(),
        items: []
    };
    var rows = Array.prototype.slice.call(document.querySelectorAll('table tr'));
    rows.forEach(function (row) {
        var input = row.querySelector('input[name=""check[]""]');
        if (!input) return;
        var text = (row.innerText || row.textContent || '').replace(/\s+/g, ' ').trim();
        var gameCell = row.querySelector('td:first-child');
        var name = gameCell ? (gameCell.innerText || gameCell.textContent || '').replace(/\s+/g, ' ').trim() : String(input.value || '');
        var serverNode = gameCell ? gameCell.querySelector('p') : null;
        var server = serverNode ? (serverNode.innerText || serverNode.textContent || '').replace(/\s+/g, ' ').trim() : name;
        var game = '';
        if (gameCell) {
            var clone = gameCell.cloneNode(true);
            var serverNodes = Array.prototype.slice.call(clone.querySelectorAll('p'));
            for (var n = 0; n < serverNodes.length; n++) if (serverNodes[n].parentNode) serverNodes[n].parentNode.removeChild(serverNodes[n]);
            game = (clone.innerText || clone.textContent || '').replace(/\s+/g, ' ').trim();
        }
        if (!game && server && name.indexOf(server) >= 0) game = name.replace(server, '').replace(/\s+/g, ' ').trim();
        var market = marketMeta(row, text);
        result.items.push({
            id: String(input.value || ''),
            name: name,
            game: game,
            gameCode: market.gameCode,
            goods: market.goods,
            server: server,
            hidden: text.indexOf('숨김상태') >= 0,
            canRelist: !!row.querySelector('a.list_icon.reregist')
        });
    });
    return JSON.stringify(result);
})()",
                token);
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("판매 목록을 읽지 못했습니다.");
            }
            PageItems result = PageItems.FromJson(json);
            // Relist rounds also feed the purchase monitor, so purchase detection keeps running
            // while items are being relisted.
            await ObservePurchaseApplicationCountAsync(result, token);
            FilterPageItemsForConfiguredMarketplace(result);
            return result;
        }

        /// <summary>
        /// Passes the page's active sale count to the tracker and, while the engine is running,
        /// triggers a trade-id check sized to the change.
        /// </summary>
        private async Task ObservePurchaseApplicationCountAsync(
            PageItems pageItems,
            CancellationToken token)
        {
            if (pageItems == null)
            {
                return;
            }
            int previousCount;
            bool observedIncrease;
            bool changed;
            changed = _purchaseApplicationCountTracker.Observe(
                pageItems.ActiveSaleCount, out previousCount, out observedIncrease);
            // The tracker is updated even when stopped, so the next observation after a start
            // compares against a current baseline.
            if (!IsRunning)
            {
                return;
            }
            // The read limit is the count difference clamped to 1..10. For example, 5 to 8 gives
            // 3, a drop from 8 to 5 gives 1, and a jump of 30 gives 10. No change gives 0, which
            // means only the timed check.
            int monitorReadLimit = changed
                ? Math.Max(1, Math.Min(10, pageItems.ActiveSaleCount - previousCount))
                : 0;
            await MonitorPurchaseApplicationsByTradeIdAsync(token, monitorReadLimit);
        }

        /// <summary>
        /// Reads up to 200 pending purchase chat targets, selects the new ones through the snapshot
        /// tracker, and raises the detection and trade-completion callbacks. It then plays an alert
        /// if that is enabled. Errors other than cancellation are only logged.
        /// </summary>
        private async Task MonitorPurchaseApplicationsByTradeIdAsync(
            CancellationToken token,
            int expectedNewCount = 0)
        {
            // There is no work without a listener, a connected client and a confirmed login.
            if (_purchaseApplicationDetected == null ||
                _client == null || !_client.IsConnected || !_hasConfirmedLogin)
            {
                return;
            }
            // A natural active-sale-count change requests an immediate trade-ID
            // check, including every sale that closed and opened between two
            // observations. The 10-second period remains a fallback for accounts
            // without items and for completions received while the app was closed.
            DateTime now = DateTime.UtcNow;
            // Without an expected change, checks are limited to one every 10 seconds; a positive
            // expectedNewCount bypasses the wait.
            if (expectedNewCount <= 0 && now < _nextPurchaseApplicationMonitorUtc)
            {
                return;
            }
            // The next due time is set before reading, so even a failing read waits the full
            // period before the next timed attempt.
            _nextPurchaseApplicationMonitorUtc = now.AddSeconds(10d);
            try
            {
                List<PurchaseChatTarget> currentChatTargets =
                    await ReadPendingPurchaseChatTargetsAsync(200, token);
                List<PurchaseChatTarget> newChatTargets;
                bool trackerInitializedNow = false;
                if (!_purchaseChatTargetSnapshotTracker.IsInitialized)
                {
                    // The first 200 receipt links are the original baseline.
                    // A simultaneous active-count +1 identifies the first
                    // application for this container without guessing from only
                    // one previous item.
                    if (expectedNewCount > 0)
                    {
                        newChatTargets = _purchaseChatTargetSnapshotTracker
                            .CaptureInitialAndSelectRecent(
                                currentChatTargets, expectedNewCount);
                    }
                    else
                    {
                        _purchaseChatTargetSnapshotTracker.CaptureBaseline(
                            currentChatTargets);
                        newChatTargets =
                            new List<PurchaseChatTarget>();
                    }
                    // The initialization calls above record the snapshot themselves, so the Commit
                    // calls below are skipped on this pass.
                    trackerInitializedNow = true;
                }
                else
                {
                    // The preview limit is at least 10. An expected count of 3 or 0 reads 10, and
                    // an expected count of 15 reads 15.
                    newChatTargets = _purchaseChatTargetSnapshotTracker
                        .PreviewNew(currentChatTargets,
                            Math.Max(10, expectedNewCount));
                }
                // Completed trades are checked on every pass, whether or not new applications were
                // found.
                if (_purchaseTradeCompleted != null)
                {
                    foreach (string completedTradeId in
                        _purchaseTradeCompletionTracker.Observe(
                            currentChatTargets))
                    {
                        _purchaseTradeCompleted(completedTradeId);
                    }
                }
                // With nothing new, an already initialized tracker still commits the current list,
                // paired with an empty set of new targets.
                if (newChatTargets.Count == 0)
                {
                    if (!trackerInitializedNow)
                    {
                        _purchaseChatTargetSnapshotTracker.Commit(
                            currentChatTargets,
                            Array.Empty<PurchaseChatTarget>());
                    }
                    return;
                }
                // Both counts are -1 because this detection comes from trade ids, not from count
                // changes.
                var detection = new PurchaseApplicationDetection
                {
                    PreviousCount = -1,
                    CurrentCount = -1,
                    DetectedByTradeId = true,
                    PopupEnabled = _purchaseApplicationPopupEnabled,
                    ChatTargets = newChatTargets
                };
                _purchaseApplicationDetected(detection);
                // Commit runs only after the callback returns, so an exception thrown by the
                // callback skips the commit and is logged by the catch below.
                if (!trackerInitializedNow)
                {
                    _purchaseChatTargetSnapshotTracker.Commit(
                        currentChatTargets, newChatTargets);
                }
                if (_purchaseApplicationAlertEnabled)
                {
                    // Volatile.Read returns the most recently written volume, even when another
                    // thread changed it.
                    PurchaseApplicationAlertPlayer.Play(
                        _config.Index,
                        Volatile.Read(
                            ref _purchaseApplicationAlertVolume),
                        _log);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the calling page read still returns its
                // items.
                _log("구매신청 거래번호 확인 지연: " + ex.Message);
            }
        }
    }
}
