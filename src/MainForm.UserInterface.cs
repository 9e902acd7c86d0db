/*
 * Works out how many regular accounts the main window may show and use, and applies
 * product-license sessions to the interface. A usable count comes from the session's license: the
 * configured count for administrators, otherwise the smaller of the configured count and the
 * license maximum clamped to 1–30. That count sizes the per-account arrays and layout tables, and
 * RefreshAccountAccess applies it to the selector, the single visible dashboard and log column,
 * the bulk-action buttons, and engines beyond a lowered limit. Refreshed sessions from the
 * administrator page or cloud notifications replace _productAuthSession, reach the coordinators
 * and re-run both access refreshes. Logout and runtime update checks both end by closing the form
 * once a restart is scheduled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using Application = System.Windows.Forms.Application;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Matches the dashboard and log tables to one column per account, and the side list to one
        /// row more than the account count, then passes the clamped count to
        /// ResizeAccountCollections. Input below 1 is treated as 1, so 0 accounts gives one column
        /// and two side rows.
        /// </summary>
        private void TrimRegularAccountCollections(int accountCount)
        {
            int count = Math.Max(1, accountCount);
            while (_accountDashboardLayout.ColumnStyles.Count < count)
            {
                // New columns start at 0% width; RefreshAccountAccess later gives only the visible
                // account 100%, so added columns stay hidden until then.
                _accountDashboardLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 0F));
            }
            while (_accountDashboardLayout.ColumnStyles.Count > count)
            {
                _accountDashboardLayout.ColumnStyles.RemoveAt(_accountDashboardLayout.ColumnStyles.Count - 1);
            }
            _accountDashboardLayout.ColumnCount = count;
            while (_accountLogLayout.ColumnStyles.Count < count)
            {
                _accountLogLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 0F));
            }
            while (_accountLogLayout.ColumnStyles.Count > count)
            {
                _accountLogLayout.ColumnStyles.RemoveAt(_accountLogLayout.ColumnStyles.Count - 1);
            }
            _accountLogLayout.ColumnCount = count;
            // Side rows are a fixed 58 pixels each, and this table keeps count + 1 rows, e.g. 4
            // rows for 3 accounts.
            while (_sideAccountListLayout.RowStyles.Count < count + 1)
            {
                _sideAccountListLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            }
            while (_sideAccountListLayout.RowStyles.Count > count + 1)
            {
                _sideAccountListLayout.RowStyles.RemoveAt(_sideAccountListLayout.RowStyles.Count - 1);
            }
            _sideAccountListLayout.RowCount = count + 1;
            ResizeAccountCollections(count);
        }
        /// <summary>
        /// Evaluated on every read against the current _productAuthSession, so a session swap
        /// changes the result at once.
        /// </summary>
        private bool HasPremiumInspectionAccess { get { return ProductFeatureAccessPolicy.CanUsePremiumInspection(_productAuthSession); } }
        /// <summary>
        /// Administrators get their count from AdministratorRegularAccountCountStore with no cap
        /// applied here. Everyone else passes the license maximum, clamped to 1–30, to the buyer
        /// store; a null session or license counts as a maximum of 1. Example: MaximumAccounts 50
        /// is passed as 30, and 0 is passed as 1.
        /// </summary>
        private static int ResolveInitialRegularAccountCount(ProductAuthSession session)
        {
            ProductLicenseInfo license = session != null ? session.License : null;
            if (license != null && license.IsAdministrator)
            {
                return AdministratorRegularAccountCountStore.GetCount();
            }
            int maximumFromLicense = Math.Max(1, Math.Min(30, license != null ? license.MaximumAccounts : 1));
            return BuyerRegularAccountCountStore.GetCount(maximumFromLicense);
        }
        /// <summary>
        /// Allocates every per-account array at the same length (at least 1), replacing the earlier
        /// arrays. Entries start as null, false, 0 or default dates and are filled elsewhere. All
        /// these arrays are indexed by account index, so they must stay the same length.
        /// </summary>
        private void InitializeAccountCollections(int accountCount)
        {
            int count = Math.Max(1, accountCount);
            _sideAccountButtons = new Button[count];
            _logWorkspaceNotificationControls = new AccountNotificationHistoryControl[count];
            _accountLogBoxes = new TextBox[count];
            _accountLogColumns = new Control[count];
            _dashboards = new AccountDashboard[count];
            _engines = new RelistEngine[count];
            _statuses = new EngineStatus[count];
            _autoPremiumHistoryDialogs = new AutoPremiumRegistrationHistoryDialog[count];
            _purchaseApplicationAlertDialogs = new PurchaseApplicationAlertDialog[count];
            _lastReadyForRelist = new bool[count];
            _lastCloudStatusAlerts = new string[count];
            _accountStartPreparationInProgress = new bool[count];
            _accountStartPreparationCancellation = new CancellationTokenSource[count];
            _accountStartPreparationGeneration = new int[count];
            _deferredStatuses = new EngineStatus[count];
            _browserMemoryBytes = new long[count];
            _browserNetworkReceivedBytes = new long[count];
            _lastProactiveMemoryRestartUtc = new DateTime[count];
        }
        /// <summary>
        /// Without a license only one account is usable. Administrators get
        /// _configuredRegularAccountCount unchanged. Buyers get the configured count capped by the
        /// license maximum clamped to 1–30, never below 1. For example, configured 5 with license 3
        /// gives 3, and configured 2 with license 40 gives 2.
        /// </summary>
        private int MaximumUsableAccountCount
        {
            get
            {
                ProductLicenseInfo license = _productAuthSession != null ? _productAuthSession.License : null;
                if (license == null)
                {
                    return 1;
                }
                if (license.IsAdministrator)
                {
                    return _configuredRegularAccountCount;
                }
                int licenseMaximum = Math.Max(1, Math.Min(30, license.MaximumAccounts));
                return Math.Max(1, Math.Min(_configuredRegularAccountCount, licenseMaximum));
            }
        }
        private bool IsAccountAllowed(int accountIndex) { return accountIndex >= 0 && accountIndex < MaximumUsableAccountCount; }
        /// <summary>
        /// Opens the browser for every usable account that is not yet ready. It returns at once
        /// while any other bulk login, start, stop, start preparation or close is running. With
        /// fewer than two usable accounts it only re-applies access, which hides the open-all
        /// button. Eligible accounts are collected first, then opened in batches of two, and
        /// per-account results are tallied into a final summary log.
        /// </summary>
        private async Task LoginAllAllowedAccountsAsync()
        {
            // This guard uses the same busy flags that RefreshAccountAccess checks before enabling
            // the open-all button, so two bulk operations cannot overlap.
            if (_allAccountsLoginInProgress || _selectedAccountLoginInProgress || _allAccountsStartInProgress || _allAccountsStopInProgress || IsAnyAccountStartPreparationInProgress() || _closeInProgress) { return; }
            int usableCount = MaximumUsableAccountCount;
            if (usableCount < 2)
            {
                RefreshAccountAccess();
                return;
            }
            // The flag is set before the buttons are disabled. The finally block clears it and
            // calls RefreshAccountAccess, which re-enables the buttons from the flags.
            _allAccountsLoginInProgress = true;
            _openBrowserButton.Enabled = false;
            _openAllBrowsersButton.Enabled = false;
            int readyCount = 0;
            int failedCount = 0;
            int skippedCount = 0;
            try
            {
                AppendLog("사용 가능한 계정 " + usableCount.ToString() + "개의 전체 로그인을 시작합니다.");
                List<int> pendingAccountIndexes = new List<int>();
                for (int accountIndex = 0; accountIndex < usableCount; accountIndex++)
                {
                    // Stop and close requests are checked for every account, so a later stop ends
                    // the collection phase early.
                    if (_allAccountsStopInProgress || _closeInProgress || _closeInProgress) { break; }
                    RelistEngine engine = _engines[accountIndex];
                    // A missing engine counts as a failure rather than a skip and is not retried.
                    if (engine == null)
                    {
                        failedCount += 1;
                        AppendAccountLog(accountIndex, "전체 계정 로그인 실패: 계정 엔진을 준비하지 못했습니다.");
                        continue;
                    }
                    // Accounts that are already connected and logged in count toward readyCount,
                    // so the summary reports every usable account that ended up ready.
                    if (engine.IsReadyForAutoRelist)
                    {
                        readyCount += 1;
                        AppendAccountLog(accountIndex, "이미 브라우저 연결과 로그인이 완료되어 전체 로그인에서 건너뜁니다.");
                        continue;
                    }
                    // Accounts with automatic work running are left alone, so opening a browser
                    // cannot disturb relisting, image replacement or title checks.
                    if (engine.IsRunning || engine.IsReplacingBodyImages || engine.IsCheckingTitles)
                    {
                        skippedCount += 1;
                        AppendAccountLog(accountIndex, "자동 작업이 진행 중이어서 전체 로그인에서 이 계정은 건너뜁니다.");
                        continue;
                    }
                    pendingAccountIndexes.Add(accountIndex);
                }
                // For 5 pending accounts the batches are [a,b], [c,d] and [e]. Inside a batch the
                // second start waits 650 ms after the first, and the last account of a batch never
                // waits.
                const int loginBatchSize = 2;
                const int loginStaggerMs = 650;
                int offset = 0;
                // Stop and close are rechecked only between batches, so a batch that has started
                // is always awaited to completion.
                while (offset < pendingAccountIndexes.Count && !_allAccountsStopInProgress && !_closeInProgress)
                {
                    int currentBatchCount = Math.Min(loginBatchSize, pendingAccountIndexes.Count - offset);
                    List<int> batchAccountIndexes = new List<int>(currentBatchCount);
                    List<Task<Exception>> batchTasks = new List<Task<Exception>>(currentBatchCount);
                    for (int batchIndex = 0; batchIndex < currentBatchCount; batchIndex++)
                    {
                        int accountIndex = pendingAccountIndexes[offset + batchIndex];
                        batchAccountIndexes.Add(accountIndex);
                        AppendAccountLog(accountIndex, "전체 계정 로그인을 진행합니다.");
                        // The task is started before the stagger delay, so the first account's
                        // login runs during the wait.
                        batchTasks.Add(TryOpenAccountBrowserForAllLoginAsync(accountIndex));
                        if (batchIndex + 1 < currentBatchCount)
                        {
                            await Task.Delay(loginStaggerMs);
                        }
                    }
                    // WhenAll cannot fault here because each task returns its exception instead of
                    // throwing. The result array follows batchTasks order, so index i lines up
                    // with batchAccountIndexes[i].
                    Exception[] batchFailures = await Task.WhenAll(batchTasks);
                    for (int batchIndex = 0; batchIndex < batchAccountIndexes.Count; batchIndex++)
                    {
                        int accountIndex = batchAccountIndexes[batchIndex];
                        Exception failure = batchFailures[batchIndex];
                        if (failure != null)
                        {
                            failedCount += 1;
                            AppendAccountLog(accountIndex, "전체 계정 로그인 실패: " + failure.Message);
                            continue;
                        }
                        // A browser that opened without error still counts as failed unless the
                        // engine reports it is ready, meaning the login could not be confirmed.
                        if (_engines[accountIndex].IsReadyForAutoRelist)
                        {
                            readyCount += 1;
                            AppendAccountLog(accountIndex, "전체 계정 로그인이 완료되었습니다.");
                        }
                        else
                        {
                            failedCount += 1;
                            AppendAccountLog(accountIndex, "브라우저는 준비되었지만 로그인을 확인하지 못했습니다. 저장된 로그인 정보를 확인해 주세요.");
                        }
                    }
                    // Buttons are refreshed after each batch, so newly ready accounts show up
                    // before the next batch starts.
                    RefreshRunButtons();
                    // The offset advances by the full batch size. After a short final batch it
                    // passes Count, which ends the loop.
                    offset += loginBatchSize;
                }
                // The failed and skipped parts appear in the summary only when their counts are
                // above zero.
                AppendLog("전체 계정 로그인을 마쳤습니다. 로그인 완료 " + readyCount.ToString() + "개" + (failedCount > 0 ? " · 확인 필요 " + failedCount.ToString() + "개" : "") + (skippedCount > 0 ? " · 작업 중 건너뜀 " + skippedCount.ToString() + "개" : ""));
            }
            finally
            {
                _allAccountsLoginInProgress = false;
                RefreshAccountAccess();
                RefreshRunButtons();
            }
        }
        /// <summary>
        /// Turns a failure into a returned Exception (null on success), so the caller can await a
        /// whole batch and still attribute each error to its account. OpenBrowserAsync runs through
        /// Task.Run, keeping its synchronous start off the UI thread.
        /// </summary>
        private async Task<Exception> TryOpenAccountBrowserForAllLoginAsync(int accountIndex)
        {
            try
            {
                RelistEngine engine = _engines[accountIndex];
                await Task.Run(() => engine.OpenBrowserAsync());
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        /// <summary>
        /// Re-applies the usable account count to the whole interface. The previous value in
        /// _appliedMaximumAccounts is kept so that a decrease can be detected. Only the account at
        /// _visibleAccountDashboardIndex is shown, in both the dashboard and log tables. Engines at
        /// or beyond a lowered limit are stopped.
        /// </summary>
        private void RefreshAccountAccess()
        {
            int usable = MaximumUsableAccountCount;
            int previousUsable = _appliedMaximumAccounts;
            _appliedMaximumAccounts = usable;
            // Clamps the visible index into 0..usable-1; for example, usable 3 with index 5 gives
            // 2.
            _visibleAccountDashboardIndex = Math.Max(0, Math.Min(usable - 1, _visibleAccountDashboardIndex));
            RefreshAccountSettingsNavigationButton();
            int selected = Math.Max(0, Math.Min(usable - 1, _accountSelector.SelectedIndex));
            // The selector is rebuilt only when its item count differs from the usable count,
            // keeping the current selection otherwise. After a rebuild it selects the previous
            // index clamped into range, so -1 becomes 0.
            if (_accountSelector.Items.Count != usable)
            {
                _accountSelector.BeginUpdate();
                try
                {
                    _accountSelector.Items.Clear();
                    for (int index = 0; index < usable; index++)
                    {
                        _accountSelector.Items.Add("계정 " + (index + 1).ToString());
                    }
                    _accountSelector.SelectedIndex = selected;
                }
                finally
                {
                    _accountSelector.EndUpdate();
                }
            }
            else if (_accountSelector.SelectedIndex < 0 || _accountSelector.SelectedIndex >= usable)
            {
                // With an unchanged item count, the clamped selection is applied only when the
                // current one is out of range, for example -1.
                _accountSelector.SelectedIndex = selected;
            }
            // Layout is suspended while margins and column widths change, so each table
            // recalculates once when it resumes.
            _accountDashboardLayout.SuspendLayout();
            _accountLogLayout.SuspendLayout();
            try
            {
                for (int index = 0; index < _dashboards.Length; index++)
                {
                    // The table loop covers every dashboard, including those beyond the usable
                    // count, so a dashboard above the limit is always hidden.
                    bool visible = index < usable && index == _visibleAccountDashboardIndex;
                    _dashboards[index].Root.Visible = visible;
                    _accountLogColumns[index].Visible = visible;
                    if (visible)
                    {
                        // Inner edges get 6-pixel gaps (3 for log columns); the first account has
                        // no left gap and the last usable account has no right gap. For example,
                        // account 2 of 3 gets 6 on both sides.
                        _dashboards[index].Root.Margin = new Padding(index == 0 ? 0 : 6, 0, index == usable - 1 ? 0 : 6, 0);
                        _accountLogColumns[index].Margin = new Padding(index == 0 ? 0 : 3, 0, index == usable - 1 ? 0 : 3, 0);
                    }
                    // ColumnStyles and _accountLogColumns are indexed alongside _dashboards, so
                    // each must have at least _dashboards.Length entries. The visible column takes
                    // 100% and the others 0%.
                    _accountDashboardLayout.ColumnStyles[index].SizeType = SizeType.Percent;
                    _accountDashboardLayout.ColumnStyles[index].Width = visible ? 100F : 0F;
                    _accountLogLayout.ColumnStyles[index].SizeType = SizeType.Percent;
                    _accountLogLayout.ColumnStyles[index].Width = visible ? 100F : 0F;
                }
            }
            finally
            {
                _accountLogLayout.ResumeLayout(true);
                _accountDashboardLayout.ResumeLayout(true);
            }
            RefreshSideAccountNavigation();
            if (_openAllBrowsersButton != null)
            {
                _openAllBrowsersButton.Visible = usable >= 2;
                // Open-all is enabled only with two or more usable accounts and no other bulk
                // operation, start preparation or close in progress, using the same conditions as
                // the guard in LoginAllAllowedAccountsAsync.
                _openAllBrowsersButton.Enabled = usable >= 2 && !_allAccountsLoginInProgress && !_selectedAccountLoginInProgress && !_allAccountsStartInProgress && !_allAccountsStopInProgress && !IsAnyAccountStartPreparationInProgress() && !_closeInProgress;
            }
            if (_addAccountButton != null)
            {
                ProductLicenseInfo accountLicense = _productAuthSession != null ? _productAuthSession.License : null;
                bool administratorAccount = accountLicense != null && accountLicense.IsAdministrator;
                // The add button is shown whenever a license exists. Its enabled state, cursor and
                // tooltip are set separately, and the tooltip text differs for administrators and
                // buyers.
                _addAccountButton.Visible = accountLicense != null;
                _addAccountButton.Enabled = IsAddAccountActionAvailable();
                _addAccountButton.Cursor = _addAccountButton.Enabled ? Cursors.Hand : Cursors.Default;
                // Asks the button to repaint so its drawing matches the new enabled state.
                _addAccountButton.Invalidate();
                _addAccountButton.AccessibleDescription = administratorAccount
                    ? "재등록 계정을 한 개 추가합니다."
                    : "추가 계정 이용권을 결제하고 계정을 활성화합니다.";
                _contentToolTip.SetToolTip(_addAccountButton, administratorAccount
                    ? "재등록 계정을 한 개 추가합니다. 작업 중에는 추가할 수 없는 이유를 안내합니다."
                    : "현재 이용권 한도에 도달했다면 추가 계정 이용권 구매창을 엽니다.");
            }
            // Start-all and stop-all appear only with two or more usable accounts. The header is
            // laid out again because button visibility may have changed.
            bool allAccountsAvailable = usable >= 2;
            _startButton.Visible = allAccountsAvailable;
            _stopButton.Visible = allAccountsAvailable;
            LayoutAppHeaderControls();
            // Engines are stopped only when a previous value was applied (not negative) and it was
            // larger. For example, going from 5 to 3 stops indexes 3, 4 and any later engines. The
            // stop tasks are started without waiting, so the refresh continues while the browsers
            // close.
            if (previousUsable >= 0 && previousUsable > usable)
            {
                for (int index = usable; index < _engines.Length; index++)
                {
                    StopDisallowedAccountAsync(index);
                }
            }
            RefreshRunButtons();
        }
        private bool IsAddAccountActionAvailable()
        {
            return CanEnableAddAccountAction(
                _productAuthSession != null && _productAuthSession.License != null,
                _closeInProgress,
                _accountAdditionInProgress,
                _licenseRenewalInProgress);
        }
        /// <summary>
        /// A pure check with no side effects: the add action needs a license and no close, account
        /// addition or license renewal in progress.
        /// </summary>
        internal static bool CanEnableAddAccountAction(bool hasLicense, bool closeInProgress, bool additionInProgress, bool renewalInProgress)
        {
            return hasLicense && !closeInProgress && !additionInProgress && !renewalInProgress;
        }
        /// <summary>
        /// Stops the engine and closes its browser, logging either success or the error message. An
        /// index outside _engines is ignored. Buttons are refreshed afterwards unless the form is
        /// disposed or closing, because this can finish after the form has started to close.
        /// </summary>
        private async Task StopDisallowedAccountAsync(int accountIndex)
        {
            if (accountIndex < 0 || accountIndex >= _engines.Length) { return; }
            try
            {
                await _engines[accountIndex].StopAndCloseBrowserAsync(false);
                AppendLog("이용권의 사용 가능 계정 수가 변경되어 계정 " + (accountIndex + 1).ToString() + " 작업과 브라우저를 종료했습니다.");
            }
            catch (Exception ex)
            {
                AppendLog("계정 " + (accountIndex + 1).ToString() + " 사용 제한 적용 중 정리 지연: " + ex.Message);
            }
            finally
            {
                if (!IsDisposed && !_closeInProgress) { RefreshRunButtons(); }
            }
        }
        /// <summary>
        /// Premium buttons follow HasPremiumInspectionAccess, and administrator buttons follow
        /// CanCreateBuyerAccounts. Losing premium access clears _premiumInspectionActivatedByLogin,
        /// so regaining access later does not re-enable the inquiry engine until that flag is set
        /// again. The engine gets access only when both conditions hold.
        /// </summary>
        private void RefreshPremiumInspectionAccess()
        {
            bool visible = HasPremiumInspectionAccess;
            if (_premiumStatisticsButton != null) { _premiumStatisticsButton.Visible = visible; }
            if (_premiumInspectionNavigationButton != null) { _premiumInspectionNavigationButton.Visible = visible; }
            if (_administratorPageButton != null)
            {
                _administratorPageButton.Visible = ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession);
                _administratorPageButton.Enabled = ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession);
            }
            if (_administratorNavigationButton != null)
            {
                _administratorNavigationButton.Visible = ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession);
                _administratorNavigationButton.Enabled = ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession);
            }
            if (!visible)
            {
                _premiumInspectionActivatedByLogin = false;
            }
            if (_premiumInquiryEngine != null)
            {
                _premiumInquiryEngine.SetPremiumInspectionAccess(visible && _premiumInspectionActivatedByLogin);
            }
            // When premium access is gone while the statistics dialog still exists, the window
            // switches back to the dashboard.
            if (!visible && _premiumListingStatisticsDialog != null && !_premiumListingStatisticsDialog.IsDisposed)
            {
                ShowDashboardWorkspace(true);
            }
            RefreshTopNavigationOrder();
        }
        /// <summary>
        /// Sizes the utility flow panel for the buttons the session can see: 558 pixels for
        /// administrators, 410 with premium access, otherwise 262. It then moves the options and
        /// record buttons into that panel, with the record button first.
        /// </summary>
        private void RefreshTopNavigationOrder()
        {
            // Returns early when the navigation controls have not been created yet, so this can be
            // called safely before the layout is built.
            if (_recordNavigationButton == null || _topNavigationFlowLayout == null || _topUtilityFlowLayout == null)
            {
                return;
            }
            bool administratorAccount = ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession);
            _topUtilityFlowLayout.Width = administratorAccount
                ? 558
                : HasPremiumInspectionAccess
                    ? 410
                    : 262;
            if (_optionsButton != null && !ReferenceEquals(_optionsButton.Parent, _topUtilityFlowLayout))
            {
                _optionsButton.Parent?.Controls.Remove(_optionsButton);
                _topUtilityFlowLayout.Controls.Add(_optionsButton);
            }
            FlowLayoutPanel flowLayout = _topUtilityFlowLayout;
            if (!ReferenceEquals(_recordNavigationButton.Parent, flowLayout))
            {
                _recordNavigationButton.Parent?.Controls.Remove(_recordNavigationButton);
                flowLayout.Controls.Add(_recordNavigationButton);
            }
            // Child index 0 places the record button first in the flow order, wherever it was
            // before.
            flowLayout.Controls.SetChildIndex(_recordNavigationButton, 0);
            flowLayout.PerformLayout();
        }
        /// <summary>
        /// Toggles the embedded administrator page. If it is open and visible in the premium view,
        /// this returns to the dashboard; otherwise the page is shown. The first call creates a
        /// non-top-level dialog hosted in _premiumInspectionHostPanel. Later calls reuse it,
        /// because a user close is cancelled and turned into a return to the dashboard.
        /// </summary>
        private void ShowAdministratorPage()
        {
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession)) { return; }
            if (_administratorPageDialog != null && !_administratorPageDialog.IsDisposed)
            {
                if (_administratorPageDialog.Visible && _premiumInspectionViewActive)
                {
                    _administratorPageOpen = false;
                    ShowDashboardWorkspace(true);
                    RefreshPremiumInspectionAccess();
                }
                else
                {
                    ShowAdministratorWorkspace();
                }
                return;
            }
            try
            {
                AppendLog("관리자 페이지를 열었습니다.");
                _administratorPageOpen = true;
                // A Form can be placed inside a panel only with TopLevel false. Its minimum and
                // maximum sizes are cleared so that Dock.Fill can size it freely.
                _administratorPageDialog = new ProductAdministratorDialog(_productAuthClient, _productAuthSession)
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill,
                    MinimumSize = System.Drawing.Size.Empty,
                    MaximumSize = System.Drawing.Size.Empty
                };
                // Closing requests are cancelled, unless another handler already cancelled or the
                // app is closing, so the dialog and its session survive. The administrator session
                // is pulled back into the main window before the dashboard is shown again.
                _administratorPageDialog.FormClosing += delegate(object sender, FormClosingEventArgs e)
                {
                    if (e.Cancel || _closeInProgress)
                    {
                        return;
                    }
                    e.Cancel = true;
                    _administratorPageOpen = false;
                    RefreshAdministratorSession(_administratorPageDialog.AdministratorSession);
                    ShowDashboardWorkspace(true);
                    RefreshPremiumInspectionAccess();
                };
                _administratorPageDialog.FormClosed += delegate(object sender, FormClosedEventArgs e)
                {
                    // Captures the current reference so that the field is cleared only if it still
                    // points at the dialog that closed.
                    ProductAdministratorDialog closedDialog = _administratorPageDialog;
                    RefreshAdministratorSession(
                        closedDialog != null ? closedDialog.AdministratorSession : null);
                    if (ReferenceEquals(_administratorPageDialog, closedDialog))
                    {
                        _administratorPageDialog = null;
                    }
                    _administratorPageOpen = false;
                    if (!_closeInProgress)
                    {
                        ShowDashboardWorkspace(true);
                        RefreshPremiumInspectionAccess();
                    }
                };
                _premiumInspectionHostPanel.Controls.Add(_administratorPageDialog);
                ShowAdministratorWorkspace();
            }
            catch (Exception ex)
            {
                // On failure the open flag is reset and the navigation buttons are refreshed, so
                // the page can be opened again.
                _administratorPageOpen = false;
                AppendLog("관리자 페이지 오류: " + ex.Message);
                MessageBox.Show(this, "관리자 페이지를 열지 못했습니다.\r\n" + ex.Message, "관리자 페이지 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshPremiumInspectionAccess();
            }
        }
        /// <summary>
        /// Order matters here. The transition snapshot is taken before any view is hidden. The open
        /// flag is set before ShowPremiumInspectionWorkspace, and the theme is applied before the
        /// dialog is shown. CompleteWorkspaceTransition runs last, with the snapshot.
        /// </summary>
        private void ShowAdministratorWorkspace()
        {
            if (_administratorPageDialog == null || _administratorPageDialog.IsDisposed)
            {
                return;
            }
            FadeSnapshotOverlay previousView = BeginWorkspaceTransition();
            HideLogWorkspace();
            if (_premiumListingStatisticsDialog != null && !_premiumListingStatisticsDialog.IsDisposed)
            {
                _premiumListingStatisticsDialog.Hide();
            }
            _administratorPageOpen = true;
            ShowPremiumInspectionWorkspace();
            SetWorkspaceNavigationSelection(_administratorNavigationButton);
            ApplyMainTheme();
            _administratorPageDialog.Show();
            _administratorPageDialog.BringToFront();
            _administratorPageDialog.Focus();
            CompleteWorkspaceTransition(previousView);
        }
        /// <summary>
        /// Configures the appearance store for the current session, and disables the theme selector
        /// when light theme is unavailable. The stored mode maps to selector indexes Dark→1,
        /// Light→2, anything else→0.
        /// </summary>
        private void RefreshThemeAccessForCurrentSession()
        {
            ApplicationAppearanceSettingsStore.ConfigureForSession(_productAuthSession);
            bool lightThemeAvailable = ApplicationAppearanceSettingsStore.IsLightThemeAvailable;
            _themeSelector.Enabled = lightThemeAvailable;
            _contentToolTip.SetToolTip(_themeSelector, lightThemeAvailable
                ? "프로그램 화면 테마를 즉시 변경합니다. 선택값은 로그인 계정 설정에 저장됩니다."
                : "구매자 계정은 화이트 테마 점검 중이므로 현재 다크 테마로 고정됩니다.");
            ApplicationThemeMode currentMode = ApplicationAppearanceSettingsStore.GetMode();
            int selectedIndex = currentMode == ApplicationThemeMode.Dark
                ? 1
                : currentMode == ApplicationThemeMode.Light
                    ? 2
                    : 0;
            // The index is set only when it differs, which avoids a redundant selection change.
            if (_themeSelector.SelectedIndex != selectedIndex)
            {
                _themeSelector.SelectedIndex = selectedIndex;
            }
            bool resolvedDarkTheme = ApplicationAppearanceSettingsStore.ResolveDarkTheme(currentMode);
            // The theme is re-applied and logged only when the resolved dark/light result actually
            // changes.
            if (_darkTheme != resolvedDarkTheme)
            {
                _darkTheme = resolvedDarkTheme;
                ApplyMainTheme();
                AppendLog(resolvedDarkTheme ? "다크 테마를 적용했습니다." : "화이트 테마를 적용했습니다.");
            }
        }
        /// <summary>
        /// Replaces the session first, so every later step reads the new one. A null session is
        /// ignored. A stored session is overwritten only if one already exists; none is created.
        /// The refresh counts as a successful license validation, with the next one due in 10
        /// minutes. The label, premium access and account access are then refreshed in that order.
        /// </summary>
        private void RefreshAdministratorSession(ProductAuthSession refreshedSession)
        {
            if (refreshedSession == null) { return; }
            _productAuthSession = refreshedSession;
            RefreshThemeAccessForCurrentSession();
            _cloudSettingsCoordinator.UpdateSession(_productAuthSession);
            _runtimeLogCoordinator.UpdateSession(_productAuthSession);
            _cloudNotificationCoordinator.UpdateSession(_productAuthSession);
            if (ProductSessionStore.Exists()) { ProductSessionStore.Save(_productAuthSession); }
            _lastProductLicenseValidationSuccessUtc = DateTime.UtcNow;
            _nextProductLicenseValidationUtc = DateTime.UtcNow.AddMinutes(10);
            _productLicenseLabel.ForeColor = Color.FromArgb(235, 242, 255);
            _productLicenseLabel.Text = BuildProductLicenseSummary();
            RefreshPremiumInspectionAccess();
            RefreshAccountAccess();
        }
        /// <summary>
        /// Events may arrive off the UI thread, so the call is re-posted with BeginInvoke. If
        /// posting throws, the refresh is dropped. The re-posted call repeats the null, closing and
        /// disposed checks.
        /// </summary>
        private void HandleCloudNotificationSessionRefreshed(ProductAuthSession refreshedSession)
        {
            if (refreshedSession == null || _closeInProgress || IsDisposed) { return; }
            if (InvokeRequired)
            {
                try { BeginInvoke(new MethodInvoker(delegate { HandleCloudNotificationSessionRefreshed(refreshedSession); })); } catch { }
                return;
            }
            RefreshAdministratorSession(refreshedSession);
        }
        /// <summary>
        /// Modal variant of the administrator page. _administratorPageOpen blocks re-entry, and the
        /// button stays disabled while the dialog is shown. It runs the same session-refresh steps
        /// as RefreshAdministratorSession. The finally block re-runs
        /// RefreshPremiumInspectionAccess, which resets the button's enabled state from the policy.
        /// </summary>
        private void ShowAdministratorPageModalLegacy()
        {
            if (_administratorPageOpen || !ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession)) { return; }
            _administratorPageOpen = true;
            _administratorPageButton.Enabled = false;
            AppendLog("관리자 페이지를 열었습니다.");
            try
            {
                using (ProductAdministratorDialog dialog = new ProductAdministratorDialog(_productAuthClient, _productAuthSession))
                {
                    dialog.ShowDialog(this);
                    ProductAuthSession refreshedSession = dialog.AdministratorSession;
                    if (refreshedSession != null)
                    {
                        _productAuthSession = refreshedSession;
                        RefreshThemeAccessForCurrentSession();
                        _cloudSettingsCoordinator.UpdateSession(_productAuthSession);
                        _runtimeLogCoordinator.UpdateSession(_productAuthSession);
                        _cloudNotificationCoordinator.UpdateSession(_productAuthSession);
                        if (ProductSessionStore.Exists()) { ProductSessionStore.Save(_productAuthSession); }
                        _lastProductLicenseValidationSuccessUtc = DateTime.UtcNow;
                        _nextProductLicenseValidationUtc = DateTime.UtcNow.AddMinutes(10);
                        _productLicenseLabel.ForeColor = Color.FromArgb(235, 242, 255);
                        _productLicenseLabel.Text = BuildProductLicenseSummary();
                        RefreshPremiumInspectionAccess();
                        RefreshAccountAccess();
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("관리자 페이지 오류: " + ex.Message);
                MessageBox.Show(this, "관리자 페이지를 열지 못했습니다.\r\n" + ex.Message, "관리자 페이지 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _administratorPageOpen = false;
                RefreshPremiumInspectionAccess();
            }
        }
        /// <summary>
        /// Builds two lines: the account name, then the license details. The name is DisplayName,
        /// otherwise the session e-mail, otherwise a fixed fallback. Administrators get a fixed
        /// no-limit text. Buyers get plan · local expiry · PC used/max · usable accounts, e.g. "PC
        /// 1/2 · 계정 3개". The account figure is MaximumUsableAccountCount, not the raw license
        /// maximum.
        /// </summary>
        private string BuildProductLicenseSummary()
        {
            ProductLicenseInfo license = _productAuthSession != null ? _productAuthSession.License : null;
            string account = !string.IsNullOrWhiteSpace(license != null ? license.DisplayName : null)
                ? license.DisplayName.Trim()
                : ((_productAuthSession != null ? _productAuthSession.Email : null) ?? "").Trim();
            if (string.IsNullOrWhiteSpace(account))
            {
                account = "프로그램 계정";
            }
            if (license == null)
            {
                return account + "\r\n이용권 확인 중";
            }
            if (license.IsAdministrator)
            {
                return account + "\r\n관리자 계정 · 이용 기간 및 PC 제한 없음";
            }
            string plan = string.IsNullOrWhiteSpace(license.Plan) ? "이용권" : license.Plan.Trim();
            // Expiry is shown in local time, to the minute.
            string expires = license.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            return account + "\r\n" + plan
                + " · " + expires + "까지"
                + " · PC " + license.DeviceIds.Count.ToString() + "/" + license.MaximumDevices.ToString()
                + " · 계정 " + MaximumUsableAccountCount.ToString() + "개";
        }
        /// <summary>
        /// Logout runs in a fixed order: confirm (default No), delete the stored session, then
        /// schedule a restart. A failed delete aborts the logout with nothing changed. A failed
        /// restart schedule also aborts, but the session is already deleted and the user is told to
        /// relaunch manually. Only when both succeed is the button disabled and Close called, which
        /// leaves cleanup of work and browsers to the closing path.
        /// </summary>
        private void LogOutProductAccount()
        {
            if (_closeInProgress) { return; }
            if (MessageBox.Show(
                this,
                "현재 프로그램 계정에서 로그아웃할까요?\r\n자동재등록과 전용 브라우저를 종료한 뒤 로그인창을 다시 엽니다.",
                "프로그램 계정 로그아웃",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                ProductSessionStore.Delete();
            }
            catch (Exception ex)
            {
                AppendLog("프로그램 로그인 정보 삭제 실패: " + ex.Message);
                MessageBox.Show(
                    this,
                    "저장된 로그인 정보를 삭제하지 못해 로그아웃을 중단했습니다.\r\n\r\n" + ex.Message,
                    "로그아웃 실패",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            string restartError;
            if (!Program.TryScheduleRestartAfterCurrentProcessExits(out restartError))
            {
                AppendLog("로그인창 다시 열기 준비 실패: " + restartError);
                MessageBox.Show(
                    this,
                    "로그인 정보는 삭제했지만 로그인창을 자동으로 다시 열 준비를 하지 못했습니다.\r\n프로그램을 직접 다시 실행해 주세요.\r\n\r\n" + restartError,
                    "로그아웃 준비 실패",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            _productLogoutButton.Enabled = false;
            AppendLog("프로그램 계정에서 로그아웃합니다. 작업과 브라우저 정리 후 로그인창을 다시 엽니다.");
            Close();
        }
        /// <summary>
        /// Checks for a newer release while running. _productUpdateCheckInProgress prevents
        /// overlapping checks. ShouldNotify compares the release against the last notified version,
        /// which is recorded before the prompt so the same version is not offered again. Errors and
        /// timeouts are stored in UpdateCheckMessage instead of being shown.
        /// </summary>
        private async Task CheckForRuntimeProductUpdateAsync()
        {
            if (_productUpdateCheckInProgress || _closeInProgress || IsDisposed || _productAuthSession == null)
            {
                return;
            }
            _productUpdateCheckInProgress = true;
            try
            {
                ProductReleaseInfo release;
                // The server request is cancelled after 12 seconds. The cancellation surfaces as
                // OperationCanceledException and is handled below.
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    release = await _productAuthClient.GetProductReleaseAsync(_productAuthSession, timeout.Token);
                }
                if (!ProductUpdateNotificationPolicy.ShouldNotify(release, _lastNotifiedProductUpdateVersion))
                {
                    return;
                }
                string notifiedVersion = (release.LatestVersion ?? "").Trim();
                _lastNotifiedProductUpdateVersion = notifiedVersion;
                _productAuthSession.LastNotifiedUpdateVersion = notifiedVersion;
                AppendLog("실행 중 새 버전 v" + notifiedVersion + "을 확인했습니다. 업데이트 안내를 표시합니다.");
                // The session is captured before awaiting the prompt, so the message is stored on
                // the session that prompted even if _productAuthSession is replaced meanwhile.
                ProductAuthSession sessionForUpdate = _productAuthSession;
                string updateMessage = await ProductUpdatePrompt.ShowAsync(
                    this,
                    release,
                    delegate(string message, bool isError) { AppendLog(message); },
                    ScheduleDownloadedUpdateAndRestartAsync);
                sessionForUpdate.UpdateCheckMessage = updateMessage;
                if (ProductSessionStore.Exists())
                {
                    // Saving is best effort and only overwrites an existing stored session; a
                    // failed save is ignored.
                    try { ProductSessionStore.Save(_productAuthSession); }
                    catch { }
                }
            }
            catch (OperationCanceledException)
            {
                _productAuthSession.UpdateCheckMessage = "실행 중 업데이트 확인: 서버 응답이 지연되어 다음 주기에 다시 확인합니다.";
            }
            catch (ProductAuthException ex)
            {
                _productAuthSession.UpdateCheckMessage = "실행 중 업데이트 확인: " + ex.Message;
            }
            catch (Exception ex)
            {
                _productAuthSession.UpdateCheckMessage = "실행 중 업데이트 확인을 완료하지 못했습니다: " + ex.Message;
            }
            finally
            {
                _productUpdateCheckInProgress = false;
            }
        }
        /// <summary>
        /// Callback used by the update prompt. It returns false if the form is closing, scheduling
        /// fails, or BeginInvoke throws. It returns true once Close has been queued on the UI
        /// thread. Queuing lets the prompt's await finish before the form starts closing. Every
        /// path returns an already completed task.
        /// </summary>
        private Task<bool> ScheduleDownloadedUpdateAndRestartAsync(string downloadedPath, ProductReleaseInfo release)
        {
            if (_closeInProgress || IsDisposed)
            {
                return Task.FromResult(false);
            }
            string error;
            if (!ProductUpdateInstaller.TrySchedule(downloadedPath, release, out error))
            {
                AppendLog("업데이트 자동 재시작 준비 실패: " + error);
                return Task.FromResult(false);
            }
            AppendLog("업데이트 v" + release.LatestVersion + " 적용을 위해 작업과 브라우저를 정상 종료합니다.");
            try
            {
                BeginInvoke(new MethodInvoker(delegate { Close(); }));
            }
            catch
            {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }
    }
}
