/*
 * Manages the dedicated premium inquiry browser profile and the form's logging and status
 * pipeline. For the inquiry profile, the code picks the slot to use, edits its stored credentials,
 * opens its browser, and rotates to the next slot that has saved credentials, keeping one live
 * engine at a time. _premiumInquiryProfileSwitchLock serializes opens and switches.
 * _premiumInquiryLifecycleGeneration lets a queued rotation give up if the lifecycle has moved on.
 * Log lines and engine statuses from worker threads are marshalled to the UI thread. While UI
 * updates are suspended they are parked under _deferredUiLock until FlushDeferredLogLines and
 * ApplyDeferredStatuses drain them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Synthesis;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Opens the per-account premium dialog, seeded from AccountAutoPremiumSettingsStore. On OK
        /// it saves each setting to the store, pushes the same values into the live engine, logs a
        /// summary and refreshes the monitor status. An out-of-range index or an account that
        /// IsAccountAllowed rejects returns without showing anything. The boolean built from
        /// IsReplacingBodyImages and IsCheckingTitles is true only when the engine is doing
        /// neither.
        /// </summary>
        private void ShowPremiumManagement(int accountIndex)
        {
            if (accountIndex < 0
                || accountIndex >= _engines.Length
                || !IsAccountAllowed(accountIndex))
            {
                return;
            }

            var currentPauseSchedule =
                AccountAutoPremiumSettingsStore.GetPauseSchedule(accountIndex);

            using (var dialog = new PremiumManagementDialog(
                accountIndex,
                AccountAutoPremiumSettingsStore.GetEnabled(accountIndex),
                AccountAutoPremiumSettingsStore.GetHours(accountIndex),
                currentPauseSchedule.Enabled,
                currentPauseSchedule.StartMinute,
                currentPauseSchedule.EndMinute,
                !_engines[accountIndex].IsReplacingBodyImages
                    && !_engines[accountIndex].IsCheckingTitles,
                _darkTheme))
            {
                var result = dialog.ShowDialog(this);
                // A history request wins over the dialog result: nothing is saved, even if the
                // dialog also returned OK.
                if (dialog.HistoryRequested)
                {
                    ShowAutoPremiumRegistrationHistory(accountIndex);
                    return;
                }

                if (result != DialogResult.OK)
                {
                    return;
                }

                // The three store writes run before the engine update. If any write throws, the
                // engine keeps its old configuration and no log line is written, but writes that
                // already succeeded stay saved.
                try
                {
                    AccountAutoPremiumSettingsStore.SaveEnabled(
                        accountIndex,
                        dialog.AutoPremiumEnabled);
                    AccountAutoPremiumSettingsStore.SaveHours(
                        accountIndex,
                        dialog.AutoPremiumHours);
                    AccountAutoPremiumSettingsStore.SavePauseSchedule(
                        accountIndex,
                        dialog.PauseEnabled,
                        dialog.PauseStartMinute,
                        dialog.PauseEndMinute);
                    _engines[accountIndex].SetAutoPremiumConfiguration(
                        dialog.AutoPremiumEnabled,
                        dialog.AutoPremiumHours,
                        dialog.PauseEnabled,
                        dialog.PauseStartMinute,
                        dialog.PauseEndMinute);
                    // The pause range is appended only when both auto-registration and the pause
                    // window are enabled. Otherwise the summary suffix is empty.
                    string pauseSummary = dialog.AutoPremiumEnabled && dialog.PauseEnabled
                        ? " · 제외 시간 "
                            + AutoPremiumPausePolicy.FormatRange(
                                dialog.PauseStartMinute,
                                dialog.PauseEndMinute)
                        : "";
                    AppendAccountLog(
                        accountIndex,
                        "프리미엄 관리를 저장했습니다: "
                            + (dialog.AutoPremiumEnabled
                                ? dialog.AutoPremiumHours + "시간 자동 등록 사용"
                                : "자동 등록 사용 안 함")
                            + pauseSummary);
                    RefreshPremiumMonitorStatus(accountIndex, _statuses[accountIndex], -1);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "프리미엄 설정을 저장하지 못했습니다.\r\n" + ex.Message,
                        "프리미엄 관리",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Fills the customer inquiry form on the shared inquiry engine after stopping its
        /// statistics monitor. On failure the monitor is restarted only when
        /// OtherListingReviewEnabled is set, and the reason is shown in a message box. On success
        /// the message is logged and the monitor is left stopped. Being async void, exceptions from
        /// the awaited stop are not observed by any caller.
        /// </summary>
        private async void PreparePremiumInquiryForm(string inquiryText)
        {
            if (!HasPremiumInspectionAccess)
            {
                return;
            }

            // The field is copied to a local so a concurrent profile switch replacing
            // _premiumInquiryEngine cannot swap the engine between the null check and its uses.
            var premiumInquiryEngine = _premiumInquiryEngine;
            if (premiumInquiryEngine == null)
            {
                MessageBox.Show(this,
                    "접수 전용 프로필을 먼저 열어 주세요.",
                    "기타문의 작성",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            await premiumInquiryEngine.StopPremiumStatisticsMonitorAsync(false);
            string resultMessage;
            if (!premiumInquiryEngine.TryPrepareCustomerInquiryForm(inquiryText, out resultMessage))
            {
                if (premiumInquiryEngine.OtherListingReviewEnabled)
                {
                    premiumInquiryEngine.StartPremiumStatisticsMonitor();
                }
                MessageBox.Show(this, resultMessage, "기타문의 작성",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            AppendPremiumInquiryLog(resultMessage);
        }

        /// <summary>
        /// Lets the user pick a profile slot, with the active slot preselected, and passes the
        /// chosen slot to the overload below. A cancelled selection does nothing.
        /// </summary>
        private void SelectPremiumInquiryCredentials()
        {
            if (!HasPremiumInspectionAccess)
            {
                return;
            }

            using (var selectionDialog = new PremiumInquiryAccountSelectionDialog(
                _activePremiumInquiryProfileSlot))
            {
                if (selectionDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                SelectPremiumInquiryCredentials(selectionDialog.SelectedProfileSlot);
            }
        }

        /// <summary>
        /// Edits the saved login for one inquiry profile slot. The slot is normalized and mapped to
        /// a credential index. The existing credential is loaded, the credential dialog is shown,
        /// and the dialog result is then deleted or saved. The user-facing slot number is
        /// profileSlot + 1.
        /// </summary>
        private void SelectPremiumInquiryCredentials(int profileSlot)
        {
            if (!HasPremiumInspectionAccess)
            {
                return;
            }

            profileSlot = PremiumInquiryProfileRotationStore.NormalizeSlot(profileSlot);
            int credentialIndex =
                AccountConfig.GetPremiumInquiryCredentialIndex(profileSlot);
            AccountCredential existingCredential = null;
            // A failed load is reported as a warning but does not stop the method. The dialog then
            // opens with a null credential, so the user can still enter a new login or delete the
            // entry.
            try
            {
                existingCredential = AccountCredentialStore.Load(credentialIndex);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "검열·접수 계정 " + (profileSlot + 1) + "의 기존 로그인 정보를 읽지 못했습니다.\r\n"
                    + ex.Message,
                    "로그인 정보 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            using (var dialog = new AccountCredentialDialog(
                credentialIndex,
                existingCredential,
                "검열·접수 계정 " + (profileSlot + 1)))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // This cancel path returns before the try/finally below, so the loaded
                    // credential has to be cleared here as well.
                    if (existingCredential != null)
                    {
                        existingCredential.Clear();
                    }
                    return;
                }

                try
                {
                    if (dialog.DeleteRequested)
                    {
                        AccountCredentialStore.Delete(credentialIndex);
                        AppendPremiumInquiryLog("검열·접수 계정 "
                            + (profileSlot + 1)
                            + "의 저장된 로그인 정보를 삭제했습니다.");
                    }
                    else
                    {
                        AccountCredentialStore.Save(
                            credentialIndex,
                            dialog.UserId,
                            dialog.Password);
                        AppendPremiumInquiryLog("검열·접수 계정 "
                            + (profileSlot + 1)
                            + "의 로그인 정보를 암호화해 저장했습니다.");
                    }

                    // Only the active slot has a live engine using this credential, so only that
                    // engine is asked to retry its automatic login.
                    if (profileSlot == _activePremiumInquiryProfileSlot)
                    {
                        _premiumInquiryEngine?.RequestAutoLoginRetry();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "로그인 정보를 저장하지 못했습니다.\r\n" + ex.Message,
                        "로그인 정보 오류",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on success and on failure, so the loaded credential and the dialog's
                    // password text are wiped whichever branch ran.
                    if (existingCredential != null)
                    {
                        existingCredential.Clear();
                    }
                    dialog.ClearSensitiveText();
                }
            }
        }

        /// <summary>
        /// Opens the browser for the inquiry profile, first moving to a slot that has saved
        /// credentials when the active one has none. If the engine reports ready after opening,
        /// inspection access is granted and the statistics monitor may start. Otherwise access is
        /// withdrawn and the method waits.
        /// </summary>
        private async void OpenPremiumInquiryProfileAsync()
        {
            if (!HasPremiumInspectionAccess)
            {
                return;
            }

            bool profileLockHeld = false;
            try
            {
                // The search starts at the active slot itself. A return of -1, meaning no slot has
                // credentials, also differs from the active slot and so also takes the switch
                // path.
                int configuredSlot = FindConfiguredPremiumInquiryProfileSlot(
                    _activePremiumInquiryProfileSlot,
                    true);
                if (configuredSlot != _activePremiumInquiryProfileSlot)
                {
                    // SwitchPremiumInquiryProfileAsync takes the same lock itself and opens the
                    // browser. This branch therefore returns before the lock below is acquired.
                    // Passing the current generation means the switch only aborts if the lifecycle
                    // changes while it waits.
                    await SwitchPremiumInquiryProfileAsync(
                        configuredSlot,
                        Volatile.Read(ref _premiumInquiryLifecycleGeneration),
                        true);
                    return;
                }

                await _premiumInquiryProfileSwitchLock.WaitAsync();
                // The flag lets the finally block release the lock only when it was actually
                // taken. A throw from the slot search or from the switch path would otherwise
                // release a lock this method never held.
                profileLockHeld = true;

                // Rechecked after the wait, because closing or a loss of access may have happened
                // while this call was queued on the lock.
                if (_closeInProgress || !HasPremiumInspectionAccess)
                {
                    return;
                }

                var premiumInquiryEngine = _premiumInquiryEngine;
                // The engine for the active slot is created on first use. Later calls reuse it
                // until a switch replaces it.
                if (premiumInquiryEngine == null)
                {
                    _premiumInquiryEngine = CreatePremiumInquiryEngine(
                        _activePremiumInquiryProfileSlot);
                    premiumInquiryEngine = _premiumInquiryEngine;
                }

                await premiumInquiryEngine.StopPremiumStatisticsMonitorAsync(false);
                await premiumInquiryEngine.OpenBrowserAsync();
                // The readiness result is stored in _premiumInspectionActivatedByLogin so that
                // engines created later by CreatePremiumInquiryEngine start with the same access
                // state.
                if (premiumInquiryEngine.IsReadyForAutoRelist)
                {
                    _premiumInspectionActivatedByLogin = true;
                    premiumInquiryEngine.SetPremiumInspectionAccess(true);
                    if (premiumInquiryEngine.OtherListingReviewEnabled)
                    {
                        premiumInquiryEngine.StartPremiumStatisticsMonitor();
                    }
                }
                else
                {
                    _premiumInspectionActivatedByLogin = false;
                    premiumInquiryEngine.SetPremiumInspectionAccess(false);
                    AppendPremiumInquiryLog(
                        "접수 계정 로그인이 확인되지 않아 검열·자동접수는 시작하지 않고 대기합니다.");
                }
            }
            catch (Exception ex)
            {
                AppendPremiumInquiryLog("브라우저 열기 실패: " + ex.Message);
                MessageBox.Show(this, "통계·문의 프로필을 열지 못했습니다.\r\n" + ex.Message,
                    "통계·문의 프로필", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                if (profileLockHeld)
                {
                    _premiumInquiryProfileSwitchLock.Release();
                }
            }
        }

        /// <summary>
        /// Builds an engine for the normalized slot from its profile config. Its log callback is
        /// routed to the premium inquiry log and its second callback ignores its argument. The
        /// third callback queues a rotation tagged with this slot.
        /// QueuePremiumInquiryProfileRotation ignores that request once the slot is no longer
        /// active, so a stale engine cannot trigger a switch. Inspection access requires both
        /// global access and a prior successful login activation.
        /// </summary>
        private RelistEngine CreatePremiumInquiryEngine(int profileSlot)
        {
            int normalizedSlot = PremiumInquiryProfileRotationStore.NormalizeSlot(profileSlot);
            var premiumInquiryConfig =
                AccountConfig.CreatePremiumInquiryProfile(normalizedSlot);
            RelistEngine premiumInquiryEngine = new RelistEngine(
                premiumInquiryConfig,
                message => AppendPremiumInquiryLog(message),
                _ => { },
                () => QueuePremiumInquiryProfileRotation(normalizedSlot),
                null,
                null);
            premiumInquiryEngine.SetBackgroundMode(premiumInquiryConfig.BackgroundMode);
            premiumInquiryEngine.SetHighPerformanceMode(
                premiumInquiryConfig.HighPerformanceMode);
            premiumInquiryEngine.SetPremiumInspectionAccess(
                HasPremiumInspectionAccess && _premiumInspectionActivatedByLogin);
            return premiumInquiryEngine;
        }

        /// <summary>
        /// Prefers the first slot that has saved credentials, starting at preferredSlot. When none
        /// has credentials, it falls back to the normalized preferred slot, so the result is never
        /// -1.
        /// </summary>
        private int FindInitialPremiumInquiryProfileSlot(int preferredSlot)
        {
            int configuredSlot = FindConfiguredPremiumInquiryProfileSlot(preferredSlot, true);
            return configuredSlot >= 0
                ? configuredSlot
                : PremiumInquiryProfileRotationStore.NormalizeSlot(preferredSlot);
        }

        /// <summary>
        /// Round-robin search for a slot with stored credentials, returning -1 when none has any.
        /// For example, if PremiumInquiryProfileCount were 3 and startSlot were 2, includeCurrent
        /// true would try 2, 0, 1. includeCurrent false would try 0, 1 and then 2 last, so the
        /// start slot can still be returned.
        /// </summary>
        private int FindConfiguredPremiumInquiryProfileSlot(
            int startSlot,
            bool includeCurrent)
        {
            int normalizedStart = PremiumInquiryProfileRotationStore.NormalizeSlot(startSlot);
            int firstOffset = includeCurrent ? 0 : 1;
            for (int offset = firstOffset; offset < firstOffset + PremiumInquiryProfileCount; offset++)
            {
                int candidate = (normalizedStart + offset) % PremiumInquiryProfileCount;
                if (AccountCredentialStore.Exists(
                    AccountConfig.GetPremiumInquiryCredentialIndex(candidate)))
                {
                    return candidate;
                }
            }
            return -1;
        }

        /// <summary>
        /// Counts the slots with saved credentials and reports them with the 1-based active slot.
        /// The "/3" denominator is literal text.
        /// </summary>
        private string GetPremiumInquiryProfileDescription()
        {
            int configuredCount = 0;
            for (int slot = 0; slot < PremiumInquiryProfileCount; slot++)
            {
                if (AccountCredentialStore.Exists(
                    AccountConfig.GetPremiumInquiryCredentialIndex(slot)))
                {
                    configuredCount++;
                }
            }

            return "현재 접수 계정 " + (_activePremiumInquiryProfileSlot + 1)
                + " · 설정 " + configuredCount + "/3 · 브라우저 1개 순환";
        }

        /// <summary>
        /// Schedules a switch to the next configured slot after the given slot finishes its work.
        /// The request is ignored without access, during close, or when the slot is no longer
        /// active. The exchange on _premiumInquiryProfileRotationQueued lets only one rotation be
        /// pending. The flag stays set until the background task ends, so requests arriving during
        /// the delay or the switch are dropped.
        /// </summary>
        private void QueuePremiumInquiryProfileRotation(int completedProfileSlot)
        {
            if (!HasPremiumInspectionAccess
                || _closeInProgress
                || completedProfileSlot != _activePremiumInquiryProfileSlot)
            {
                return;
            }

            if (Interlocked.Exchange(ref _premiumInquiryProfileRotationQueued, 1) != 0)
            {
                return;
            }

            // Captured before the delay. If the generation changes within the 800 ms wait or the
            // switch, the rotation is abandoned.
            int generation = Volatile.Read(ref _premiumInquiryLifecycleGeneration);
            // Runs on the thread pool, so everything it calls must tolerate non-UI threads.
            // AppendPremiumInquiryLog guards its buffer with a lock for this.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(800).ConfigureAwait(false);
                    if (generation != Volatile.Read(ref _premiumInquiryLifecycleGeneration)
                        || _closeInProgress)
                    {
                        return;
                    }

                    int nextSlot = FindConfiguredPremiumInquiryProfileSlot(
                        completedProfileSlot,
                        false);
                    // Equality with the completed slot happens when only that slot has
                    // credentials, because the search with includeCurrent false wraps around to
                    // the start slot last.
                    if (nextSlot < 0 || nextSlot == completedProfileSlot)
                    {
                        AppendPremiumInquiryLog(
                            "다음에 사용할 다른 접수 계정의 로그인 정보가 없어 현재 계정을 유지합니다.");
                        return;
                    }

                    await SwitchPremiumInquiryProfileAsync(
                        nextSlot,
                        generation,
                        true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppendPremiumInquiryLog("다음 접수 계정으로 전환하지 못했습니다: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally so a failed or abandoned rotation does not block future
                    // rotations.
                    Interlocked.Exchange(ref _premiumInquiryProfileRotationQueued, 0);
                }
            });
        }

        /// <summary>
        /// Under the switch lock, either reopens the browser for the current slot or replaces the
        /// engine with one for another slot. It returns false without access, or when the
        /// generation no longer matches or the form is closing, and true otherwise. The previous
        /// engine's browser is closed and the engine disposed before the new one is created, so at
        /// most one inquiry browser engine exists. Exceptions from opening the new browser
        /// propagate after the active slot and engine have already been replaced.
        /// </summary>
        private async Task<bool> SwitchPremiumInquiryProfileAsync(
            int targetSlot,
            int expectedGeneration,
            bool openBrowser)
        {
            if (!HasPremiumInspectionAccess)
            {
                return false;
            }

            targetSlot = PremiumInquiryProfileRotationStore.NormalizeSlot(targetSlot);
            await _premiumInquiryProfileSwitchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (expectedGeneration != Volatile.Read(ref _premiumInquiryLifecycleGeneration)
                    || _closeInProgress)
                {
                    return false;
                }

                if (targetSlot == _activePremiumInquiryProfileSlot)
                {
                    RelistEngine current = _premiumInquiryEngine;
                    if (openBrowser && current != null)
                    {
                        // Captured before the stop call, since it records the monitor state that
                        // should be restored afterwards.
                        bool resumeMonitor = current.OtherListingReviewEnabled
                            && current.IsPremiumStatisticsMonitorRunning;
                        await current.StopPremiumStatisticsMonitorAsync(true)
                            .ConfigureAwait(false);
                        try
                        {
                            await current.OpenBrowserAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            // Inside finally so a failed open still restarts the monitor, as long
                            // as the engine reports ready.
                            if ((resumeMonitor || current.OtherListingReviewEnabled)
                                && current.IsReadyForAutoRelist)
                            {
                                current.StartPremiumStatisticsMonitor();
                            }
                        }
                    }
                    return true;
                }

                RelistEngine previous = _premiumInquiryEngine;
                if (previous != null)
                {
                    await previous.StopAndCloseBrowserAsync(false).ConfigureAwait(false);
                    previous.Dispose();
                }

                _activePremiumInquiryProfileSlot = targetSlot;
                // The new slot is persisted before the engine is created, so a later failure still
                // leaves this slot as the saved active slot.
                PremiumInquiryProfileRotationStore.SaveActiveSlot(targetSlot);
                RelistEngine next = CreatePremiumInquiryEngine(targetSlot);
                _premiumInquiryEngine = next;
                AppendPremiumInquiryLog(
                    "접수 계정을 " + (targetSlot + 1)
                    + "번으로 전환했습니다. 사용하지 않는 접수 브라우저는 종료되어 메모리를 사용하지 않습니다.");
                if (openBrowser)
                {
                    await next.OpenBrowserAsync().ConfigureAwait(false);
                    if (next.OtherListingReviewEnabled && next.IsReadyForAutoRelist)
                    {
                        next.StartPremiumStatisticsMonitor();
                    }
                }
                return true;
            }
            finally
            {
                _premiumInquiryProfileSwitchLock.Release();
            }
        }


        /// <summary>
        /// Checks in order that the account exists, that review is enabled on its engine, that the
        /// engine is idle, and that its hourly targets are below 30. The message from the first
        /// failed check is returned. On success the message is an empty string.
        /// </summary>
        private bool CanOpenOtherListingReview(int accountIndex, out string message)
        {
            if (accountIndex < 0 || accountIndex >= _engines.Length || _engines[accountIndex] == null)
            {
                message = "검토에 사용할 계정을 먼저 선택해 주세요.";
                return false;
            }

            RelistEngine engine = _engines[accountIndex];
            if (!engine.OtherListingReviewEnabled)
            {
                message = "프리미엄 검열은 통계·문의 전용 프로필에서만 사용합니다.";
                return false;
            }
            if (!engine.IsIdleForOtherListingReview)
            {
                message = "선택 계정이 실제 재등록·복구·점검 작업 중입니다. 다음 재등록을 기다리는 유휴 시간에 다시 시도해 주세요.";
                return false;
            }
            if (!engine.HasHourlyTargetsBelow(30))
            {
                message = "선택 계정의 서버별 시간당 등록 목표가 모두 30회 미만일 때만 사용할 수 있습니다.";
                return false;
            }

            message = "";
            return true;
        }

        /// <summary>
        /// Builds one rounded summary card for an account. A 42-pixel title row sits above a
        /// history list that fills the rest. The accent is blue for index 0, green for 1 and purple
        /// for every other index. A 5-pixel gap is placed between neighbouring cards, but not on
        /// the outer edge of the first card or the last (MaximumUsableAccountCount - 1). The
        /// history control is registered in _logWorkspaceNotificationControls so AppendLogLine can
        /// refresh it when new notifications arrive.
        /// </summary>
        private Control BuildAccountNotificationPanel(
            int accountIndex,
            List<DashboardNotificationSnapshot> notifications)
        {
            MainThemePalette theme = _darkTheme
                ? MainThemePalette.Dark
                : MainThemePalette.Light;
            Color accent = accountIndex == 0
                ? Color.FromArgb(68, 132, 255)
                : accountIndex == 1
                    ? Color.FromArgb(52, 185, 139)
                    : Color.FromArgb(149, 105, 232);

            var panel = new RoundedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(
                    accountIndex == 0 ? 0 : 5,
                    0,
                    accountIndex == MaximumUsableAccountCount - 1 ? 0 : 5,
                    0),
                Padding = new Padding(1),
                BackColor = theme.Card,
                BorderColor = theme.Border,
                BorderThickness = 1,
                CornerRadius = 10,
                ColumnCount = 1,
                RowCount = 2,
                Tag = "summary-card"
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var title = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(14, 0, 8, 0),
                Text = "●  계정 " + (accountIndex + 1) + " 알림 기록",
                BackColor = Color.Transparent,
                ForeColor = accent,
                Font = new Font("Malgun Gothic", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "log-statistics-account-title"
            };
            panel.Controls.Add(title, 0, 0);

            var history = new AccountNotificationHistoryControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(12, 0, 12, 12),
                Font = new Font("Malgun Gothic", 8.5f)
            };
            history.ApplyColors(theme.Input, theme.Border, theme.Text,
                theme.TextSecondary);
            history.SetEntries(notifications);
            _logWorkspaceNotificationControls[accountIndex] = history;
            panel.Controls.Add(history, 0, 1);

            return panel;
        }

        /// <summary>
        /// -1 marks a line tied to no account, so AppendLogLine writes it only to the shared log
        /// views.
        /// </summary>
        private void AppendLog(string message)
        {
            AppendLog(message, -1);
        }

        /// <summary>
        /// Time-stamps the message and keeps only the newest 400 lines. For example, adding the
        /// 401st line removes the single oldest one. The message also goes to the runtime log
        /// coordinator with a prefix and account -1, but it is not written to the main log box. The
        /// lock is needed because rotation tasks call this from the thread pool.
        /// </summary>
        private void AppendPremiumInquiryLog(string message)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
            lock (_premiumInquiryLogLock)
            {
                _premiumInquiryLogLines.Add(line);
                if (_premiumInquiryLogLines.Count > 400)
                {
                    _premiumInquiryLogLines.RemoveRange(
                        0,
                        _premiumInquiryLogLines.Count - 400);
                }
            }
            _runtimeLogCoordinator?.Record("[프리미엄 검열] " + message, -1);
        }

        /// <summary>
        /// Joins under the same lock so a concurrent append or trim cannot change the list while it
        /// is read.
        /// </summary>
        private string GetPremiumInquiryLogText()
        {
            lock (_premiumInquiryLogLock)
            {
                return string.Join(Environment.NewLine, _premiumInquiryLogLines);
            }
        }

        /// <summary>
        /// Persists the setting and applies it to the current engine if one exists. Engines created
        /// later take the mode from their profile config in CreatePremiumInquiryEngine.
        /// </summary>
        private void SetPremiumInquiryBackgroundMode(bool enabled)
        {
            PremiumInquiryProfileSettingsStore.SaveBackgroundMode(enabled);
            _premiumInquiryEngine?.SetBackgroundMode(enabled);
            AppendPremiumInquiryLog(
                enabled
                    ? "백그라운드 실행을 적용했습니다. 전용 브라우저 창을 숨겨서 동작합니다."
                    : "보이는 브라우저 실행을 적용했습니다. 전용 브라우저 창을 표시합니다.");
        }


        private void AppendLog(string message, int accountIndex)
        {
            AppendLog(message, accountIndex, null);
        }

        /// <summary>
        /// Central log entry point, callable from any thread. Off the UI thread while updates are
        /// suspended, the coordinators record at once and a time-stamped line is queued for
        /// FlushDeferredLogLines. Otherwise the call re-enters itself on the UI thread through
        /// BeginInvoke, and recording happens there. Each path records to the coordinators exactly
        /// once.
        /// </summary>
        private void AppendLog(string message, int accountIndex,
            ProductCloudNotificationMetadata notificationMetadata)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                if (IsUiUpdateSuspended)
                {
                    _runtimeLogCoordinator?.Record(message, accountIndex);
                    _cloudNotificationCoordinator?.Record(
                        message, accountIndex, notificationMetadata);
                    QueueDeferredLogLine(new LogLine(
                        "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message,
                        accountIndex));
                    return;
                }
                try
                {
                    // BeginInvoke throws InvalidOperationException when the form has no window
                    // handle, for example during teardown. In that case the line is dropped.
                    BeginInvoke(new Action<string, int, ProductCloudNotificationMetadata>(
                        AppendLog), message, accountIndex, notificationMetadata);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            _runtimeLogCoordinator?.Record(message, accountIndex);
            _cloudNotificationCoordinator?.Record(message, accountIndex, notificationMetadata);

            var logLine = new LogLine(
                "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message,
                accountIndex);
            // On the UI thread the coordinators have already recorded the line, so while suspended
            // only the visible text is deferred.
            if (IsUiUpdateSuspended)
            {
                QueueDeferredLogLine(logLine);
                return;
            }
            AppendLogLine(logLine);
        }

        /// <summary>
        /// Volatile.Read lets worker threads see the flag's latest value without taking a lock.
        /// </summary>
        private bool IsUiUpdateSuspended
        {
            get { return Volatile.Read(ref _uiUpdatesSuspended) != 0; }
        }

        private void QueueDeferredLogLine(LogLine logLine)
        {
            lock (_deferredUiLock)
            {
                _deferredLogLines.Add(logLine);
            }
        }

        /// <summary>
        /// Keeps only the newest deferred status per account, so intermediate statuses received
        /// during a suspension are overwritten. Out-of-range indexes and null statuses are ignored.
        /// </summary>
        private void QueueDeferredStatus(int accountIndex, EngineStatus status)
        {
            if (accountIndex < 0 || accountIndex >= _deferredStatuses.Length
                || status == null)
            {
                return;
            }
            lock (_deferredUiLock)
            {
                _deferredStatuses[accountIndex] = status;
            }
        }

        /// <summary>
        /// Writes one line to every view that should show it. The main log box always gets it. The
        /// timeline preview gets it only for the visible account. The log workspace gets it only
        /// while that panel is visible. The account's own box gets it with the 250000/180000 size
        /// limits and the auto-scroll setting. If DashboardNotificationPolicy recognizes the text,
        /// the notification is also added to that account's alert center, and the history list is
        /// refreshed with its latest 40 entries.
        /// </summary>
        private void AppendLogLine(LogLine logLine)
        {
            AppendTextToLogBox(_logBox, logLine.Text);
            if (logLine.AccountIndex >= 0
                && logLine.AccountIndex == _visibleAccountDashboardIndex
                && _activityTimelinePreviewLabel != null
                && !_activityTimelinePreviewLabel.IsDisposed)
            {
                _activityTimelinePreviewLabel.Text =
                    "[계정 " + (logLine.AccountIndex + 1) + "]  " + logLine.Text;
            }
            if (_logWorkspacePanel != null
                && _logWorkspacePanel.Visible
                && _logWorkspaceTextBox != null
                && !_logWorkspaceTextBox.IsDisposed)
            {
                AppendTextToLogBox(_logWorkspaceTextBox, logLine.Text);
            }
            // Negative indexes, used for lines not tied to an account, skip all per-account views
            // and notifications.
            if (logLine.AccountIndex >= 0
                && logLine.AccountIndex < _accountLogBoxes.Length)
            {
                LogTextBoxViewport.AppendLine(
                    _accountLogBoxes[logLine.AccountIndex],
                    logLine.Text,
                    250000,
                    180000,
                    _activityAutoScrollEnabled);
                string notificationMessage;
                DashboardNotificationKind notificationKind;
                if (DashboardNotificationPolicy.TryCreate(
                    logLine.Text,
                    out notificationMessage,
                    out notificationKind))
                {
                    _dashboards[logLine.AccountIndex].AlertCenterValue
                        ?.AddNotification(notificationMessage, notificationKind, DateTime.Now);
                    AccountNotificationHistoryControl history =
                        _logWorkspaceNotificationControls[logLine.AccountIndex];
                    if (history != null && !history.IsDisposed)
                    {
                        history.SetEntries(
                            _dashboards[logLine.AccountIndex].AlertCenterValue.GetSnapshot(40));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same size limits as the account boxes but calls the overload without the
        /// auto-scroll argument.
        /// </summary>
        private static void AppendTextToLogBox(TextBox logBox, string text)
        {
            LogTextBoxViewport.AppendLine(logBox, text, 250000, 180000);
        }

        /// <summary>
        /// Copies and clears the queue under the lock, then appends outside it. Slow control
        /// updates therefore never hold _deferredUiLock, and lines queued during the flush wait for
        /// the next flush. It touches controls through AppendLogLine, so it belongs on the UI
        /// thread.
        /// </summary>
        private void FlushDeferredLogLines()
        {
            LogLine[] pending;
            lock (_deferredUiLock)
            {
                if (_deferredLogLines.Count == 0)
                {
                    return;
                }

                pending = _deferredLogLines.ToArray();
                _deferredLogLines.Clear();
            }

            for (int index = 0; index < pending.Length; index++)
            {
                AppendLogLine(pending[index]);
            }
        }

        /// <summary>
        /// Only copies the pending statuses into _statuses and resets them to null. Nothing here
        /// calls RenderStatus.
        /// </summary>
        private void ApplyDeferredStatuses()
        {
            lock (_deferredUiLock)
            {
                for (int index = 0; index < _deferredStatuses.Length; index++)
                {
                    if (_deferredStatuses[index] != null)
                    {
                        _statuses[index] = _deferredStatuses[index];
                        _deferredStatuses[index] = null;
                    }
                }
            }
        }

        private void AppendAccountLog(int accountIndex, string message)
        {
            AppendLog("[계정 " + (accountIndex + 1) + "] " + message, accountIndex);
        }

        /// <summary>
        /// Logs a purchase application, worded either as a new trade number or as a listing count
        /// increase (for example "2개 → 3개"). Chat targets are filtered to valid ones and
        /// deduplicated by TradeId with ordinal comparison, keeping the first of each. With no
        /// targets a single plain line is written. Otherwise each target gets its own line carrying
        /// the trade id, the subject cut to 80 characters, and cloud notification metadata. The
        /// popup is shown once, after logging, when enabled.
        /// </summary>
        private void HandlePurchaseApplicationDetection(
            int accountIndex,
            PurchaseApplicationDetection detection)
        {
            if (detection == null)
            {
                return;
            }

            string base_message = detection.DetectedByTradeId
                ? "신규 거래번호 감지 / 구매신청 알림"
                : "판매중 수량 증가 감지: "
                    + detection.PreviousCount + "개 → "
                    + detection.CurrentCount + "개 / 구매신청 알림";
            var chatTargets = detection.ChatTargets
                .Where(item => item != null && item.IsValid)
                .GroupBy(item => item.TradeId, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
            if (chatTargets.Count == 0)
            {
                AppendLog(
                    "[계정 " + (accountIndex + 1) + "] " + base_message,
                    accountIndex);
            }
            else
            {
                foreach (PurchaseChatTarget target in chatTargets)
                {
                    string suffix = " / 거래 " + target.TradeId;
                    if (target.Subject.Length > 0)
                    {
                        suffix += " · "
                            + (target.Subject.Length <= 80
                                ? target.Subject
                                : target.Subject.Substring(0, 80));
                    }

                    AppendLog(
                        "[계정 " + (accountIndex + 1) + "] " + base_message + suffix,
                        accountIndex,
                        new ProductCloudNotificationMetadata
                        {
                            TradeId = target.TradeId,
                            ChatChannelNo = target.ChannelNo,
                            ChatType = target.TradeType
                        });
                }
            }

            if (detection.PopupEnabled)
            {
                ShowPurchaseApplicationPopup(
                    accountIndex,
                    detection.PreviousCount,
                    detection.CurrentCount);
            }
        }

        private void HandlePurchaseTradeCompletion(int accountIndex, string tradeId)
        {
            // Keeps only digit characters, at most 24 of them. For example, "TR-0012345" becomes
            // "0012345". Results shorter than 6 digits, including a null id, are ignored.
            string safeTradeId = new string((tradeId ?? "")
                .Where(Char.IsDigit).Take(24).ToArray());
            if (safeTradeId.Length < 6)
            {
                return;
            }
            _cloudNotificationCoordinator.RecordTradeCompletion(
                accountIndex, safeTradeId);
            AppendAccountLog(
                accountIndex,
                "거래 " + safeTradeId
                + "의 인수·취소 처리를 확인했습니다. 알림 상태를 거래완료로 반영합니다.");
        }

        /// <summary>
        /// Stores and renders an engine status on the UI thread. Off-thread calls while suspended
        /// are parked through QueueDeferredStatus. Other off-thread calls are marshalled with
        /// BeginInvoke, and a missing handle drops them. On the UI thread the status is always
        /// stored, but it is rendered only when not suspended. Run buttons are refreshed only when
        /// the account's readiness changed and the form is not closing.
        /// </summary>
        private void UpdateAccountStatus(int accountIndex, EngineStatus status)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                if (IsUiUpdateSuspended)
                {
                    QueueDeferredStatus(accountIndex, status);
                    return;
                }
                try
                {
                    BeginInvoke(new Action<int, EngineStatus>(UpdateAccountStatus),
                        accountIndex, status);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            // Stored before the suspension check, so even a suspended UI-thread call keeps
            // _statuses current. The deferred slot is not involved in that case.
            _statuses[accountIndex] = status;
            if (IsUiUpdateSuspended)
            {
                return;
            }

            RenderStatus(accountIndex, status);
            if (!_closeInProgress && IsAccountReadinessChanged(accountIndex))
            {
                RefreshRunButtons();
            }
        }
    }
}
