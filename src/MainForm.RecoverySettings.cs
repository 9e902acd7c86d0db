/*
 * Lets the user edit one account's relisting settings and then runs any follow-up job the user
 * asked for. A settings dialog is filled from the per-account stores and that account's engine
 * snapshots. It is shown either inside the workspace host panel or as a modal window. On OK, each
 * value is saved to its store and pushed into the engine, the cloud settings are flushed, and a
 * summary is logged. A job the dialog requested (body image replacement, title/character check,
 * full details replacement or secondary listing cleanup) then runs with its own checks and
 * confirmation. The embedded view uses a generation counter, so the close handler of a dialog that
 * was replaced or hidden does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Puts the settings dialog into the host panel in place of the dashboard layout and
        /// highlights the settings navigation button. When animate is true, the layout change is
        /// wrapped in a workspace transition that begins before any control changes and completes
        /// after the dialog is shown.
        /// </summary>
        private void ShowInlineAccountSettings(int accountIndex, bool animate = true)
        {
            // Returns without touching any state, the generation counter included, for an index
            // outside the engine array, an account that is not allowed, or a host panel that has
            // not been created.
            if (accountIndex < 0 ||
                accountIndex >= _engines.Length ||
                !IsAccountAllowed(accountIndex) ||
                _accountSettingsHostPanel == null)
            {
                return;
            }

            // When the premium inspection view is active, ShowDashboardWorkspace(false) is called
            // before the settings view is built.
            if (_premiumInspectionViewActive)
            {
                ShowDashboardWorkspace(false);
            }

            // When animate is false no overlay is created, and null is passed on to
            // CompleteWorkspaceTransition at the end.
            FadeSnapshotOverlay workspaceTransition = animate
                ? BeginWorkspaceTransition()
                : null;
            // Each show or hide bumps the counter, and the close handler below captures this
            // value. Example: a dialog opened at generation 5 is replaced by a reopen at
            // generation 6, so when the first dialog closes its handler sees 5 != 6 and returns.
            int generation = ++_accountSettingsViewGeneration;
            _accountSettingsViewActive = true;

            // The field is cleared before the old dialog is removed and disposed. Any close
            // handler from that dialog that runs later then fails the ReferenceEquals check.
            RecoveryProductSettingsDialog oldDialog = _embeddedAccountSettingsDialog;
            _embeddedAccountSettingsDialog = null;
            if (oldDialog != null && !oldDialog.IsDisposed)
            {
                _accountSettingsHostPanel.Controls.Remove(oldDialog);
                oldDialog.Dispose();
            }

            RecoveryProductSettingsDialog dialog = CreateRecoveryProductSettingsDialog(
                accountIndex);
            _embeddedAccountSettingsDialog = dialog;
            // The embedded dialog gets the current theme before it is added to the panel and
            // shown.
            dialog.PrepareForEmbedding(_darkTheme);
            // The handler is async, so the form's close event returns at the first await. The
            // checks after ApplyRecoveryProductSettingsAsync therefore run later, when the view
            // may already have changed.
            dialog.FormClosed += async (sender, closingArgs) =>
            {
                // Ignores the close when the view has been reopened or hidden since this dialog
                // was created, or when another dialog now occupies the field.
                if (generation != _accountSettingsViewGeneration ||
                    !ReferenceEquals(_embeddedAccountSettingsDialog, dialog))
                {
                    return;
                }

                RecoverySettingsAction requestedAction = dialog.RequestedAction;
                // The dashboard is shown only for an OK close whose requested action calls for it.
                // A cancelled dialog never switches to the dashboard.
                bool showDashboard = dialog.DialogResult == DialogResult.OK &&
                    ShouldShowDashboardForRecoveryAction(requestedAction);
                // Clearing the field first means the HideInlineAccountSettings calls below do not
                // dispose this dialog. ApplyRecoveryProductSettingsAsync still reads its
                // properties after that.
                _embeddedAccountSettingsDialog = null;
                if (showDashboard)
                {
                    // The settings view is hidden before the account is selected, so the selection
                    // ends up on the dashboard layout.
                    HideInlineAccountSettings();
                    SelectWorkspaceAccount(accountIndex);
                }
                if (dialog.DialogResult == DialogResult.OK)
                {
                    // Saves the values and runs any requested job. The dialog object stays alive
                    // here because it is no longer referenced by the field.
                    await ApplyRecoveryProductSettingsAsync(
                        accountIndex,
                        dialog);

                    // Account deletion ends with the settings view hidden, not reopened.
                    if (dialog.RequestedAction == RecoverySettingsAction.DeleteAccount)
                    {
                        // 삭제 중에는 취소한 화면으로 되돌리지 않는다. 삭제 본작업이 끝난 뒤
                        // 일반 계정 관리 화면을 새로 표시한다.
                        HideInlineAccountSettings();
                        return;
                    }

                    if (showDashboard)
                    {
                        // 계정 화면을 선택했다면 계정 설정 화면을 다시 열지 않는다.
                        return;
                    }

                    // Reopens a fresh settings view only if the user has not left it during the
                    // await. Leaving it clears the active flag and bumps the generation.
                    // BeginInvoke defers the reopen until the current handler has finished, and
                    // animate is false, so no transition overlay is shown.
                    if (_accountSettingsViewActive &&
                        generation == _accountSettingsViewGeneration &&
                        !IsDisposed)
                    {
                        BeginInvoke(new Action(
                            () => ShowInlineAccountSettings(accountIndex, false)));
                    }
                    return;
                }

                // Any non-OK close, such as a cancel, simply returns to the dashboard layout.
                HideInlineAccountSettings();
            };

            // Clear removes whatever else the panel holds. WinForms does not dispose controls
            // removed this way.
            _accountSettingsHostPanel.Controls.Clear();
            _accountSettingsHostPanel.Controls.Add(dialog);
            // Only one of the dashboard layout and the host panel is visible at a time.
            // HideInlineAccountSettings reverses these three steps.
            _accountDashboardLayout.Visible = false;
            _accountSettingsHostPanel.Visible = true;
            _accountSettingsHostPanel.BringToFront();
            // The embedded dialog is shown non-modally, so this method returns at once and the
            // work on OK happens in the close handler.
            dialog.Show();

            SetWorkspaceNavigationSelection(_accountSettingsNavigationButton);
            CompleteWorkspaceTransition(workspaceTransition);
        }

        /// <summary>
        /// Returns to the dashboard layout and disposes any embedded dialog. It does nothing when
        /// the view is inactive and the host panel is missing or already hidden, so repeated calls
        /// are harmless.
        /// </summary>
        private void HideInlineAccountSettings()
        {
            if (!_accountSettingsViewActive &&
                (_accountSettingsHostPanel == null ||
                 !_accountSettingsHostPanel.Visible))
            {
                return;
            }

            _accountSettingsViewActive = false;
            // Bumping the generation turns any pending close handler or queued reopen from the
            // hidden dialog into a no-op.
            _accountSettingsViewGeneration++;

            RecoveryProductSettingsDialog embeddedDialog =
                _embeddedAccountSettingsDialog;
            _embeddedAccountSettingsDialog = null;
            if (embeddedDialog != null && !embeddedDialog.IsDisposed)
            {
                // The null-conditional call lets the dialog be disposed even if the host panel was
                // never created.
                _accountSettingsHostPanel?.Controls.Remove(embeddedDialog);
                embeddedDialog.Dispose();
            }
            if (_accountSettingsHostPanel != null)
            {
                _accountSettingsHostPanel.Visible = false;
            }
            _accountDashboardLayout.Visible = true;
            _accountDashboardLayout.BringToFront();
            SetWorkspaceNavigationSelection(_dashboardNavigationButton);
        }

        /// <summary>
        /// Modal path. It is refused while a start, a stop or any account's start preparation is
        /// running; the refusal is written to the account log instead of a message box.
        /// </summary>
        private async Task SelectRecoveryProductSettingsAsync(int accountIndex)
        {
            if (_allAccountsStartInProgress || _allAccountsStopInProgress ||
                IsAnyAccountStartPreparationInProgress())
            {
                AppendAccountLog(
                    accountIndex,
                    "자동재등록 시작 준비가 끝난 뒤 계정 설정을 변경할 수 있습니다.");
                return;
            }

            // The using block disposes the dialog only after ApplyRecoveryProductSettingsAsync has
            // read its properties, because the apply is awaited inside it.
            using (RecoveryProductSettingsDialog settingsDialog = CreateRecoveryProductSettingsDialog(accountIndex))
            {
                // Anything other than OK discards all edits; nothing is saved.
                if (settingsDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                await ApplyRecoveryProductSettingsAsync(accountIndex, settingsDialog);
            }
        }

        /// <summary>
        /// Builds a dialog for one account from the current store values and engine snapshots.
        /// Booleans computed from run state decide which sections and actions the dialog enables.
        /// Every call reads the stores again, so a reopened dialog shows the values just saved.
        /// </summary>
        private RecoveryProductSettingsDialog CreateRecoveryProductSettingsDialog(
            int accountIndex)
        {
            string currentTitle = AccountTitleStore.GetTitle(accountIndex);
            string currentCharacterName = AccountCharacterStore.GetCharacterName(accountIndex);
            string currentProductContent = AccountProductContentStore.GetContent(accountIndex);
            string currentImagePath = AccountImageStore.GetImagePath(accountIndex);
            AccountMarketplaceScope currentScope = AccountMarketplaceScopeStore.Load(accountIndex);
            AccountRegistrationSaleTerms currentRegistrationSaleTerms =
                AccountRegistrationSaleTermsStore.Load(accountIndex);
            List<MarketplaceGameOption> currentKnownGames =
                _engines[accountIndex].GetKnownMarketplaceGamesSnapshot();
            int currentHourlyTarget = AccountHourlyTargetStore.GetTarget(accountIndex);
            Dictionary<string, int> currentServerTargets =
                AccountHourlyTargetStore.GetServerTargets(accountIndex);
            int currentListingsPerServer =
                AccountListingsPerServerStore.GetCount(accountIndex);
            bool currentAutoPremiumEnabled =
                AccountAutoPremiumSettingsStore.GetEnabled(accountIndex);
            int currentAutoPremiumHours =
                AccountAutoPremiumSettingsStore.GetHours(accountIndex);
            AutoPremiumPauseSchedule currentPauseSchedule =
                AccountAutoPremiumSettingsStore.GetPauseSchedule(accountIndex);
            bool currentVpnEnabled = AccountVpnSettingsStore.GetEnabled(accountIndex);
            string currentVpnProvider =
                AccountVpnProviderSettingsStore.GetProvider(accountIndex);
            PurchaseApplicationAlertSettings currentPurchaseAlertSettings =
                AccountPurchaseApplicationAlertSettingsStore.Load(accountIndex);
            // Other-listing review is always passed as disabled, matching the false value saved in
            // ApplyRecoveryProductSettingsAsync.
            bool currentOtherReviewEnabled =
                false;
            List<string> currentHourlyServers =
                _engines[accountIndex].GetHourlyTargetServerSnapshot();
            // All editing is blocked while a start-all, a stop-all or any account's start
            // preparation is in progress, not only this account's.
            bool controlsEnabled = !_allAccountsStartInProgress &&
                !_allAccountsStopInProgress && !IsAnyAccountStartPreparationInProgress();
            // Registration settings also need this engine to be stopped and free of image
            // replacement and title checks.
            bool registrationSettingsEnabled = controlsEnabled &&
                !_engines[accountIndex].IsRunning &&
                !_engines[accountIndex].IsReplacingBodyImages &&
                !_engines[accountIndex].IsCheckingTitles;
            // 재등록 사진·내용 변경은 브라우저 연결과 로그인이 확인된 계정만 가능하다.
            bool mediaReplacementEnabled = registrationSettingsEnabled &&
                _engines[accountIndex].IsReadyForAutoRelist;
            // Title correction, unlike registration settings, does not look at IsRunning here. It
            // only needs the global conditions and no image replacement or title check running.
            bool titleCorrectionEnabled = controlsEnabled &&
                !_engines[accountIndex].IsReplacingBodyImages &&
                !_engines[accountIndex].IsCheckingTitles;
            // Secondary listing cleanup depends on the global conditions and the engine's
            // IsIdleForOtherListingReview flag.
            bool secondaryListingCleanupEnabled = controlsEnabled &&
                _engines[accountIndex].IsIdleForOtherListingReview;

            // The pause schedule and purchase alert settings are passed as separate values:
            // Enabled, StartMinute and EndMinute for the first, and Enabled, Volume and
            // PopupEnabled for the second.
            return new RecoveryProductSettingsDialog(
                accountIndex,
                currentTitle,
                currentCharacterName,
                currentProductContent,
                currentImagePath,
                currentScope,
                currentRegistrationSaleTerms,
                currentKnownGames,
                currentHourlyTarget,
                currentServerTargets,
                currentListingsPerServer,
                currentAutoPremiumEnabled,
                currentAutoPremiumHours,
                currentPauseSchedule.Enabled,
                currentPauseSchedule.StartMinute,
                currentPauseSchedule.EndMinute,
                currentVpnEnabled,
                currentVpnProvider,
                currentPurchaseAlertSettings.Enabled,
                currentPurchaseAlertSettings.Volume,
                currentPurchaseAlertSettings.PopupEnabled,
                currentOtherReviewEnabled,
                currentHourlyServers,
                registrationSettingsEnabled,
                mediaReplacementEnabled,
                titleCorrectionEnabled,
                secondaryListingCleanupEnabled);
        }

        /// <summary>
        /// Used by both the embedded and the modal path. Delete and login configuration hand off
        /// and return before anything is saved. Every other action first saves all values and then
        /// runs its follow-up job.
        /// </summary>
        private async Task ApplyRecoveryProductSettingsAsync(
            int accountIndex,
            RecoveryProductSettingsDialog settingsDialog)
        {
            // Checked again because the embedded dialog is non-modal, so a start may have begun
            // while it was open. Nothing is saved in that case.
            if (_allAccountsStartInProgress || _allAccountsStopInProgress ||
                IsAnyAccountStartPreparationInProgress())
            {
                MessageBox.Show(this, "자동재등록 시작 준비가 진행 중입니다.\r\n준비를 중지하거나 완료한 뒤 설정을 저장해 주세요.", "설정 변경 대기",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The action is read once, and the same value chooses both the early hand-off and the
            // follow-up job after saving.
            RecoverySettingsAction requestedAction = settingsDialog.RequestedAction;
            if (requestedAction == RecoverySettingsAction.DeleteAccount)
            {
                await DeleteRegularAccountAsync(accountIndex);
                return;
            }
            if (requestedAction == RecoverySettingsAction.ConfigureLogin)
            {
                // 로그인 아이디와 비밀번호는 상품 사진·제목·캐릭터명·본문과 목적이 달라
                // 설정 화면에 섞어 넣지 않고, 계정 화면의 전용 로그인정보 패널에서 수정한다.
                SelectAccountCredentials(accountIndex);
                return;
            }

            // All dialog values are copied into locals before the first await, so later steps do
            // not read the dialog again.
            string imagePath = settingsDialog.ImagePath;
            string productTitle = settingsDialog.ProductTitle;
            string characterName = settingsDialog.CharacterName;
            string productContent = settingsDialog.ProductContent;
            AccountMarketplaceScope marketplaceScope = settingsDialog.MarketplaceScope;
            AccountRegistrationSaleTerms registrationSaleTerms =
                settingsDialog.RegistrationSaleTerms;
            int hourlyTargetPerServer = settingsDialog.HourlyTargetPerServer;
            Dictionary<string, int> serverHourlyTargets = settingsDialog.ServerHourlyTargets;
            int listingsPerServer = settingsDialog.ListingsPerServer;
            bool autoPremiumEnabled = settingsDialog.AutoPremiumOneHourEnabled;
            int autoPremiumHours = settingsDialog.AutoPremiumHours;
            bool autoPremiumPauseEnabled = settingsDialog.AutoPremiumPauseEnabled;
            int autoPremiumPauseStartMinute = settingsDialog.AutoPremiumPauseStartMinute;
            int autoPremiumPauseEndMinute = settingsDialog.AutoPremiumPauseEndMinute;
            bool vpnEnabled = settingsDialog.VpnEnabled;
            string vpnProvider = settingsDialog.VpnProvider;
            bool purchaseAlertEnabled = settingsDialog.PurchaseApplicationAlertEnabled;
            int purchaseAlertVolume = settingsDialog.PurchaseApplicationAlertVolume;
            bool purchasePopupEnabled = settingsDialog.PurchaseApplicationPopupEnabled;
            // 타인 판매글 확인은 현재 버전에서 지원하지 않는다.
            bool otherReviewEnabled = false;
            // Each store or engine call can throw. Stores written before the failing call keep
            // their new values, and the follow-up job is skipped.
            try
            {
                // A blank or whitespace image path removes the stored image instead of saving an
                // empty one.
                if (string.IsNullOrWhiteSpace(imagePath))
                {
                    AccountImageStore.DeleteImage(accountIndex);
                }
                else
                {
                    AccountImageStore.SaveImage(accountIndex, imagePath);
                }
                AccountTitleStore.SaveTitle(accountIndex, productTitle);
                AccountCharacterStore.Save(accountIndex, characterName);
                AccountProductContentStore.Save(accountIndex, productContent);
                AccountRegistrationSaleTermsStore.Save(
                    accountIndex,
                    registrationSaleTerms);
                // The scope, hourly targets and listing count are pushed into the running engine
                // and also saved, so the engine uses them without a restart.
                _engines[accountIndex].SetMarketplaceScope(marketplaceScope);
                AccountMarketplaceScopeStore.Save(accountIndex, marketplaceScope);
                _engines[accountIndex].SetHourlyTargets(
                    hourlyTargetPerServer,
                    serverHourlyTargets);
                _engines[accountIndex].SetListingsPerServer(listingsPerServer);
                AccountHourlyTargetStore.SaveTarget(accountIndex, hourlyTargetPerServer);
                AccountHourlyTargetStore.SaveServerTargets(accountIndex, serverHourlyTargets);
                AccountListingsPerServerStore.SaveCount(accountIndex, listingsPerServer);
                AccountAutoPremiumSettingsStore.SaveEnabled(
                    accountIndex, autoPremiumEnabled);
                AccountAutoPremiumSettingsStore.SaveHours(
                    accountIndex, autoPremiumHours);
                AccountAutoPremiumSettingsStore.SavePauseSchedule(
                    accountIndex,
                    autoPremiumPauseEnabled,
                    autoPremiumPauseStartMinute,
                    autoPremiumPauseEndMinute);
                AccountVpnSettingsStore.SaveEnabled(accountIndex, vpnEnabled);
                AccountVpnProviderSettingsStore.SaveProvider(accountIndex, vpnProvider);
                AccountPurchaseApplicationAlertSettingsStore.Save(
                    accountIndex,
                    purchaseAlertEnabled,
                    purchaseAlertVolume,
                    purchasePopupEnabled);
                AccountOtherListingReviewSettingsStore.SaveEnabled(
                    accountIndex,
                    otherReviewEnabled);
                // The VPN setter is the only awaited engine call. The setters after it wait until
                // it completes.
                await _engines[accountIndex].SetVpnConfigurationAsync(
                    vpnEnabled, vpnProvider);
                _engines[accountIndex].SetAutoPremiumConfiguration(
                    autoPremiumEnabled,
                    autoPremiumHours,
                    autoPremiumPauseEnabled,
                    autoPremiumPauseStartMinute,
                    autoPremiumPauseEndMinute);
                _engines[accountIndex].SetPurchaseApplicationAlertConfiguration(
                    purchaseAlertEnabled,
                    purchaseAlertVolume,
                    purchasePopupEnabled);
                _engines[accountIndex].SetOtherListingReviewEnabled(otherReviewEnabled);
                // Notified only after every setter has run, so the engine sees the complete new
                // configuration.
                _engines[accountIndex].NotifyRecoveryRegistrationSettingsChanged();
                // Refreshes the settings button's style and description from the stores just
                // written.
                RefreshRecoverySettingsButton(accountIndex);
                RefreshRunButtons();

                // A false result is logged as a scheduled sync rather than as a save error.
                bool cloudSaved =
                    await _cloudSettingsCoordinator.FlushPendingAsync();
                // "division" is compared ignoring case and selects the split-sale text with
                // minimum, maximum, unit and unit price. Anything else uses the regular text with
                // the quantity, shown as "-" when blank, and the price. Example: GoodsType
                // "Division" with minimum 1 and maximum 10 takes the split-sale branch.
                string goodsDescription =
                    string.Equals(
                        registrationSaleTerms.GoodsType,
                        "division",
                        StringComparison.OrdinalIgnoreCase)
                        ? "분할 판매 · 최소 " + registrationSaleTerms.QuantityMin +
                        " · 최대 " + registrationSaleTerms.QuantityMax +
                        " · 단위 " + registrationSaleTerms.DivisionUnit +
                        " · 단위금액 " + registrationSaleTerms.DivisionPrice
                        : "일반 판매 · 수량 " + (string.IsNullOrWhiteSpace(
                            registrationSaleTerms.Quantity)
                            ? "-" : registrationSaleTerms.Quantity) +
                        " · 금액 " + registrationSaleTerms.Price;
                // One log line sums up the saved scope, sale terms, content state, hourly target,
                // alert settings, server override count, VPN and cloud result.
                AppendAccountLog(
                    accountIndex,
                    "설정을 저장했습니다: " + marketplaceScope.GameName + " · " +
                        MarketplaceTradeCategory.DisplayName(marketplaceScope.TradeCategory) +
                        " / 기본 거래 " + goodsDescription + " / 사진·제목·판매자 캐릭터명·내용 " +
                        (productContent.Length > 0 ? "설정" : "기존 본문 사용") +
                        " / 서버당 기본 " + hourlyTargetPerServer + "회" +
                        " / 구매신청 음성 알림 " +
                        (purchaseAlertEnabled
                            ? "사용 " + purchaseAlertVolume + "%"
                            : "사용 안 함") +
                        " / 구매신청 팝업 알림 " +
                        (purchasePopupEnabled ? "사용" : "사용 안 함") +
                        " / 개별 서버 " + serverHourlyTargets.Count + "개" +
                        " / VPN " + (vpnEnabled ? VpnProviderSettings.DisplayName(vpnProvider) + " 사용" : "사용 안 함") +
                        " / 클라우드 " + (cloudSaved ? "저장 완료" : "동기화 예약"));
            }
            catch (Exception saveException)
            {
                // The return skips the follow-up job, so no job runs on settings that were only
                // partly saved.
                MessageBox.Show(this, "설정을 저장하지 못했습니다.\r\n" + saveException.Message,
                    "설정 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only these four actions start a job after saving. Any other action ends after the
            // save and the log line.
            if (requestedAction == RecoverySettingsAction.ReplaceBodyImages)
            {
                await RunBodyImageReplacementAsync(accountIndex);
            }
            else if (requestedAction == RecoverySettingsAction.CheckTitlesAndCharacters)
            {
                await RunTitleAndCharacterCheckAsync(accountIndex);
            }
            else if (requestedAction == RecoverySettingsAction.ReplaceAllProductDetails)
            {
                await RunAllProductDetailsReplacementAsync(accountIndex);
            }
            else if (requestedAction == RecoverySettingsAction.CleanUpSecondaryListings)
            {
                await RunSecondaryListingCleanupAsync(accountIndex);
            }
        }

        /// <summary>
        /// Two steps: the engine prepares a preview of the extra listings per server, the user
        /// confirms in a dialog showing the count and sample servers, and only then are those
        /// entries deleted. Errors from either step are logged and shown, not rethrown.
        /// </summary>
        private async Task RunSecondaryListingCleanupAsync(int accountIndex)
        {
            RelistEngine engine = _engines[accountIndex];
            try
            {
                SecondaryListingCleanupPreview preview =
                    await engine.PrepareSecondaryListingCleanupAsync(
                        CancellationToken.None);
                // An empty preview means each server has only its main listing, so nothing is
                // deleted.
                if (preview.Entries.Count == 0)
                {
                    MessageBox.Show(
                        this,
                        "정리할 추가 글이 없습니다.\r\n각 서버의 대표 글 1개만 확인되었습니다.",
                        "추가 글 정리",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Lists at most 12 distinct server names, compared ordinally, for the confirmation
                // text.
                List<string> sampleServers = preview.Entries
                    .Select(entry => entry.Server)
                    .Distinct(StringComparer.Ordinal)
                    .Take(12)
                    .ToList();
                string summary = string.Join(", ", sampleServers);
                // The suffix count is the entry count minus the number of listed servers. Example:
                // 20 entries with 12 servers listed gives a suffix of 8.
                if (preview.Entries.Count > sampleServers.Count)
                {
                    summary += " 외 " +
                        (preview.Entries.Count - sampleServers.Count) + "개";
                }

                string question =
                    "서버당 두 번째 글 " + preview.Entries.Count +
                    "개를 삭제합니다.\r\n대표 글 1개는 유지됩니다.\r\n\r\n대상 서버: " +
                    summary + "\r\n\r\n삭제 후에는 되돌릴 수 없습니다. 계속할까요?";
                // Any answer other than Yes is logged as a cancel, and nothing is deleted.
                if (MessageBox.Show(
                        this,
                        question,
                        "추가 글 정리 확인",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    AppendAccountLog(
                        accountIndex,
                        "추가 글 정리를 취소했습니다.");
                    return;
                }

                // Only the entries from the preview are deleted, with no cancellation token.
                // Per-entry failures come back in FailedEntries instead of as an exception.
                SecondaryListingCleanupResult result =
                    await engine.DeleteSecondaryListingsAsync(
                        preview.Entries,
                        CancellationToken.None);
                AppendAccountLog(
                    accountIndex,
                    "2개 모드 추가 글 정리 완료: 삭제 " +
                    result.DeletedCount + "개 / 실패 " +
                    result.FailedEntries.Count + "개");
                // When any entry failed, a warning is shown that points to the log; otherwise an
                // information box reports the count deleted.
                if (result.FailedEntries.Count > 0)
                {
                    MessageBox.Show(
                        this,
                        "추가 글 정리를 마쳤습니다.\r\n삭제: " +
                        result.DeletedCount + "개\r\n확인이 필요한 글: " +
                        result.FailedEntries.Count +
                        "개\r\n\r\n처리기록에서 실패 사유를 확인해 주세요.",
                        "추가 글 정리",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(
                        this,
                        "서버별 추가 글 " + result.DeletedCount +
                        "개를 정리했습니다.\r\n각 서버의 대표 글 1개는 유지했습니다.",
                        "추가 글 정리",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception exception)
            {
                AppendAccountLog(
                    accountIndex,
                    "추가 글 정리 실패: " + exception.Message);
                MessageBox.Show(
                    this,
                    "추가 글 정리를 진행하지 못했습니다.\r\n" + exception.Message,
                    "추가 글 정리",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks, in order, that an image is stored, that the engine is idle and that it is logged
        /// in, then asks for confirmation with No as the default button. While the engine replaces
        /// the body and image of matching listings, the account's title button is disabled and
        /// relabelled.
        /// </summary>
        private async Task RunBodyImageReplacementAsync(int accountIndex)
        {
            // The check reads the store rather than the dialog, which is correct here because
            // settings are saved before this job runs.
            if (string.IsNullOrWhiteSpace(AccountImageStore.GetImagePath(accountIndex)))
            {
                MessageBox.Show(
                    this,
                    "먼저 이 계정의 [설정]에서 사용할 사진을 선택해 주세요.",
                    "사진 설정 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            RelistEngine engine = _engines[accountIndex];
            // Refused while the engine is running, replacing images or checking titles, so only
            // one job runs per engine.
            if (engine.IsRunning || engine.IsReplacingBodyImages ||
                engine.IsCheckingTitles)
            {
                MessageBox.Show(
                    this,
                    "내용·사진을 안전하게 변경하려면 이 계정의 실행 중인 작업을 먼저 중지해 주세요.",
                    "작업 실행 중",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!engine.IsReadyForAutoRelist)
            {
                MessageBox.Show(
                    this,
                    "브라우저 연결과 로그인이 확인된 뒤 내용·사진을 변경할 수 있습니다.",
                    "로그인 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(
                    this,
                    "계정 " + (accountIndex + 1) +
                    "에서 현재 설정한 게임·종류와 일치하는 재등록 가능 글의 기존 본문과 사진을 지우고 저장된 값으로 변경합니다.\r\n\r\n" +
                    "사진은 맨 위에 들어가며, 저장된 상품 내용이 있으면 사진 아래에 들어갑니다.\r\n" +
                    "각 글은 변경 후 1회 재등록되며 횟수에도 반영됩니다. 계속하시겠습니까?",
                    "내용·사진 변경",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // The dashboard's title button doubles as the job indicator.
            // RefreshRecoverySettingsButton in the finally block restores its text and enabled
            // state.
            Button actionButton = _dashboards[accountIndex].TitleButton;
            actionButton.Enabled = false;
            actionButton.Text = "내용·사진 변경 중";
            try
            {
                // The task is started before RefreshRunButtons, so the run buttons can already see
                // the engine's busy state while the task is awaited.
                Task replacement = engine.ReplaceAllBodyImagesAsync();
                RefreshRunButtons();
                await replacement;
            }
            catch (OperationCanceledException)
            {
                AppendAccountLog(accountIndex,
                    "내용·사진 변경을 중지했습니다.");
            }
            catch (Exception exception)
            {
                AppendAccountLog(accountIndex,
                    "내용·사진 변경 오류: " + exception.Message);
                MessageBox.Show(this,
                    "내용·사진 변경을 완료하지 못했습니다.\r\n" + exception.Message,
                    "내용·사진 변경 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                RefreshRecoverySettingsButton(accountIndex);
                RefreshRunButtons();
            }
        }

        /// <summary>
        /// Same flow as the body image replacement, but it needs both a saved title and a saved
        /// character name. The engine updates only the listings whose title or character name
        /// differ.
        /// </summary>
        private async Task RunTitleAndCharacterCheckAsync(int accountIndex)
        {
            if (string.IsNullOrWhiteSpace(
                AccountTitleStore.GetTitle(accountIndex)))
            {
                MessageBox.Show(
                    this,
                    "먼저 이 계정의 [설정]에서 제목을 저장해 주세요.",
                    "제목 설정 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(
                AccountCharacterStore.GetCharacterName(accountIndex)))
            {
                MessageBox.Show(
                    this,
                    "먼저 이 계정의 [설정]에서 판매자 캐릭터명을 저장해 주세요.",
                    "캐릭터명 설정 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Refused while this engine is running, replacing images or checking titles, the same
            // busy test the other two jobs use.
            RelistEngine engine = _engines[accountIndex];
            if (engine.IsRunning || engine.IsReplacingBodyImages ||
                engine.IsCheckingTitles)
            {
                MessageBox.Show(
                    this,
                    "이 계정의 실행 중인 작업을 먼저 중지해 주세요.",
                    "작업 실행 중",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            if (!engine.IsReadyForAutoRelist)
            {
                MessageBox.Show(
                    this,
                    "브라우저 연결과 로그인이 확인된 뒤 제목·캐릭터명을 변경할 수 있습니다.",
                    "로그인 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // No is the default button, so pressing Enter does not start the job.
            if (MessageBox.Show(
                    this,
                    "계정 " + (accountIndex + 1) +
                    "에서 현재 설정한 게임·종류와 일치하는 재등록 가능 글을 확인하고 제목과 캐릭터명이 다른 글은 저장된 값으로 변경합니다.\r\n\r\n" +
                    "변경되는 글은 1회 재등록되며 횟수에도 반영됩니다. 계속하시겠습니까?",
                    "제목·캐릭터명 변경",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // Reuses the title button as the busy indicator; the finally block restores it.
            Button actionButton = _dashboards[accountIndex].TitleButton;
            actionButton.Enabled = false;
            actionButton.Text = "제목 변경 중";
            try
            {
                // Started before RefreshRunButtons, so the busy state is shown while the task is
                // awaited.
                Task task = engine.CheckAndUpdateTitlesAsync();
                RefreshRunButtons();
                await task;
            }
            catch (OperationCanceledException)
            {
                AppendAccountLog(accountIndex,
                    "제목·캐릭터명 변경을 중지했습니다.");
            }
            catch (Exception exception)
            {
                AppendAccountLog(accountIndex,
                    "제목·캐릭터명 변경 오류: " + exception.Message);
                MessageBox.Show(
                    this,
                    "제목·캐릭터명 변경을 완료하지 못했습니다.\r\n" +
                    exception.Message,
                    "제목·캐릭터명 변경 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                RefreshRecoverySettingsButton(accountIndex);
                RefreshRunButtons();
            }
        }

        /// <summary>
        /// Applies image, content, title and character name in one pass, so the confirmation says
        /// each listing is relisted only once. Image, title and character name are required.
        /// Content may be empty.
        /// </summary>
        private async Task RunAllProductDetailsReplacementAsync(int accountIndex)
        {
            string imagePath = AccountImageStore.GetImagePath(accountIndex);
            string title = AccountTitleStore.GetTitle(accountIndex);
            string characterName = AccountCharacterStore.GetCharacterName(accountIndex);
            if (string.IsNullOrWhiteSpace(imagePath) ||
                string.IsNullOrWhiteSpace(title) ||
                string.IsNullOrWhiteSpace(characterName))
            {
                // 상품 내용은 선택 입력이라 필수 설정 안내에서 사진·제목·캐릭터명만 요구한다.
                MessageBox.Show(
                    this,
                    "먼저 이 계정의 [설정]에서 사진·제목·판매자 캐릭터명을 입력해 주세요. 상품 내용은 비워도 됩니다.",
                    "전체 상품정보 설정 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Same busy and login checks as the other two jobs, each ending with an information
            // box.
            RelistEngine engine = _engines[accountIndex];
            if (engine.IsRunning || engine.IsReplacingBodyImages ||
                engine.IsCheckingTitles)
            {
                MessageBox.Show(
                    this,
                    "모든 상품정보를 안전하게 변경하려면 이 계정의 실행 중인 작업을 먼저 중지해 주세요.",
                    "작업 실행 중",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            if (!engine.IsReadyForAutoRelist)
            {
                MessageBox.Show(
                    this,
                    "브라우저 연결과 로그인이 확인된 뒤 모두 변경할 수 있습니다.",
                    "로그인 필요",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(
                    this,
                    "계정 " + (accountIndex + 1) +
                    "에서 현재 설정한 게임·종류와 일치하는 재등록 가능 글의 사진·상품 내용·제목·캐릭터명을 저장된 값으로 변경합니다.\r\n\r\n" +
                    "사진은 맨 위에 들어가며, 상품 내용이 있으면 그 아래에 들어갑니다.\r\n" +
                    "모든 값을 한 번에 적용하므로 각 글은 1회만 재등록됩니다. 계속하시겠습니까?",
                    "모두 변경",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            Button actionButton = _dashboards[accountIndex].TitleButton;
            actionButton.Enabled = false;
            actionButton.Text = "모두 변경 중";
            try
            {
                // The task starts before the run buttons refresh, so they show this engine as busy
                // while it is awaited.
                Task task = engine.ReplaceAllProductDetailsAsync();
                RefreshRunButtons();
                await task;
            }
            catch (OperationCanceledException)
            {
                AppendAccountLog(accountIndex, "모두 변경을 중지했습니다.");
            }
            catch (Exception exception)
            {
                AppendAccountLog(accountIndex,
                    "모두 변경 오류: " + exception.Message);
                MessageBox.Show(
                    this,
                    "모두 변경을 완료하지 못했습니다.\r\n" + exception.Message,
                    "모두 변경 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                RefreshRecoverySettingsButton(accountIndex);
                RefreshRunButtons();
            }
        }

        /// <summary>
        /// Rebuilds the settings button from the stored values: style from whether the required
        /// settings exist, a fixed label, an enabled state from this engine's jobs and this
        /// account's start preparation, and an accessible description that sums up the settings.
        /// </summary>
        private void RefreshRecoverySettingsButton(int accountIndex)
        {
            string currentTitle = AccountTitleStore.GetTitle(accountIndex);
            string currentCharacterName = AccountCharacterStore.GetCharacterName(accountIndex);
            string currentProductContent = AccountProductContentStore.GetContent(accountIndex);
            string currentImagePath = AccountImageStore.GetImagePath(accountIndex);
            int currentHourlyTarget = AccountHourlyTargetStore.GetTarget(accountIndex);
            int currentServerTargetCount = AccountHourlyTargetStore.GetServerTargets(accountIndex).Count;
            int currentListingsPerServer = AccountListingsPerServerStore.GetCount(accountIndex);
            bool currentVpnEnabled = AccountVpnSettingsStore.GetEnabled(accountIndex);
            string currentVpnProvider = AccountVpnProviderSettingsStore.GetProvider(accountIndex);
            Button settingsButton = _dashboards[accountIndex].TitleButton;
            // Product content is not part of the required set; an empty body falls back to the
            // existing listing body.
            bool hasRequiredSettings = !string.IsNullOrWhiteSpace(currentTitle) &&
                !string.IsNullOrWhiteSpace(currentCharacterName) &&
                !string.IsNullOrWhiteSpace(currentImagePath);
            ApplySettingButtonStyle(settingsButton, accountIndex, hasRequiredSettings);
            settingsButton.Text = "설정";
            settingsButton.TextAlign = ContentAlignment.MiddleCenter;
            // Disabled during image replacement, a title check or this account's start
            // preparation. IsRunning is not checked, so the button stays usable while the engine
            // runs.
            settingsButton.Enabled = !_engines[accountIndex].IsReplacingBodyImages &&
                !_engines[accountIndex].IsCheckingTitles &&
                !_accountStartPreparationInProgress[accountIndex];
            // With the required settings present, the description lists each setting. Otherwise it
            // tells the user what the button configures. The VPN part depends on IsNord: it says
            // the chosen server is kept for Nord and that the least-loaded server is picked for
            // other providers.
            settingsButton.AccessibleDescription = hasRequiredSettings
                ? "사진: " + Path.GetFileName(currentImagePath) +
                  " / 제목: " + currentTitle +
                  " / 캐릭터명: " + currentCharacterName +
                  " / 내용: " + (currentProductContent.Length > 0 ? "설정됨" : "기존 본문 사용") +
                  " / 서버당 기본 " + currentHourlyTarget + "회" +
                  " / 서버당 글 " + currentListingsPerServer + "개" +
                  " / 개별 " + currentServerTargetCount + "개" +
                  " / VPN " + (currentVpnEnabled
                      ? VpnProviderSettings.DisplayName(currentVpnProvider) +
                          (VpnProviderSettings.IsNord(currentVpnProvider)
                              ? " 사용 · 선택한 서버 유지"
                              : " 사용 · 최저 부하 자동 선택")
                      : "사용 안 함")
                : "클릭하여 사진·제목·판매자 캐릭터명·상품 내용·서버별 시간 처리 횟수·서버당 글 수·VPN 사용 여부를 설정합니다.";
        }
    }
}
