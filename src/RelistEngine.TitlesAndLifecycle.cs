/*
 * Runs two bulk jobs over the seller's relistable listings and controls the auto-relist loop and
 * the browser's idle resource mode. The content and photo job and the title and character-name job
 * share a preamble: read the per-account stored values, confirm the browser connection, browser
 * mode, VPN and login, reset the hourly state, then collect candidates from the listing pages,
 * deduplicated by Id. Candidates are handled one at a time with a fixed delay, a browser memory
 * recycle every 20 items, and a state save after each success. Start, StopAsync and
 * StopAndCloseBrowserAsync guard the run task with _runLifecycleLock and the
 * _browserShutdownInProgress counter. _browserIdleResourceModeGate serializes every switch of idle
 * mode, and a work counter keeps idle mode off while browser work runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Values stored in _immediateRunRequested through Interlocked, so the flag can be set and
        /// reset without taking a lock.
        /// </summary>
        private const int ImmediateRunNotRequested = 0;
        private const int ImmediateRunRequested = 1;

        /// <summary>
        /// Cancels the running content and photo job and waits for it to finish. Cancel is
        /// signalled and the task read under the lock, but the await happens after the lock is
        /// released so the lock is not held while the job winds down. Cancellation ends quietly;
        /// any other failure is logged and not rethrown, so a caller can always move on.
        /// </summary>
        private async Task CancelBodyImageReplacementAsync()
        {
            Task? task = null;
            lock (_bodyImageReplacementLock)
            {
                if (_bodyImageReplacementCancellation != null)
                {
                    _bodyImageReplacementCancellation.Cancel();
                }
                task = _bodyImageReplacementTask;
            }
            if (task == null)
            {
                return;
            }
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _log("상품정보 변경 중지 처리 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Replays every relistable listing with the stored photo and content, and also with the
        /// stored title and character name when replaceIdentity is true. Candidates that fail get
        /// one more attempt only after the first pass has gone through all the others. Success
        /// counters and state are saved per item, so a cancelled run keeps the progress it made.
        /// </summary>
        private async Task ReplaceAllBodyImagesCoreAsync(CancellationToken token, bool replaceIdentity)
        {
            // The photo file is checked before any browser work, so a missing file fails fast
            // without touching the site.
            string imagePath = AccountImageStore.GetImagePath(_config.Index);
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                throw new FileNotFoundException("저장된 상품 사진을 찾을 수 없습니다.", imagePath);
            }
            string productContent = AccountProductContentStore.GetContent(_config.Index);
            string expectedTitle = AccountTitleStore.GetTitle(_config.Index);
            string expectedCharacterName = AccountCharacterStore.GetCharacterName(_config.Index);
            // Title and character name are only required when the identity is replaced too;
            // content-and-photo mode runs without them.
            if (replaceIdentity && (string.IsNullOrWhiteSpace(expectedTitle) || string.IsNullOrWhiteSpace(expectedCharacterName)))
            {
                throw new InvalidOperationException("[설정]에서 제목과 판매자 캐릭터명을 먼저 저장해 주세요.");
            }

            if (!await EnsureConnectedAsync(token, false))
            {
                throw new InvalidOperationException("로그인되어 있던 기존 계정 브라우저 연결이 끊어졌습니다. 다시 로그인한 뒤 시도해 주세요.");
            }
            await EnsureRequestedBrowserModeAsync(token);
            if (_config.VpnEnabled && !await EnsureVpnReadyAsync(token, false))
            {
                throw new InvalidOperationException(VpnProviderSettings.DisplayName(_config.VpnProvider) + " 연결 확인이 완료되지 않았습니다. 연결이 확인된 뒤 다시 시도해 주세요.");
            }
            // The flag is cleared right before the saved-credential attempt, so this job starts
            // from a not-yet-attempted state even if an earlier login try set it.
            bool loggedIn = await ConfirmExistingSessionBeforeLoginAsync(token);
            if (!loggedIn)
            {
                _autoLoginAttempted = false;
                loggedIn = await TryAutoLoginWithSavedCredentialsAsync(token);
            }
            if (!loggedIn)
            {
                throw new LoginRequiredException();
            }

            // Once login is confirmed, the reconnect flags are cleared and the hourly state is
            // reset with the current KoreaNow time before any listing is touched.
            _hasConfirmedLogin = true;
            _ipAccessRestrictionReconnectAttempted = false;
            _reconnectAfterInterruption = false;
            _status.Connection = GetLoggedInConnectionStatus();
            ResetStateForHour(KoreaNow());
            await ScanInventoryAsync(token);
            // _lastKnownListingPage is read only after ScanInventoryAsync has run, and Math.Max
            // keeps at least one page to read even when it is 0 or negative.
            int startPage = Math.Max(1, _lastKnownListingPage);
            var candidates = new List<Candidate>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Pages are walked from last to first, and items within a page from last to first, so
            // candidates are ordered from the end of the listing to its front. With 2 pages of
            // items [a,b] and [c,d], the order is d, c, b, a.
            for (int page = startPage; page >= 1; page--)
            {
                PageItems pageItems = await ReadPageItemsAsync(page, token, false, true);
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                for (int i = pageItems.Items.Count - 1; i >= 0; i--)
                {
                    ListingItem item = pageItems.Items[i];
                    // The conditions short-circuit in order, so blank Ids never enter seen, and a
                    // duplicate Id is dropped even if its first copy was later filtered out as
                    // hidden. Items with no remaining attempts for this Id are skipped up front.
                    if (!string.IsNullOrWhiteSpace(item.Id) && seen.Add(item.Id) && !item.Hidden && item.CanRelist && GetItemRemainingAttempts(item.Id) > 0)
                    {
                        candidates.Add(new Candidate
                        {
                            Id = item.Id,
                            Name = item.Name,
                            Title = item.Title,
                            Server = NormalizeServer(item.Server),
                            Page = page
                        });
                    }
                }
            }

            string actionName = replaceIdentity ? "모두 변경" : "내용·사진 변경";
            // No candidates is not an error: the status is set to finished with no target and the
            // method returns normally.
            if (candidates.Count == 0)
            {
                _log(replaceIdentity ? "모두 변경할 수 있는 재등록 가능 글이 없습니다." : "내용·사진을 변경할 수 있는 재등록 가능 글이 없습니다.");
                _status.RunState = actionName + " 완료";
                _status.NextRun = "대상 없음";
                _status.NextRunUtcTicks = 0;
                PublishStatus();
                return;
            }
            _status.RunState = actionName + " 중";
            _status.NextRun = "0/" + candidates.Count;
            _status.NextRunUtcTicks = 0;
            PublishStatus();
            _log(actionName + "을 시작합니다: " + candidates.Count + "개");
            int success = 0;
            int failed = 0;
            var retryCandidates = new List<Candidate>();
            for (int i = 0; i < candidates.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                Candidate candidate = candidates[i];
                // The progress text also shows how many first-pass failures are already queued for
                // the retry pass.
                _status.NextRun = (i + 1) + "/" + candidates.Count + (retryCandidates.Count > 0 ? " · 실패 " + retryCandidates.Count + "개 재시도 예정" : "");
                PublishStatus();
                _log(actionName + ": " + candidate.Name + " (" + (i + 1) + "/" + candidates.Count + ")");
                RelistResult result = await ReplaceBodyImageAndRelistAsync(candidate, imagePath, productContent, expectedTitle, expectedCharacterName, replaceIdentity, token);
                if (result.Success)
                {
                    // On success the item count, remaining attempts from the result message,
                    // unhide record and server count are updated, and state is saved immediately
                    // so a later cancel or crash does not lose this relist.
                    IncrementItemCount(candidate.Id);
                    UpdateSiteRemainingAttempts(candidate.Id, result.Message);
                    RecordSuccessfulRelistAfterUnhide(candidate.Id, candidate.Server);
                    IncrementServerCount(candidate.Server, true);
                    _stateStore.Save(_state);
                    RefreshSuccessStatus();
                    PublishStatus();
                    success++;
                    _log(actionName + " 완료: " + candidate.Name);
                }
                else
                {
                    failed++;
                    // The limit handler runs for every failure. Its result decides both retry
                    // eligibility and whether a hidden-item message is logged.
                    bool limitExceeded = HandleRegistrationLimitExceeded(candidate.Id, candidate.Server, result.Message);
                    if (ShouldRetryBodyImageReplacement(result, limitExceeded))
                    {
                        retryCandidates.Add(candidate);
                        _log(actionName + " 1차 실패: " + candidate.Name + (string.IsNullOrWhiteSpace(result.Message) ? "" : " / " + result.Message) + " / 나머지 글 처리 후 재시도합니다.");
                    }
                    else if (!limitExceeded && result.Hidden)
                    {
                        _log("숨김 글 제외: " + candidate.Name + (string.IsNullOrWhiteSpace(result.Message) ? "" : " / " + result.Message));
                    }
                }
                // The delay follows every item, including the last, and honours the token, so a
                // cancel during the wait ends the job with a cancellation exception.
                await Task.Delay(TimeSpan.FromMilliseconds(InterItemDelayMilliseconds), token);
                // (i + 1) % 20 makes the recycle run after the 20th, 40th, … item. With 45
                // candidates it runs twice.
                if ((i + 1) % 20 == 0)
                {
                    await TryRecycleBrowserMemoryAsync(token);
                }
            }

            // The retry pass gives each queued candidate exactly one more attempt. failed is
            // decremented on each retry success, so it ends up counting final failures plus items
            // that were not retried. Example: 10 candidates, 3 fail, 2 are queued and 1 of those
            // succeeds, giving success 8 and failed 2.
            if (retryCandidates.Count > 0)
            {
                _log(actionName + " 실패 항목 재시도를 시작합니다: " + retryCandidates.Count + "개");
                for (int i = 0; i < retryCandidates.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    Candidate candidate = retryCandidates[i];
                    _status.NextRun = "재시도 " + (i + 1) + "/" + retryCandidates.Count;
                    PublishStatus();
                    _log(actionName + " 재시도: " + candidate.Name + " (" + (i + 1) + "/" + retryCandidates.Count + ")");
                    RelistResult retryResult = await ReplaceBodyImageAndRelistAsync(candidate, imagePath, productContent, expectedTitle, expectedCharacterName, replaceIdentity, token);
                    if (retryResult.Success)
                    {
                        IncrementItemCount(candidate.Id);
                        UpdateSiteRemainingAttempts(candidate.Id, retryResult.Message);
                        RecordSuccessfulRelistAfterUnhide(candidate.Id, candidate.Server);
                        IncrementServerCount(candidate.Server, true);
                        _stateStore.Save(_state);
                        RefreshSuccessStatus();
                        PublishStatus();
                        success++;
                        failed--;
                        _log(actionName + " 재시도 완료: " + candidate.Name);
                    }
                    else if (!HandleRegistrationLimitExceeded(candidate.Id, candidate.Server, retryResult.Message))
                    {
                        _log((retryResult.Hidden ? "재시도 중 숨김 글 제외: " : actionName + " 최종 실패: ") + candidate.Name + (string.IsNullOrWhiteSpace(retryResult.Message) ? "" : " / " + retryResult.Message));
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(InterItemDelayMilliseconds), token);
                }
            }

            // A final inventory scan and save run before the summary status, so the counts shown
            // reflect the site after the job.
            await ScanInventoryAsync(token);
            _stateStore.Save(_state);
            RefreshSuccessStatus();
            _status.RunState = actionName + " 완료 · 성공 " + success + "개" + (failed > 0 ? " · 최종 실패 " + failed + "개" : "");
            _status.NextRun = failed > 0 ? "확인 필요 " + failed + "개" : "전체 완료";
            _status.NextRunUtcTicks = 0;
            PublishStatus();
            _log(actionName + " 종료: 성공 " + success + "개" + (failed > 0 ? ", 실패·제외 " + failed + "개" : ""));
        }

        /// <summary>
        /// Public entry for the title and character-name job. It refuses while auto-relist or the
        /// content and photo job is running, and a caller that arrives while a job is still active
        /// gets the same task back instead of a second job. The task and its cancellation source
        /// are created under _titleCheckLock. The worker starts running on this thread up to its
        /// first await while the lock is still held.
        /// </summary>
        internal Task CheckAndUpdateTitlesAsync()
        {
            ThrowIfDisposed();
            lock (_titleCheckLock)
            {
                if (IsRunning)
                {
                    throw new InvalidOperationException("자동재등록을 먼저 중지해 주세요.");
                }
                if (IsReplacingBodyImages)
                {
                    throw new InvalidOperationException("내용·사진 변경이 끝난 뒤 제목·캐릭터명을 변경해 주세요.");
                }
                if (_titleCheckTask != null && !_titleCheckTask.IsCompleted)
                {
                    return _titleCheckTask;
                }
                _titleCheckCancellation = new CancellationTokenSource();
                _titleCheckTask = CheckAndUpdateTitlesWorkerAsync(_titleCheckCancellation);
                return _titleCheckTask;
            }
        }

        /// <summary>
        /// Wraps the title job with sleep prevention and status updates. sleepAcquiredHere records
        /// whether this worker took the sleep hold, so it releases only a hold it took itself, and
        /// only when auto-relist has not started in the meantime.
        /// </summary>
        private async Task CheckAndUpdateTitlesWorkerAsync(CancellationTokenSource cancellation)
        {
            bool sleepAcquiredHere = false;
            try
            {
                if (!_sleepHeld)
                {
                    SleepManager.Acquire();
                    _sleepHeld = true;
                    sleepAcquiredHere = true;
                }
                _status.RunState = "제목·캐릭터명 변경 중";
                _status.NextRun = "준비 중";
                _status.NextRunUtcTicks = 0;
                PublishStatus();
                await CheckAndUpdateTitlesCoreAsync(cancellation.Token);
            }
            finally
            {
                // The fields are cleared only if they still refer to this run's cancellation
                // source, so a newer run's source is never disposed by an older worker finishing
                // late.
                lock (_titleCheckLock)
                {
                    if (object.ReferenceEquals(_titleCheckCancellation, cancellation))
                    {
                        _titleCheckCancellation.Dispose();
                        _titleCheckCancellation = null;
                        _titleCheckTask = null;
                    }
                }
                if (sleepAcquiredHere && !IsRunning && _sleepHeld)
                {
                    SleepManager.Release();
                    _sleepHeld = false;
                }
                // If auto-relist is running, the next-run text and ticks are kept; otherwise they
                // are reset to the stopped values.
                _status.RunState = IsRunning ? "실행 중" : "중지됨";
                _status.NextRun = IsRunning ? _status.NextRun : "-";
                _status.NextRunUtcTicks = IsRunning ? _status.NextRunUtcTicks : 0;
                PublishStatus();
            }
        }

        /// <summary>
        /// Same shape as the content and photo cancel. It signals and reads the task under
        /// _titleCheckLock, awaits outside it, swallows cancellation and logs other errors.
        /// </summary>
        private async Task CancelTitleCheckAsync()
        {
            Task? task = null;
            lock (_titleCheckLock)
            {
                if (_titleCheckCancellation != null)
                {
                    _titleCheckCancellation.Cancel();
                }
                task = _titleCheckTask;
            }
            if (task == null)
            {
                return;
            }
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _log("제목·캐릭터명 변경 중지 처리 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks every relistable listing's title and character name against the stored values and
        /// updates only those that differ. Unlike the content and photo job, it requires both
        /// stored values, walks pages forward, does not filter by remaining attempts, and copies
        /// Game, GameCode and goods into each candidate.
        /// </summary>
        private async Task CheckAndUpdateTitlesCoreAsync(CancellationToken token)
        {
            string expectedTitle = AccountTitleStore.GetTitle(_config.Index);
            string expectedCharacterName = AccountCharacterStore.GetCharacterName(_config.Index);
            if (string.IsNullOrWhiteSpace(expectedTitle))
            {
                throw new InvalidOperationException("[설정]에서 제목을 먼저 저장해 주세요.");
            }
            if (string.IsNullOrWhiteSpace(expectedCharacterName))
            {
                throw new InvalidOperationException("[설정]에서 판매자 캐릭터명을 먼저 저장해 주세요.");
            }

            if (!await EnsureConnectedAsync(token, false))
            {
                throw new InvalidOperationException("로그인되어 있던 기존 계정 브라우저 연결이 끊어졌습니다. 다시 로그인한 뒤 시도해 주세요.");
            }
            await EnsureRequestedBrowserModeAsync(token);
            if (_config.VpnEnabled && !await EnsureVpnReadyAsync(token, false))
            {
                throw new InvalidOperationException(VpnProviderSettings.DisplayName(_config.VpnProvider) + " 연결 확인이 완료되지 않았습니다. 연결이 확인된 뒤 다시 시도해 주세요.");
            }
            bool loggedIn = await ConfirmExistingSessionBeforeLoginAsync(token);
            if (!loggedIn)
            {
                _autoLoginAttempted = false;
                loggedIn = await TryAutoLoginWithSavedCredentialsAsync(token);
            }
            if (!loggedIn)
            {
                throw new LoginRequiredException();
            }

            _hasConfirmedLogin = true;
            _reconnectAfterInterruption = false;
            _status.Connection = GetLoggedInConnectionStatus();
            ResetStateForHour(KoreaNow());

            var candidates = new List<Candidate>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            await ScanInventoryAsync(token);
            // The bound is recomputed on each pass as max(1, _lastKnownListingPage), so at least
            // page 1 is read.
            for (int page = 1; page <= Math.Max(1, _lastKnownListingPage); page++)
            {
                token.ThrowIfCancellationRequested();
                PageItems pageItems = await ReadPageItemsAsync(page, token, false, true);
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                foreach (ListingItem item in pageItems.Items)
                {
                    // Hidden and CanRelist are checked before seen.Add, so a hidden copy of an Id
                    // does not block a later visible copy.
                    if (!item.Hidden && item.CanRelist &&
                        !string.IsNullOrWhiteSpace(item.Id) && seen.Add(item.Id))
                    {
                        candidates.Add(new Candidate
                        {
                            Id = item.Id,
                            Game = item.Game,
                            GameCode = item.GameCode,
                            Goods = item.goods,
                            Name = item.Name,
                            Title = item.Title,
                            Server = item.Server,
                            Page = page
                        });
                    }
                }
            }
            // An empty candidate list just logs and returns. The worker's finally still resets the
            // status.
            if (candidates.Count == 0)
            {
                _log("제목·캐릭터명을 변경할 재등록 가능 글이 없습니다.");
                return;
            }

            _status.NextRun = "0/" + candidates.Count;
            PublishStatus();
            _log("제목·캐릭터명 변경을 시작합니다: " + candidates.Count + "개");
            int matched = 0;
            int updated = 0;
            int failed = 0;
            // Each result falls into one of three counters: failed, matched (already correct,
            // nothing submitted), or updated. Only an update counts as a relist and is saved
            // immediately.
            for (int i = 0; i < candidates.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                Candidate candidate = candidates[i];
                _status.NextRun = (i + 1) + "/" + candidates.Count;
                PublishStatus();
                TitleVerificationResult result = await VerifyAndUpdateListingIdentityAsync(candidate, expectedTitle, expectedCharacterName, token);
                if (!result.Success)
                {
                    failed++;
                    if (!HandleRegistrationLimitExceeded(candidate.Id, candidate.Server, result.Message))
                    {
                        _log("제목·캐릭터명 변경 실패: " + candidate.Server + " / " + result.Message);
                    }
                }
                else if (!result.Updated)
                {
                    matched++;
                }
                else
                {
                    updated++;
                    IncrementItemCount(candidate.Id);
                    UpdateSiteRemainingAttempts(candidate.Id, result.Message);
                    RecordSuccessfulRelistAfterUnhide(candidate.Id, candidate.Server);
                    IncrementServerCount(candidate.Server, true);
                    _stateStore.Save(_state);
                    RefreshSuccessStatus();
                    PublishStatus();
                    _log("제목·캐릭터명 수정 완료: " + candidate.Server);
                }
                // Unlike the content and photo loop, no delay follows the last candidate.
                if (i + 1 < candidates.Count)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(InterItemDelayMilliseconds), token);
                }
                if ((i + 1) % 20 == 0)
                {
                    await TryRecycleBrowserMemoryAsync(token);
                }
            }
            // A final scan and save refresh the inventory-based status before the summary is
            // logged.
            await ScanInventoryAsync(token);
            _stateStore.Save(_state);
            RefreshSuccessStatus();
            PublishStatus();
            _log("제목·캐릭터명 변경 종료: 이미 일치 " + matched + "개, 변경 " + updated + "개" + (failed > 0 ? ", 실패 " + failed + "개" : ""));
        }

        /// <summary>
        /// Opens the re-register page for one listing, reads its current title and character name,
        /// and relists with the stored values only if either one needs updating. The Id is reduced
        /// with KeepDigits before it goes into the URL and the script text, and an empty result
        /// fails without any navigation.
        /// </summary>
        private async Task<TitleVerificationResult> VerifyAndUpdateListingIdentityAsync(Candidate candidate, string expectedTitle, string expectedCharacterName, CancellationToken token)
        {
            string safeId = KeepDigits(candidate.Id);
            if (safeId.Length == 0)
            {
                return TitleVerificationResult.Failed("잘못된 상품 번호입니다.");
            }
            await _client!.NavigateAsync("https://www.itemmania.com/myroom/sell/sell_re_reg.html?id=" + safeId, token, false);
            // The page is polled every 100 ms for up to 20 seconds until it has loaded the
            // re-register path with this id in the query and has the form and both inputs. A
            // timeout is reported as a failure, not an exception.
            if (!await _client.WaitForConditionAsync(
                "document.readyState !== 'loading' && location.pathname.indexOf('/myroom/sell/sell_re_reg.html') >= 0 && location.search.indexOf('id=" + safeId + "') >= 0 && !!document.querySelector('form[name=\"frmSell\"]') && !!document.getElementById('user_title') && !!document.getElementById('user_character')",
                TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(100), token))
            {
                return TitleVerificationResult.Failed("제목·캐릭터명 변경 화면을 불러오지 못했습니다.");
            }

            string currentTitle = await _client.EvaluateStringAsync(
                "(function () { var title = document.getElementById('user_title'); return title ? String(title.value || '') : ''; })()",
                token);
            // A blank title means the page could not be read and counts as a failure. A blank
            // character name is passed on to the comparison instead.
            if (string.IsNullOrWhiteSpace(currentTitle))
            {
                return TitleVerificationResult.Failed("현재 제목을 읽지 못했습니다.");
            }
            string currentCharacterName = await _client.EvaluateStringAsync(
                "(function () { var character = document.getElementById('user_character'); return character ? String(character.value || '') : ''; })()",
                token);
            bool titleNeedsUpdate = ShouldUpdateListingTitle(expectedTitle, currentTitle);
            bool characterNeedsUpdate = ShouldUpdateListingCharacterName(expectedCharacterName, currentCharacterName);
            // When neither value needs a change, Matched is returned without submitting anything,
            // so the listing is not relisted.
            if (!titleNeedsUpdate && !characterNeedsUpdate)
            {
                return TitleVerificationResult.Matched();
            }

            RelistResult updateResult = await RelistOneWithTitleAndCharacterUpdateAsync(candidate, expectedTitle, expectedCharacterName, token);
            if (updateResult.Success)
            {
                // This exact message from a successful update is treated as "already matched", so
                // the caller does not count it as a change.
                if (string.Equals(updateResult.Message, "__identity-matched__", StringComparison.Ordinal))
                {
                    return TitleVerificationResult.Matched();
                }
                return TitleVerificationResult.Changed(updateResult.Message);
            }
            return TitleVerificationResult.Failed(updateResult.Message);
        }

        /// <summary>
        /// Asks the run loop to start the next round now. It returns false when a request is not
        /// allowed. The flag is set before the semaphore is released, so the woken loop sees it.
        /// The release happens only when the count is 0, so repeated requests do not stack permits,
        /// and SemaphoreFullException covers another release landing between the check and this
        /// call.
        /// </summary>
        internal bool RequestImmediateRun()
        {
            if (!CanRequestImmediateRun)
            {
                return false;
            }
            Interlocked.Exchange(ref _immediateRunRequested, ImmediateRunRequested);
            try
            {
                if (_runWakeSignal.CurrentCount == 0)
                {
                    _runWakeSignal.Release();
                }
            }
            catch (SemaphoreFullException)
            {
            }
            _log("즉시 실행 요청을 받았습니다. 현재 준비 작업이 끝나는 즉시 다음 재등록 회차를 시작합니다.");
            return true;
        }

        /// <summary>
        /// Starts the auto-relist loop and returns whether it started. The checks before the lock
        /// each log a reason. Inside _runLifecycleLock the shutdown counter is checked again, and a
        /// pending stop, an unfinished run or a browser open in progress makes it return false
        /// without a log. The order matters: a shutdown that begins after the first check is still
        /// caught under the lock.
        /// </summary>
        internal bool Start()
        {
            ThrowIfDisposed();
            // Registrations that were submitted but not verified block the start unless the
            // profile is inquiry-only.
            if (!_config.InquiryOnlyProfile && _state.SubmittedUnverifiedRegistrations.Count > 0)
            {
                _log("상품등록 완료 여부를 확인하지 못한 서버가 있어 자동재등록 시작을 차단했습니다. 판매목록을 직접 확인해 주세요.");
                return false;
            }
            if (Volatile.Read(ref _browserShutdownInProgress) > 0)
            {
                _log("브라우저 종료 처리가 끝난 뒤 자동재등록을 시작해 주세요.");
                return false;
            }
            if (!IsReadyForAutoRelist)
            {
                _log("브라우저 연결과 로그인이 모두 확인된 뒤 자동재등록을 시작할 수 있습니다.");
                return false;
            }
            if (IsReplacingBodyImages)
            {
                _log("상품정보 변경이 끝난 뒤 자동재등록을 시작해 주세요.");
                return false;
            }
            if (IsCheckingTitles)
            {
                _log("제목·캐릭터명 변경이 끝난 뒤 자동재등록을 시작해 주세요.");
                return false;
            }

            lock (_runLifecycleLock)
            {
                if (Volatile.Read(ref _browserShutdownInProgress) > 0)
                {
                    return false;
                }
                if ((_stopTask != null && !_stopTask.IsCompleted) ||
                    (_runTask != null && !_runTask.IsCompleted) ||
                    _browserOpenOperations > 0)
                {
                    return false;
                }

                ClearProactiveMemoryRestartRequest();
                ResetThroughputMeasurement();
                StartRuntimeStatistics();
                Interlocked.Exchange(ref _immediateRunRequested, ImmediateRunNotRequested);
                // Wait(0) is repeated until it fails, draining any permits left from earlier
                // immediate-run requests so the new loop is not woken by a stale signal.
                while (_runWakeSignal.Wait(0))
                {
                }

                DateTime now = KoreaNow();
                // NextRoundTicks is set to now and saved, so the first round is due at once.
                _state.NextRoundTicks = now.Ticks;
                _stateStore.Save(_state);
                // The source is kept in a local so the lambda captures this run's token even if
                // _runCancellation is replaced later.
                CancellationTokenSource cancellation = new CancellationTokenSource();
                _runCancellation = cancellation;
                _runTask = Task.Run(() => RunLoopAsync(cancellation.Token));
                _status.RunState = "고속 처리 중";
                RefreshSuccessStatus();
                PublishStatus();
                if (!_sleepHeld)
                {
                    SleepManager.Acquire();
                    _sleepHeld = true;
                }
                _log("고속 자동재등록을 시작했습니다. 첫 회차는 즉시 진행합니다.");
                return true;
            }
        }

        /// <summary>
        /// Stops the run loop. A call made while a stop is still in progress gets the same task
        /// back. The current source and task are read under the lock and handed to StopCoreAsync,
        /// and Start refuses while this stop task is unfinished.
        /// </summary>
        internal Task StopAsync()
        {
            lock (_runLifecycleLock)
            {
                if (_stopTask != null && !_stopTask.IsCompleted)
                {
                    return _stopTask;
                }
                CancellationTokenSource? cancellation = _runCancellation;
                Task? runTask = _runTask;
                _stopTask = StopCoreAsync(cancellation, runTask);
                return _stopTask;
            }
        }

        /// <summary>
        /// Stops all automation and shuts the account's browser down. The shutdown counter is
        /// raised first, which makes Start return false and keeps idle mode from engaging. It is a
        /// counter rather than a flag, so overlapping calls nest, and it is decremented in finally.
        /// Each step is isolated: a failed stop or a slow close is logged, and tracked processes on
        /// the debug port are still terminated. hadConnectedBrowser is read at entry, so the final
        /// log reflects the state before shutdown.
        /// </summary>
        internal async Task StopAndCloseBrowserAsync(bool preservePremiumInquirySchedule = false)
        {
            Interlocked.Increment(ref _browserShutdownInProgress);
            try
            {
                bool hadConnectedBrowser = HasConnectedBrowser;
                await StopPremiumStatisticsMonitorAsync(preservePremiumInquirySchedule).ConfigureAwait(false);
                try
                {
                    await StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log("자동재등록 중지 오류를 건너뛰고 브라우저를 정리합니다: " + ex.Message);
                }
                // Graceful close gets only 2 seconds before falling through to process
                // termination.
                using (var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    try
                    {
                        await CloseAutomationBrowserAsync(closeTimeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log("브라우저 정상 종료가 지연되어 남은 전용 프로세스를 정리합니다: " + ex.Message);
                    }
                }
                try
                {
                    ChromeLauncher.TerminateTrackedProcesses(_config.DebugPort);
                }
                catch (Exception ex)
                {
                    _log("브라우저 최종 정리 오류를 건너뜁니다: " + ex.Message);
                }
                if (hadConnectedBrowser)
                {
                    _log("계정 자동화 브라우저를 종료했습니다.");
                }
            }
            finally
            {
                Interlocked.Decrement(ref _browserShutdownInProgress);
            }
        }
        /// <summary>
        /// Any nonzero activity counter or set flag counts as work, which keeps the browser out of
        /// idle mode.
        /// </summary>
        private bool IsBrowserWorkInProgressForIdleResourceMode()
        {
            return Volatile.Read(ref _browserWorkActivityCount) > 0 ||
                Volatile.Read(ref _browserOpenOperations) > 0 ||
                Volatile.Read(ref _relistRoundInProgress) > 0 ||
                Volatile.Read(ref _startPreparationPlanActive) > 0 ||
                Volatile.Read(ref _browserShutdownInProgress) > 0 ||
                _autoPremiumRegistrationInProgress ||
                _premiumListingMonitorInProgress;
        }

        /// <summary>
        /// Tries to put the current page into idle resource mode and returns true only if it was
        /// switched. A first policy check runs without the gate to skip the wait in the common
        /// case. Under the gate, _client is read again and the check repeated, because work may
        /// have started or the client may have changed while waiting. If the browser reports that
        /// the switch failed, _browserIdleResourceModeUnavailable is set, and later policy checks
        /// receive that flag.
        /// </summary>
        private async Task<bool> TryEnterBrowserIdleResourceModeAsync(TimeSpan delay, CancellationToken token)
        {
            CdpClient? client = _client;
            if (!BrowserIdleResourcePolicy.ShouldEnter(
                    _config.HighPerformanceMode,
                    ChromeLauncher.IsPortBackgroundMode(_config.DebugPort),
                    client != null && client.IsConnected,
                    _browserIdleResourceModeUnavailable,
                    IsBrowserWorkInProgressForIdleResourceMode(),
                    delay))
            {
                return false;
            }

            await _browserIdleResourceModeGate.WaitAsync(token);
            try
            {
                client = _client;
                if (_browserIdleResourceModeActive ||
                    !BrowserIdleResourcePolicy.ShouldEnter(
                        _config.HighPerformanceMode,
                        ChromeLauncher.IsPortBackgroundMode(_config.DebugPort),
                        client != null && client.IsConnected,
                        _browserIdleResourceModeUnavailable,
                        IsBrowserWorkInProgressForIdleResourceMode(),
                        delay))
                {
                    return false;
                }
                _browserIdleResourceModeActive = true;
                bool changed = await client!.TrySetPageIdleResourceModeAsync(true, token);
                if (!object.ReferenceEquals(_client, client))
                {
                    return false;
                }
                if (!changed)
                {
                    _browserIdleResourceModeActive = false;
                    _browserIdleResourceModeUnavailable = true;
                    return false;
                }
                return true;
            }
            finally
            {
                _browserIdleResourceModeGate.Release();
            }
        }

        /// <summary>
        /// Brings the page out of idle mode before work starts; callers must hold the gate. If
        /// there is no connected client, only the flag is cleared because no page is left to
        /// restore. If the client was replaced during the call, the flag is cleared without judging
        /// the old client's result. If the switch failed on the current client, the connection is
        /// reset and an exception stops the work.
        /// </summary>
        private async Task EnsureBrowserActiveForWorkCoreAsync(CancellationToken token)
        {
            if (!_browserIdleResourceModeActive)
            {
                return;
            }
            CdpClient? client = _client;
            if (client == null || !client.IsConnected)
            {
                _browserIdleResourceModeActive = false;
                return;
            }
            bool changed = await client.TrySetPageIdleResourceModeAsync(false, token);
            if (!object.ReferenceEquals(_client, client))
            {
                _browserIdleResourceModeActive = false;
                return;
            }
            _browserIdleResourceModeActive = false;
            if (!changed)
            {
                ResetConnection();
                throw new InvalidOperationException("브라우저 대기 절전을 해제하지 못해 안전하게 다시 연결합니다.");
            }
        }

        /// <summary>
        /// Gated wrapper for callers that are not already holding _browserIdleResourceModeGate.
        /// </summary>
        private async Task EnsureBrowserActiveForWorkAsync(CancellationToken token)
        {
            await _browserIdleResourceModeGate.WaitAsync(token);
            try
            {
                await EnsureBrowserActiveForWorkCoreAsync(token);
            }
            finally
            {
                _browserIdleResourceModeGate.Release();
            }
        }

        /// <summary>
        /// Registers browser work and wakes the page. The counter is raised while the gate is held,
        /// so an idle-mode entry waiting on the gate sees the work in its re-check. If waking
        /// fails, the increment is undone before rethrowing. A successful call must be paired with
        /// EndBrowserWork.
        /// </summary>
        private async Task BeginBrowserWorkAsync(CancellationToken token)
        {
            await _browserIdleResourceModeGate.WaitAsync(token);
            bool registered = false;
            try
            {
                Interlocked.Increment(ref _browserWorkActivityCount);
                registered = true;
                await EnsureBrowserActiveForWorkCoreAsync(token);
            }
            catch
            {
                if (registered)
                {
                    Interlocked.Decrement(ref _browserWorkActivityCount);
                }
                throw;
            }
            finally
            {
                _browserIdleResourceModeGate.Release();
            }
        }

        private void EndBrowserWork()
        {
            // An unmatched call that drives the counter below 0 is clamped back to 0, so later
            // work counts from zero again.
            if (Interlocked.Decrement(ref _browserWorkActivityCount) < 0)
            {
                Interlocked.Exchange(ref _browserWorkActivityCount, 0);
            }
        }

        /// <summary>
        /// Restores the page after an idle wait when the caller entered idle mode or the flag is
        /// still set. It uses its own ReactivationTimeout token rather than operationToken, so
        /// waking still runs after the operation was cancelled. Any failure, including that
        /// timeout, resets the connection. The exception is raised only when the operation was not
        /// cancelled, so a cancelled wait ends quietly.
        /// </summary>
        private async Task RestoreBrowserAfterIdleWaitAsync(bool entered, CancellationToken operationToken)
        {
            if (!entered && !_browserIdleResourceModeActive)
            {
                return;
            }
            using (var reactivation = new CancellationTokenSource(BrowserIdleResourcePolicy.ReactivationTimeout))
            {
                try
                {
                    await EnsureBrowserActiveForWorkAsync(reactivation.Token);
                }
                catch (Exception ex)
                {
                    ResetConnection();
                    if (!operationToken.IsCancellationRequested)
                    {
                        throw new InvalidOperationException(
                            "브라우저 대기 절전 해제가 지연되어 연결을 새로 준비합니다.",
                            ex);
                    }
                }
            }
        }
    }
}
