/*
 * Manages each account's marketplace login and the bookkeeping around starting auto-relist. A
 * login entered in the dialog is saved on the server first, and only a successful save changes
 * local state and the UI. Loading from the server replaces the in-memory logins and moves leftover
 * disk files into the store; syncing pushes stored logins back to the server. Start preparation is
 * tracked per account by an in-progress flag, a generation counter and a CancellationTokenSource,
 * all guarded by _accountStartPreparationLock. Cancelling raises the generation, so a running
 * preparation can check whether it is still the current one. Registrations that were submitted but
 * never confirmed block a start until the user answers a dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lets the user enter one account's login and registers it on the server before anything
        /// local changes. If the save throws, a warning box shows and the old login, marketplace
        /// selection and discovery cache stay as they were. The credential and start buttons are
        /// disabled while the save runs, so a second edit or a start cannot overlap it.
        /// </summary>
        private async void SelectAccountCredentials(int accountIndex)
        {
            if (accountIndex < 0 || accountIndex >= _dashboards.Length) return;
            using (var dialog = new AccountCredentialDialog(AccountConfig.GetRegularCredentialIndex(accountIndex), null, AccountConfig.GetRegularAccountLabel(accountIndex)))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var credential = new AccountCredential { UserId = dialog.UserId, Password = dialog.Password };

                // Checked before the save so the log line and the error title can tell a
                // replacement from a first registration.
                bool replacingExisting = AccountCredentialStore.Exists(AccountConfig.GetRegularCredentialIndex(accountIndex));
                _dashboards[accountIndex].CredentialButton.Enabled = false;
                _dashboards[accountIndex].StartButton.Enabled = false;
                try
                {
                    await _marketplaceCredentialClient.SaveAsync(
                        _productAuthSession, accountIndex, credential.UserId, credential.Password);
                    // Reached only after the save succeeds, so a failed registration leaves the
                    // account's stored marketplace selection and the engine's discovery cache
                    // untouched.
                    AccountMarketplaceSelectionStore.ClearAccount(accountIndex);
                    _engines[accountIndex]?.ClearMarketplaceServerDiscoveryCache();
                    RefreshCredentialButton(accountIndex);
                    RefreshAccountScopeControls();
                    AppendLog(replacingExisting
                        ? $"계정 {accountIndex + 1} 변경 예정 계정을 서버 정책을 통과해 저장했습니다."
                        : $"계정 {accountIndex + 1} 등록 계정을 서버 정책을 통과해 저장했습니다.");
                    RefreshRunButtons();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "서버에 로그인 정보를 등록하지 못해 기존 계정 또는 예약을 변경하지 않았습니다.\r\n"
                        + ex.Message,
                        replacingExisting ? "계정 교체 실패" : "계정 등록 실패",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // Clears the in-memory copy of the entered login once the save has ended
                    // either way, provided the form is still alive.
                    if (!IsDisposed) credential.Clear();
                    // The buttons come back once the save has finished either way.
                    if (!IsDisposed) { _dashboards[accountIndex].CredentialButton.Enabled = true; RefreshRunButtons(); }
                }
            }
        }
        /// <summary>
        /// Picks the configured or unconfigured look from whether the store holds a login in the
        /// account's regular credential slot, then rebuilds the header title from the stored user
        /// ID.
        /// </summary>
        private void RefreshCredentialButton(int accountIndex)
        {
            bool configured = AccountCredentialStore.Exists(
                AccountConfig.GetRegularCredentialIndex(accountIndex));
            SetCredentialButtonState(accountIndex, configured);
            RefreshAccountHeaderTitle(accountIndex);
        }

        /// <summary>
        /// The title is "계정N" followed by two spaces and the trimmed ID. For example, index 0 with
        /// ID " abc " gives "계정1  abc", while an absent ID or a failed load gives just "계정1". The
        /// loaded credential is cleared in finally so the password does not stay in memory.
        /// </summary>
        private void RefreshAccountHeaderTitle(int accountIndex)
        {
            if (accountIndex < 0 || accountIndex >= _dashboards.Length) return;
            var header = _dashboards[accountIndex]?.HeaderTitle;
            if (header == null) return;
            string userId = "";
            AccountCredential credential = null;
            try
            {
                credential = AccountCredentialStore.Load(
                    AccountConfig.GetRegularCredentialIndex(accountIndex));
                userId = (credential == null ? null : credential.UserId)?.Trim() ?? "";
            }
            catch
            {
                // 계정 ID는 설정 상태 표시용이므로 복호화 또는 파일 접근 실패가 저장된 로그인 정보를
                // 삭제하거나 자동 시작 준비를 중단해서는 안 됩니다.
            }
            finally
            {
                credential?.Clear();
            }
            header.Text = "계정" + (accountIndex + 1) + (userId.Length > 0 ? "  " + userId : "");
        }

        /// <summary>
        /// Shows or updates the one alert window kept per account when its purchase-application
        /// count changes. A call from another thread is posted back to the UI thread with
        /// BeginInvoke; if posting throws, the call is dropped silently.
        /// </summary>
        private void ShowPurchaseApplicationPopup(int accountIndex, int previousCount, int currentCount)
        {
            if (accountIndex < 0 || accountIndex >= _purchaseApplicationAlertDialogs.Length
                || IsDisposed || Disposing)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => ShowPurchaseApplicationPopup(accountIndex, previousCount, currentCount)));
                }
                catch { }
                return;
            }

            string userId = "";
            AccountCredential credential = null;
            try
            {
                credential = AccountCredentialStore.Load(
                    AccountConfig.GetRegularCredentialIndex(accountIndex));
                userId = (credential == null ? null : credential.UserId)?.Trim() ?? "";
            }
            catch { }
            finally
            {
                credential?.Clear();
            }
            // The popup puts the ID in parentheses, e.g. "계정2(abc)" for index 1, unlike the
            // header's two-space form.
            string accountName = "계정" + (accountIndex + 1)
                + (userId.Length > 0 ? "(" + userId + ")" : "");

            // Keeps at most one dialog per account: an open one is updated in place instead of
            // opening another.
            var existing = _purchaseApplicationAlertDialogs[accountIndex];
            if (existing != null && !existing.IsDisposed)
            {
                existing.UpdateAlert(accountName, previousCount, currentCount);
                return;
            }

            var dialog = new PurchaseApplicationAlertDialog(accountName, previousCount, currentCount);
            _purchaseApplicationAlertDialogs[accountIndex] = dialog;
            // Clears the slot only if it still holds this dialog, so a closing older dialog cannot
            // erase a newer one stored in its place.
            dialog.FormClosed += (s, ev) =>
            {
                if (_purchaseApplicationAlertDialogs[accountIndex] == dialog)
                    _purchaseApplicationAlertDialogs[accountIndex] = null;
            };
            dialog.Show();
            dialog.BringToFront();
            dialog.Activate();
        }

        /// <summary>
        /// A configured login gets green tones; otherwise the background is white, or the
        /// dark-theme header button color, with blue text. The accessible description says whether
        /// an encrypted login is stored.
        /// </summary>
        private void SetCredentialButtonState(int accountIndex, bool configured)
        {
            var b = _dashboards[accountIndex].CredentialButton;
            b.Text = configured ? "로그인 설정됨" : "로그인 설정";
            b.BackColor = configured
                ? (_darkTheme ? Color.FromArgb(25, 72, 57) : Color.FromArgb(228, 246, 234))
                : (_darkTheme ? MainThemePalette.Dark.HeaderButton : Color.White);
            b.ForeColor = configured ? Color.FromArgb(21, 128, 61) : Color.FromArgb(49, 104, 205);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.AccessibleDescription = configured
                ? "암호화된 로그인 정보가 저장되어 있습니다."
                : "클릭하여 계정별 로그인 정보를 설정합니다.";
            b.Invalidate();
        }

        /// <summary>
        /// Uses the same backgrounds as the credential button, but the unconfigured text color is
        /// an accent chosen by index: 0 blue, 1 green, any other index purple.
        /// </summary>
        private void ApplySettingButtonStyle(Button button, int accountIndex, bool configured)
        {
            Color accent;
            switch (accountIndex)
            {
                case 0: accent = Color.FromArgb(49, 104, 205); break;
                case 1: accent = Color.FromArgb(45, 132, 111); break;
                default: accent = Color.FromArgb(111, 81, 176); break;
            }
            button.BackColor = configured
                ? (_darkTheme ? Color.FromArgb(25, 72, 57) : Color.FromArgb(228, 246, 234))
                : (_darkTheme ? MainThemePalette.Dark.HeaderButton : Color.White);
            button.ForeColor = configured ? Color.FromArgb(21, 128, 61) : accent;
            button.Invalidate();
        }

        /// <summary>
        /// Cancels all pending start preparations before stopping, then stops every account engine
        /// in parallel and waits for all of them. The premium inquiry engine is stopped only while
        /// holding the profile-switch lock, so its stop cannot overlap another holder of that lock.
        /// </summary>
        private async Task StopAllAsync()
        {
            CancelAllAccountStartPreparations();
            var tasks = new Task[_engines.Length];
            for (int i = 0; i < _engines.Length; i++) tasks[i] = _engines[i].StopAndCloseBrowserAsync(false);
            // 전체 정지도 백그라운드에서 동기화하여 UI 스레드는 항상 응답성을 유지합니다.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            Interlocked.Increment(ref _premiumInquiryLifecycleGeneration);
            await _premiumInquiryProfileSwitchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var profileEngine = _premiumInquiryEngine;
                if (profileEngine != null)
                    await profileEngine.StopAndCloseBrowserAsync(false).ConfigureAwait(false);
            }
            finally
            {
                _premiumInquiryProfileSwitchLock.Release();
            }
        }
        /// <summary>
        /// Puts the logins stored on the server in memory for this session. A regular account that
        /// still has none takes the login an older version left on disk, and the file goes; the sync
        /// that follows stores it on the server. A failed load keeps what memory holds.
        /// </summary>
        private async Task LoadMarketplaceCredentialsFromServerAsync()
        {
            try
            {
                // Caps the server load at 15 seconds; a timeout or any other failure is caught
                // below and logged. ReplaceRegularCredentials runs only after LoadAsync returns,
                // so in that case memory keeps what it held.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    AccountCredentialStore.ReplaceRegularCredentials(
                        await _marketplaceCredentialClient.LoadAsync(_productAuthSession, timeout.Token));
                }
                for (int index = 0; index < _engines.Length; index++)
                {
                    int credentialIndex = AccountConfig.GetRegularCredentialIndex(index);
                    // A disk file is read only for slots the server left empty, so a server login
                    // always wins over an older file. The file is deleted only after Save returned
                    // without throwing.
                    AccountCredential legacy = AccountCredentialStore.Exists(credentialIndex)
                        ? null
                        : AccountCredentialStore.LoadLegacyRegularFile(credentialIndex);
                    if (legacy == null) continue;
                    AccountCredentialStore.Save(credentialIndex, legacy.UserId, legacy.Password);
                    legacy.Clear();
                    AccountCredentialStore.DeleteLegacyRegularFile(credentialIndex);
                }
            }
            catch (Exception ex)
            {
                AppendLog("저장된 로그인 정보를 불러오지 못했습니다: " + ex.Message);
            }
        }

        /// <summary>
        /// Pushes each stored regular login to the server, covering at most the first 30 accounts,
        /// each with its own 15-second timeout. Slots with no login, a blank user ID or an empty
        /// password are skipped. A failure is logged for that account and the loop moves on.
        /// </summary>
        private async Task SyncMarketplaceCredentialsToServerAsync()
        {
            int synchronized = 0;
            for (int index = 0; index < _engines.Length && index < 30; index++)
            {
                AccountCredential credential = null;
                try
                {
                    credential = AccountCredentialStore.Load(
                        AccountConfig.GetRegularCredentialIndex(index));
                    if (credential == null || string.IsNullOrWhiteSpace(credential.UserId)
                        || string.IsNullOrEmpty(credential.Password)) continue;
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                    {
                        await _marketplaceCredentialClient.SaveAsync(
                                _productAuthSession, index, credential.UserId,
                                credential.Password, timeout.Token);
                        synchronized++;
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("계정 " + (index + 1) + " 로그인 정보를 서버에 동기화하지 못했습니다: " + ex.Message);
                }
                finally
                {
                    credential?.Clear();
                    credential = null;
                }
            }
            // Reports only the count of successful saves; for example, 2 saved out of 3 attempts
            // logs 2, and zero logs nothing.
            if (synchronized > 0) AppendLog("서버 로그인 정보 " + synchronized + "개를 안전하게 동기화했습니다.");
        }

        /// <summary>
        /// Checked under the same lock that guards the per-account flags; returns true as soon as
        /// any account has a preparation running.
        /// </summary>
        private bool IsAnyAccountStartPreparationInProgress()
        {
            lock (_accountStartPreparationLock)
            {
                for (int i = 0; i < _accountStartPreparationInProgress.Length; i++)
                    if (_accountStartPreparationInProgress[i]) return true;
                return false;
            }
        }
        /// <summary>
        /// Reads the token source and raises the generation under the lock, then cancels outside it
        /// so cancellation callbacks never run while the lock is held. Raising the generation alone
        /// makes a running preparation stale even when no source is registered. A source that is
        /// already disposed is ignored.
        /// </summary>
        private void CancelAccountStartPreparation(int accountIndex)
        {
            if (accountIndex < 0 || accountIndex >= _accountStartPreparationCancellation.Length) return;
            CancellationTokenSource cancellation;
            lock (_accountStartPreparationLock)
            {
                cancellation = _accountStartPreparationCancellation[accountIndex];
                _accountStartPreparationGeneration[accountIndex]++;
            }
            try { cancellation?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        private void CancelAllAccountStartPreparations()
        {
            // Clears the all-accounts start flag first, then cancels every account slot in turn.
            _allAccountsStartInProgress = false;
            for (int i = 0; i < _accountStartPreparationCancellation.Length; i++)
                CancelAccountStartPreparation(i);
        }
        /// <summary>
        /// A preparation is current only if the form is neither closing nor disposed, its token is
        /// not cancelled, the account's in-progress flag is set, and both the generation and the
        /// exact CancellationTokenSource instance still match. For example, a preparation that
        /// captured generation 4 fails once a cancel raises the slot to 5, even if its source was
        /// never cancelled.
        /// </summary>
        private bool IsAccountStartPreparationCurrent(
            int accountIndex, int generation, CancellationTokenSource cancellation)
        {
            if (_closeInProgress || IsDisposed || cancellation == null || cancellation.IsCancellationRequested)
                return false;
            lock (_accountStartPreparationLock)
            {
                return accountIndex >= 0
                    && accountIndex < _accountStartPreparationInProgress.Length
                    && _accountStartPreparationInProgress[accountIndex]
                    && _accountStartPreparationGeneration[accountIndex] == generation
                    && ReferenceEquals(_accountStartPreparationCancellation[accountIndex], cancellation);
            }
        }
        private void EnsureAccountStartPreparationCurrent(
            int accountIndex, int generation, CancellationTokenSource cancellation)
        {
            // Checks the token first, so a cancelled preparation throws with its own token; a
            // stale but uncancelled one throws a plain OperationCanceledException.
            cancellation?.Token.ThrowIfCancellationRequested();
            if (!IsAccountStartPreparationCurrent(accountIndex, generation, cancellation))
                throw new OperationCanceledException();
        }
        /// <summary>
        /// Compares, by ordinal match, the key built from the engine's current game and item-type
        /// scope with the key captured earlier. Any difference aborts preparation with a message
        /// asking the user to start again.
        /// </summary>
        private static void EnsureMarketplaceScopeUnchanged(RelistEngine engine, string expectedScopeKey)
        {
            if (!string.Equals(AccountMarketplaceScopeStore.BuildKey(engine.GetMarketplaceScopeSnapshot()),
                    expectedScopeKey, StringComparison.Ordinal))
                throw new InvalidOperationException("시작 준비 중 게임 또는 물품 종류 설정이 변경되었습니다. 현재 설정으로 다시 시작해 주세요.");
        }
        // 상품등록 전송 완료는 확인됐지만 서버 응답을 장시간 확인하지 못한 서버는 계정 단위로 차단합니다.
        // 사용자가 다중판매목록에서 중복 없이 확인한 뒤에만 차단을 해제합니다.
        private bool BlockForSubmittedUnverifiedRegistrations(
            int accountIndex, RelistEngine engine,
            MarketplaceStartPreflightResult preflight)
        {
            // Returns false only when the preflight lists no submitted-but-unverified
            // registrations. Any non-empty list returns true, so this start stops whether or not
            // the user lifts the block.
            if (preflight?.SubmittedUnverifiedRegistrations == null
                || preflight.SubmittedUnverifiedRegistrations.Count == 0)
            {
                return false;
            }
            var unresolved = preflight.SubmittedUnverifiedRegistrations.Where(value => value != null).ToList();
            // Shows at most 8 entries, each with the server name (or the catalog key if the name
            // is blank) and the detection time when one is present. For example, 11 entries show 8
            // lines plus "외 3개".
            string names = string.Join("\r\n", unresolved.Take(8).Select(value =>
                "• " + (string.IsNullOrWhiteSpace(value.ServerName) ? value.CatalogKey : value.ServerName)
                + (string.IsNullOrWhiteSpace(value.DetectedAt) ? "" : " · " + value.DetectedAt)).ToArray());
            if (unresolved.Count > 8) names += "\r\n• 외 " + (unresolved.Count - 8) + "개";
            // No is the default button, so pressing Enter keeps the block.
            var result = MessageBox.Show(
                this,
                "상품등록 요청은 전송됐지만 완료 여부를 확정하지 못한 서버가 있습니다.\r\n"
                + "중복 등록을 막기 위해 자동재등록 시작과 같은 서버의 신규 등록을 차단했습니다.\r\n\r\n"
                + names + "\r\n\r\n"
                + "판매목록에서 해당 서버의 글이 실제로 없는 것을 직접 확인한 경우에만 [예]를 눌러 차단을 해제하세요.\r\n"
                + "[아니오]를 누르면 차단을 유지합니다. 차단 해제 후에도 이번 시작은 중단되며, 다시 시작할 때 전체 목록을 재확인합니다.",
                "상품등록 여부 직접 확인 필요",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                // Only the listed catalog keys are cleared, and only on Yes; null entries were
                // already dropped when the list was built.
                engine.ClearSubmittedUnverifiedRegistrations(
                    unresolved.Select(value => value.CatalogKey));
                AppendAccountLog(accountIndex,
                    "사용자가 판매목록에서 글이 없음을 확인해 상품등록 미확정 차단을 해제했습니다. "
                    + "다시 시작하면 전체 목록을 재확인합니다.");
            }
            else
            {
                AppendAccountLog(accountIndex,
                    "상품등록 여부 미확정 차단을 유지했습니다. 판매목록을 직접 확인한 뒤 다시 진행해 주세요.");
            }
            return true;
        }

        /// <summary>
        /// Decides whether the start button is enabled. It returns false while an all-accounts
        /// start or stop, or any per-account preparation, is running. Otherwise it returns true if
        /// some allowed account has an engine that is ready, not running, not replacing body
        /// images, not checking titles and not in preparation.
        /// </summary>
        private bool HasAnyStartableAccountForRelist()
        {
            if (_allAccountsStartInProgress || _allAccountsStopInProgress
                || IsAnyAccountStartPreparationInProgress())
            {
                // 전체 시작/정지나 계정별 시작 준비가 끝나기 전에는 버튼을 활성화하지 않습니다.
                return false;
            }
            for (int i = 0; i < _engines.Length; i++)
            {
                if (!IsAccountAllowed(i)) continue;
                var e = _engines[i];
                if (e != null && e.IsReadyForAutoRelist && !e.IsRunning
                    && !e.IsReplacingBodyImages && !e.IsCheckingTitles
                    && !_accountStartPreparationInProgress[i])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the engine's readiness with the value last recorded in _lastReadyForRelist. A
        /// missing engine counts as not ready, and an out-of-range index reports no change.
        /// </summary>
        private bool IsAccountReadinessChanged(int accountIndex)
        {
            if (accountIndex < 0 || accountIndex >= _engines.Length) return false;
            var e = _engines[accountIndex];
            bool ready = e != null && e.IsReadyForAutoRelist;
            return _lastReadyForRelist[accountIndex] != ready;
        }

        /// <summary>
        /// A start needs the user when the preflight has missing servers, unmatched current servers
        /// or unverified submissions; a null preflight never does.
        /// </summary>
        internal static bool RequiresInteractiveStartResolution(
            MarketplaceStartPreflightResult preflight)
        {
            return preflight != null && (preflight.MissingServers.Count > 0
                || preflight.UnmatchedCurrentServers.Count > 0
                || preflight.SubmittedUnverifiedRegistrations.Count > 0);
        }

        private bool DeferAccountStartForUserInteraction(
            int accountIndex,
            bool deferInteractivePrompts,
            ICollection<int> deferredAccountIndexes,
            string reason)
        {
            // With deferral off, returns false so the caller prompts right away.
            if (!deferInteractivePrompts) return false;
            // Records the account only on its first deferral and logs only then, so repeated
            // passes do not repeat the log line. A null collection makes every call log. The true
            // result tells the caller to skip the prompt for now.
            bool firstDeferral = deferredAccountIndexes == null
                || !deferredAccountIndexes.Contains(accountIndex);
            if (deferredAccountIndexes != null && firstDeferral)
                deferredAccountIndexes.Add(accountIndex);
            if (firstDeferral)
            {
                AppendAccountLog(accountIndex,
                    "다른 정상 계정을 먼저 시작하기 위해 사용자 확인을 뒤로 미룹니다"
                    + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason));
            }
            return true;
        }

        /// <summary>
        /// Starts the account whose dashboard is currently shown, but only once its engine reports
        /// ready. Otherwise it logs that both the browser connection and the login must be
        /// confirmed, and refreshes the buttons.
        /// </summary>
        private async Task StartVisibleAccountAutoRelistAsync()
        {
            int index = _visibleAccountDashboardIndex;
            if (!IsAccountAllowed(index) || index < 0 || index >= _engines.Length) return;

            var engine = _engines[index];
            if (engine == null || !engine.IsReadyForAutoRelist)
            {
                AppendAccountLog(index, "브라우저 연결과 로그인이 모두 확인되면 자동재등록을 시작할 수 있습니다.");
                RefreshRunButtons();
                return;
            }

            await TryStartAccountAutoRelistAsync(index);
        }
    }
}
