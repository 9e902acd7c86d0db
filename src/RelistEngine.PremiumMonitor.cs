/*
 * Runs a background loop that repeatedly opens a public premium listing page, selects its
 * other-category tab and visits the visible premium cards one by one, recording their product
 * numbers in a per-account monitor store. The loop respects a pause window: it suspends the
 * browser during the pause and resumes it when the pause has 60 seconds or less left. Each card
 * visit returns a PremiumListingCardDetail that marks the card as the account's own listing,
 * excluded by keyword, already known, or new. The scan adds up these results, refreshes titles,
 * drops keyword-excluded entries, records seen numbers, and deletes unseen entries only after a
 * full, fully resolved scan. The fields _premiumListingMonitorInProgress and
 * _nextPremiumListingMonitorUtc stop scans from overlapping and allow at most one start every 60
 * seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using IOPath = System.IO.Path;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Background worker owned by one CancellationTokenSource. It exits on cancellation, on
        /// disposal, when inspection access is revoked, or when the profile stops being
        /// inquiry-only with other-listing review on. Every other exception also ends the loop
        /// after it is logged.
        /// </summary>
        private async Task PremiumStatisticsMonitorLoopAsync(CancellationTokenSource cancellation)
        {
            CancellationToken token = cancellation.Token;
            try
            {
                // The conditions are checked again on every pass, so a settings change stops the
                // loop within one wait interval, which is 5 or 60 seconds.
                while (!token.IsCancellationRequested && !_disposed &&
                       _premiumInspectionAccessAllowed &&
                       _config.InquiryOnlyProfile && _config.OtherListingReviewEnabled)
                {
                    // During the pause window no scanning happens. The branch only manages the
                    // browser and polls every 5 seconds.
                    if (IsPremiumInspectionPaused())
                    {
                        // The flag does two jobs. It limits the pause message to once per pause,
                        // and it tells the code after the pause that a resume is still owed.
                        if (!_premiumInspectionPauseLogged)
                        {
                            _premiumInspectionPauseLogged = true;
                            _log("카드 확인·자동접수 제외 시간입니다: " + GetPremiumInspectionPauseRange() + ". 검열 전용 브라우저를 쉬게 하고 종료 1분 전에 자동으로 다시 준비합니다.");
                        }

                        DateTime pauseEnd;
                        // If the pause end cannot be read, the browser is suspended. Example: with
                        // 45 seconds left the resume path runs; with 3 minutes left the suspend
                        // path runs.
                        if (TryGetPremiumInspectionPauseEnd(out pauseEnd) &&
                            (pauseEnd - KoreaNow()) <= TimeSpan.FromSeconds(60))
                            await TryResumePremiumInspectionBrowserAsync(token);
                        else
                            await SuspendPremiumInspectionBrowserForPauseAsync(token);
                        await Task.Delay(TimeSpan.FromSeconds(5), token);
                        continue;
                    }

                    // This is the first pass after a pause ends. The flag stays set until the
                    // browser is ready, so a failed resume is retried 5 seconds later instead of
                    // scanning with a browser that is not ready.
                    if (_premiumInspectionPauseLogged)
                    {
                        if (!IsReadyForAutoRelist && !await TryResumePremiumInspectionBrowserAsync(token))
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5), token);
                            continue;
                        }

                        _premiumInspectionPauseLogged = false;
                        // Both throttles are reset to DateTime.MinValue. That way the resume
                        // attempt and the listing scan are both due right away, without waiting
                        // out a throttle left over from before the pause.
                        _nextPremiumInspectionBrowserResumeAttemptUtc = DateTime.MinValue;
                        _nextPremiumListingMonitorUtc = DateTime.MinValue;
                        _log("카드 확인·자동접수 제외 시간이 끝나 검열 작업을 다시 시작합니다.");
                    }

                    // The scan and the automatic inquiry run only when the client is connected and
                    // login has been confirmed. Otherwise the pass only waits.
                    if (_client != null && _client.IsConnected && _hasConfirmedLogin)
                    {
                        DateTime monitorNow = KoreaNow();
                        // The next run is set to 10 minutes ahead. This keeps the 30-second guards
                        // in the scan from stopping it, because this profile has no real upcoming
                        // relist.
                        await TryMonitorPremiumListingsDuringWaitAsync(
                            monitorNow, monitorNow.AddMinutes(10), token);
                        await TryRunAutomaticCustomerInquiryIfDueAsync(token);
                    }

                    // Waits 60 seconds between passes. The wait goes through the idle-resource
                    // helper, so the browser can save resources while nothing is happening.
                    await WaitWithBrowserIdleResourceModeAsync(TimeSpan.FromSeconds(60), token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other failures are logged, and the monitor stays stopped until something starts
                // a new worker.
                _log("프리미엄 검열 전용 수집을 잠시 중지했습니다: " + ex.Message);
            }
            finally
            {
                // The fields are cleared only if they still point to this worker's token source.
                // This stops a worker that ends late from disposing or nulling a newer worker's
                // token and task.
                lock (_premiumStatisticsMonitorLock)
                {
                    if (_premiumStatisticsMonitorCancellation == cancellation)
                    {
                        _premiumStatisticsMonitorCancellation.Dispose();
                        _premiumStatisticsMonitorCancellation = null;
                        _premiumStatisticsMonitorTask = null;
                    }
                }
            }
        }

        /// <summary>
        /// Does one scan pass if every guard allows it. nextRun is when the next relist is due; the
        /// scan stops early whenever less than 30 seconds remain before it. Cancellation is
        /// rethrown. Any other error is logged, and the page is then restored for non-inquiry
        /// profiles.
        /// </summary>
        private async Task TryMonitorPremiumListingsDuringWaitAsync(DateTime now, DateTime nextRun, CancellationToken token)
        {
            if (!_premiumInspectionAccessAllowed) return;
            // Profiles that are not inquiry-only scan only when HasHourlyTargetsBelow(30) is true.
            // All profiles skip the scan while another scan runs or before the 60-second throttle
            // has passed.
            if (!_config.OtherListingReviewEnabled ||
                IsPremiumInspectionPaused() || _premiumListingMonitorInProgress ||
                (!_config.InquiryOnlyProfile && !HasHourlyTargetsBelow(30)) ||
                _client == null || !_client.IsConnected ||
                !_hasConfirmedLogin || now < _nextPremiumListingMonitorUtc)
                return;
            // A pass that would start less than 30 seconds before the next relist is skipped
            // entirely.
            if (nextRun - now < TimeSpan.FromSeconds(30)) return;

            // The busy flag and the next allowed start are set before the first await. A second
            // caller arriving during the scan therefore returns at the guard above. Even a scan
            // that fails still pushes the next try 60 seconds out.
            _premiumListingMonitorInProgress = true;
            _nextPremiumListingMonitorUtc = now.AddSeconds(60);
            try
            {
                await _client.NavigateAsync(PublicPremiumOtherListingUrl, token);
                // If the page has not left the loading state within 8 seconds, the pass is
                // abandoned. The finally block still runs to navigate back.
                if (!await _client.WaitForConditionAsync(
                    "document.readyState !== 'loading' && document.body",
                    TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(100), token))
                {
                    _log("프리미엄 검열: 공개 목록 응답이 늦어 이번 확인은 건너뜁니다.");
                    return;
                }

                if (ShouldReturnToListingForUpcomingRelist(nextRun))
                {
                    _log("다음 재등록까지 30초 미만이라 프리미엄 검열을 중단하고 판매목록으로 복귀합니다.");
                    return;
                }

                // This waits up to 20 seconds for the premium container. The selector accepts
                // either the list or just its wrapper.
                if (!await _client.WaitForConditionAsync(
                    "!!document.querySelector('.list_premium_wrap ul.search_list_premium, .list_premium_wrap')",
                    TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(120), token))
                {
                    _log("프리미엄 상품 카드가 표시되기 전에 응답 시간이 지나 이번 통계는 건너뜁니다.");
                    return;
                }

                // The script first looks for the tab by data-value. If that fails, it looks for
                // any button-like element whose trimmed text matches the tab label. It clicks only
                // when the tab is not already marked selected or active, so a tab that is already
                // on is not toggled off. It returns a status string.
                string filterStatus = await _client.EvaluateStringAsync(
                    "(function(){function text(n){return String(n&&(n.innerText||n.textContent)||'').replace(/\\s+/g,' ').trim();}var button=document.querySelector('button.tab_bx[data-value=\\\"etc\\\"]');if(!button){var buttons=document.querySelectorAll('button.tab_bx,button,a,[role=button]');for(var i=0;i<buttons.length;i++){if(text(buttons[i])==='기타'){button=buttons[i];break;}}}if(!button)return 'other-filter-not-found';if(!button.classList.contains('selected')&&!button.classList.contains('active'))button.click();return 'other-filter-selected';})()",
                    token);
                // If any status other than the success string comes back, the pass stops.
                // Collecting from an unfiltered list would mix other categories into the store.
                if (!string.Equals(filterStatus, "other-filter-selected", StringComparison.Ordinal))
                {
                    _log("프리미엄 검열에서 기타 탭을 선택하지 못해 전체 상품 수집을 중단합니다: " + filterStatus);
                    return;
                }

                // The fixed pause lets the tab click refresh the list. The wait that follows is
                // capped at 10 seconds, and its result is ignored, so an empty list still goes on
                // to the count below.
                await Task.Delay(450, token);
                await _client.WaitForConditionAsync(
                    "Array.prototype.some.call(document.querySelectorAll('.list_premium_wrap ul.search_list_premium > li.list_item[data-tid]'),function(card){return !!(card.offsetWidth||card.offsetHeight||card.getClientRects().length);})",
                    TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(120), token);
                _log("아이온2 · 기타 프리미엄 상품 카드를 확인해 상세 화면의 물품번호를 수집합니다.");
                await Task.Delay(350, token);

                if (ShouldReturnToListingForUpcomingRelist(nextRun))
                {
                    _log("다음 재등록까지 30초 미만이라 통계 저장 전 판매목록으로 복귀합니다.");
                    return;
                }

                // A card counts as visible if it has a non-zero width or height or any client
                // rect. The same test is used by every card script here, so the indexes stay
                // consistent.
                string cardCountText = await _client.EvaluateStringAsync(
                    "String(Array.prototype.filter.call(document.querySelectorAll('.list_premium_wrap ul.search_list_premium > li.list_item[data-tid]'),function(card){return !!(card.offsetWidth||card.offsetHeight||card.getClientRects().length);}).length)",
                    token);
                int candidateCount = 0;
                // Text that cannot be parsed leaves the count at 0. Math.Max guards against a
                // negative value. In either case the card loop below does not run.
                int.TryParse(cardCountText, out candidateCount);
                candidateCount = Math.Max(0, candidateCount);
                if (candidateCount == 0)
                {
                    _log("아이온2 · 기타 프리미엄 상품 카드가 0건입니다.");
                }
                else
                {
                    _log("아이온2 · 기타 프리미엄 상품 카드 " + candidateCount + "건을 감지했습니다. "
                        + candidateCount + "건 모두를 순서대로 상세 확인합니다.");
                }
                // ids collects newly saved numbers. confirmedExistingIds collects stored numbers
                // that were seen again. observedProductIds collects every resolved number for the
                // unseen-entry cleanup.
                List<string> ids = new List<string>();
                List<string> confirmedExistingIds = new List<string>();
                HashSet<string> observedProductIds = new HashSet<string>(StringComparer.Ordinal);
                Dictionary<string, string> titlesByNumber = new Dictionary<string, string>(StringComparer.Ordinal);
                int checkedCardCount = 0;
                int excludedCardCount = 0;
                int ownListingExcludedCardCount = 0;
                int keywordLimitPassedCardCount = 0;
                Dictionary<string, int> excludedKeywordCounts =
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> keywordExcludedIds = new HashSet<string>(StringComparer.Ordinal);
                // These two flags start as true. Any early break, or a card whose number could not
                // be resolved, turns one of them off, and that blocks deleting unseen entries.
                bool completedCardScan = true;
                bool allProductNumbersResolved = true;
                HashSet<string> ownListingIds = OwnListingNumberRegistry.GetAll();
                // knownIds starts with the account's own listing numbers, and stored monitor
                // numbers are added below. A card whose number is already in this set is not
                // opened again.
                HashSet<string> knownIds = new HashSet<string>(ownListingIds, StringComparer.Ordinal);

                PremiumListingMonitorSnapshot registrySnapshot = PremiumListingMonitorStore.GetSnapshot(_config.Index);
                HashSet<string> previouslySavedIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (PremiumListingMonitorEntry savedEntry in registrySnapshot.Entries)
                {
                    string savedNumber = PremiumListingMonitorStore.NormalizeProductNumber(savedEntry == null ? null : savedEntry.ProductNumber);
                    // Stored numbers shorter than six characters after normalization are ignored.
                    // This matches the minimum length used for card numbers everywhere else in
                    // this scan.
                    if (savedNumber.Length < 6) continue;
                    knownIds.Add(savedNumber);
                    previouslySavedIds.Add(savedNumber);
                }

                string cardIdsText = await _client.EvaluateStringAsync(
                    "Array.prototype.filter.call(document.querySelectorAll('.list_premium_wrap ul.search_list_premium > li.list_item[data-tid]'),function(card){return !!(card.offsetWidth||card.offsetHeight||card.getClientRects().length);}).map(function(card){return String(card.getAttribute('data-tid')||'');}).join('\\n')",
                    token);
                // Counts the distinct visible card numbers that were already stored, and this
                // figure is only used in the summary log. Example: ids "123456\n123456\n12" with
                // 123456 stored gives 1, because the duplicate is merged and the short value is
                // dropped.
                int previouslySavedCardCount = (cardIdsText ?? "").Split('\n')
                    .Select((string value) =>
                        PremiumListingMonitorStore.NormalizeProductNumber(value))
                    .Where((string value) =>
                        value.Length >= 6 && previouslySavedIds.Contains(value))
                    .Distinct(StringComparer.Ordinal).Count();
                // Cards are visited by position. Each visit navigates away from the list, so the
                // list is reloaded before the next position is read.
                for (int cardIndex = 0; cardIndex < candidateCount; cardIndex++)
                {
                    // Stopping here marks the scan as incomplete. This prevents a partial scan
                    // from being treated as proof that stored entries have disappeared.
                    if (IsPremiumInspectionPaused())
                    {
                        _log("카드 확인 도중 제외 시간이 시작되어 현재 확인을 안전하게 중단합니다.");
                        completedCardScan = false;
                        break;
                    }

                    if (ShouldReturnToListingForUpcomingRelist(nextRun))
                    {
                        _log("다음 재등록 시간이 가까워 프리미엄 상세 확인을 중단하고 판매목록으로 복귀합니다.");
                        completedCardScan = false;
                        break;
                    }

                    // The exclusion words are read again for each card, so an edit made during a
                    // long scan takes effect on the next card.
                    string cardScanExcludedWords =
                        AccountPremiumListingExcludedWordsStore.GetWords(_config.Index);
                    PremiumListingCardDetail detail = await OpenPublicPremiumCardAndReadNumberAsync(
                        cardIndex, knownIds, ownListingIds, cardScanExcludedWords, excludedKeywordCounts, token);
                    // An empty detail, returned on failure, normalizes to a short number. That
                    // marks the scan as not fully resolved, so unseen entries are kept.
                    string id = PremiumListingMonitorStore.NormalizeProductNumber(detail.ProductNumber);
                    checkedCardCount++;
                    if (id.Length >= 6) observedProductIds.Add(id);
                    else allProductNumbersResolved = false;
                    // The categories are checked in order. A keyword exclusion wins over an
                    // own-listing exclusion. The limit-passed count includes only cards that
                    // matched a word but were still saved new or were already stored.
                    if (detail.ExcludedByKeyword)
                    {
                        excludedCardCount++;
                        if (id.Length >= 6) keywordExcludedIds.Add(id);
                    }
                    else if (detail.ExcludedAsOwnListing)
                    {
                        excludedCardCount++;
                        ownListingExcludedCardCount++;
                    }
                    else if (detail.KeywordMatched && id.Length >= 6 &&
                             (detail.ShouldSave || previouslySavedIds.Contains(id)))
                    {
                        keywordLimitPassedCardCount++;
                    }
                    if (id.Length >= 6 && !string.IsNullOrWhiteSpace(detail.Title))
                        titlesByNumber[id] = detail.Title;
                    // A stored number is confirmed only if the card was not excluded this round.
                    // Keyword-excluded numbers are instead removed from the store further down.
                    if (id.Length >= 6 && previouslySavedIds.Contains(id) &&
                        !detail.ExcludedByKeyword && !detail.ExcludedAsOwnListing)
                        confirmedExistingIds.Add(id);
                    // A new number is also added to knownIds. If the same number appears again
                    // later in this scan, it is treated as known and its page is not opened twice.
                    if (id.Length >= 6 && detail.ShouldSave)
                    {
                        ids.Add(id);
                        knownIds.Add(id);
                    }

                    // After every card except the last, the list is reloaded and the tab is
                    // selected again, because opening a card left the list page.
                    if (cardIndex + 1 < candidateCount)
                    {
                        await _client.NavigateAsync(PublicPremiumOtherListingUrl, token);
                        await _client.WaitForConditionAsync(
                            "document.readyState !== 'loading' && !!document.querySelector('.list_premium_wrap')",
                            TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(100), token);
                        string resumeFilterStatus = await _client.EvaluateStringAsync(
                            "(function(){function text(n){return String(n&&(n.innerText||n.textContent)||'').replace(/\\s+/g,' ').trim();}var button=document.querySelector('button.tab_bx[data-value=\\\"etc\\\"]');if(!button){var buttons=document.querySelectorAll('button.tab_bx,button,a,[role=button]');for(var i=0;i<buttons.length;i++){if(text(buttons[i])==='기타'){button=buttons[i];break;}}}if(!button)return 'other-filter-not-found';if(!button.classList.contains('selected')&&!button.classList.contains('active'))button.click();return 'other-filter-selected';})()",
                            token);
                        if (!string.Equals(resumeFilterStatus, "other-filter-selected", StringComparison.Ordinal))
                        {
                            _log("다음 프리미엄 카드 확인 전 기타 탭을 다시 선택하지 못해 수집을 중단합니다: " + resumeFilterStatus);
                            completedCardScan = false;
                            break;
                        }
                        // Waits until the visible count is greater than cardIndex + 1, so the next
                        // position exists. Example: after card index 2, it waits for at least 4
                        // visible cards.
                        if (!await _client.WaitForConditionAsync(
                            "Array.prototype.filter.call(document.querySelectorAll('.list_premium_wrap ul.search_list_premium > li.list_item[data-tid]'),function(card){return !!(card.offsetWidth||card.offsetHeight||card.getClientRects().length);}).length > " + (cardIndex + 1),
                            TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(120), token))
                        {
                            _log("다음 프리미엄 카드가 목록에 표시되지 않아 이번 확인을 여기서 마칩니다.");
                            completedCardScan = false;
                            break;
                        }
                        // This pause lets the list settle after reselecting the tab, before the
                        // next card's script reads it.
                        await Task.Delay(450, token);
                    }
                }

                // The browser is put back on the public list after the scan unless the relist
                // deadline is close. Near the deadline, the finally block's navigation to the
                // listing page takes priority.
                if (!ShouldReturnToListingForUpcomingRelist(nextRun))
                {
                    await _client.NavigateAsync(PublicPremiumOtherListingUrl, token);
                    await _client.WaitForConditionAsync(
                        "document.readyState !== 'loading' && !!document.querySelector('.list_premium_wrap ul.search_list_premium')",
                        TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(100), token);
                    _log("프리미엄 카드 확인 후 목록 재확인을 완료했습니다.");
                }

                // Titles are refreshed for every resolved card, including excluded and known ones.
                // Only entries that already exist in the store are affected.
                PremiumListingMonitorStore.UpdateExistingTitles(_config.Index, titlesByNumber);
                int keywordCleanupCount = 0;
                // Inquiry-only profiles clean up every premium source account. Other profiles
                // clean up only their own index. The cleanup further down uses the same choice of
                // accounts.
                foreach (int sourceIndex in _config.InquiryOnlyProfile
                    ? AccountConfig.GetPremiumSourceAccountIndexes()
                    : new int[] { _config.Index })
                {
                    keywordCleanupCount += PremiumListingMonitorStore
                        .RemoveEntriesByProductNumbers(sourceIndex, keywordExcludedIds);
                }
                if (keywordCleanupCount > 0)
                {
                    _log("이번 회차 제외단어 한도에 포함된 기존 저장 통계 " + keywordCleanupCount + "건을 제거했습니다.");
                }

                // New numbers and re-seen stored numbers are recorded together, stamped with
                // KoreaNow(). addedCount reports how many of them were new to the store.
                PremiumListingMonitorSnapshot snapshot = PremiumListingMonitorStore.RecordSeenNumbers(
                    _config.Index, ids.Concat(confirmedExistingIds), titlesByNumber, KoreaNow(),
                    out int addedCount);
                int missingDeletedCount = 0;
                int missingRecordedCount = 0;
                // Unseen entries are handled only after a full pass. There must have been at least
                // one card, no early break, every number resolved, the checked count equal to the
                // detected count, and no relist close. Example: 5 cards detected and 5 checked
                // with valid numbers qualifies; 5 detected with 4 checked does not.
                if (candidateCount > 0 && completedCardScan && allProductNumbersResolved &&
                    checkedCardCount == candidateCount && !ShouldReturnToListingForUpcomingRelist(nextRun))
                {
                    foreach (int sourceIndex in _config.InquiryOnlyProfile
                        ? AccountConfig.GetPremiumSourceAccountIndexes()
                        : new int[] { _config.Index })
                    {
                        missingDeletedCount += PremiumListingMonitorStore
                            .ConfirmUnseenNumbers(sourceIndex, observedProductIds, out int recorded);
                        missingRecordedCount += recorded;
                    }
                }
                else if (candidateCount > 0)
                {
                    _log("프리미엄 카드 확인이 끝까지 완료되지 않아 기존 검열 기록은 이번 회차에 삭제하지 않습니다.");
                }
                // Totals come from the shared counts dictionary that the card visits update. The
                // per-word breakdown is sorted without regard to case, and "none" is shown when no
                // word matched.
                int keywordTotalCount = excludedKeywordCounts.Values.Sum();
                string keywordTypeBreakdown = excludedKeywordCounts.Count == 0
                    ? "없음"
                    : string.Join(", ", excludedKeywordCounts
                        .OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase)
                        .Select((KeyValuePair<string, int> pair) =>
                            pair.Key + " " + pair.Value + "건"));
                _log("프리미엄 검열(아이온2 · 기타 전체 서버): 프리미엄 카드 감지 " + candidateCount
                    + "건 / 상세 확인 " + checkedCardCount + "건 / 제외글 "
                    + excludedCardCount + "건(제외단어 " + keywordTotalCount + "건: "
                    + keywordTypeBreakdown + " / 내 글 " + ownListingExcludedCardCount
                    + "건) / 제외한도 초과 저장 " + keywordLimitPassedCardCount + "건 / 기존 " + previouslySavedCardCount
                    + "건 / 신규 " + addedCount + "건 / 1회 미확인 "
                    + missingRecordedCount + "건 / 미확인 기존글 삭제 " + missingDeletedCount
                    + "건 / 누적 " + snapshot.Entries.Count + "건");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the outer loop ends quietly. The finally block below
                // still runs first.
                throw;
            }
            catch (Exception ex)
            {
                _log("프리미엄 검열 확인을 건너뜁니다: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Only profiles that are not inquiry-only return to their own listing page.
                    // The page number is at least 1 even when _lastKnownListingPage is 0 or
                    // negative.
                    if (!_config.InquiryOnlyProfile && _client != null && _client.IsConnected)
                        await NavigateToListingPageAsync(Math.Max(1, _lastKnownListingPage), token, true);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log("프리미엄 글 통계 후 판매목록 복귀를 확인하지 못했습니다: " + ex.Message);
                }
                finally
                {
                    // The busy flag is cleared in an inner finally, so a failed or cancelled
                    // navigation back cannot leave future scans locked out.
                    _premiumListingMonitorInProgress = false;
                }
            }
        }

        /// <summary>
        /// Opens a detail URL and returns a product number of at least six digits, or "" if the
        /// client is missing or the page fails to load. Any error other than cancellation also
        /// returns "". The script checks known data attributes first, then a number or trade-number
        /// label in the page text, and then id-like query parameters in the URL.
        /// </summary>
        private async Task<string> ReadPublicPremiumListingNumberAsync(string detailUrl, CancellationToken token)
        {
            if (_client == null || !_client.IsConnected || string.IsNullOrWhiteSpace(detailUrl)) return "";
            try
            {
                await _client.NavigateAsync(detailUrl, token);
                if (!await _client.WaitForConditionAsync(
                    "document.readyState !== 'loading' && !!document.body",
                    TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(100), token))
                    return "";

                return await _client.EvaluateStringAsync(
                    "(function(){function find(v){var m=String(v||'').match(/(?:물품|거래)\\s*번호\\s*[:#]?\\s*#?\\s*(\\d{6,})/);return m?m[1]:'';}var pageText=String(document.body&&(document.body.innerText||document.body.textContent)||'').replace(/\\s+/g,' ').trim();var attrs=['data-product-no','data-goods-no','data-item-id','data-id','data-gcode'];for(var i=0;i<attrs.length;i++){var n=document.querySelector('['+attrs[i]+']');if(n){var v=String(n.getAttribute(attrs[i])||'').match(/\\d{6,}/);if(v)return v[0];}}var byText=find(pageText);if(byText)return byText;var q=String(location.href||'').match(/[?&](?:id|itemNo|itemno|goodsNo|goodsno|productNo|productno)=([0-9]{6,})/i);return q?q[1]:'';})()",
                    token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads one visible card by position and decides what to do with it. The checks run in
        /// order: own listing, then keyword exclusion within the per-word limit, then already
        /// known, and only then is the detail page opened. Every failure returns an empty detail,
        /// and the caller treats that as an unresolved number.
        /// </summary>
        private async Task<PremiumListingCardDetail> OpenPublicPremiumCardAndReadNumberAsync(
            int cardIndex, ISet<string> knownIds, ISet<string> ownListingIds, string excludedWords,
            IDictionary<string, int> excludedKeywordCounts, CancellationToken token)
        {
            if (_client == null || !_client.IsConnected || cardIndex < 0)
                return new PremiumListingCardDetail();
            try
            {
                // The script returns the card's data-tid and its title, separated by a newline.
                // The title is URI-encoded, so a newline inside it cannot break the split below.
                // If the position does not exist, it returns "".
                string cardInfo = await _client.EvaluateStringAsync(
                    "(function(){var all=document.querySelectorAll('.list_premium_wrap ul.search_list_premium > li.list_item[data-tid]'),cards=[];for(var i=0;i<all.length;i++){var card=all[i];if(card.offsetWidth||card.offsetHeight||card.getClientRects().length)cards.push(card);}var selected=cards[" + cardIndex + "];if(!selected)return '';var title=selected.querySelector('.subject .kind_title,.subject .text_ellipsis,.subject')||selected;return String(selected.getAttribute('data-tid')||'')+'\\n'+encodeURIComponent(String(title.innerText||title.textContent||'').replace(/\\s+/g,' ').trim());})()",
                    token) ?? "";
                // The split is limited to two parts, so a stray newline after the first one stays
                // in the title part. The title is decoded only if that part is present.
                string[] cardParts = cardInfo.Split(new char[] { '\n' }, 2);
                string cardId = PremiumListingMonitorStore.NormalizeProductNumber(cardParts.Length > 0 ? cardParts[0] : "");
                string cardTitle = cardParts.Length > 1 ? Uri.UnescapeDataString(cardParts[1]) : "";
                if (cardId.Length < 6)
                {
                    _log("프리미엄 카드 " + (cardIndex + 1) + "번의 물품번호를 찾지 못했습니다.");
                    return new PremiumListingCardDetail();
                }

                // An own listing is checked before any keyword. It is never saved and never counts
                // against a word's limit.
                if (ownListingIds != null && ownListingIds.Contains(cardId))
                {
                    return new PremiumListingCardDetail
                    {
                        ProductNumber = cardId,
                        Title = cardTitle,
                        ShouldSave = false,
                        ExcludedAsOwnListing = true
                    };
                }

                // This finds every configured word in the title, whether or not its limit is used
                // up. It is used to report a match on cards that end up saved.
                List<string> matchingExcludedWords =
                    PremiumListingExclusionPolicy.GetMatchingWords(cardTitle, excludedWords);
                bool keywordMatched = matchingExcludedWords.Count > 0;

                // If a word is returned, the card is excluded. The count then read from
                // excludedKeywordCounts is logged against the limit of 3.
                string excludedWord = PremiumListingExclusionPolicy.ReserveMatchingWord(
                    cardTitle, excludedWords, excludedKeywordCounts);
                if (excludedWord.Length > 0)
                {
                    int matchedCount; excludedKeywordCounts.TryGetValue(excludedWord, out matchedCount);
                    _log("프리미엄 검열 제외 단어 일치: " + excludedWord + " "
                        + matchedCount + "/" + 3 + " · " + cardTitle);
                    return new PremiumListingCardDetail
                    {
                        ProductNumber = cardId,
                        Title = cardTitle,
                        ShouldSave = false,
                        ExcludedByKeyword = true,
                        KeywordMatched = true,
                        MatchedExcludedWord = excludedWord
                    };
                }
                // A title that matched a word but got no word reserved here is not excluded, and
                // the log treats that as the word's limit of 3 being full. The card then continues
                // as a normal card.
                if (keywordMatched)
                {
                    _log("제외 단어별 3건 한도를 채워 저장 대상으로 전환합니다: " + matchingExcludedWords[0] + " · " + cardTitle);
                }

                // Known numbers are reported back without opening the detail page. This keeps
                // repeat scans cheap, and the caller can still confirm stored entries from this
                // result.
                if (knownIds != null && knownIds.Contains(cardId))
                {
                    return new PremiumListingCardDetail
                    {
                        ProductNumber = cardId,
                        Title = cardTitle,
                        ShouldSave = false,
                        KeywordMatched = keywordMatched,
                        MatchedExcludedWord = keywordMatched ? matchingExcludedWords[0] : ""
                    };
                }

                // 아이온2(5799)·기타는 카드 data-tid가 상품번호이므로 신청 화면으로 바로 진입해 DOM에서 읽는다.
                await _client.NavigateAsync("https://www.itemmania.com/sell/application.html?id=" + cardId
                    + "&pinit=2", token);
                // The wait requires the application path and rejects the list path, so a redirect
                // back to the list counts as a failure.
                if (!await _client.WaitForConditionAsync(
                    "location.pathname.indexOf('/sell/list') < 0 && location.pathname.indexOf('/sell/application') >= 0 && document.readyState !== 'loading' && !!document.body",
                    TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(100), token))
                {
                    _log("프리미엄 카드 " + (cardIndex + 1) + "번 상세 화면이 열리지 않아 건너뜁니다.");
                    return new PremiumListingCardDetail
                    {
                        ProductNumber = cardId,
                        Title = cardTitle,
                        ShouldSave = false,
                        KeywordMatched = keywordMatched,
                        MatchedExcludedWord = keywordMatched ? matchingExcludedWords[0] : ""
                    };
                }

                // Reads the number from the detail page, trying data attributes, then the labeled
                // number in the text, then the URL query. Only a result of at least six characters
                // replaces the card's own number.
                string detailId = PremiumListingMonitorStore.NormalizeProductNumber(
                    await _client.EvaluateStringAsync(
                        "(function(){function find(v){var m=String(v||'').match(/(?:물품|거래)\\s*번호\\s*[:#]?\\s*#?\\s*(\\d{6,})/);return m?m[1]:'';}var attrs=['data-product-no','data-goods-no','data-item-id','data-id','data-gcode'];for(var i=0;i<attrs.length;i++){var n=document.querySelector('['+attrs[i]+']');if(n){var v=String(n.getAttribute(attrs[i])||'').match(/\\d{6,}/);if(v)return v[0];}}var pageText=String(document.body&&(document.body.innerText||document.body.textContent)||'');var byText=find(pageText);if(byText)return byText;var q=String(location.href||'').match(/[?&](?:id|itemNo|itemno|goodsNo|goodsno|productNo|productno)=([0-9]{6,})/i);return q?q[1]:'';})()",
                        token));
                return new PremiumListingCardDetail
                {
                    // 아이온2 기타 카드의 data-tid는 상품번호다. 상세에서 후보 숫자를 찾지 못하면 카드값을 유지한다.
                    ProductNumber = detailId.Length >= 6 ? detailId : cardId,
                    Title = cardTitle,
                    ShouldSave = true,
                    KeywordMatched = keywordMatched,
                    MatchedExcludedWord = keywordMatched ? matchingExcludedWords[0] : ""
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown. Other errors are logged with the card's 1-based
                // position.
                throw;
            }
            catch (Exception ex)
            {
                _log("프리미엄 카드 " + (cardIndex + 1) + "번 확인 오류: " + ex.Message);
                return new PremiumListingCardDetail();
            }
        }

        /// <summary>
        /// Example: a next run 29 seconds away returns true, and one 30 seconds away returns false.
        /// </summary>
        private bool ShouldReturnToListingForUpcomingRelist(DateTime nextRun)
        {
            return (nextRun - KoreaNow()) < TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Sets up a public search in one script run and returns its status string. It first
        /// chooses the other category, using a select option or else a visible checkbox or radio
        /// label. Next it picks a visible text input whose name, id, placeholder or class suggests
        /// search, or else any visible text input. It fills in a fixed term and submits through the
        /// form, or through a visible control labelled as search. The fire helper sends bubbling
        /// input and change events, so page scripts listening for them see the new values.
        /// </summary>
        private async Task<string> ConfigurePublicPremiumListingSearchAsync(CancellationToken token)
        {
            return await _client.EvaluateStringAsync(
                "(function () {\n" +
                "  function textOf(node) { return String(node && (node.innerText || node.textContent || node.value) || '').replace(/\\s+/g, ' ').trim(); }\n" +
                "  function fire(node, type) { var event = document.createEvent('HTMLEvents'); event.initEvent(type, true, false); node.dispatchEvent(event); }\n" +
                "  function visible(node) { if (!node) return false; var style = window.getComputedStyle(node); return style.display !== 'none' && style.visibility !== 'hidden' && node.getClientRects().length > 0; }\n" +
                "  var otherSelected = false;\n" +
                "  var selects = Array.prototype.slice.call(document.querySelectorAll('select'));\n" +
                "  for (var i = 0; i < selects.length && !otherSelected; i++) {\n" +
                "    var options = Array.prototype.slice.call(selects[i].options || []);\n" +
                "    for (var j = 0; j < options.length; j++) {\n" +
                "      if (textOf(options[j]) === '기타') { selects[i].value = options[j].value; fire(selects[i], 'input'); fire(selects[i], 'change'); otherSelected = true; break; }\n" +
                "    }\n" +
                "  }\n" +
                "  if (!otherSelected) {\n" +
                "    var labels = Array.prototype.slice.call(document.querySelectorAll('label, button, a, [role=button]'));\n" +
                "    for (var k = 0; k < labels.length; k++) {\n" +
                "      if (!visible(labels[k]) || textOf(labels[k]) !== '기타') continue;\n" +
                "      var input = labels[k].querySelector('input[type=checkbox], input[type=radio]') || (labels[k].htmlFor ? document.getElementById(labels[k].htmlFor) : null);\n" +
                "      if (input && (input.type === 'checkbox' || input.type === 'radio')) { if (!input.checked) input.click(); otherSelected = true; break; }\n" +
                "    }\n" +
                "  }\n" +
                "  if (!otherSelected) return 'other-not-found';\n" +
                "  var inputs = Array.prototype.slice.call(document.querySelectorAll('input[type=search], input[type=text]'));\n" +
                "  var search = null;\n" +
                "  for (var n = 0; n < inputs.length; n++) {\n" +
                "    var hint = String(inputs[n].name || '') + ' ' + String(inputs[n].id || '') + ' ' + String(inputs[n].placeholder || '') + ' ' + String(inputs[n].className || '');\n" +
                "    if (/search|keyword|query|검색/i.test(hint) && visible(inputs[n])) { search = inputs[n]; break; }\n" +
                "  }\n" +
                "  if (!search) { for (var p = 0; p < inputs.length; p++) { if (visible(inputs[p])) { search = inputs[p]; break; } } }\n" +
                "  if (!search) return 'search-box-not-found';\n" +
                "  search.focus(); search.value = '아이온2'; fire(search, 'input'); fire(search, 'change');\n" +
                "  var form = search.closest('form');\n" +
                "  if (form) {\n" +
                "    var submit = form.querySelector('button[type=submit], input[type=submit], button, input[type=button]');\n" +
                "    if (submit) { submit.click(); return 'submitted'; }\n" +
                "    if (typeof form.requestSubmit === 'function') { form.requestSubmit(); return 'submitted'; }\n" +
                "    form.submit(); return 'submitted';\n" +
                "  }\n" +
                "  var controls = Array.prototype.slice.call(document.querySelectorAll('button, a, [role=button], input[type=button], input[type=submit]'));\n" +
                "  for (var q = 0; q < controls.length; q++) { if (visible(controls[q]) && /검색|search/i.test(textOf(controls[q]))) { controls[q].click(); return 'submitted'; } }\n" +
                "  return 'search-submit-not-found';\n" +
                "})()", token);
        }
    }
}
