/*
 * Manages the list of regular account slots in the main window. It wires each account card to its
 * engine, grows and shrinks the index-aligned per-account arrays, and adds or deletes slots under
 * administrator or buyer licence limits. It also runs the licence renewal and additional-account
 * purchases, which end by refreshing the session from the server. Every per-account array is
 * indexed by the same account index, so they must all change length together, and deleting a slot
 * moves the last account into the freed index. The flags _accountAdditionInProgress,
 * _licenseRenewalInProgress and the all-account flags keep these operations from overlapping. Each
 * operation sets its flag before awaiting, clears it in a finally block, and refreshes the buttons
 * only if the form is not closing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Creates the account's engine and wires the account card's buttons to it. The handlers
        /// look the engine up by index when clicked, so a later engine replacement for the same
        /// slot needs no rewiring.
        /// </summary>
        private void InitializeRegularAccountRuntime(int accountIndex, AccountConfig config)
        {
            // The engine is stored first, because the card's handlers and
            // RefreshRecoverySettingsButton read _engines[accountIndex].
            CreateRegularAccountEngine(accountIndex, config);
            AccountDashboard dashboard = _dashboards[accountIndex];
            dashboard.TitleButton.Click += async delegate { await SelectRecoveryProductSettingsAsync(accountIndex); };
            dashboard.PremiumHistoryButton.Click += delegate { ShowAutoPremiumRegistrationHistory(accountIndex); };
            dashboard.CredentialButton.Click += delegate { SelectAccountCredentials(accountIndex); };
            dashboard.StartButton.Click += async delegate { await TryStartAccountAutoRelistAsync(accountIndex); };
            // The handler captures accountIndex, so it keeps pointing at this slot number even
            // after the arrays are resized.
            dashboard.StopButton.Click += async delegate
            {
                // After a shrink, the captured index can lie past the end of the array or point to
                // an empty slot.
                if (accountIndex >= _engines.Length || _engines[accountIndex] == null) return;
                // Disabling the button at once blocks repeated clicks while StopAsync is awaited,
                // and RefreshRunButtons in the finally block sets its real state again.
                dashboard.StopButton.Enabled = false;
                try
                {
                    // Any pending start preparation for the slot is cancelled before the engine is
                    // asked to stop.
                    CancelAccountStartPreparation(accountIndex);
                    await _engines[accountIndex].StopAsync();
                }
                finally
                {
                    // The form may have closed during the await, so disposed controls are left
                    // alone.
                    if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
                }
            };
            // The run is requested only for an allowed account, but the buttons are refreshed
            // either way.
            dashboard.ImmediateRunButton.Click += delegate
            {
                if (accountIndex < _engines.Length && _engines[accountIndex] != null && IsAccountAllowed(accountIndex))
                {
                    _engines[accountIndex].RequestImmediateRun();
                }
                RefreshRunButtons();
            };
            RefreshRecoverySettingsButton(accountIndex);
        }

        /// <summary>
        /// Builds one regular account's engine the way the inquiry profile's is built: its log and
        /// status go to this account's card, and purchase applications and completed trades come
        /// back through the account's handlers.
        /// </summary>
        private void CreateRegularAccountEngine(int accountIndex, AccountConfig config)
        {
            // Each callback captures accountIndex, so log lines, status updates, purchase
            // detections and completed trades are routed to this slot's card and handlers.
            RelistEngine engine = new RelistEngine(
                config,
                message => AppendAccountLog(accountIndex, message),
                status => UpdateAccountStatus(accountIndex, status),
                null,
                detection => HandlePurchaseApplicationDetection(accountIndex, detection),
                tradeId => HandlePurchaseTradeCompletion(accountIndex, tradeId));
            // The background and high-performance modes are copied from the config once, when the
            // engine is created.
            engine.SetBackgroundMode(config.BackgroundMode);
            engine.SetHighPerformanceMode(config.HighPerformanceMode);
            // The previous engine in the slot is overwritten without being disposed.
            // DeleteRegularAccountAsync disposes it before calling this method.
            _engines[accountIndex] = engine;
        }

        /// <summary>
        /// Grows or shrinks every per-account array to count, building the card, log column,
        /// sidebar button and engine of each new slot and disposing those of each removed slot.
        /// The layouts' column and row styles are already sized by TrimRegularAccountCollections.
        /// </summary>
        private void ResizeAccountCollections(int accountCount)
        {
            // At least one slot always remains, so a count of 0 or less becomes 1.
            int count = Math.Max(1, accountCount);
            int previousCount = _dashboards.Length;
            // Removed slots are torn down before the arrays shrink, because Array.Resize drops the
            // trailing entries and their engines, controls and dialogs could no longer be reached.
            for (int index = count; index < previousCount; index++)
            {
                CancelAccountStartPreparation(index);
                _engines[index]?.Dispose();
                DisposeAccountControl(_dashboards[index] != null ? _dashboards[index].Root : null);
                DisposeAccountControl(_accountLogColumns[index]);
                DisposeAccountControl(_sideAccountButtons[index]);
                // Open dialogs of a removed slot are closed, which also lets their FormClosed
                // handlers clear their own entries.
                if (_autoPremiumHistoryDialogs[index] != null && !_autoPremiumHistoryDialogs[index].IsDisposed)
                    _autoPremiumHistoryDialogs[index].Close();
                if (_purchaseApplicationAlertDialogs[index] != null && !_purchaseApplicationAlertDialogs[index].IsDisposed)
                    _purchaseApplicationAlertDialogs[index].Close();
                if (_logWorkspaceNotificationControls[index] != null && !_logWorkspaceNotificationControls[index].IsDisposed)
                    _logWorkspaceNotificationControls[index].Dispose();
            }

            // All of these arrays must share one length so that an index means the same account in
            // each. Any new per-account array has to be resized here too.
            Array.Resize(ref _sideAccountButtons, count);
            Array.Resize(ref _logWorkspaceNotificationControls, count);
            Array.Resize(ref _accountLogBoxes, count);
            Array.Resize(ref _accountLogColumns, count);
            Array.Resize(ref _dashboards, count);
            Array.Resize(ref _engines, count);
            Array.Resize(ref _statuses, count);
            Array.Resize(ref _autoPremiumHistoryDialogs, count);
            Array.Resize(ref _purchaseApplicationAlertDialogs, count);
            Array.Resize(ref _lastReadyForRelist, count);
            Array.Resize(ref _lastCloudStatusAlerts, count);
            // The three preparation arrays change length within one hold of
            // _accountStartPreparationLock, so code holding that lock never sees them at different
            // lengths.
            lock (_accountStartPreparationLock)
            {
                Array.Resize(ref _accountStartPreparationInProgress, count);
                Array.Resize(ref _accountStartPreparationCancellation, count);
                Array.Resize(ref _accountStartPreparationGeneration, count);
            }
            lock (_deferredUiLock)
            {
                // _deferredStatuses is resized under _deferredUiLock for the same reason.
                Array.Resize(ref _deferredStatuses, count);
            }
            Array.Resize(ref _browserMemoryBytes, count);
            Array.Resize(ref _browserNetworkReceivedBytes, count);
            Array.Resize(ref _lastProactiveMemoryRestartUtc, count);

            // A shrink or an unchanged count stops here, and only growth builds new slots.
            if (count <= previousCount)
            {
                return;
            }
            // Defaults are built for the full count, but only the new indexes use them. For
            // example, growing from 3 to 5 builds 5 configs and uses entries 3 and 4.
            AccountConfig[] configs = AccountConfig.CreateDefaults(count);
            for (int index = previousCount; index < count; index++)
            {
                _dashboards[index] = BuildAccountDashboard(index);
                // The new card is added hidden, and this method never makes it visible.
                _dashboards[index].Root.Visible = false;
                // The card goes into column accountIndex, row 0 of the dashboard layout.
                _accountDashboardLayout.Controls.Add(_dashboards[index].Root, index, 0);
                CreateAccountLogColumn(index);
                SidebarAccountButton sideButton = CreateSidebarAccountButton(index);
                _sideAccountButtons[index] = sideButton;
                // The sidebar button goes into row index + 1, so account 0 sits in row 1.
                _sideAccountListLayout.Controls.Add(sideButton, 0, index + 1);
                // This must follow BuildAccountDashboard, because the wiring reads
                // _dashboards[index].
                InitializeRegularAccountRuntime(index, configs[index]);
                RefreshCredentialButton(index);
                if (_statuses[index] != null) RenderStatus(index, _statuses[index]);
            }
        }

        private static void DisposeAccountControl(Control control)
        {
            // Null and already disposed controls are ignored, which lets callers pass empty slots.
            if (control == null || control.IsDisposed) return;
            // Removing the control from its parent first takes it out of its layout cell before it
            // is disposed.
            control.Parent?.Controls.Remove(control);
            control.Dispose();
        }

        /// <summary>
        /// The sidebar's "+" button. An administrator adds a slot up to 100. A buyer adds a slot
        /// while the licence allows more accounts than are listed; at the licence's limit the
        /// additional-account purchase opens first, and a slot is added only if the renewed
        /// licence then allows it.
        /// </summary>
        private async Task HandleAddRegularAccountAsync()
        {
            if (!IsAddAccountActionAvailable())
            {
                return;
            }
            ProductLicenseInfo license = _productAuthSession.License;
            // Bulk operations and start preparations are checked before the addition flag is set,
            // so a refusal here changes no state.
            if (_allAccountsStartInProgress || _allAccountsStopInProgress || _allAccountsLoginInProgress
                || IsAnyAccountStartPreparationInProgress())
            {
                MessageBox.Show(this, "전체 로그인·시작·중지 또는 시작 준비가 진행 중이라 지금은 계정을 추가할 수 없습니다.\r\n작업이 끝난 뒤 다시 시도해 주세요.",
                    "계정 추가", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The flag is set and the buttons refreshed before any work starts. The finally block
            // below always clears it, including on the early returns.
            _accountAdditionInProgress = true;
            RefreshRunButtons();
            try
            {
                if (license.IsAdministrator)
                {
                    if (_configuredRegularAccountCount >= RegularAccountIndexPolicy.MaximumAccountCount)
                    {
                        MessageBox.Show(this, "계정은 최대 " + RegularAccountIndexPolicy.MaximumAccountCount + "개까지 추가할 수 있습니다.",
                            "계정 추가", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The stored count is raised before the in-memory count and the collections
                    // change below.
                    AdministratorRegularAccountCountStore.SaveCount(_configuredRegularAccountCount + 1);
                }
                else
                {
                    // The buyer's hard cap is checked before the licence limit, so no purchase is
                    // offered beyond it.
                    if (_configuredRegularAccountCount >= RegularAccountIndexPolicy.MaximumBuyerAccountCount)
                    {
                        MessageBox.Show(this, "이용권 하나로 사용할 수 있는 계정은 최대 " + RegularAccountIndexPolicy.MaximumBuyerAccountCount + "개입니다.",
                            "계정 추가", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // For example, a licence for 3 with 3 accounts listed opens the purchase
                    // dialog offering 4.
                    if (_configuredRegularAccountCount >= GetLicensedBuyerAccountCount())
                    {
                        // The purchase runs with the addition flag cleared, because the purchase
                        // itself guards against a second run with its own flag.
                        _accountAdditionInProgress = false;
                        bool purchased = await PurchaseAdditionalBuyerAccountAsync();
                        _accountAdditionInProgress = true;
                        // The limit is read again after the purchase, so the slot is added only if
                        // the refreshed licence now exceeds the listed count.
                        if (!purchased || _configuredRegularAccountCount >= GetLicensedBuyerAccountCount())
                        {
                            return;
                        }
                    }
                    BuyerRegularAccountCountStore.SaveCount(_configuredRegularAccountCount + 1);
                }

                // The new slot's index is the old count. For example, with 3 accounts (indexes
                // 0–2) the count becomes 4 and index 3 is selected.
                int newCount = _configuredRegularAccountCount + 1;
                _configuredRegularAccountCount = newCount;
                TrimRegularAccountCollections(newCount);
                RefreshAccountAccess();
                SelectWorkspaceAccount(newCount - 1);
                AppendLog("계정 " + newCount + "을(를) 추가했습니다. [로그인 설정]을 저장한 뒤 사용해 주세요.");
            }
            catch (Exception ex)
            {
                // Any failure is reported in both the log and a dialog, and the finally block
                // still clears the flag.
                AppendLog("계정 추가 실패: " + ex.Message);
                MessageBox.Show(this, "계정을 추가하지 못했습니다.\r\n" + ex.Message, "계정 추가",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _accountAdditionInProgress = false;
                // The form can start closing while the purchase dialog or the session refresh is
                // awaited.
                if (!IsDisposed && !_closeInProgress)
                {
                    RefreshAccountUsageLabel();
                    RefreshRunButtons();
                }
            }
        }

        /// <summary>
        /// The buyer's licence limit, clamped to 1..30 like everywhere else.
        /// </summary>
        private int GetLicensedBuyerAccountCount()
        {
            // A missing session or licence counts as a limit of 1.
            ProductLicenseInfo license = _productAuthSession != null ? _productAuthSession.License : null;
            // For example, a MaximumAccounts of 0 gives 1, and a value above
            // MaximumBuyerAccountCount gives that cap.
            return Math.Max(1, Math.Min(RegularAccountIndexPolicy.MaximumBuyerAccountCount, license != null ? license.MaximumAccounts : 1));
        }

        /// <summary>
        /// Removes one account slot. The last slot's account moves into the freed index, so the
        /// indexes stay 0..count-1; its settings, saved login and premium history move with it.
        /// Both browsers are closed first.
        /// </summary>
        private async Task DeleteRegularAccountAsync(int accountIndex)
        {
            // The index is checked against the engine array, because the engines of both slots are
            // used below.
            if (accountIndex < 0 || accountIndex >= _engines.Length)
            {
                return;
            }
            if (_configuredRegularAccountCount <= 1)
            {
                MessageBox.Show(this, "마지막 남은 계정은 삭제할 수 없습니다.", "계정 삭제",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // _accountAdditionInProgress is also checked here, because additions and deletions
            // both use that flag, so neither can start while the other runs.
            if (_allAccountsStartInProgress || _allAccountsStopInProgress || _allAccountsLoginInProgress
                || _accountAdditionInProgress || IsAnyAccountStartPreparationInProgress())
            {
                MessageBox.Show(this, "전체 로그인·시작·중지 또는 시작 준비가 끝난 뒤 계정을 삭제해 주세요.", "계정 삭제",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The last slot is the one that moves into the freed index, and it equals accountIndex
            // when the last account itself is deleted.
            int lastIndex = _configuredRegularAccountCount - 1;
            // The default button is the second one, No, and the move notice is added only when a
            // slot other than the last is deleted.
            if (MessageBox.Show(this,
                    "계정 " + (accountIndex + 1) + "을(를) 삭제할까요?\r\n"
                    + "이 계정의 자동재등록과 전용 브라우저를 종료하고 설정·로그인 정보·프리미엄 기록을 삭제합니다."
                    + (lastIndex != accountIndex ? "\r\n마지막 계정 " + (lastIndex + 1) + "은(는) 계정 " + (accountIndex + 1) + " 자리로 옮겨집니다." : ""),
                    "계정 삭제",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            _accountAdditionInProgress = true;
            RefreshRunButtons();
            try
            {
                // Both the deleted slot and the slot being moved are cancelled, since both engines
                // are about to be stopped and disposed.
                CancelAccountStartPreparation(accountIndex);
                CancelAccountStartPreparation(lastIndex);
                await _engines[accountIndex].StopAndCloseBrowserAsync(false);
                if (lastIndex != accountIndex)
                {
                    await _engines[lastIndex].StopAndCloseBrowserAsync(false);
                }
                // Both engines are released before their state files and profiles are moved.
                _engines[accountIndex].Dispose();
                _engines[lastIndex].Dispose();

                // Credential indexes come from the same AccountConfig mapping that SaveAsync uses
                // for its local store.
                int deletedCredentialIndex = AccountConfig.GetRegularCredentialIndex(accountIndex);
                int lastCredentialIndex = AccountConfig.GetRegularCredentialIndex(lastIndex);
                // The moved login is read before the deletes below, which would otherwise remove
                // it.
                AccountCredential movedCredential = lastIndex != accountIndex ? AccountCredentialStore.Load(lastCredentialIndex) : null;
                try
                {
                    // For example, deleting index 1 of 3 deletes logins 1 and 2, saves 2's login
                    // under 1, and uploads it to the server field for index 1.
                    AccountCredentialStore.Delete(deletedCredentialIndex);
                    if (lastIndex != accountIndex)
                    {
                        AccountCredentialStore.Delete(lastCredentialIndex);
                        if (movedCredential != null)
                        {
                            AccountCredentialStore.Save(deletedCredentialIndex, movedCredential.UserId, movedCredential.Password);
                            // The upload is limited to 15 seconds. A timeout or a server failure
                            // throws to the outer catch after the local login has already moved,
                            // and before the data reindex and count change below run.
                            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                            {
                                await _marketplaceCredentialClient.SaveAsync(_productAuthSession, accountIndex,
                                    movedCredential.UserId, movedCredential.Password, timeout.Token);
                            }
                        }
                    }
                }
                finally
                {
                    // The loaded secret is cleared whether or not the saves succeeded.
                    movedCredential?.Clear();
                }
                RegularAccountDataStore.DeleteAndReindexAccount(accountIndex, lastIndex);

                // The new count equals the old last index, because exactly one slot is removed.
                int newCount = lastIndex;
                // The licence flag picks which count store is written. A missing licence counts as
                // a buyer.
                if (_productAuthSession.License != null && _productAuthSession.License.IsAdministrator)
                {
                    AdministratorRegularAccountCountStore.SaveCount(newCount);
                }
                else
                {
                    BuyerRegularAccountCountStore.SaveCount(newCount);
                }
                _configuredRegularAccountCount = newCount;
                TrimRegularAccountCollections(newCount);
                // When the deleted slot was the last one, no slot remains to rebuild.
                if (accountIndex < newCount)
                {
                    // The freed slot gets a new engine built from the settings that moved into it.
                    _statuses[accountIndex] = null;
                    // The server list tag and the alert notifications left by the previous account
                    // in this slot are cleared.
                    _dashboards[accountIndex].ServerList.Tag = null;
                    _dashboards[accountIndex].AlertCenterValue?.ClearNotifications();
                    // After the reindex, the defaults for this index hold the moved account's
                    // settings. For example, after deleting 1 of 3, index 1 gets the settings
                    // formerly at index 2.
                    CreateRegularAccountEngine(accountIndex, AccountConfig.CreateDefaults(newCount)[accountIndex]);
                    RefreshRecoverySettingsButton(accountIndex);
                    RefreshCredentialButton(accountIndex);
                }
                AppendLog("계정 " + (accountIndex + 1) + "을(를) 삭제했습니다. 현재 계정 " + newCount + "개");
            }
            catch (Exception ex)
            {
                AppendLog("계정 삭제 실패: " + ex.Message);
                MessageBox.Show(this, "계정을 삭제하지 못했습니다.\r\n" + ex.Message, "계정 삭제",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The flag is cleared even when the deletion failed partway.
                _accountAdditionInProgress = false;
                if (!IsDisposed && !_closeInProgress)
                {
                    // Keeps the visible index inside the shorter list and lays the cards out again.
                    RefreshAccountAccess();
                }
            }
        }

        /// <summary>
        /// The header's "이용권 연장". A paid renewal is applied by refreshing the session from the
        /// server; nothing here changes the licence locally.
        /// </summary>
        private async Task PurchaseLicenseRenewalAsync()
        {
            // Administrators never renew, and _licenseRenewalInProgress is shared with the
            // additional-account purchase, so only one purchase dialog can run at a time.
            if (_licenseRenewalInProgress || _closeInProgress || _productAuthSession == null
                || _productAuthSession.License == null || _productAuthSession.License.IsAdministrator)
            {
                return;
            }
            _licenseRenewalInProgress = true;
            RefreshRunButtons();
            try
            {
                // Cancelling the dialog returns early, but the finally block still clears the
                // flag.
                using (ProductPurchaseDialog dialog = ProductPurchaseDialog.CreateRenewal(_productAuthSession))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                }
                // RefreshSessionAfterPurchaseAsync reports its own failure, so only success is
                // logged here.
                if (await RefreshSessionAfterPurchaseAsync())
                {
                    AppendLog("이용권 연장이 반영되었습니다.");
                }
            }
            catch (Exception ex)
            {
                AppendLog("이용권 연장 실패: " + ex.Message);
                MessageBox.Show(this, "이용권 연장을 진행하지 못했습니다.\r\n" + ex.Message, "이용권 연장",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _licenseRenewalInProgress = false;
                if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
            }
        }

        /// <summary>
        /// The header's "추가 계정 구매", also opened by the "+" button at the licence's limit.
        /// The smallest offered target is one more than the current limit. Returns true once the
        /// purchase is paid and the refreshed licence is applied.
        /// </summary>
        private async Task<bool> PurchaseAdditionalBuyerAccountAsync()
        {
            // Returning false here makes HandleAddRegularAccountAsync stop without adding a slot.
            if (_licenseRenewalInProgress || _closeInProgress || _productAuthSession == null
                || _productAuthSession.License == null || _productAuthSession.License.IsAdministrator)
            {
                return false;
            }
            // For example, a current limit of 3 makes the dialog offer a target of 4.
            int currentMaximum = GetLicensedBuyerAccountCount();
            if (currentMaximum >= RegularAccountIndexPolicy.MaximumBuyerAccountCount)
            {
                MessageBox.Show(this, "이미 최대 " + RegularAccountIndexPolicy.MaximumBuyerAccountCount + "개 계정을 사용할 수 있는 이용권입니다.",
                    "추가 계정 구매", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            _licenseRenewalInProgress = true;
            RefreshRunButtons();
            try
            {
                using (ProductPurchaseDialog dialog = new ProductPurchaseDialog(_productAuthSession, currentMaximum + 1))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                }
                // This is false when the refresh failed or the form began closing, and the
                // purchase is then not reported as applied.
                if (!await RefreshSessionAfterPurchaseAsync())
                {
                    return false;
                }
                AppendLog("추가 계정 이용권이 반영되었습니다. 사용 가능 계정 " + GetLicensedBuyerAccountCount() + "개");
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("추가 계정 구매 실패: " + ex.Message);
                MessageBox.Show(this, "추가 계정 이용권 구매를 진행하지 못했습니다.\r\n" + ex.Message, "추가 계정 구매",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                _licenseRenewalInProgress = false;
                if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
            }
        }

        /// <summary>
        /// Reads the licence the server now holds and applies it like any other refreshed session.
        /// </summary>
        private async Task<bool> RefreshSessionAfterPurchaseAsync()
        {
            try
            {
                ProductAuthSession refreshed;
                // The refresh is limited to 20 seconds, and a timeout lands in the catch below.
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    refreshed = await _productAuthClient.RefreshAndValidateAsync(_productAuthSession, timeout.Token);
                }
                // If the form closed during the await, the refreshed session is not applied.
                if (_closeInProgress || IsDisposed)
                {
                    return false;
                }
                // The refreshed session is applied through RefreshAdministratorSession for buyers
                // and administrators alike.
                RefreshAdministratorSession(refreshed);
                return true;
            }
            catch (Exception ex)
            {
                // The message shown tells the user the payment went through and the licence will
                // be read again later or on the next start.
                AppendLog("결제 후 이용권 정보 갱신 지연: " + ex.Message);
                MessageBox.Show(this, "결제는 완료되었지만 이용권 정보를 새로 고치지 못했습니다.\r\n잠시 후 자동으로 다시 확인하거나 프로그램을 다시 실행하면 반영됩니다.\r\n\r\n" + ex.Message,
                    "이용권 정보 갱신", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        /// <summary>
        /// One history window per account; a second request brings the open one forward.
        /// </summary>
        private void ShowAutoPremiumRegistrationHistory(int accountIndex)
        {
            // Both the bounds and the account's licence access are checked before any window is
            // created or reused.
            if (accountIndex < 0 || accountIndex >= _autoPremiumHistoryDialogs.Length || !IsAccountAllowed(accountIndex))
            {
                return;
            }
            AutoPremiumRegistrationHistoryDialog existing = _autoPremiumHistoryDialogs[accountIndex];
            if (existing != null && !existing.IsDisposed)
            {
                // A minimized window is restored first, so bringing it forward makes it visible.
                if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
                // The reused window reloads its entries, so it shows history recorded since it
                // opened.
                existing.RefreshEntries();
                existing.Show();
                existing.BringToFront();
                existing.Activate();
                return;
            }
            AutoPremiumRegistrationHistoryDialog dialog = new AutoPremiumRegistrationHistoryDialog(accountIndex);
            _autoPremiumHistoryDialogs[accountIndex] = dialog;
            // The slot is cleared only if it still holds this dialog and the index is still in
            // range after any shrink, so a newer dialog in the slot is not dropped.
            dialog.FormClosed += delegate
            {
                if (accountIndex < _autoPremiumHistoryDialogs.Length && ReferenceEquals(_autoPremiumHistoryDialogs[accountIndex], dialog))
                    _autoPremiumHistoryDialogs[accountIndex] = null;
            };
            // The window is shown modeless and owned by the main form.
            dialog.Show(this);
        }

        /// <summary>
        /// After an account's login changed, the settings buttons and an open settings view are
        /// rebuilt so they show the cleared marketplace selection.
        /// </summary>
        private void RefreshAccountScopeControls()
        {
            // The loop stays within both arrays, in case they differ in length.
            for (int index = 0; index < _dashboards.Length && index < _engines.Length; index++)
            {
                if (_engines[index] != null) RefreshRecoverySettingsButton(index);
            }
            if (_accountSettingsViewActive && !IsDisposed)
            {
                // The open settings view is rebuilt for the account currently shown.
                ShowInlineAccountSettings(_visibleAccountDashboardIndex, false);
            }
        }
    }
}
