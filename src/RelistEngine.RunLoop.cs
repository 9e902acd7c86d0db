/*
 * Runs the engine's main relist cycle: a loop that checks connection, VPN and login, then runs
 * relist rounds within the current Korea-time hour and idles until the next round is due. After
 * every slow step the loop compares the stored hour key (yyyyMMddHH) with the current time, and it
 * restarts the pass if the hour has rolled over, so that ResetStateForHour runs before any more
 * work. Waits between passes go through WaitForRunWakeSignalAsync, which may put the browser into
 * an idle resource mode and can end early when _runWakeSignal is signalled. Exceptions are sorted
 * into reconnect, VPN, memory-recovery and generic paths, and each path sets a retry delay before
 * the loop goes on; cancellation is rethrown and ends the loop.
 */
using System;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Waits the full delay, with the browser in idle resource mode if
        /// TryEnterBrowserIdleResourceModeAsync entered it; the restore in finally runs even when
        /// the delay is cancelled.
        /// </summary>
        private async Task WaitWithBrowserIdleResourceModeAsync(TimeSpan delay, CancellationToken token)
        {
            // Stays false if entering throws, so the restore step is told that nothing was
            // changed.
            bool entered = false;
            try
            {
                entered = await TryEnterBrowserIdleResourceModeAsync(delay, token);
                await Task.Delay(delay, token);
            }
            finally
            {
                await RestoreBrowserAfterIdleWaitAsync(entered, token);
            }
        }

        /// <summary>
        /// Like the plain idle wait, but returns as soon as either the wake signal completes or the
        /// delay ends, whichever comes first.
        /// </summary>
        private async Task WaitForRunWakeSignalAsync(TimeSpan delay, CancellationToken token)
        {
            bool entered = false;
            try
            {
                entered = await TryEnterBrowserIdleResourceModeAsync(delay, token);
                // The linked source lets the pending signal wait be cancelled on its own when the
                // delay wins, without cancelling the caller's token.
                using (var wakeCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    Task wakeTask = _runWakeSignal.WaitAsync(wakeCancellation.Token);
                    Task delayTask = Task.Delay(delay, token);
                    Task completedTask = await Task.WhenAny(wakeTask, delayTask);
                    if (completedTask == wakeTask)
                    {
                        // Awaiting the finished wake task passes on any exception or cancellation
                        // it ended with.
                        await wakeTask;
                        return;
                    }

                    // The abandoned signal wait is cancelled so that it is not left pending after
                    // this method returns.
                    wakeCancellation.Cancel();
                    // Only the cancellation caused here is swallowed; if the outer token was
                    // cancelled, the exception goes on to the caller.
                    try { await wakeTask; } catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                    // The delay has already finished here; awaiting it rethrows if it ended
                    // through cancellation.
                    await delayTask;
                }
            }
            finally
            {
                await RestoreBrowserAfterIdleWaitAsync(entered, token);
            }
        }

        private async Task RunLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Zero means no extra pause after the try block; only the catch blocks set a retry
                // delay.
                TimeSpan retryDelay = TimeSpan.Zero;
                try
                {
                    // Checked first so that a pending proactive memory restart reaches its catch
                    // block before any browser work starts.
                    ThrowIfProactiveMemoryRestartRequested();
                    // With no connection, an interrupted session shows a retry in 10 seconds,
                    // while an account that was never connected waits for login with no scheduled
                    // time (ticks 0).
                    if (!await EnsureConnectedAsync(token, _reconnectAfterInterruption))
                    {
                        if (_reconnectAfterInterruption)
                        {
                            _status.Connection = "다시 재접속 중";
                            _status.RunState = "인터넷 연결 확인 중";
                            _status.NextRun = "10초 후 재시도";
                            _status.NextRunUtcTicks = DateTime.UtcNow.AddSeconds(10).Ticks;
                        }
                        else
                        {
                            _status.RunState = "미연결 계정 대기";
                            _status.NextRun = "선택 계정 로그인 시 자동 재개";
                            _status.NextRunUtcTicks = 0;
                        }
                        PublishStatus();
                        // The flag limits this log line to once per stretch without a connection;
                        // it is cleared as soon as a connection succeeds.
                        if (!_connectionUnavailableLogged)
                        {
                            _log("연결되지 않은 계정은 브라우저를 열지 않고 대기합니다.");
                            _connectionUnavailableLogged = true;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(10), token);
                        continue;
                    }
                    _connectionUnavailableLogged = false;

                    // The VPN is checked only until it has been confirmed once; a failure also
                    // clears the login confirmation, so login is checked again after the VPN comes
                    // up.
                    if (_config.VpnEnabled && !_hasConfirmedVpn && !await EnsureVpnReadyAsync(token, false))
                    {
                        _hasConfirmedLogin = false;
                        _status.RunState = VpnProviderSettings.DisplayName(_config.VpnProvider) + " 연결 대기";
                        _status.NextRun = "연결 후 자동 재개";
                        _status.NextRunUtcTicks = 0;
                        PublishStatus();
                        await Task.Delay(TimeSpan.FromSeconds(10), token);
                        continue;
                    }
                    if (!_config.VpnEnabled)
                    {
                        await RefreshDirectPublicIpAsync(token);
                    }

                    // Login is tried in this order: the cached flag, then an existing session,
                    // then a single auto-login with saved credentials if none has been attempted
                    // yet.
                    bool loginReady = _hasConfirmedLogin;
                    if (!loginReady)
                    {
                        loginReady = await ConfirmExistingSessionBeforeLoginAsync(token);
                    }
                    if (!loginReady && !_autoLoginAttempted)
                    {
                        loginReady = await TryAutoLoginWithSavedCredentialsAsync(token);
                    }

                    if (!loginReady)
                    {
                        // Whether login had been confirmed is read before the flag is cleared: a
                        // lost login or an interrupted session starts an automatic reconnect, and
                        // otherwise the loop polls every 10 seconds for a manual login.
                        bool lostLogin = _hasConfirmedLogin;
                        _hasConfirmedLogin = false;
                        if (lostLogin || _reconnectAfterInterruption)
                        {
                            BeginAutomaticReconnect("로그인 상태가 확인되지 않아 자동으로 다시 접속합니다.");
                            await Task.Delay(TimeSpan.FromSeconds(5), token);
                            continue;
                        }

                        _status.RunState = "로그인 대기";
                        _status.NextRun = "로그인 후 자동 재개";
                        _status.NextRunUtcTicks = 0;
                        PublishStatus();
                        _log("로그인이 필요합니다. 보이는 브라우저에서 직접 확인해 주세요.");
                        await Task.Delay(TimeSpan.FromSeconds(10), token);
                        continue;
                    }
                    // Browser memory is recycled until _browserMemoryPrepared reports it has been
                    // prepared.
                    if (!_browserMemoryPrepared) await TryRecycleBrowserMemoryAsync(token);
                    _status.Connection = GetLoggedInConnectionStatus();
                    _status.RunState = "고속 처리 중";
                    _hasConfirmedLogin = true;
                    _ipAccessRestrictionReconnectAttempted = false;
                    _reconnectAfterInterruption = false;
                    DateTime now = KoreaNow();
                    // Per-hour state is reset against Korea time; the hour-key checks below catch
                    // a rollover that happens during the later steps.
                    ResetStateForHour(now);
                    await TryUnhideFourTimesPerHourAsync(now, token);
                    now = KoreaNow();
                    // Example: a step that starts at 13:59:50 under key ...13 and ends at 14:00:05
                    // gives the key ...14, so the pass restarts and the new hour is reset first.
                    if (!string.Equals(_state.HourKey, now.ToString("yyyyMMddHH"), StringComparison.Ordinal)) continue;
                    // The initial inventory audit runs on each pass until _initialInventoryScanned
                    // is set.
                    if (!_initialInventoryScanned) await EnsureInventoryAuditAsync(token, true);
                    SynchronizeDesiredRegistrationTargets();
                    await TryRecoverOneMissingProductAsync(token);
                    now = KoreaNow();
                    if (!string.Equals(_state.HourKey, now.ToString("yyyyMMddHH"), StringComparison.Ordinal)) continue;
                    await TryRunAutoPremiumBoundaryCheckAsync(token);
                    now = KoreaNow();
                    if (!string.Equals(_state.HourKey, now.ToString("yyyyMMddHH"), StringComparison.Ordinal)) continue;

                    // Exchange reads and clears the request in one atomic step, so each
                    // immediate-run request is used once; setting the next round to now makes it
                    // due at once.
                    if (Interlocked.Exchange(ref _immediateRunRequested, 0) == 1)
                    {
                        _state.NextRoundTicks = now.Ticks;
                        _stateStore.Save(_state);
                    }

                    int roundIndex = GetNextRoundIndex(now);
                    int maximumRemainingVisibleAttempts = GetMaximumRemainingVisibleAttempts();
                    // When no visible attempts remain but hidden items are still incomplete, the
                    // inventory is rescanned at most once a minute; if the rescan shows that
                    // attempts remain, the next round is due now.
                    if (maximumRemainingVisibleAttempts <= 0 && HasIncompleteHiddenItems() && now >= _nextHiddenVisibilityCheck)
                    {
                        await ScanInventoryAsync(token);
                        now = KoreaNow();
                        if (!string.Equals(_state.HourKey, now.ToString("yyyyMMddHH"), StringComparison.Ordinal)) continue;
                        _nextHiddenVisibilityCheck = now.AddMinutes(1);
                        maximumRemainingVisibleAttempts = GetMaximumRemainingVisibleAttempts();
                        if (maximumRemainingVisibleAttempts > 0)
                        {
                            _state.NextRoundTicks = now.Ticks;
                            _stateStore.Save(_state);
                            _log("숨김 해제된 글을 확인했습니다. 남은 횟수부터 바로 재등록합니다.");
                        }
                    }

                    _status.Round = maximumRemainingVisibleAttempts <= 0 ? "서버별 목표 완료" : "최대 " + maximumRemainingVisibleAttempts + "회 남음";
                    RefreshSuccessStatus();
                    if (maximumRemainingVisibleAttempts <= 0)
                    {
                        string completionHourKey = now.ToString("yyyyMMddHH");
                        // The completion message is logged once per hour key; the stored key is
                        // cleared whenever attempts remain, so a later completion in the same hour
                        // logs again.
                        if (!HasIncompleteHiddenItems() && !string.Equals(_lastTargetCompletionLogHour, completionHourKey, StringComparison.Ordinal))
                        {
                            _lastTargetCompletionLogHour = completionHourKey;
                            _log("모든 정상 글이 설정한 글별 횟수에 도달했습니다. 정각 초기화 전까지 추가 회차를 실행하지 않습니다.");
                        }
                    }
                    else
                    {
                        _lastTargetCompletionLogHour = "";

                        // A round runs only once its scheduled time has arrived; otherwise the
                        // pass falls through to the wait.
                        DateTime nextRoundAt = EnsureNextRoundTime(now, roundIndex, maximumRemainingVisibleAttempts);
                        if (now >= nextRoundAt)
                        {
                            string roundKey = BuildRoundKey(now, roundIndex);
                            _status.NextRun = "현재 회차 처리 중";
                            _status.NextRunUtcTicks = 0;
                            PublishStatus();
                            DateTime roundStarted = KoreaNow();
                            int successfulActions = await RunRoundAsync(roundKey, roundIndex, token);
                            // The yield flag set during the round is read and cleared; if it was
                            // set, the boundary check runs, the next round becomes due at once,
                            // and the round's duration is not recorded.
                            bool boundaryYieldRequested = _autoPremiumBoundaryYieldRequested;
                            _autoPremiumBoundaryYieldRequested = false;
                            now = KoreaNow();
                            if (!string.Equals(_state.HourKey, now.ToString("yyyyMMddHH"), StringComparison.Ordinal)) continue;
                            if (boundaryYieldRequested)
                            {
                                await TryRunAutoPremiumBoundaryCheckAsync(token);
                                now = KoreaNow();
                                if (!string.Equals(_state.HourKey, now.ToString("yyyyMMddHH"), StringComparison.Ordinal)) continue;
                                _state.NextRoundTicks = now.Ticks;
                                _stateStore.Save(_state);
                                continue;
                            }
                            UpdateEstimatedRoundDuration(roundStarted, now);
                            roundIndex = GetNextRoundIndex(now);
                            maximumRemainingVisibleAttempts = GetMaximumRemainingVisibleAttempts();
                            // Whether the round had any successful action is passed to the
                            // scheduling of the next round.
                            SetNextRoundTime(now, roundIndex, maximumRemainingVisibleAttempts, successfulActions > 0);
                        }
                    }

                    // The wait target is the next round time when attempts remain, the start of
                    // the next hour when no hidden item is pending, and otherwise the next hidden
                    // check, or one minute from now if that time has passed.
                    DateTime waitUntil = maximumRemainingVisibleAttempts > 0
                        ? EnsureNextRoundTime(now, roundIndex, maximumRemainingVisibleAttempts)
                        : !HasIncompleteHiddenItems()
                            ? StartOfNextHour(now)
                            : (_nextHiddenVisibilityCheck > now ? _nextHiddenVisibilityCheck : now.AddMinutes(1));
                    _status.NextRun = waitUntil.ToString("HH:mm:ss");
                    _status.NextRunUtcTicks = ConvertKoreaTimeToUtcTicks(waitUntil);
                    _status.RunState = maximumRemainingVisibleAttempts > 0
                        ? "서버별 남은 횟수 조정 중"
                        : HasIncompleteHiddenItems() ? "숨김 해제 확인 대기" : "이번 시간 서버별 목표 완료";
                    RefreshSuccessStatus();
                    PublishStatus();
                    // Background jobs run in order while the loop waits; each one is given the
                    // current time and the wait target.
                    await MonitorPurchaseApplicationsByTradeIdAsync(token);
                    await TryEnsureVisiblePremiumListingDuringWaitAsync(KoreaNow(), waitUntil, token);
                    await TryMonitorPremiumListingsDuringWaitAsync(KoreaNow(), waitUntil, token);
                    await TryBackupOneRecoveryTemplateDuringWaitAsync(KoreaNow(), waitUntil, token);
                    // The delay is clamped to between 1 and 10 seconds: a target 3 minutes away
                    // gives 10 s, and a target already past gives 1 s, so the loop checks again at
                    // least every 10 seconds.
                    TimeSpan delay = waitUntil - KoreaNow();
                    if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
                    if (delay > TimeSpan.FromSeconds(10)) delay = TimeSpan.FromSeconds(10);
                    await WaitForRunWakeSignalAsync(delay, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that the loop ends rather than retrying.
                    throw;
                }
                catch (LoginRequiredException)
                {
                    BeginAutomaticReconnect("로그인 세션이 만료되어 자동으로 다시 접속합니다.");
                    retryDelay = TimeSpan.FromSeconds(5);
                }
                catch (VpnReconnectRequiredException)
                {
                    // A VPN reconnect makes the next round due at once, so work resumes as soon as
                    // the VPN is confirmed again; the status shows latency reselection unless
                    // IsNord holds for the provider.
                    _state.NextRoundTicks = KoreaNow().Ticks;
                    _stateStore.Save(_state);
                    _status.RunState = _vpnLatencyReselectionRequested &&
                        !VpnProviderSettings.IsNord(_config.VpnProvider)
                            ? "VPN 응답 지연 서버 재검색 중"
                            : VpnProviderSettings.DisplayName(_config.VpnProvider) + " 연결 재확인 중";
                    _status.NextRun = "확인 후 자동 재개";
                    _status.NextRunUtcTicks = 0;
                    PublishStatus();
                    retryDelay = TimeSpan.FromSeconds(2);
                }
                catch (ProactiveMemoryRestartException ex)
                {
                    // A proactive restart passes its exception message to the recovery step, while
                    // a detected out-of-memory error passes null.
                    await RecoverFromOutOfMemoryAsync(token, ex.Message);
                    retryDelay = TimeSpan.FromSeconds(3);
                }
                catch (Exception ex) when (IsOutOfMemoryError(ex))
                {
                    await RecoverFromOutOfMemoryAsync(token, null);
                    retryDelay = TimeSpan.FromSeconds(3);
                }
                catch (Exception ex)
                {
                    _log("오류: " + ex.Message);
                    // Any other error resets the connection and starts an automatic reconnect
                    // after a 15-second pause.
                    ResetConnection();
                    BeginAutomaticReconnect("연결이 끊어져 자동으로 다시 접속합니다.");
                    retryDelay = TimeSpan.FromSeconds(15.0);
                }

                // The pause uses the token, so cancelling during a retry delay ends the loop.
                if (retryDelay > TimeSpan.Zero) await Task.Delay(retryDelay, token);
            }
        }
    }
}
