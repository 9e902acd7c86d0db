/*
 * Keeps at least one premium listing visible on the sales list by buying premium hours for a
 * normal listing when none is found. TryEnsureVisiblePremiumListingAsync decides whether a
 * purchase is needed, using a 20-second grace period and a rescan. It then tries up to three
 * candidates through RegisterPremiumAsync. RegisterPremiumAsync drives the re-register page in the
 * embedded browser, sets the hours through ConfigurePremiumHoursWithStabilityAsync and
 * ConfigurePremiumHoursSequentiallyAsync, confirms, and checks the listing. Progress is shared
 * through the in-progress flag, the first-missing and retry-after timestamps, and the purchase
 * dictionaries in _state, which are saved through _stateStore.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
    internal sealed partial class RelistEngine : IDisposable {
        /// <summary>
        /// Returns early without side effects when auto premium is off, the profile is
        /// inquiry-only, inventory has not been loaded this session, or a registration is already
        /// running. The last check stops overlapping calls, because the flag is set before the
        /// first await of the purchase phase.
        /// </summary>
        private async Task TryEnsureVisiblePremiumListingAsync(CancellationToken token) {
            if (!this._config.AutoPremiumOneHourEnabled || this._config.InquiryOnlyProfile || !this._inventoryLoadedForSession || this._autoPremiumRegistrationInProgress) {
                return;
            }
            DateTime kst = this.KoreaNow();
            // During the configured pause window, clearing the first-missing timestamp keeps a
            // grace period that started before the pause from firing the instant the pause ends.
            if (AutoPremiumPausePolicy.IsPaused(kst, this._config.AutoPremiumPauseEnabled, this._config.AutoPremiumPauseStartMinute, this._config.AutoPremiumPauseEndMinute)) {
                this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                // Logs the pause only once per window; the flag is cleared on the first call after
                // the window, which also logs the resume.
                if (!this._autoPremiumPauseLogged) {
                    this._autoPremiumPauseLogged = true;
                    this._log("프리미엄 자동등록 중지 시간입니다: " + AutoPremiumPausePolicy.FormatRange(this._config.AutoPremiumPauseStartMinute, this._config.AutoPremiumPauseEndMinute) + ". 종료 시각부터 자동으로 다시 확인합니다.");
                }
                return;
            }
            if (this._autoPremiumPauseLogged) {
                this._autoPremiumPauseLogged = false;
                // Backdating by 20 seconds makes the grace check below treat the listing as
                // already missing for the full grace period. At resume, 20s − (now − (now − 20s))
                // = 0, which is not greater than zero, so a rescan happens on this same call
                // instead of 20 seconds later.
                this._autoPremiumMissingFirstDetectedUtc = DateTime.UtcNow.AddSeconds(-20.0);
                this._log("프리미엄 자동등록 중지 시간이 끝나 자동 확인을 재개합니다.");
            }
            DateTime nowUtc = DateTime.UtcNow;
            // Backoff set after a failed or unconfirmed attempt; MinValue means no backoff is
            // pending.
            if (this._autoPremiumRetryAfterUtc != DateTime.MinValue && nowUtc < this._autoPremiumRetryAfterUtc) {
                return;
            }
            if (this.HasVisiblePremiumListing()) {
                this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                return;
            }

            // A listing that recently received a purchase from this code counts as covered, so a
            // second purchase is not made while the site is still catching up.
            if (this.HasProtectedVisibleAutoPremiumAttempt(kst)) {
                this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                return;
            }
            // A missing premium listing must survive a 20-second wait and a fresh scan before
            // money is spent. When either check reports an unavailable premium listing or an
            // unavailable protected attempt, the wait is skipped and registration starts
            // immediately.
            if (!(this.HasUnavailablePremiumListing() || this.HasUnavailableProtectedAutoPremiumAttempt(kst))) {
                if (this._autoPremiumMissingFirstDetectedUtc == DateTime.MinValue) {
                    this._autoPremiumMissingFirstDetectedUtc = nowUtc;
                    this._log("정상 노출 프리미엄 글이 없어 20초 후 판매목록을 한 번 더 확인합니다.");
                }
                // Example: first detected at t=0 and checked again at t=12s gives 8s left, so the
                // call returns. A call at t=21s gives a negative remainder and continues to the
                // rescan.
                if ((TimeSpan.FromSeconds(20.0) - (DateTime.UtcNow - this._autoPremiumMissingFirstDetectedUtc)) > TimeSpan.Zero) {
                    return;
                }
                // Time has passed since the first pause check, so the pause window is tested again
                // before scanning.
                kst = this.KoreaNow();
                if (AutoPremiumPausePolicy.IsPaused(kst, this._config.AutoPremiumPauseEnabled, this._config.AutoPremiumPauseStartMinute, this._config.AutoPremiumPauseEndMinute)) {
                    this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                    return;
                }
                // The rescan refreshes inventory so that the two checks below use current data;
                // either one finding coverage ends the cycle.
                await this.ScanInventoryAsync(token);
                if (this.HasVisiblePremiumListing() || this.HasProtectedVisibleAutoPremiumAttempt(this.KoreaNow())) {
                    this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                    return;
                }
                // Refreshed so that the retry backoffs below count from after the scan, not from
                // before it.
                nowUtc = DateTime.UtcNow;
            } else {
                this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
            }
            int premiumHours = AccountAutoPremiumSettingsStore.NormalizeHours(this._config.AutoPremiumHours);
            // The flag and status are set before the try block, and the finally block clears the
            // flag on every exit, including the early return on NoLongerNeeded and exceptions.
            this._autoPremiumRegistrationInProgress = true;
            this._status.RunState = "프리미엄 " + premiumHours.ToString() + "시간 자동 등록 중";
            this._status.NextRun = premiumHours.ToString() + "시간 등록 결과 확인 중";
            this._status.NextRunUtcTicks = 0L;
            this.PublishStatus();
            try {
                // Ordinal set of ids already tried in this cycle, passed to the selector so each
                // candidate is attempted at most once.
                HashSet<string> attemptedCandidateIds = new HashSet<string>(StringComparer.Ordinal);
                AutoPremiumRegistrationOutcome lastOutcome = null;
                for (int candidateAttempt = 1; candidateAttempt <= 3; candidateAttempt = checked(candidateAttempt + 1)) {
                    string candidateId = this.SelectAutoPremiumCandidateId(this.KoreaNow(), attemptedCandidateIds);
                    if (string.IsNullOrWhiteSpace(candidateId)) {
                        break;
                    }
                    attemptedCandidateIds.Add(candidateId);
                    AutoPremiumRegistrationOutcome outcome = await this.RegisterPremiumAsync(candidateId, premiumHours, token);
                    lastOutcome = outcome;
                    // The target already shows premium, so nothing was bought. State is saved and
                    // status refreshed here because this path returns without reaching the shared
                    // save below.
                    if (outcome.NoLongerNeeded) {
                        this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                        this._stateStore.Save(this._state);
                        this.RefreshInventoryStatus();
                        this.PublishStatus();
                        return;
                    }
                    if (outcome.Success) {
                        this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                        this._autoPremiumRetryAfterUtc = DateTime.MinValue;
                        string successfulGame = outcome.Game;
                        // Game and server fall back to the values remembered for the id when the
                        // outcome left them blank; the title falls back to the item name.
                        if (string.IsNullOrWhiteSpace(successfulGame) && this._state.KnownItemGames.TryGetValue(candidateId, out string rememberedGame)) {
                            successfulGame = rememberedGame;
                        }
                        string successfulServer = outcome.Server;
                        if (string.IsNullOrWhiteSpace(successfulServer) && this._state.KnownItemServers.TryGetValue(candidateId, out string rememberedServer)) {
                            successfulServer = NormalizeServer(rememberedServer);
                        }
                        string successfulTitle = !string.IsNullOrWhiteSpace(outcome.Title) ? outcome.Title : outcome.Name;
                        // A failure to write the history record is only logged; the purchase has
                        // already happened and is still treated as a success.
                        try {
                            AutoPremiumRegistrationHistoryStore.Record(
                                this.KoreaNow(),
                                this._config.Index,
                                premiumHours,
                                successfulGame,
                                successfulServer,
                                successfulTitle,
                                candidateId);
                        } catch (Exception historyEx) {
                            this._log("프리미엄 자동등록은 성공했지만 기록 저장이 지연됐습니다: " + historyEx.Message);
                        }
                        this._log("프리미엄 자동 등록 성공: " + premiumHours.ToString() + "시간 / " + outcome.Server + " / " + candidateId);
                        break;
                    }
                    // The request reached the site but was not verified. Trying another candidate
                    // could pay twice, so the loop stops and only a one-minute backoff is set; the
                    // purchase record written in RegisterPremiumAsync protects this listing
                    // meanwhile.
                    if (outcome.Submitted) {
                        this._autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
                        this._autoPremiumRetryAfterUtc = nowUtc.AddMinutes(1.0);
                        this._log("프리미엄 " + premiumHours.ToString() + "시간 등록 요청은 전송됐지만 사이트 반영 여부가 아직 확인되지 않았습니다. 중복 결제 방지를 위해 해당 글을 " + premiumHours.ToString() + "시간 보호합니다: " + outcome.Message);
                        break;
                    }
                    // The failure is logged only when another untried candidate exists and the
                    // loop will go round again.
                    if (candidateAttempt < 3 && !string.IsNullOrWhiteSpace(this.SelectAutoPremiumCandidateId(this.KoreaNow(), attemptedCandidateIds))) {
                        this._log("프리미엄 대상 상품 " + candidateId + " 처리 실패로 다른 정상 노출 글을 확인합니다: " + outcome.Message);
                    }
                }
                // A null outcome means no candidate was selected at all, so a short one-minute
                // retry is used. A plain failure on every tried candidate gets ten minutes.
                // Success leaves the backoff cleared.
                if (lastOutcome == null) {
                    this._autoPremiumRetryAfterUtc = nowUtc.AddMinutes(1.0);
                    this._log("프리미엄 " + premiumHours.ToString() + "시간을 등록할 정상 노출·미사용 글을 찾지 못해 다음 목록 확인 후 다시 시도합니다.");
                } else if (!lastOutcome.Success && !lastOutcome.Submitted && !lastOutcome.NoLongerNeeded) {
                    this._autoPremiumRetryAfterUtc = nowUtc.AddMinutes(10.0);
                    this._log("프리미엄 대상 글을 최대 " + attemptedCandidateIds.Count.ToString() + "개까지 확인했지만 완료하지 못해 10분 후 다시 시도합니다: " + premiumHours.ToString() + "시간 / " + lastOutcome.Message);
                }
                this._stateStore.Save(this._state);
                this.RefreshInventoryStatus();
                this.PublishStatus();
            } finally {
                this._autoPremiumRegistrationInProgress = false;
            }
        }
        /// <summary>
        /// Runs while the engine waits for its next scheduled run; only the token is forwarded to
        /// the boundary check.
        /// </summary>
        private async Task TryEnsureVisiblePremiumListingDuringWaitAsync(DateTime now, DateTime nextRun, CancellationToken token) {
            await this.TryRunAutoPremiumBoundaryCheckAsync(token);
        }
        /// <summary>
        /// Works on one candidate. It finds the item in the listing, opens its re-register page,
        /// sets the premium hours, clicks register and the follow-up confirmation, and then
        /// verifies the badge. The outcome flags rise in order: Submitted once the final confirm is
        /// clicked, and Success once premium is seen or a success dialog is reported. A returned
        /// outcome with no flags set is an ordinary failure with a Message.
        /// </summary>
        private async Task<AutoPremiumRegistrationOutcome> RegisterPremiumAsync(string candidateId, int premiumHours, CancellationToken token) {
            premiumHours = AccountAutoPremiumSettingsStore.NormalizeHours(premiumHours);
            AutoPremiumRegistrationOutcome outcome = new AutoPremiumRegistrationOutcome();
            AutoPremiumTarget target = await this.FindAutoPremiumTargetAsync(candidateId, token);
            // Returning an outcome with all flags false makes the caller count this as a failed
            // candidate and move on.
            if (target == null) {
                outcome.Message = "대상 글을 판매목록에서 찾지 못했습니다.";
                return outcome;
            }
            outcome.Server = NormalizeServer(target.Item.Server);
            outcome.Game = (target.Item.Game ?? "").Trim();
            outcome.Title = (target.Item.Title ?? "").Trim();
            outcome.Name = (target.Item.Name ?? "").Trim();
            if (target.Item.Hidden) {
                outcome.Message = "대상 글이 숨김 상태로 변경되었습니다.";
                return outcome;
            }
            // The fresh lookup already shows premium in use, so the usage cache is corrected and
            // the caller stops without buying.
            if (target.Item.PremiumKnown && target.Item.Premium) {
                this._state.KnownItemPremiumUsage[candidateId] = true;
                outcome.NoLongerNeeded = true;
                outcome.Message = "목록 재확인에서 이미 프리미엄 사용 중으로 확인됐습니다.";
                return outcome;
            }
            // Only digits from the id go into the URL and the injected scripts; an id with no
            // digits is rejected before any navigation.
            string safeId = KeepDigits(candidateId);
            if (safeId.Length == 0) {
                outcome.Message = "잘못된 상품 번호입니다.";
                return outcome;
            }
            await this._client.NavigateAsync("https://www.itemmania.com/myroom/sell/sell_re_reg.html?id=" + safeId, token, false);
            // Waits up to 20 seconds, polling every 100 ms, for the correct page and id plus the
            // form, the two premium fields and the submit button. On timeout, a lost login is
            // raised as LoginRequiredException; any other cause is an ordinary failure.
            if (!await this._client.WaitForConditionAsync("document.readyState !== 'loading' && location.pathname.indexOf('/myroom/sell/sell_re_reg.html') >= 0 && location.search.indexOf('id=" + safeId + "') >= 0 && !!document.querySelector('form[name=\"frmSell\"]') && !!document.getElementById('user_premium_time') && !!document.getElementById('user_premium_use') && !!document.getElementById('ok_btn')", TimeSpan.FromSeconds(20.0), TimeSpan.FromMilliseconds(100.0), token)) {
                if (!await this.IsLoggedInAsync(token)) {
                    throw new LoginRequiredException();
                }
                outcome.Message = "프리미엄 설정이 있는 재등록 화면을 불러오지 못했습니다.";
                return outcome;
            }

            // Dialog events may arrive off this thread, so the message list is guarded by its own
            // lock both when adding and when reading.
            List<string> dialogMessages = new List<string>();
            object dialogSync = new object();
            Action<string, string> dialogHandler = delegate(string type, string message) {
                lock (dialogSync) {
                    dialogMessages.Add(message ?? "");
                }
            };
            // The prior auto-accept setting is saved so that the finally block can restore it and
            // unsubscribe the handler on every exit path.
            bool previousAutoAcceptDialogs = this._client.AutoAcceptDialogs;
            this._client.DialogOpened += dialogHandler;
            try {
                this._client.AutoAcceptDialogs = true;
                string targetHoursText = premiumHours.ToString(CultureInfo.InvariantCulture);
                string configureResult = await this.ConfigurePremiumHoursWithStabilityAsync(premiumHours, token);
                if (!string.Equals(configureResult, "configured", StringComparison.Ordinal)) {
                    outcome.Message = "프리미엄 " + premiumHours.ToString() + "시간 설정 실패(" + (configureResult ?? "응답 없음") + ")";
                    return outcome;
                }

                // Clicks the submit button only if the hour field equals the target and the usage
                // field is positive. Otherwise it reports the values it saw, so a field reset by
                // the page cannot lead to a purchase with the wrong hours.
                string registerClick = await this._client.EvaluateStringAsync(
                    "(function(){" +
                    "var target=" + targetHoursText + ";" +
                    "var premium=document.getElementById('user_premium_time');" +
                    "var premiumUse=document.getElementById('user_premium_use');" +
                    "var button=document.getElementById('ok_btn');" +
                    "if(!button)return 'missing-submit';" +
                    "if(!premium||Number(premium.value||0)!==target||!premiumUse||Number(premiumUse.value||0)<=0)" +
                    "return 'blocked-wrong-hours:'+String(premium&&premium.value||'')+':'+String(premiumUse&&premiumUse.value||'');" +
                    "button.click();return 'clicked';})()",
                    token);
                if (!string.Equals(registerClick, "clicked", StringComparison.Ordinal)) {
                    outcome.Message = "프리미엄 적용 재등록 버튼 처리 실패(" + (registerClick ?? "응답 없음") + ")";
                    return outcome;
                }
                // Polled as a wait condition. While a premium notice is showing, it clicks its
                // confirm button and returns false so polling continues. The button is either
                // #premium_btn or a visible button labelled with the confirm text inside a
                // container mentioning the notice heading. A timestamp attribute on the button
                // limits clicks to one per 600 ms. The expression returns true only once
                // #reg_submit is visible.
                const string premiumConfirmPresenceExpression =
                    "(function () {" +
                    "function visible(element) {" +
                    "    if (!element) return false;" +
                    "    var style = window.getComputedStyle(element);" +
                    "    return style.display !== 'none' && style.visibility !== 'hidden' && element.getClientRects().length > 0;" +
                    "}" +
                    "function clean(value) {" +
                    "    return String(value || '').replace(/\\s+/g, ' ').trim();" +
                    "}" +
                    "function findPremiumConfirmButton() {" +
                    "    var direct = document.getElementById('premium_btn');" +
                    "    if (visible(direct)) return direct;" +
                    "    var buttons = Array.prototype.slice.call(document.querySelectorAll('button, a, input[type=\"button\"], input[type=\"submit\"]'));" +
                    "    for (var i = 0; i < buttons.length; i++) {" +
                    "        var button = buttons[i];" +
                    "        if (!visible(button)) continue;" +
                    "        var label = clean(button.value || button.textContent);" +
                    "        if (label !== '확인') continue;" +
                    "        var container = button.closest('[role=\"dialog\"], .modal, .layer, .popup, [class*=\"premium\"]') || button.parentElement;" +
                    "        var surrounding = clean(container ? (container.innerText || container.textContent) : '');" +
                    "        if (surrounding.indexOf('프리미엄 등록안내') >= 0) return button;" +
                    "    }" +
                    "    return null;" +
                    "}" +
                    "var premiumButton = findPremiumConfirmButton();" +
                    "if (premiumButton) {" +
                    "    var now = Date.now();" +
                    "    var lastClick = parseInt(premiumButton.getAttribute('data-autorelist-clicked-at') || '0', 10);" +
                    "    if (!lastClick || now - lastClick >= 600) {" +
                    "        premiumButton.setAttribute('data-autorelist-clicked-at', String(now));" +
                    "        premiumButton.click();" +
                    "    }" +
                    "    return false;" +
                    "}" +
                    "return visible(document.getElementById('reg_submit'));" +
                    "})()";
                // Also satisfied if the page has already navigated back to the sales list, which
                // means the confirmation stage was passed or skipped.
                bool confirmationReady = await this._client.WaitForConditionAsync(
                    "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || (" + premiumConfirmPresenceExpression + ")",
                    TimeSpan.FromSeconds(20.0), TimeSpan.FromMilliseconds(100.0), token);

                // When the confirmation never appears, any dialog text collected so far is the
                // most specific reason and is returned as is. Otherwise the page's own layer
                // function is called once to reopen the step, followed by a shorter 15-second
                // wait.
                if (!confirmationReady) {
                    string earlyMessage;
                    lock (dialogSync) {
                        earlyMessage = String.Join(" / ", dialogMessages.Where(delegate(string message) {
                            return !String.IsNullOrWhiteSpace(message);
                        }));
                    }
                    if (!String.IsNullOrWhiteSpace(earlyMessage)) {
                        outcome.Message = earlyMessage;
                        return outcome;
                    }
                    if (string.Equals(await this._client.EvaluateStringAsync(
                        "(function(){if(typeof createLayerContent!=='function')return 'missing-create-layer';createLayerContent();return 'retry-opened';})()",
                        token), "retry-opened", StringComparison.Ordinal)) {
                        confirmationReady = await this._client.WaitForConditionAsync(
                            "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || (" + premiumConfirmPresenceExpression + ")",
                            TimeSpan.FromSeconds(15.0), TimeSpan.FromMilliseconds(100.0), token);
                    }
                    if (!confirmationReady) {
                        outcome.Message = String.IsNullOrWhiteSpace(earlyMessage) ? "프리미엄 적용 확인 단계를 완료하지 못했습니다." : earlyMessage;
                        return outcome;
                    }
                }
                // Marks the market-price agreement checkbox and fires input and change events
                // before clicking, so page listeners see the box as checked. Returns
                // already-returned when navigation back to the list has already happened.
                const string confirmClick = "(function(){if(location.pathname.indexOf('/myroom/sell/sell_regist.html')>=0)return 'already-returned';var button=document.getElementById('reg_submit');if(!button)return 'missing-confirm-button';var style=window.getComputedStyle(button);if(style.display==='none'||style.visibility==='hidden'||button.getClientRects().length===0)return 'hidden-confirm-button';var agreement=document.getElementById('market_price_agree');if(agreement&&!agreement.checked){agreement.checked=true;agreement.dispatchEvent(new Event('input',{bubbles:true}));agreement.dispatchEvent(new Event('change',{bubbles:true}));}button.click();return 'confirmed';})()";
                string confirmResult = await this._client.EvaluateStringAsync(confirmClick, token);
                if (!string.Equals(confirmResult, "confirmed", StringComparison.Ordinal) && !string.Equals(confirmResult, "already-returned", StringComparison.Ordinal)) {
                    outcome.Message = "프리미엄 적용 최종 확인 실패(" + confirmResult + ")";
                    return outcome;
                }
                // Submitted is set and the purchase time and hours are saved before waiting for
                // navigation. If the wait throws or is cancelled, the record still protects this
                // listing from a repeat purchase. The cached usage is dropped until verification
                // decides it.
                outcome.Submitted = true;
                long purchaseTicks = this.KoreaNow().Ticks;
                this._state.AutoPremiumPurchaseTicks[candidateId] = purchaseTicks;
                this._state.AutoPremiumPurchaseHours[candidateId] = premiumHours; this._state.KnownItemPremiumUsage.Remove(candidateId);
                this._stateStore.Save(this._state);
                // Waits up to 25 seconds for the loaded sales list, unless the confirm script
                // already reported being back on it.
                bool returnedToListing = string.Equals(confirmResult, "already-returned", StringComparison.Ordinal) || await this._client.WaitForConditionAsync(
                    "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 && document.readyState !== 'loading' && !!document.querySelector('table')",
                    TimeSpan.FromSeconds(25.0), TimeSpan.FromMilliseconds(100.0), token);
                string combinedMessages;
                lock (dialogSync) {
                    combinedMessages = String.Join(" / ", dialogMessages.Where(delegate(string message) {
                        return !String.IsNullOrWhiteSpace(message);
                    }));
                }
                // A failure dialog means nothing was bought, so the purchase record is removed and
                // Submitted is cleared. The caller then treats this as a plain failure and may try
                // another candidate.
                if (IsAutoPremiumFailureMessage(combinedMessages)) {
                    outcome.Submitted = false;
                    this._state.AutoPremiumPurchaseTicks.Remove(candidateId); this._state.AutoPremiumPurchaseHours.Remove(candidateId);
                    this._state.KnownItemPremiumUsage[candidateId] = false;
                    outcome.Message = combinedMessages;
                    return outcome;
                }
                // Without a confirmed return, Submitted stays true, so the caller stops and
                // protects the listing instead of trying another candidate.
                if (!returnedToListing) {
                    outcome.Message = String.IsNullOrWhiteSpace(combinedMessages) ? "프리미엄 적용 후 판매목록 복귀를 확인하지 못했습니다." : combinedMessages;
                    return outcome;
                }

                ListingItem verifiedItem = null;
                // Reads the first page up to three times, waiting 1.2 seconds between reads, and
                // stops early once the item shows premium. Errors other than cancellation are kept
                // as the message and the next read is tried.
                for (int verifyAttempt = 0; verifyAttempt < 3; verifyAttempt = checked(verifyAttempt + 1)) {
                    try {
                        if (verifyAttempt > 0) {
                            await Task.Delay(1200, token);
                        }
                        var verifyScan = await this.ReadPageItemsAsync(1, token, true, true);
                        verifiedItem = verifyScan.Items.FirstOrDefault(delegate(ListingItem item) {
                            return string.Equals(item.Id, candidateId, StringComparison.Ordinal);
                        });
                        if (verifiedItem != null) {
                            this.UpdateKnownPremiumUsage(verifiedItem);
                            if (verifiedItem.PremiumKnown && verifiedItem.Premium) {
                                break;
                            }
                        }
                    } catch (Exception verifyEx) when (!(verifyEx is OperationCanceledException)) {
                        outcome.Message = "등록 후 목록 확인 지연: " + verifyEx.Message;
                    }
                }
                // Either a premium badge on the listing or a recognised success dialog counts as
                // success.
                if ((verifiedItem != null && verifiedItem.PremiumKnown && verifiedItem.Premium) || IsAutoPremiumSuccessMessage(combinedMessages)) {
                    outcome.Success = true;
                    this._state.KnownItemPremiumUsage[candidateId] = true;
                    outcome.Message = String.IsNullOrWhiteSpace(combinedMessages) ? "판매목록에서 프리미엄 사용을 확인했습니다." : combinedMessages;
                } else {
                    // Submitted stays true on this branch, so the purchase record remains as
                    // protection even though the badge was not seen yet.
                    this._state.KnownItemPremiumUsage[candidateId] = false;
                    if (String.IsNullOrWhiteSpace(outcome.Message)) {
                        outcome.Message = String.IsNullOrWhiteSpace(combinedMessages) ? "판매목록에서 프리미엄 배지를 즉시 확인하지 못했습니다." : combinedMessages;
                    }
                }
                return outcome;

            } finally {
                this._client.AutoAcceptDialogs = previousAutoAcceptDialogs;
                this._client.DialogOpened -= dialogHandler;
            }
        }
        /// <summary>
        /// Requires the hour settings to hold across four samples taken at least 250 ms apart,
        /// because the page may revert them after they first appear correct. Any unstable or
        /// missing sample restarts the whole sequence, with up to three attempts 200 ms apart. When
        /// all attempts fail, the last failure is returned with a stability-retry-exhausted prefix.
        /// </summary>
        private async Task<string> ConfigurePremiumHoursWithStabilityAsync(int premiumHours, CancellationToken token) {
            string lastResult = "not-configured";
            for (int attempt = 1; attempt <= 3; attempt = checked(attempt + 1)) {
                string configureResult = await this.ConfigurePremiumHoursSequentiallyAsync(premiumHours, token);
                if (!string.Equals(configureResult, "configured", StringComparison.Ordinal)) {
                    lastResult = configureResult ?? "응답 없음";
                } else {
                    int sampleInterval = Math.Max(250, MaximumListingScanPages);
                    bool stable = true;
                    for (int sample = 0; sample < 4; sample = checked(sample + 1)) {
                        await Task.Delay(sampleInterval, token);
                        string stableResult = await this._client.EvaluateStringAsync(
                            "(function(){var target=" + premiumHours.ToString(CultureInfo.InvariantCulture) + ";var premium=document.getElementById('user_premium_time');var premiumUse=document.getElementById('user_premium_use');if(!premium||!premiumUse)return 'missing-premium-values';if(Number(premium.value||0)!==target||Number(premiumUse.value||0)<=0)return 'unstable:'+String(premium.value||'')+':'+String(premiumUse.value||'');return 'stable';})()",
                            token);
                        if (!string.Equals(stableResult, "stable", StringComparison.Ordinal)) {
                            stable = false;
                            lastResult = "attempt-" + attempt.ToString() + ":" + (stableResult ?? "응답 없음");
                            break;
                        }
                    }
                    if (stable) {
                        return "configured";
                    }
                }
                if (attempt < 3) {
                    await Task.Delay(200, token);
                }
            }
            return "stability-retry-exhausted:" + lastResult;
        }
        /// <summary>
        /// Resets the premium fields to zero, then builds the target by clicking the largest step
        /// button not above the remaining hours, waiting after each click for the total to update.
        /// Example: 30 hours clicks 24 then 6; 19 hours clicks 12, 6 and 1, expecting totals of 12,
        /// 18 and 19. Returns configured, or a tagged string naming the step that failed.
        /// </summary>
        private async Task<string> ConfigurePremiumHoursSequentiallyAsync(int premiumHours, CancellationToken token) {
            premiumHours = AccountAutoPremiumSettingsStore.NormalizeHours(premiumHours);

            // Returns reset-ready when both fields are already zero, so the reset button is not
            // clicked needlessly.
            const string resetClick = "" +
                "(function () {" +
                "    var premium = document.getElementById('user_premium_time');" +
                "    var premiumUse = document.getElementById('user_premium_use');" +
                "    if (!premium || !premiumUse) return 'missing-premium-values';" +
                "    if (Number(premium.value || 0) === 0 && Number(premiumUse.value || 0) === 0) return 'reset-ready';" +
                "    var item = premium.closest('.charge_item');" +
                "    if (!item) return 'missing-premium-area';" +
                "    var reset = item.querySelector('button[name=\"reset\"]');" +
                "    if (!reset) return 'missing-reset';" +
                "    reset.click();" +
                "    return 'reset-clicked';" +
                "})()";
            string resetResult = await this._client.EvaluateStringAsync(resetClick, token);
            if (!string.Equals(resetResult, "reset-ready", StringComparison.Ordinal) &&
                !string.Equals(resetResult, "reset-clicked", StringComparison.Ordinal)) {
                return resetResult ?? "reset-no-response";
            }
            // Waits up to 3 seconds for both fields to read zero, then reports the values seen if
            // they never do.
            bool resetApplied = await this._client.WaitForConditionAsync(
                "(function(){var premium=document.getElementById('user_premium_time');var premiumUse=document.getElementById('user_premium_use');return !!premium&&!!premiumUse&&Number(premium.value||0)===0&&Number(premiumUse.value||0)===0;})()",
                TimeSpan.FromSeconds(3.0), TimeSpan.FromMilliseconds(75.0), token);
            if (!resetApplied) {
                string resetState = await this._client.EvaluateStringAsync(
                    "(function(){var premium=document.getElementById('user_premium_time');var premiumUse=document.getElementById('user_premium_use');return 'reset-timeout:'+String(premium&&premium.value||'')+':'+String(premiumUse&&premiumUse.value||'');})()",
                    token);
                return resetState;
            }

            int remaining = premiumHours;
            while (remaining > 0) {
                int increment = remaining >= 24 ? 24
                    : remaining >= 12 ? 12
                    : remaining >= 6 ? 6
                    : 1;
                // Expected total after this click, computed as the hours already added plus this
                // step.
                int expectedHours = checked(premiumHours - remaining + increment);
                string expectedText = expectedHours.ToString(CultureInfo.InvariantCulture);
                string previousText = (premiumHours - remaining).ToString(CultureInfo.InvariantCulture);
                string stepText = increment.ToString(CultureInfo.InvariantCulture);

                // The script clicks only when the current value equals the previous total, which
                // keeps a late-applied earlier click from being added twice. It returns
                // already-set when the expected total is already present. Once any hours have been
                // added, the usage field must be positive.
                string searchScript = "(function(){" +
                    "var expected=" + expectedText + ";" +
                    "var previous=" + previousText + ";" +
                    "var step=" + stepText + ";" +
                    "function text(n){return String(n&&(n.innerText||n.textContent||n.value)||'').replace(/\\s+/g,'').trim();}" +
                    "var premium=document.getElementById('user_premium_time');" +
                    "var premiumUse=document.getElementById('user_premium_use');" +
                    "if(!premium||!premiumUse)return 'missing-premium-values';" +
                    "var current=Number(premium.value||0);var currentUse=Number(premiumUse.value||0);" +
                    "if(current===expected&&currentUse>0)return 'already-set';" +
                    "if(current!==previous||(previous>0&&currentUse<=0))" +
                    "return 'unexpected-values:'+String(premium.value||'')+':'+String(premiumUse.value||'');" +
                    "var item=premium.closest('.charge_item');" +
                    "if(!item)return 'missing-premium-area';" +
                    "var buttons=item.querySelectorAll('button[name=\"set_amount\"]');" +
                    "var targetButton=null;" +
                    "for(var i=0;i<buttons.length;i++){" +
                    "    if(text(buttons[i])===String(step)){targetButton=buttons[i];break;}" +
                    "}" +
                    "if(!targetButton)return 'missing-hour-button:'+String(step);" +
                    "targetButton.click();" +
                    "return 'clicked';" +
                    "})()";
                string buttonResult = await this._client.EvaluateStringAsync(searchScript, token);
                if (!string.Equals(buttonResult, "clicked", StringComparison.Ordinal) &&
                    !string.Equals(buttonResult, "already-set", StringComparison.Ordinal)) {
                    return "hour-" + expectedText + ":" + (buttonResult ?? "no-response");
                }

                // Waits up to 5 seconds, polling every 75 ms, for the expected total with a
                // positive usage value before taking the next step.
                bool applied = await this._client.WaitForConditionAsync(
                    "(function(){" +
                    "var premium=document.getElementById('user_premium_time');" +
                    "var premiumUse=document.getElementById('user_premium_use');" +
                    "return !!premium&&!!premiumUse&&Number(premium.value||0)===" + expectedText +
                    "&&Number(premiumUse.value||0)>0;" +
                    "})()",
                    TimeSpan.FromSeconds(5.0),
                    TimeSpan.FromMilliseconds(75.0),
                    token);
                // On timeout, returns the observed values tagged with the expected total, so the
                // failure shows where the sequence stopped.
                if (!applied) {
                    string applyState = await this._client.EvaluateStringAsync(
                        "(function(){var premium=document.getElementById('user_premium_time');var premiumUse=document.getElementById('user_premium_use');return 'hour-" + expectedText + "-timeout:'+String(premium&&premium.value||'')+':'+String(premiumUse&&premiumUse.value||'');})()",
                        token);
                    return applyState;
                }
                remaining -= increment;
            }
            return "configured";
        }
    }
}
