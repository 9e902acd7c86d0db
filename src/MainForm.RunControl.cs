/*
 * Starts and stops per-account auto relisting and keeps the run buttons in step with engine and
 * preparation state. TryStartAccountAutoRelistAsync checks the form-wide flags, then claims a
 * per-account preparation slot under _accountStartPreparationLock: a generation number, a
 * cancellation source and an in-progress flag. It then compares the official server catalog with
 * the account's current listings, asks the user what to do, may register missing servers, and
 * finally calls engine.Start. After every await and modal dialog it re-checks that the preparation
 * is still current and the marketplace scope is unchanged. RefreshRunButtons rebuilds every button
 * state from those flags, and WndProc pauses UI updates while the window is moved or resized.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only after engine.Start() succeeds on one of the start branches.
        /// fromAllAccountsStart must match _allAccountsStartInProgress. When
        /// deferInteractivePrompts is set, DeferAccountStartForUserInteraction gets the first
        /// chance at each prompt, and if it returns true the method returns false without showing a
        /// dialog.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryStartAccountAutoRelistAsync(int accountIndex, bool showStartedMessage = true, bool fromAllAccountsStart = false, bool deferInteractivePrompts = false, System.Collections.Generic.ICollection<int> deferredAccountIndexes = null)
        {
            // These checks run once without the lock so a plainly refused call never creates a
            // cancellation source. A single-account start is refused while an all-accounts start
            // runs, and a preparation on any account blocks every new start.
            if (!IsAccountAllowed(accountIndex) || accountIndex < 0 || accountIndex >= _engines.Length
                || _allAccountsStopInProgress
                || (_allAccountsStartInProgress && !fromAllAccountsStart)
                || (fromAllAccountsStart && !_allAccountsStartInProgress)
                || IsAnyAccountStartPreparationInProgress()) return false;
            var engine = _engines[accountIndex];
            // The same log message covers not ready, already running, replacing body images and
            // checking titles.
            if (engine == null || !engine.IsReadyForAutoRelist || engine.IsRunning || engine.IsReplacingBodyImages || engine.IsCheckingTitles)
            {
                AppendAccountLog(accountIndex, "브라우저 연결과 로그인이 모두 확인된 뒤 자동재등록을 시작할 수 있습니다.");
                RefreshRunButtons();
                return false;
            }

            // The source is created before the lock so it can be stored in the slot in the same
            // locked step that claims it. The refusal path below disposes it.
            var preparationCancellation = new CancellationTokenSource();
            int preparationGeneration;
            lock (_accountStartPreparationLock)
            {
                // The same checks are repeated under the lock because the flags may have changed
                // since the unlocked check. The Any over _accountStartPreparationInProgress means
                // at most one account can be preparing at a time, form-wide.
                if (_allAccountsStopInProgress
                    || (_allAccountsStartInProgress && !fromAllAccountsStart)
                    || (fromAllAccountsStart && !_allAccountsStartInProgress)
                    || System.Linq.Enumerable.Any(_accountStartPreparationInProgress, value => value))
                {
                    preparationCancellation.Dispose();
                    return false;
                }
                // Each account's generation goes up on every claim. This value and the source are
                // passed to EnsureAccountStartPreparationCurrent at every checkpoint below.
                preparationGeneration = ++_accountStartPreparationGeneration[accountIndex];
                _accountStartPreparationCancellation[accountIndex] = preparationCancellation;
                _accountStartPreparationInProgress[accountIndex] = true;
            }
            // The token is taken once here. Its source is disposed only in the finally block,
            // after the slot has been released.
            var preparationToken = preparationCancellation.Token;
            RefreshRunButtons();
            // Set only after BeginStartPreparationPlan returns without throwing, so finally calls
            // EndStartPreparationPlan only for a plan that actually began.
            bool enginePreparationPlanStarted = false;
            try
            {
                engine.BeginStartPreparationPlan();
                enginePreparationPlanStarted = true;
                EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                var scope = engine.GetMarketplaceScopeSnapshot();
                // The scope key is captured before any await. Each EnsureMarketplaceScopeUnchanged
                // call compares the engine's current scope against it, so a game or category
                // change during preparation is caught before any start or registration.
                string expectedScopeKey = AccountMarketplaceScopeStore.BuildKey(scope);
                // Without a game code there is no catalog to load, so the start stops here.
                if (string.IsNullOrWhiteSpace(scope.GameCode))
                {
                    if (DeferAccountStartForUserInteraction(accountIndex, deferInteractivePrompts, deferredAccountIndexes, "게임 설정 확인")) return false;
                    MessageBox.Show(this, "계정 " + (accountIndex + 1).ToString() + " 설정에서 게임을 검색 목록으로 다시 선택해 주세요.\r\n서버코드가 확인된 게임만 미등록 서버를 안전하게 대조할 수 있습니다.", "게임 설정 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                AppendAccountLog(accountIndex, "시작 전 공식 서버 목록과 현재 판매 글을 대조합니다.");
                System.Collections.Generic.List<MarketplaceServerOption> catalogServers;
                try
                {
                    var catalogTask = MarketplaceGameCatalog.LoadServersAsync(scope.GameCode);
                    // Races the catalog load against a 20 second delay tied to the token. If the
                    // token is cancelled, the delay finishes first and
                    // ThrowIfCancellationRequested throws. If the delay simply elapses, a
                    // TimeoutException is raised. The catalog task itself is not cancelled and is
                    // left running.
                    var completed = await System.Threading.Tasks.Task.WhenAny(catalogTask, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(20), preparationToken));
                    preparationToken.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(completed, catalogTask)) throw new TimeoutException("공식 서버 목록 응답 시간이 초과되었습니다.");
                    catalogServers = await catalogTask;
                    EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                    EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                }
                catch (Exception listError) when (!(listError is OperationCanceledException))
                {
                    AppendAccountLog(accountIndex, "공식 서버 목록 확인 실패: " + listError.Message);
                    if (DeferAccountStartForUserInteraction(accountIndex, deferInteractivePrompts, deferredAccountIndexes, "서버 목록 확인 실패")) return false;
                    MessageBox.Show(this, "공식 서버 목록을 불러오지 못해 미등록 서버를 안전하게 판단할 수 없습니다.\r\n\r\n" + listError.Message + "\r\n\r\n잠시 후 다시 시작해 주세요.", "서버 목록 확인 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // A null catalog is handled the same way as an empty one: nothing can be compared,
                // so no new registration is attempted.
                if (catalogServers == null || catalogServers.Count == 0)
                {
                    if (DeferAccountStartForUserInteraction(accountIndex, deferInteractivePrompts, deferredAccountIndexes, "서버 목록 없음")) return false;
                    MessageBox.Show(this, "선택한 게임의 서버 목록이 비어 있어 신규 등록을 진행하지 않습니다.\r\n게임 설정을 다시 확인해 주세요.", "서버 목록 없음", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Inspects the current listings against the catalog. The result drives the
                // branches below: unmatched listings, missing servers, runnable listings and
                // unverified submissions.
                var preflight = await engine.InspectMarketplaceServersForStartAsync(catalogServers, preparationToken);
                EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                // The deferral check comes before the blocking check and the dialogs, so an
                // all-accounts start can set this account aside instead of waiting for the user.
                if (RequiresInteractiveStartResolution(preflight)
                    && DeferAccountStartForUserInteraction(accountIndex, deferInteractivePrompts, deferredAccountIndexes, "미등록 서버 또는 확인 필요 항목")) return false;
                if (BlockForSubmittedUnverifiedRegistrations(accountIndex, engine, preflight)) return false;
                // Listings that can't be matched to the catalog exclude new registration entirely.
                // Only the first 8 names are shown; for example, 11 unmatched listings show 8
                // names followed by " 외 3개". No is the default button.
                if (preflight.UnmatchedCurrentServers.Count > 0)
                {
                    string unmatchedText = string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(preflight.UnmatchedCurrentServers, 8)));
                    string unmatchedTail = preflight.UnmatchedCurrentServers.Count > 8 ? " 외 " + (preflight.UnmatchedCurrentServers.Count - 8).ToString() + "개" : "";
                    bool startExistingAfterUnmatched = MessageBox.Show(this,
                        "공식 서버 목록과 정확히 대조되지 않는 기존 글이 있습니다.\r\n"
                        + unmatchedText
                        + unmatchedTail
                        + "\r\n\r\n중복 등록을 막기 위해 새 서버 등록은 진행하지 않습니다.\r\n기존 글만 자동재등록하시겠습니까?",
                        "서버 대조 확인 필요",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                    // Choosing Yes when there are no runnable listings returns false without
                    // logging.
                    if (startExistingAfterUnmatched && preflight.HasRunnableListings)
                    {
                        EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                        EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                        if (!engine.Start()) return false;
                        if (showStartedMessage) AppendAccountLog(accountIndex, "확인된 기존 글만 자동재등록을 시작했습니다.");
                        return true;
                    }
                    return false;
                }
                // Nothing is missing, so the start needs only existing listings or recovery
                // backups.
                if (preflight.MissingServers.Count == 0)
                {
                    if (!preflight.HasRunnableListings)
                    {
                        AppendAccountLog(accountIndex, "현재 자동재등록하거나 복구할 판매 글이 없습니다.");
                        return false;
                    }
                    EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                    EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                    if (!engine.Start()) return false;
                    if (showStartedMessage) AppendAccountLog(accountIndex, "모든 서버가 현재 글 또는 복구 백업으로 확인되어 자동재등록을 시작했습니다.");
                    return true;
                }

                using (var selectionDialog = new MissingServerSelectionDialog(accountIndex, scope, catalogServers.Count, preflight, _darkTheme))
                {
                    // Closing the dialog without OK is treated the same as choosing its Cancel
                    // action.
                    if (selectionDialog.ShowDialog(this) != DialogResult.OK || selectionDialog.SelectionAction == MissingServerSelectionAction.Cancel)
                    {
                        AppendAccountLog(accountIndex, "미등록 서버 선택을 취소했습니다.");
                        return false;
                    }
                    // Checked again because the modal dialog can stay open for any length of time.
                    EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                    EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                    if (selectionDialog.SelectionAction == MissingServerSelectionAction.StartExistingOnly)
                    {
                        if (!preflight.HasRunnableListings)
                        {
                            AppendAccountLog(accountIndex, "기존 글과 복구 백업이 없어 자동재등록을 시작하지 않았습니다.");
                            return false;
                        }
                        EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                        EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                        if (!engine.Start()) return false;
                        if (showStartedMessage) AppendAccountLog(accountIndex, "신규 등록 없이 기존 글만 자동재등록을 시작했습니다.");
                        return true;
                    }

                    var selectedServers = selectionDialog.SelectedServers;
                    // An empty selection returns false silently. Later code reads
                    // selectedServers[0], which relies on this guard.
                    if (selectedServers == null || selectedServers.Count == 0) return false;
                    var firstServer = selectedServers[0];
                    // Uses the first selected server whose trimmed Unit is not blank, with null
                    // servers or units treated as blank, and falls back to "1". For example, units
                    // null, " ", " 만 " give "만".
                    string defaultMoneyUnit = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.Select(selectedServers, server => (server?.Unit ?? "").Trim()),
                        unit => unit.Length > 0) ?? "1";
                    // The reference chosen in the dialog is resolved to a template. The code then
                    // works on the object returned by Clone(). If that template is unusable after
                    // Normalize, it is dropped so the fallback path runs.
                    var referenceTemplate = await engine.ResolveMarketplaceReferenceTemplateAsync(selectionDialog.SelectedReference, preparationToken);
                    EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                    EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                    if (referenceTemplate != null)
                    {
                        referenceTemplate = referenceTemplate.Clone();
                        referenceTemplate.Normalize();
                        if (!referenceTemplate.IsUsable()) referenceTemplate = null;
                    }
                    ListingTemplate fallbackTemplate = null;
                    string fallbackTitle;
                    if (referenceTemplate == null)
                    {
                        // The fallback template is built only when no usable reference template
                        // exists. It uses the account's saved sale terms, the scope's trade
                        // category and the default unit.
                        fallbackTemplate = AccountRegistrationSaleTermsStore.CreateTemplate(AccountRegistrationSaleTermsStore.Load(accountIndex), scope.TradeCategory, defaultMoneyUnit, out fallbackTitle);
                    }
                    // The dialog is prefilled from the account's stored title, character name,
                    // content and image, so confirming it without edits saves the same values
                    // back.
                    using (var productSettingsDialog = new ProductRegistrationSettingsDialog(
                        accountIndex,
                        scope,
                        selectedServers.Count,
                        referenceTemplate,
                        fallbackTemplate,
                        defaultMoneyUnit,
                        AccountTitleStore.GetTitle(accountIndex),
                        AccountCharacterStore.GetCharacterName(accountIndex),
                        AccountProductContentStore.GetContent(accountIndex),
                        AccountImageStore.GetImagePath(accountIndex),
                        _darkTheme))
                    {
                        if (productSettingsDialog.ShowDialog(this) != DialogResult.OK)
                        {
                            AppendAccountLog(accountIndex, "미등록 서버의 신규 상품정보 확인을 취소했습니다.");
                            return false;
                        }
                        // Writes each store in turn. If any write throws, the start is aborted,
                        // and stores written before the failure keep their new values. A blank
                        // image path deletes the stored image.
                        try
                        {
                            if (string.IsNullOrWhiteSpace(productSettingsDialog.ImagePath)) AccountImageStore.DeleteImage(accountIndex);
                            else AccountImageStore.SaveImage(accountIndex, productSettingsDialog.ImagePath);
                            AccountTitleStore.SaveTitle(accountIndex, productSettingsDialog.ProductTitle);
                            AccountCharacterStore.Save(accountIndex, productSettingsDialog.CharacterName);
                            AccountProductContentStore.Save(accountIndex, productSettingsDialog.ProductContent);
                            AccountRegistrationSaleTermsStore.Save(accountIndex, productSettingsDialog.RegistrationSaleTerms);
                            engine.NotifyRecoveryRegistrationSettingsChanged();
                            RefreshRecoverySettingsButton(accountIndex);
                            AppendAccountLog(accountIndex, "신규 등록에 사용할 사진·제목·판매자 캐릭터명·상품 내용·판매 조건을 확인했습니다.");
                        }
                        catch (Exception settingsError)
                        {
                            MessageBox.Show(this, "신규 등록 상품정보를 저장하지 못했습니다.\r\n" + settingsError.Message, "상품정보 저장 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                        // Content is read back from the store after saving, so the template gets
                        // the stored form rather than the raw dialog text.
                        string startupContent = AccountProductContentStore.GetContent(accountIndex);
                        // With no reference template, a minimal one is built from the first
                        // selected server. GamemoneyUnit uses defaultMoneyUnit only when the
                        // category normalizes to "money"; otherwise it is "1".
                        if (referenceTemplate == null)
                        {
                            referenceTemplate = new ListingTemplate
                            {
                                ServerCode = firstServer.EffectiveServerCode,
                                ServerText = firstServer.SubmissionServerText,
                                GamemoneyUnit = string.Equals(MarketplaceTradeCategory.Normalize(scope.TradeCategory), "money", StringComparison.Ordinal)
                                    && !string.IsNullOrWhiteSpace(defaultMoneyUnit) ? defaultMoneyUnit : "1",
                                UserText = AccountProductContentStore.ToHtml(startupContent)
                            };
                        }
                        // Whatever the template's origin, the source item is cleared, the date is
                        // stamped as yyyyMMdd, and the game, game name and goods fields are
                        // overwritten from the captured scope. This keeps a reference listing from
                        // another scope from leaking into new registrations.
                        referenceTemplate.SourceItemId = "";
                        referenceTemplate.CapturedDate = DateTime.Now.ToString("yyyyMMdd");
                        referenceTemplate.GameCode = AccountMarketplaceScopeStore.NormalizeGameCode(scope.GameCode);
                        referenceTemplate.GameText = AccountMarketplaceScopeStore.NormalizeGameName(scope.GameName);
                        referenceTemplate.UserGoods = MarketplaceTradeCategory.Normalize(scope.TradeCategory);
                        RelistEngine.ApplyAccountProductTitle(referenceTemplate, productSettingsDialog.ProductTitle);
                        RelistEngine.ApplyAccountCharacterName(referenceTemplate, productSettingsDialog.CharacterName);
                        RelistEngine.ApplyAccountProductContent(referenceTemplate, startupContent);
                        productSettingsDialog.ApplySaleTerms(referenceTemplate);
                        referenceTemplate.Normalize();
                        // The money quantity unit must normalize and the registration values must
                        // validate. Otherwise the user is sent back to fix the sale terms.
                        if (!RelistEngine.NormalizeMarketplaceMoneyQuantityUnit(referenceTemplate) || !RelistEngine.HasValidRegistrationValues(referenceTemplate))
                        {
                            MessageBox.Show(this, "판매방식·수량·가격을 다시 확인해 주세요.", "판매 조건 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                        EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                        // A second inspection runs right before registering, because servers may
                        // have been filled while the dialogs were open.
                        var finalPreflight = await engine.InspectMarketplaceServersForStartAsync(catalogServers, preparationToken);
                        EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                        EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                        // This re-check also catches unverified submissions that appeared after
                        // the first inspection.
                        if (BlockForSubmittedUnverifiedRegistrations(accountIndex, engine, finalPreflight)) return false;
                        if (finalPreflight.UnmatchedCurrentServers.Count > 0)
                        {
                            MessageBox.Show(this, "등록 직전 재확인에서 게임·종류·서버를 정확히 식별할 수 없는 글이 발견되었습니다.\r\n중복 등록을 막기 위해 선택 서버 등록을 시작하지 않습니다.", "등록 직전 확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        // The selection is intersected with the servers still missing, by ordinal
                        // CatalogKey. For example, selecting A, B and C when only B is still
                        // missing registers only B.
                        var stillMissingKeys = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(finalPreflight.MissingServers, option => option.CatalogKey), StringComparer.Ordinal);
                        selectedServers = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(selectedServers, server => stillMissingKeys.Contains(server.CatalogKey)));
                        // If every selected server is now filled, the method falls back to a plain
                        // start on the existing listings. The scope and currency checks just made
                        // at the second inspection cover this start.
                        if (selectedServers.Count == 0)
                        {
                            if (!finalPreflight.HasRunnableListings)
                            {
                                AppendAccountLog(accountIndex, "등록 직전 재확인 결과 선택 서버가 이미 채워졌지만 실행할 글은 없습니다.");
                                return false;
                            }
                            if (!engine.Start()) return false;
                            if (showStartedMessage) AppendAccountLog(accountIndex, "선택 서버가 이미 등록된 것을 확인하고 기존 글 자동재등록을 시작했습니다.");
                            return true;
                        }
                        AppendAccountLog(accountIndex, "선택한 " + selectedServers.Count.ToString() + "개 미등록 서버의 상품등록을 시작합니다.");
                        var registrationResult = await engine.RegisterSelectedMarketplaceServersAsync(selectedServers, referenceTemplate, preparationToken);
                        // Checked before the currency checks, so a submission whose outcome is
                        // unknown is always reported and blocked, even if the preparation was
                        // cancelled meanwhile. The dialog is skipped while the form is closing or
                        // disposed.
                        if (registrationResult.HasSubmittedUnverified)
                        {
                            string unverifiedText = string.Join(", ", registrationResult.SubmittedUnverifiedServers.ToArray());
                            AppendAccountLog(accountIndex, "상품등록 요청 후 완료 여부를 확정하지 못해 같은 서버의 재등록을 차단했습니다: " + unverifiedText);
                            if (!_closeInProgress && !IsDisposed && !Disposing)
                                MessageBox.Show(this, "상품등록 요청은 전송됐지만 완료 여부를 확정하지 못했습니다.\r\n\r\n확인 필요 서버: " + unverifiedText + "\r\n\r\n중복 등록을 막기 위해 같은 서버의 신규 등록과 자동재등록 시작을 차단했습니다.\r\n판매목록에서 해당 서버의 글을 직접 확인한 뒤 다시 시작해 주세요." + (string.IsNullOrWhiteSpace(registrationResult.ErrorMessage) ? "" : "\r\n\r\n" + registrationResult.ErrorMessage), "상품등록 여부 직접 확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                        EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                        // Any failed server prevents the start. The dialog reports how many
                        // servers registered and lists the failed ones, or "미확인" when that list is
                        // empty.
                        if (!registrationResult.Success)
                        {
                            string failedText = registrationResult.FailedServers.Count > 0 ? string.Join(", ", registrationResult.FailedServers.ToArray()) : "미확인";
                            MessageBox.Show(this, "선택 서버 등록을 모두 완료하지 못해 자동재등록을 시작하지 않았습니다.\r\n\r\n등록 완료: " + registrationResult.RegisteredServers.Count + "개\r\n확인 필요: " + failedText + (string.IsNullOrWhiteSpace(registrationResult.ErrorMessage) ? "" : "\r\n\r\n" + registrationResult.ErrorMessage) + "\r\n\r\n다시 시작하면 남은 미등록 서버만 다시 표시됩니다.", "선택 서버 등록 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        EnsureAccountStartPreparationCurrent(accountIndex, preparationGeneration, preparationCancellation);
                        EnsureMarketplaceScopeUnchanged(engine, expectedScopeKey);
                        if (!engine.Start()) return false;
                        if (showStartedMessage) AppendAccountLog(accountIndex, registrationResult.RegisteredServers.Count.ToString() + "개 서버 등록을 마치고 자동재등록을 시작했습니다.");
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged only while the form is still alive. No dialog is shown.
                if (!_closeInProgress && !IsDisposed) AppendAccountLog(accountIndex, "자동재등록 시작 준비를 취소했습니다.");
                return false;
            }
            catch (Exception error)
            {
                AppendAccountLog(accountIndex, "자동재등록 시작 준비 오류: " + error.Message);
                // Unexpected errors are logged first, then deferred if possible. Only otherwise is
                // a dialog shown, and not while the form is closing or disposed.
                if (DeferAccountStartForUserInteraction(accountIndex, deferInteractivePrompts, deferredAccountIndexes, "시작 준비 오류")) return false;
                if (!_closeInProgress && !IsDisposed && !Disposing)
                    MessageBox.Show(this, "자동재등록 시작 준비를 완료하지 못했습니다.\r\n" + error.Message, "시작 준비 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                if (enginePreparationPlanStarted)
                {
                    engine.EndStartPreparationPlan();
                }
                lock (_accountStartPreparationLock)
                {
                    // The slot is cleared only if it still holds this call's source, so a slot
                    // that another preparation has taken over is left intact.
                    if (ReferenceEquals(_accountStartPreparationCancellation[accountIndex], preparationCancellation))
                    {
                        _accountStartPreparationCancellation[accountIndex] = null;
                        _accountStartPreparationInProgress[accountIndex] = false;
                    }
                }
                // The source is disposed only after it has been removed from the slot under the
                // lock.
                preparationCancellation.Dispose();
                if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
            }
        }

        /// <summary>
        /// Stops the dashboard's visible account. The stop button is disabled while stopping. Any
        /// pending start preparation is cancelled before awaiting the engine's stop, and the
        /// buttons are recomputed in finally, which re-enables the stop button as state allows.
        /// </summary>
        private async System.Threading.Tasks.Task StopVisibleAccountAutoRelistAsync()
        {
            int accountIndex = _visibleAccountDashboardIndex;
            if (!IsAccountAllowed(accountIndex) || accountIndex < 0 || accountIndex >= _engines.Length || _engines[accountIndex] == null) return;
            _selectedAccountStopButton.Enabled = false;
            try
            {
                CancelAccountStartPreparation(accountIndex);
                await _engines[accountIndex].StopAsync();
            }
            finally
            {
                if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
            }
        }

        private void RefreshSelectedAccountActionButtons()
        {
            if (_selectedAccountStartButton == null || _selectedAccountStopButton == null) return;
            // The visible index is clamped into the engine range. For example, with 3 engines, 5
            // becomes 2 and -1 becomes 0.
            int index = Math.Max(0, Math.Min(_engines.Length - 1, _visibleAccountDashboardIndex));
            bool allowed = IsAccountAllowed(index);
            var engine = _engines[index];
            bool anyPreparationInProgress = IsAnyAccountStartPreparationInProgress();
            // This value and autoRelistInProgress are computed from identical conditions. Start
            // needs both to be false, while stop needs autoRelistInProgress to be true.
            bool preparationInProgress = engine != null
                && (engine.IsRunning
                    || engine.IsReplacingBodyImages
                    || engine.IsCheckingTitles
                    || _accountStartPreparationInProgress[index]);
            bool autoRelistInProgress = engine != null
                && (engine.IsRunning
                    || engine.IsReplacingBodyImages
                    || engine.IsCheckingTitles
                    || _accountStartPreparationInProgress[index]);
            bool readyToStart = engine != null && engine.IsReadyForAutoRelist;

            _selectedAccountStartButton.Text = "계정" + (index + 1).ToString() + " 자동재등록 시작";
            _selectedAccountStopButton.Text = "계정" + (index + 1).ToString() + " 자동재등록 중지";
            // Start also requires that no preparation runs on any account and that no all-accounts
            // start or stop is underway, which matches the checks in
            // TryStartAccountAutoRelistAsync.
            _selectedAccountStartButton.Enabled = allowed && readyToStart && !preparationInProgress
                && !anyPreparationInProgress
                && !_allAccountsStartInProgress && !_allAccountsStopInProgress;
            _selectedAccountStopButton.Enabled = allowed && autoRelistInProgress && !_allAccountsStopInProgress;
            SetToolTip(_selectedAccountStartButton, readyToStart
                ? "현재 선택한 계정의 자동재등록을 시작합니다."
                : "브라우저 연결과 로그인이 모두 확인되면 시작할 수 있습니다.");
            SetToolTip(_selectedAccountStopButton, "현재 선택한 계정의 자동재등록을 중지합니다.");
        }

        /// <summary>
        /// Rebuilds every dashboard's buttons and the global start and stop buttons from engine
        /// flags and preparation flags. It also refreshes the cached _lastReadyForRelist values,
        /// then updates the selected-account pair at the end.
        /// </summary>
        private void RefreshRunButtons()
        {
            bool running = false;
            bool canStart = false;
            // Here an all-accounts start or stop counts as a preparation too, which disables
            // per-account start, title and navigation controls while either runs.
            bool anyPreparationInProgress = IsAnyAccountStartPreparationInProgress()
                || _allAccountsStartInProgress
                || _allAccountsStopInProgress;
            for (int index = 0; index < _engines.Length; index++)
            {
                bool accountAllowed = IsAccountAllowed(index);
                bool engineRunning = _engines[index] != null && _engines[index].IsRunning;
                bool replacingImages = _engines[index] != null && _engines[index].IsReplacingBodyImages;
                bool checkingTitles = _engines[index] != null && _engines[index].IsCheckingTitles;
                bool autoRelistInProgress = engineRunning
                    || replacingImages
                    || checkingTitles
                    || _accountStartPreparationInProgress[index];
                bool readyToStart = _engines[index] != null && _engines[index].IsReadyForAutoRelist;
                _lastReadyForRelist[index] = readyToStart;
                running = running || autoRelistInProgress;
                // A connected browser alone is enough to enable the global stop button, even when
                // nothing is relisting. Because && binds tighter than ||, this is running OR
                // (engine present AND browser connected).
                running = running || _engines[index] != null && _engines[index].HasConnectedBrowser;
                // Operator precedence makes this canStart OR (allowed AND ready AND idle AND no
                // preparation). The global start button is therefore enabled if at least one
                // account could start.
                canStart = canStart || accountAllowed && readyToStart && !autoRelistInProgress && !anyPreparationInProgress;
                // The stop and immediate-run buttons are read without their own null checks, so
                // they are expected to exist whenever StartButton does.
                if (_dashboards[index].StartButton != null)
                {
                    _dashboards[index].StartButton.Enabled = accountAllowed && readyToStart && !autoRelistInProgress && !anyPreparationInProgress;
                    _dashboards[index].StopButton.Enabled = accountAllowed && !_allAccountsStopInProgress
                        && (engineRunning || replacingImages || checkingTitles || _accountStartPreparationInProgress[index]);
                    _dashboards[index].ImmediateRunButton.Enabled = accountAllowed && _engines[index] != null
                        && _engines[index].CanRequestImmediateRun;
                    if (_dashboards[index].TitleButton != null)
                    {
                        _dashboards[index].TitleButton.Enabled = accountAllowed && !replacingImages && !checkingTitles && !anyPreparationInProgress;
                    }
                    SetToolTip(_dashboards[index].StartButton, readyToStart
                        ? "이 계정의 자동재등록을 시작합니다."
                        : "브라우저 연결과 로그인이 모두 확인되면 시작할 수 있습니다.");
                    SetToolTip(_dashboards[index].ImmediateRunButton,
                        _dashboards[index].ImmediateRunButton.Enabled
                            ? "예약된 다음 회차를 지금 바로 실행합니다."
                            : "자동재등록이 실행 중이고 다음 회차를 기다릴 때 사용할 수 있습니다.");
                }
            }
            _startButton.Enabled = canStart;
            // The account settings button depends on the visible account, not on the account being
            // looped over.
            if (_accountSettingsNavigationButton != null) _accountSettingsNavigationButton.Enabled = !anyPreparationInProgress && IsAccountAllowed(_visibleAccountDashboardIndex);
            if (_backgroundModeCheckBox != null) _backgroundModeCheckBox.Enabled = !anyPreparationInProgress;
            if (_openBrowserButton != null) _openBrowserButton.Enabled = !anyPreparationInProgress && !_selectedAccountLoginInProgress && !_allAccountsLoginInProgress && !_closeInProgress;
            // Opening all browsers additionally needs at least two usable accounts.
            if (_openAllBrowsersButton != null) _openAllBrowsersButton.Enabled = !anyPreparationInProgress && MaximumUsableAccountCount >= 2 && !_selectedAccountLoginInProgress && !_allAccountsLoginInProgress && !_closeInProgress;
            if (_addAccountButton != null)
            {
                // The add-account button is visible only when the product session has a license.
                // Invalidate forces a repaint after its state changes.
                _addAccountButton.Visible = _productAuthSession?.License != null;
                _addAccountButton.Enabled = IsAddAccountActionAvailable();
                _addAccountButton.Cursor = _addAccountButton.Enabled ? Cursors.Hand : Cursors.Default;
                _addAccountButton.Invalidate();
            }
            SetToolTip(_startButton, canStart ? "로그인 확인된 계정만 자동재등록을 시작합니다." : "로그인 완료되어 시작 가능한 계정이 하나 이상 있어야 합니다.");
            _stopButton.Enabled = running && !_allAccountsStopInProgress;
            RefreshSelectedAccountActionButtons();
        }

        /// <summary>
        /// Opens the visible dashboard's alert center if it is collapsed, then adds three sample
        /// notifications dated 15, 10 and 5 minutes ago. The ?. skips them when the dashboard has
        /// no alert center.
        /// </summary>
        private void ShowTestDashboardNotifications()
        {
            int index = Math.Max(0, Math.Min(_dashboards.Length - 1, _visibleAccountDashboardIndex));
            var dashboard = _dashboards[index];
            if (dashboard.AlertCenterCollapsed)
            {
                ToggleDashboardAlertCenter(dashboard);
            }
            var now = DateTime.Now;
            dashboard.AlertCenterValue?.AddNotification("서버 목록이 갱신되었습니다.", DashboardNotificationKind.Information, now.AddMinutes(-15));
            dashboard.AlertCenterValue?.AddNotification("아스펠 서버 재등록 성공", DashboardNotificationKind.Success, now.AddMinutes(-10));
            dashboard.AlertCenterValue?.AddNotification("겔마로스 일부 서버 재등록 실패", DashboardNotificationKind.Warning, now.AddMinutes(-5));
        }

        protected override void WndProc(ref Message m)
        {
            // This custom message is handled completely here, and base.WndProc is not called for
            // it.
            if (m.Msg == WmShowTestNotifications)
            {
                ShowTestDashboardNotifications();
                m.Result = IntPtr.Zero;
                return;
            }

            // The flag is set and the countdown timer stopped before base processing starts the
            // move or resize loop. Interlocked.Exchange writes the int atomically.
            if (m.Msg == WmEnterSizeMove)
            {
                _isWindowMoving = true;
                Interlocked.Exchange(ref _uiUpdatesSuspended, 1);
                _countdownTimer?.Stop();
            }

            base.WndProc(ref m);

            // Handled after base processing returns, when the move or resize loop has ended.
            if (m.Msg == WmExitSizeMove)
            {
                _isWindowMoving = false;
                Interlocked.Exchange(ref _uiUpdatesSuspended, 0);
                if (!IsDisposed && !_closeInProgress)
                {
                    // Deferred statuses and log lines are replayed first, then every status is
                    // redrawn. Buttons, countdowns and memory values are refreshed next, and the
                    // timer is restarted last. All of this is skipped while the form is closing or
                    // disposed.
                    ApplyDeferredStatuses();
                    FlushDeferredLogLines();
                    for (int index = 0; index < _statuses.Length; index++)
                    {
                        RenderStatus(index, _statuses[index]);
                    }
                    RefreshRunButtons();
                    RefreshCountdowns();
                    RenderBrowserMemoryValues();
                    _countdownTimer?.Start();
                }
            }
        }
    }
}
