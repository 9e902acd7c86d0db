/*
 * Automates buying a one-hour premium slot for one listing through scripts run in the page, and
 * audits the whole sales list to learn listing state and spot hidden, returning, replaced or
 * vanished listings. The premium path finds the listing's page, ticks its check[] box, clicks the
 * single matching premium control, picks the one-hour option and submits. It then decides the
 * result from captured site dialogs and a re-read of that page. The audit reads every listing page
 * into a snapshot, re-reads twice when many managed listings seem gone, then updates the shared
 * _state dictionaries, migrates state to same-server replacements, marks the rest missing and
 * saves through _stateStore.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine
    {
        /// <summary>
        /// Each failed step returns early with Message set. NoLongerNeeded is set when the listing
        /// already uses premium. Submitted is set once a submit is believed to have reached the
        /// site and cleared again on an explicit site failure. Success is set only when the re-read
        /// page or a success dialog confirms it.
        /// </summary>
        private async Task<AutoPremiumRegistrationOutcome> RegisterOneHourPremiumLegacyAsync(string candidateId, CancellationToken token)
        {
            AutoPremiumRegistrationOutcome outcome = new AutoPremiumRegistrationOutcome();
            // Walks the listing pages backward from the last known page. Null means the id was on
            // none of them.
            AutoPremiumTarget target = await FindAutoPremiumTargetAsync(candidateId, token);
            if (target == null)
            {
                outcome.Message = "대상 글을 판매목록에서 찾지 못했습니다.";
                return outcome;
            }
            // The identity fields are copied before the hidden and premium checks, so even the
            // early returns below carry server, game, title and name.
            outcome.Server = NormalizeServer(target.Item.Server);
            outcome.Game = (target.Item.Game ?? "").Trim();
            outcome.Title = (target.Item.Title ?? "").Trim();
            outcome.Name = (target.Item.Name ?? "").Trim();
            if (target.Item.Hidden)
            {
                outcome.Message = "대상 글이 숨김 상태로 변경되었습니다.";
                return outcome;
            }
            // Premium is trusted only when the page actually reported premium state. Recording
            // usage here lets later runs skip this listing.
            if (target.Item.PremiumKnown && target.Item.Premium)
            {
                _state.KnownItemPremiumUsage[candidateId] = true;
                outcome.NoLongerNeeded = true;
                outcome.Message = "목록 재확인에서 이미 프리미엄 사용 중으로 확인됐습니다.";
                return outcome;
            }

            // 목록 순서가 바뀌어도 항상 숨겨진 check[] 값 기준으로 다시 찾고,
            // 행 전체 클릭이나 보이는 라벨에는 의존하지 않습니다.
            string safeId = KeepDigits(candidateId);
            // The id is placed inside a quoted script literal and compared as a string with each
            // check[] value. The script tries a real click first so the page's own handlers run.
            // Only if the box is still unchecked does it set checked directly and fire bubbling
            // input and change events.
            string js = "(function(){" +
                "var id='" + safeId + "';var inputs=document.querySelectorAll('input[name=\"check[]\"]');var input=null;" +
                "for(var i=0;i<inputs.length;i++){if(String(inputs[i].value)===id){input=inputs[i];break;}}" +
                "if(!input)return 'missing-row';" +
                "if(!input.checked){try{input.click();}catch(e){}if(!input.checked){input.checked=true;input.dispatchEvent(new Event('input',{bubbles:true}));input.dispatchEvent(new Event('change',{bubbles:true}));}}" +
                "return input.checked?'selected':'selection-failed';" +
                "})()";
            // Anything other than exactly "selected", including a null reply, ends the attempt
            // with the script's reason in the message.
            string selected = await _client.EvaluateStringAsync(js, token);
            if (!string.Equals(selected, "selected", StringComparison.Ordinal))
            {
                outcome.Message = "프리미엄 적용 대상 선택 실패(" + (selected ?? "응답 없음") + ")";
                return outcome;
            }
            // A control counts when it is visible and enabled. Its label must read as premium
            // register/apply/buy/add, or its class, id, href, onclick or data-action must hold
            // premium followed by reg/apply/buy/add. Anything mentioning extend, cancel or
            // terminate is excluded. The row's own controls win, and the whole page is used only
            // when the row has none. Exactly one match is required: row 0 and page 2 yields false,
            // so polling continues.
            string premiumToggleReadyScript =
                "(function(){function visible(n){if(!n)return false;var s=getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}" +
                "function text(n){return String(n&&(n.innerText||n.textContent||n.value)||'').replace(/\\s+/g,' ').trim();}" +
                "function premiumControl(n){if(!visible(n)||n.disabled)return false;var label=text(n);" +
                "var meta=(String(n.className||'')+' '+String(n.id||'')+' '+String(n.getAttribute('href')||'')+' '+String(n.getAttribute('onclick')||'')+' '+String(n.getAttribute('data-action')||'')).replace(/\\s+/g,' ');" +
                "if(/(?:연장|해지|취소)/.test(label+' '+meta))return false;" +
                "return /프리미엄\\s*(?:등록|신청|구매|추가)/.test(label)||/premium[^ ]*(?:reg|apply|buy|add)/i.test(meta);}" +
                "function collect(root){var controls=root.querySelectorAll('a,button,input[type=button],input[type=submit],[role=button]');var count=0;for(var j=0;j<controls.length;j++){if(premiumControl(controls[j]))count++;}return count;}" +
                "var id='" + safeId + "';var inputs=document.querySelectorAll('input[name=\"check[]\"]');var row=null;for(var i=0;i<inputs.length;i++){if(String(inputs[i].value)===id){row=inputs[i].closest('tr');break;}}" +
                "if(!row)return false;var rowCount=collect(row);if(rowCount===1)return true;return rowCount===0&&collect(document)===1;})()";
            // Polls every 80 ms for at most 6 seconds, and gives up if no single control appears
            // in that time.
            if (!await _client.WaitForConditionAsync(premiumToggleReadyScript, TimeSpan.FromSeconds(6), TimeSpan.FromMilliseconds(80), token))
            {
                outcome.Message = "대상 선택 후 프리미엄 등록 버튼이 준비되지 않았습니다.";
                return outcome;
            }

            // 한 번에 선택한 글 하나를 처리하며, 선택 직후 준비를 다시 확인합니다.
            js = "(function(){function visible(n){if(!n)return false;var s=getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}" +
                "function text(n){return String(n&&(n.innerText||n.textContent||n.value)||'').replace(/\\s+/g,' ').trim();}" +
                "function premiumControl(n){if(!visible(n)||n.disabled)return false;var label=text(n);" +
                "var meta=(String(n.className||'')+' '+String(n.id||'')+' '+String(n.getAttribute('href')||'')+' '+String(n.getAttribute('onclick')||'')+' '+String(n.getAttribute('data-action')||'')).replace(/\\s+/g,' ');" +
                "if(/(?:연장|해지|취소)/.test(label+' '+meta))return false;" +
                "return /프리미엄\\s*(?:등록|신청|구매|추가)/.test(label)||/premium[^ ]*(?:reg|apply|buy|add)/i.test(meta);}" +
                "function collect(root){var controls=root.querySelectorAll('a,button,input[type=button],input[type=submit],[role=button]');var found=[];for(var j=0;j<controls.length;j++){if(premiumControl(controls[j])&&found.indexOf(controls[j])<0)found.push(controls[j]);}return found;}" +
                "var id='" + safeId + "';var inputs=document.querySelectorAll('input[name=\"check[]\"]');var input=null,row=null;" +
                "for(var i=0;i<inputs.length;i++){if(String(inputs[i].value)===id){input=inputs[i];row=input.closest('tr');break;}}" +
                "if(!row)return 'missing-row';if(text(row).indexOf('숨김상태')>=0)return 'hidden';" +
                "if(!input.checked){input.checked=true;input.dispatchEvent(new Event('input',{bubbles:true}));input.dispatchEvent(new Event('change',{bubbles:true}));}" +
                "var matches=collect(row);if(matches.length===0)matches=collect(document);if(matches.length!==1)return 'premium-control-count:'+matches.length;var button=matches[0];" +
                "var href=String(button.getAttribute('href')||'');if(button.getAttribute('target')==='_blank'&&href&&href.indexOf('javascript:')!==0){try{return 'navigate:'+new URL(href,location.href).href;}catch(e){}}button.click();return 'clicked';})()";
            // The click script repeats the lookup. It returns 'hidden' if the row text carries the
            // hidden-state marker, re-ticks the box and again needs exactly one premium control.
            // For a target=_blank link whose href is not a javascript: URL, it returns 'navigate:'
            // plus the absolute URL instead of clicking, so the client navigates there itself.
            string click = await _client.EvaluateStringAsync(js, token);
            if (click != null && click.StartsWith("navigate:", StringComparison.OrdinalIgnoreCase))
            {
                // After navigating, the result is treated exactly like a successful click.
                await _client.NavigateAsync(click.Substring("navigate:".Length), token, false);
                click = "clicked";
            }
            // Replies such as 'missing-row', 'hidden' or 'premium-control-count:2' end the attempt
            // here.
            if (!string.Equals(click, "clicked", StringComparison.Ordinal))
            {
                outcome.Message = "프리미엄 등록 버튼 확인 실패(" + (click ?? "응답 없음") + ")";
                return outcome;
            }

            // Waits, polling every 120 ms for up to 12 seconds, until some visible dialog, modal,
            // layer, popup, premium-classed element or form contains both the premium word and the
            // one-hour text.
            string optionScript = "(function(){function v(n){if(!n)return false;var s=getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}" +
                "var roots=document.querySelectorAll('[role=dialog],.modal,.layer,.popup,[class*=premium],form');" +
                "for(var i=0;i<roots.length;i++){if(!v(roots[i]))continue;var t=String(roots[i].innerText||roots[i].textContent||'').replace(/\\s+/g,' ');if(t.indexOf('프리미엄')>=0&&t.indexOf('1시간')>=0)return true;}return false;})()";
            if (!await _client.WaitForConditionAsync(optionScript, TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(120), token))
            {
                outcome.Message = "프리미엄 1시간 선택 화면을 확인하지 못했습니다.";
                return outcome;
            }

            // Collects every site dialog message raised from here on. The handler's appends and
            // the later count and join all take dialogSync, so they never overlap.
            List<string> dialogMessages = new List<string>();
            object dialogSync = new object();
            // Messages of every dialog type are kept. A null message is stored as an empty string
            // so it still raises Count, which the submit check below relies on.
            Action<string, string> dialogHandler = delegate(string type, string message)
            {
                lock (dialogSync)
                {
                    dialogMessages.Add(message ?? "");
                }
            };
            // Saved so the finally block can restore the client's setting. Auto-accept is switched
            // on only for the submit stage.
            bool previousAutoAcceptDialogs = _client.AutoAcceptDialogs;
            // Subscribed before the option is picked, so dialogs from the option step also appear
            // in the summary. The count taken before submitting keeps them out of the submission
            // proof.
            _client.DialogOpened += dialogHandler;
            try
            {
                string dialogScript = "(function(){function v(n){if(!n)return false;var s=getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}" +
                 "function t(n){return String(n&&(n.innerText||n.textContent||n.value)||'').replace(/\\s+/g,' ').trim();}" +
                 // 같은 페이지의 다른 화면이나 짧은 버튼 글자에 속지 않도록 1시간 선택지와 프리미엄을
                 // 모두 포함한 모달/폼을 가장 작은 컨테이너에서 찾습니다.
                 "var roots=Array.prototype.slice.call(document.querySelectorAll('[role=dialog],.modal,.layer,.popup,[class*=premium],form')).filter(v).filter(function(n){var x=t(n);return x.indexOf('프리미엄')>=0&&x.indexOf('1시간')>=0;}).sort(function(a,b){return t(a).length-t(b).length;});" +
                 "if(!roots.length)return 'missing-container';var root=roots[0];" +
                 // 네이티브 select가 있으면 1시간 option만 선택합니다.
                 "var selects=root.querySelectorAll('select');for(var i=0;i<selects.length;i++){for(var j=0;j<selects[i].options.length;j++){if(t(selects[i].options[j])==='1시간'){selects[i].selectedIndex=j;selects[i].dispatchEvent(new Event('input',{bubbles:true}));selects[i].dispatchEvent(new Event('change',{bubbles:true}));return 'selected-select';}}}" +
                 // 라디오/체크박스는 자기 라벨에 '1시간'이 있을 때만 선택하고,
                 // 10시간/11시간/12시간 라벨은 제외합니다.
                 "var radios=root.querySelectorAll('input[type=radio],input[type=checkbox]');var labels=root.querySelectorAll('label[for]');for(var k=0;k<radios.length;k++){var label=null;if(radios[k].id){for(var x=0;x<labels.length;x++){if(labels[x].htmlFor===radios[k].id){label=labels[x];break;}}}var labelText=t(label||radios[k].closest('label')||radios[k].parentElement);if(labelText.indexOf('1시간')>=0&&!/(?:10|11|12)시간/.test(labelText)){radios[k].click();radios[k].checked=true;radios[k].dispatchEvent(new Event('change',{bubbles:true}));return 'selected-input';}}" +
                 // 버튼형 선택지
                 "var buttons=root.querySelectorAll('button,a,input[type=button]');var matches=[];for(var m=0;m<buttons.length;m++){if(v(buttons[m])&&t(buttons[m])==='1시간')matches.push(buttons[m]);}if(matches.length===1){matches[0].click();return 'selected-button';}return 'one-hour-option-count:'+matches.length;})()";
                // The option script works in the smallest matching container by text length. It
                // tries, in order: a native select option whose text is exactly one hour; a radio
                // or checkbox whose label contains one hour but not 10, 11 or 12 hours; exactly
                // one visible button whose text is exactly one hour.
                string optionChoice = await _client.EvaluateStringAsync(dialogScript, token);
                // Only a 'selected-' reply counts. 'missing-container' or
                // 'one-hour-option-count:N' stop here, before anything is submitted.
                if (string.IsNullOrWhiteSpace(optionChoice) || !optionChoice.StartsWith("selected-", StringComparison.Ordinal))
                {
                    outcome.Message = "1시간 항목을 정확히 선택하지 못했습니다(" + (optionChoice ?? "응답 없음") + ")";
                    return outcome;
                }
                // Auto-accept goes on only after the option is chosen, so confirm prompts raised
                // by the submit are accepted. The 250 ms pause lets the page react to the option
                // change.
                _client.AutoAcceptDialogs = true;
                await Task.Delay(250, token);

                // Controls are scored. 3 means the label is exactly register/apply/buy/pay, with
                // an optional premium prefix or 하기 suffix. 2 means class, id or data-action holds
                // premium with reg/apply/submit. 1 means a plain OK label. The highest score must
                // be unique. Example: one 등록 button (3) and one 확인 button (1) clicks 등록; two 신청
                // buttons returns 'submit-count:2'.
                string submitScript = "(function(){function v(n){if(!n)return false;var s=getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}" +
                 "function t(n){return String(n&&(n.innerText||n.textContent||n.value)||'').replace(/\\s+/g,' ').trim();}" +
                 // 등록 직전 제출 버튼은 같은 모달/폼 안의 것이어야 합니다. 취소나 연장
                 // 버튼, 목록의 프리미엄 보유 상태 글자를 실행 버튼으로 오인하지 않습니다.
                 "var roots=Array.prototype.slice.call(document.querySelectorAll('[role=dialog],.modal,.layer,.popup,[class*=premium],form')).filter(v).filter(function(n){var x=t(n);return x.indexOf('프리미엄')>=0&&x.indexOf('1시간')>=0;}).sort(function(a,b){return t(a).length-t(b).length;});" +
                 "if(!roots.length)return 'missing-container';var root=roots[0];" +
                 "var controls=root.querySelectorAll('button,a,input[type=button],input[type=submit]');var matches=[];var best=0;" +
                 "for(var i=0;i<controls.length;i++){var n=controls[i];if(!v(n)||n.disabled)continue;var label=t(n);if(!label||label==='1시간'||/(?:취소|닫기|뒤로|연장|해지)/.test(label))continue;var meta=(String(n.className||'')+' '+String(n.id||'')+' '+String(n.getAttribute('data-action')||'')).toLowerCase();var score=/^(?:프리미엄\\s*)?(?:등록|신청|구매|결제)(?:하기)?$/.test(label)?3:(/premium[^ ]*(?:reg|apply|submit)/i.test(meta)?2:(label==='확인'?1:0));if(score>best){matches=[n];best=score;}else if(score>0&&score===best){matches.push(n);}}" +
                 "if(best===0)return 'missing-submit';if(matches.length!==1)return 'submit-count:'+matches.length;matches[0].click();return 'clicked';})()";
                // The dialog count is taken before the submit script runs, so only dialogs raised
                // after it can prove submission.
                int dialogCountBeforeSubmit;
                lock (dialogSync)
                {
                    dialogCountBeforeSubmit = dialogMessages.Count;
                }
                string submitResult = await _client.EvaluateStringAsync(submitScript, token);
                bool submitted = string.Equals(submitResult, "clicked", StringComparison.Ordinal);
                // Any pending confirm is accepted, then 1.2 seconds give the site time to show its
                // result dialogs before they are read.
                await _client.TryAcceptDialogAsync(token);
                await Task.Delay(1200, token);
                lock (dialogSync)
                {
                    // A site dialog appearing after the submit script ran counts as proof of
                    // submission even when the script did not report 'clicked'.
                    if (!submitted && dialogMessages.Count > dialogCountBeforeSubmit)
                    {
                        submitted = true;
                    }
                }
                // Nothing was saved yet, so this exit leaves the purchase state untouched.
                if (!submitted)
                {
                    outcome.Message = "1시간 등록 최종 버튼을 안전하게 식별하지 못했습니다(" + (submitResult ?? "응답 없음") + ")";
                    return outcome;
                }

                // 사이트 대화상자가 성공/실패를 중계하기 전에는 등록으로 확정하지 않습니다.
                // 제출 직후 같은 상품을 대상 페이지에서 다시 읽어 사용 중 상태를 확인하고,
                // 구매 시각과 시간 수는 즉시 저장합니다.
                outcome.Submitted = true;
                // Purchase time, in Korea time ticks, and the hour count of 1 are stored and saved
                // before verification. A failed re-read below therefore cannot lose them. Clearing
                // the usage entry leaves premium status unknown until it is confirmed.
                DateTime now = KoreaNow();
                long purchaseTicks = now.Ticks;
                _state.AutoPremiumPurchaseTicks[candidateId] = purchaseTicks;
                _state.AutoPremiumPurchaseHours[candidateId] = 1;
                _state.KnownItemPremiumUsage.Remove(candidateId);
                _stateStore.Save(_state);
                ListingItem verifiedItem = null;
                try
                {
                    // Re-reads only the page where the listing was found, with a forced reload. If
                    // the listing has moved to another page, verifiedItem stays null and the
                    // dialogs alone decide.
                    PageItems verificationItems = await ReadPageItemsAsync(target.Page, token, true, true);
                    verifiedItem = verificationItems.Items.FirstOrDefault(delegate(ListingItem item)
                    {
                        return string.Equals(item.Id, candidateId, StringComparison.Ordinal);
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    outcome.Message = "등록 후 목록 확인 지연: " + ex.Message;
                }

                string dialogSummary;
                lock (dialogSync)
                {
                    // Non-blank dialog messages are joined with " / " into one summary that both
                    // message tests read.
                    dialogSummary = string.Join(" / ", dialogMessages.Where(delegate(string message)
                    {
                        return !string.IsNullOrWhiteSpace(message);
                    }));
                }
                // A failure phrase in any dialog overrides everything. Without one, either the
                // page showing premium as known and active or a success phrase counts as verified.
                bool explicitFailure = IsAutoPremiumFailureMessage(dialogSummary);
                bool verified = !explicitFailure && ((verifiedItem != null && verifiedItem.PremiumKnown && verifiedItem.Premium)
                    || IsAutoPremiumSuccessMessage(dialogSummary));
                // An explicit failure undoes the stored purchase time and hours and marks the
                // listing as not using premium.
                if (explicitFailure)
                {
                    outcome.Submitted = false;
                    _state.AutoPremiumPurchaseTicks.Remove(candidateId);
                    _state.AutoPremiumPurchaseHours.Remove(candidateId);
                    _state.KnownItemPremiumUsage[candidateId] = false;
                    outcome.Message = string.IsNullOrWhiteSpace(dialogSummary) ? "사이트에서 등록 실패로 응답했습니다." : dialogSummary;
                    return outcome;
                }
                if (verified)
                {
                    outcome.Success = true;
                    _state.KnownItemPremiumUsage[candidateId] = true;
                    outcome.Message = string.IsNullOrWhiteSpace(dialogSummary) ? "판매목록에서 프리미엄 사용을 확인했습니다." : dialogSummary;
                }
                else if (string.IsNullOrWhiteSpace(outcome.Message))
                {
                    outcome.Message = string.IsNullOrWhiteSpace(dialogSummary) ? "사이트의 완료 표식이 아직 갱신되지 않았습니다." : dialogSummary;
                }
                return outcome;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so the client's
                // dialog setting and handler list are always restored.
                _client.AutoAcceptDialogs = previousAutoAcceptDialogs;
                _client.DialogOpened -= dialogHandler;
            }
        }

        /// <summary>
        /// Reads pages without forced reload from _lastKnownListingPage, at least 1, down to page
        /// 1, and returns on the first exact id match. Example: last page 3 with the item on page 2
        /// reads page 3, then page 2, and returns Page = 2. A logged-out page throws instead of
        /// being skipped.
        /// </summary>
        private async Task<AutoPremiumTarget> FindAutoPremiumTargetAsync(string itemId, CancellationToken token)
        {
            int page = Math.Max(1, _lastKnownListingPage);
            while (page >= 1)
            {
                PageItems pageItems = await ReadPageItemsAsync(page, token, false, true);
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                for (int i = 0; i < pageItems.Items.Count; i++)
                {
                    ListingItem item = pageItems.Items[i];
                    if (string.Equals(item.Id, itemId, StringComparison.Ordinal))
                    {
                        // Refreshes the stored premium usage from the freshly read row before the
                        // caller checks it.
                        UpdateKnownPremiumUsage(item);
                        return new AutoPremiumTarget { Item = item, Page = page };
                    }
                }
                page--;
            }
            return null;
        }

        /// <summary>
        /// Needs the premium word followed by register/apply/request and then complete/success/"has
        /// been"/in use, or register/apply/request and completion followed later by premium. Null
        /// is tested as empty, which gives false.
        /// </summary>
        internal static bool IsAutoPremiumSuccessMessage(string message)
        {
            // 확인되지 않은 문구를 성공으로 추측하지 않고, 명시적 성공/적용 표현만 허용합니다.
            return Regex.IsMatch(message ?? "", @"(?:프리미엄.*(?:등록|적용|신청).*(?:완료|성공|되었습니다|사용\s*중)|(?:등록|적용|신청).*(?:완료|성공|되었습니다).*프리미엄)", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Matches a shortage of balance, mileage or points; register/request followed by fail or
        /// not allowed; or any error or exceeded wording. Null gives false.
        /// </summary>
        private static bool IsAutoPremiumFailureMessage(string message)
        {
            return Regex.IsMatch(message ?? "", @"(?:잔액|마일리지|포인트).*(?:부족|없)|(?:등록|신청).*(?:실패|불가)|오류|초과", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Due when no audit has completed yet, after 180 successful operations, or once 180
        /// seconds have passed since the last audit.
        /// </summary>
        private bool IsInventoryAuditDue()
        {
            if (!_initialInventoryScanned || _lastInventoryAuditUtc == DateTime.MinValue)
            {
                return true;
            }
            if (_successfulOperationsSinceInventoryAudit >= 180)
            {
                return true;
            }
            return DateTime.UtcNow - _lastInventoryAuditUtc >= TimeSpan.FromSeconds(180);
        }

        /// <summary>
        /// With force the due check is skipped and a full scan always runs.
        /// </summary>
        private async Task EnsureInventoryAuditAsync(CancellationToken token, bool force = false)
        {
            if (!force && !IsInventoryAuditDue())
            {
                return;
            }
            await ScanInventoryAsync(token);
        }

        /// <summary>
        /// Called only at the end of a scan that got through saving, so a scan that throws leaves
        /// the audit still due.
        /// </summary>
        private void MarkInventoryAuditCompleted()
        {
            _initialInventoryScanned = true;
            _lastInventoryAuditUtc = DateTime.UtcNow;
            _successfulOperationsSinceInventoryAudit = 0;
        }

        /// <summary>
        /// Page 1 is read first because its item counts and the DOM it leaves behind decide how
        /// many pages to read. Pages 2..N are then read in order. A later page overwrites an
        /// earlier entry with the same id. Exceeding MaximumListingScanPages throws rather than
        /// returning a partial list.
        /// </summary>
        private async Task<InventorySnapshot> ReadInventorySnapshotAsync(CancellationToken token, bool forceReload, bool filterConfiguredMarketplace = true)
        {
            InventorySnapshot snapshot = new InventorySnapshot();
            PageItems firstPage = await ReadPageItemsAsync(1, token, forceReload, filterConfiguredMarketplace);
            if (!firstPage.LoggedIn)
            {
                throw new LoginRequiredException();
            }
            AddInventoryPage(snapshot, firstPage, 1);
            // Reads pagination links from the page just loaded, which is page 1 at this point.
            int currentLastPage = await ReadCurrentListingLastPageAsync(token);
            int pageCount = ResolveListingScanPageCount(firstPage.RawItemCount, firstPage.ActiveSaleCount, currentLastPage);
            if (pageCount > MaximumListingScanPages)
            {
                throw new InvalidOperationException("판매 글이 " + MaximumListingScanPages + "페이지를 초과해 전체 목록을 안전하게 확인할 수 없습니다.");
            }
            for (int page = 2; page <= Math.Max(1, pageCount); page++)
            {
                PageItems pageItems = await ReadPageItemsAsync(page, token, forceReload, filterConfiguredMarketplace);
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                AddInventoryPage(snapshot, pageItems, page);
            }
            return snapshot;
        }

        /// <summary>
        /// Takes the larger of the detected last page, clamped to 1..MaximumListingScanPages, and
        /// the ceiling of active sales divided by rows per page, capped at 100. Example: detected
        /// 3, raw 20, active 75 gives (75 + 19) / 20 = 4 pages. The long arithmetic keeps the sum
        /// from overflowing.
        /// </summary>
        internal static int ResolveListingScanPageCount(int rawItemCount, int activeSaleCount, int detectedLastPage)
        {
            // A detected last page of zero or less still yields at least one page.
            int pageCount = Math.Max(1, Math.Min(MaximumListingScanPages, detectedLastPage));
            if (activeSaleCount > 0 && rawItemCount > 0)
            {
                long estimatedByActiveCount = (long)activeSaleCount + (long)rawItemCount - 1L;
                estimatedByActiveCount /= rawItemCount;
                pageCount = Math.Max(pageCount, (int)Math.Min(100, estimatedByActiveCount));
            }
            return pageCount;
        }

        private static void AddInventoryPage(InventorySnapshot snapshot, PageItems pageItems, int page)
        {
            // Pages are added in ascending order, so this ends as the highest page that had any
            // listing.
            if (pageItems.Items.Count > 0)
            {
                snapshot.HighestPageWithItems = page;
            }
            for (int index = 0; index < pageItems.Items.Count; index++)
            {
                ListingItem item = pageItems.Items[index];
                // Items with a blank id are not keyed, so they never enter the snapshot.
                if (!string.IsNullOrWhiteSpace(item.Id))
                {
                    snapshot.Items[item.Id] = item;
                }
            }
        }

        private async Task<int> ReadCurrentListingLastPageAsync(CancellationToken token)
        {
            // Scans links whose href contains page= or whose onclick mentions page. It takes 1–4
            // digit numbers that follow page with =, : or (, or that lead the combined href text,
            // and keeps the maximum, which starts at 1.
            const string script = "(function(){var max=1;var nodes=document.querySelectorAll('a[href*=\"page=\"],a[onclick*=\"page\"]');for(var i=0;i<nodes.length;i++){var text=String(nodes[i].getAttribute('href')||'')+' '+String(nodes[i].getAttribute('onclick')||'')+' '+String(nodes[i].textContent||'');var matches=text.match(/(?:page\\s*[=:(]\\s*|^\\s*)([0-9]{1,4})/ig)||[];for(var j=0;j<matches.length;j++){var digits=matches[j].match(/[0-9]{1,4}/);if(digits)max=Math.max(max,parseInt(digits[0],10)||1);}}return String(max);})()";
            string text = await _client.EvaluateStringAsync(script, token);
            int discovered;
            // An unreadable reply falls back to 10 pages.
            if (!int.TryParse(text, out discovered))
            {
                // 마지막 페이지 번호를 읽지 못하면 10페이지까지 확인합니다.
                return 10;
            }
            // Clamped to 1..MaximumListingScanPages.
            return Math.Max(1, Math.Min(MaximumListingScanPages, discovered));
        }

        /// <summary>
        /// Lists previously known, managed ids missing from the current list. A missing id is
        /// skipped if a newly seen, unclaimed id on the same server can stand in for it. It is also
        /// skipped if it is a registration target and its server already has _listingsPerServer
        /// listings. Each replacement is claimed once: two gone on server A with one new on A
        /// leaves one candidate.
        /// </summary>
        private List<string> GetPotentialMissingListingIds(Dictionary<string, ListingItem> current, HashSet<string> knownBeforeScan)
        {
            // Ids present now that were not known before this scan. Only these can act as
            // replacements.
            HashSet<string> newlyObservedIds = new HashSet<string>(
                current.Keys.Where(delegate(string id) { return !knownBeforeScan.Contains(id); }),
                StringComparer.Ordinal);
            HashSet<string> usedReplacementIds = new HashSet<string>(StringComparer.Ordinal);
            List<string> potentialMissingIds = new List<string>();
            foreach (string oldId in knownBeforeScan)
            {
                string server;
                // Ids still listed, or with no recorded server, are never candidates.
                if (current.ContainsKey(oldId) || !_state.KnownItemServers.TryGetValue(oldId, out server))
                {
                    continue;
                }

                string normalizedServer = NormalizeServer(server);
                // 현재 모드의 관리 대상이 아니면 사라짐 후보에서 제외합니다.
                if (!IsManagedListingForCurrentMode(oldId, normalizedServer))
                {
                    continue;
                }

                // 사라진 글과 같은 서버에서 새로 나타난 글을 대체글로 인정합니다.
                string replacementId = FindNewReplacementListingId(current, newlyObservedIds, usedReplacementIds, normalizedServer);
                if (!string.IsNullOrWhiteSpace(replacementId))
                {
                    usedReplacementIds.Add(replacementId);
                    continue;
                }

                // The per-server count is taken only after replacement matching fails.
                int count = CountCurrentListingsForServer(current, normalizedServer);
                if (IsRegistrationTargetId(oldId) && count >= _listingsPerServer)
                {
                    continue;
                }
                potentialMissingIds.Add(oldId);
            }
            return potentialMissingIds;
        }

        /// <summary>
        /// Counts previously known ids that are still managed in the current mode. This is the
        /// denominator for the percentage test in IsLargeMissingBatch.
        /// </summary>
        private int CountManagedKnownListings(HashSet<string> knownBeforeScan)
        {
            int managedKnownCount = 0;
            foreach (string oldId in knownBeforeScan)
            {
                string server;
                if (_state.KnownItemServers.TryGetValue(oldId, out server)
                    && IsManagedListingForCurrentMode(oldId, NormalizeServer(server)))
                {
                    managedKnownCount++;
                }
            }
            return managedKnownCount;
        }

        /// <summary>
        /// Examples: 3 missing of 10 managed gives 300 ≥ 200, true; 1 of 10 gives 100 &lt; 200,
        /// false; 5 or more is always true; zero is always false.
        /// </summary>
        internal static bool IsLargeMissingBatch(int missingCount, int managedKnownCount)
        {
            if (missingCount <= 0)
            {
                return false;
            }
            // 5개 이상이거나 관리 대상의 20% 이상이 사라지면 대량 사라짐으로 봅니다.
            return missingCount >= 5 || (managedKnownCount > 0 && missingCount * 100 >= managedKnownCount * 20);
        }

        private async Task ScanInventoryAsync(CancellationToken token)
        {
            // Snapshotted before scanning so ids first seen in this scan can be told apart from
            // ones already known.
            HashSet<string> knownBeforeScan = new HashSet<string>(_state.KnownItemServers.Keys, StringComparer.Ordinal);
            InventorySnapshot firstSnapshot = await ReadInventorySnapshotAsync(token, false);
            Dictionary<string, ListingItem> current = firstSnapshot.Items;
            int highestPageWithItems = firstSnapshot.HighestPageWithItems;

            int managedKnownCount = CountManagedKnownListings(knownBeforeScan);
            List<string> potentialMissingIds = GetPotentialMissingListingIds(current, knownBeforeScan);

            // A large batch is re-read twice with forced reloads, 700 ms apart. This stops a
            // momentary short page from triggering many recoveries at once.
            if (IsLargeMissingBatch(potentialMissingIds.Count, managedKnownCount))
            {
                int totalCandidateCount = potentialMissingIds.Count;
                _log.Invoke("대량 사라짐 후보 " + totalCandidateCount + "개를 감지해 상품등록 전에 판매목록을 2회 다시 확인합니다.");
                for (int verification = 1; verification <= 2; verification++)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(700), token);
                    InventorySnapshot verificationSnapshot = await ReadInventorySnapshotAsync(token, true);
                    current = verificationSnapshot.Items;
                    highestPageWithItems = verificationSnapshot.HighestPageWithItems;
                    potentialMissingIds = GetPotentialMissingListingIds(current, knownBeforeScan);
                    _log.Invoke("대량 사라짐 재확인 " + verification + "/" + 2 + ": 후보 " + potentialMissingIds.Count + "개");
                }
                // Still large after both rechecks: each candidate's MissingScans entry is raised
                // to at least 1, without lowering a higher count.
                if (IsLargeMissingBatch(potentialMissingIds.Count, managedKnownCount))
                {
                    for (int index = 0; index < potentialMissingIds.Count; index++)
                    {
                        string oldId = potentialMissingIds[index];
                        int currentScanCount;
                        _state.MissingScans.TryGetValue(oldId, out currentScanCount);
                        _state.MissingScans[oldId] = Math.Max(1, currentScanCount);
                    }
                    _log.Invoke("대량 사라짐이 2회 재확인에서도 유지되어 " + potentialMissingIds.Count + "개 복구를 진행합니다.");
                }
                else
                {
                    _log.Invoke("재확인 결과 대량 사라짐 상태가 해소되어 즉시 대량 복구하지 않습니다.");
                }
            }
            ReconcilePrimaryListingSelections(current);
            // Computed before the loop adds the current ids, so it is true only when nothing was
            // known before this scan.
            bool firstLearning = _state.KnownItemServers.Count == 0;

            // Every current listing refreshes its server, name and premium usage. Game, game code
            // and category are written only when present, so a blank value never erases a stored
            // one.
            foreach (KeyValuePair<string, ListingItem> pair in current)
            {
                string id = pair.Key;
                string server = NormalizeServer(pair.Value.Server);
                _state.KnownItemServers[id] = server;
                _state.KnownItemNames[id] = pair.Value.Name;
                if (!string.IsNullOrWhiteSpace(pair.Value.Game))
                {
                    _state.KnownItemGames[id] = pair.Value.Game;
                }
                if (!string.IsNullOrWhiteSpace(pair.Value.GameCode))
                {
                    _state.KnownItemGameCodes[id] = pair.Value.GameCode;
                }
                if (pair.Value.HasKnownGoods)
                {
                    _state.KnownItemCategories[id] = MarketplaceTradeCategory.Normalize(pair.Value.goods);
                }
                UpdateKnownPremiumUsage(pair.Value);

                // 현재 모드의 관리 대상이 아니면 복구 상태만 정리합니다.
                if (!IsManagedListingForCurrentMode(id, server))
                {
                    _state.MissingScans.Remove(id);
                    _state.ReportedMissing.Remove(id);
                    _state.MissingDetectedCounts.Remove(id);
                    _state.MissingDetectedAt.Remove(id);
                    _state.CurrentlyHidden.Remove(id);
                    _state.HiddenDetectedAt.Remove(id);
                    _state.UnhiddenRelistSuccessCounts.Remove(id);
                    _state.RecoveryLastAttemptTicks.Remove(id);
                    continue;
                }

                // A managed listing seen in this scan is no longer counted as missing in any scan.
                _state.MissingScans.Remove(id);
                // Newly hidden listings are added and time-stamped (MM-dd HH:mm:ss, Korea time),
                // and their unhidden counter is dropped. A listing that was hidden and is now
                // visible restarts its counter at 0.
                if (pair.Value.Hidden)
                {
                    _state.UnhiddenRelistSuccessCounts.Remove(id);
                    if (!_state.CurrentlyHidden.Contains(id))
                    {
                        _state.CurrentlyHidden.Add(id);
                        _state.HiddenDetectedAt[id] = KoreaNow().ToString("MM-dd HH:mm:ss");
                        _log.Invoke("숨김 글 감지: " + server + " / " + _state.HiddenDetectedAt[id]);
                    }
                }
                else if (_state.CurrentlyHidden.Remove(id))
                {
                    _state.UnhiddenRelistSuccessCounts[id] = 0;
                    _log.Invoke("숨김 해제 확인: " + server);
                }
                else if (_state.HiddenDetectedAt.ContainsKey(id) && !_state.UnhiddenRelistSuccessCounts.ContainsKey(id))
                {
                    // 숨김 해제는 확인됐지만 성공 횟수가 없는 항목은 0부터 셉니다.
                    _state.UnhiddenRelistSuccessCounts[id] = 0;
                }
                // A listing reported missing that reappears is logged once and its missing
                // counters are cleared below.
                if (_state.ReportedMissing.Remove(id))
                {
                    _log.Invoke("다시 확인된 글: " + server);
                }
                _state.MissingDetectedCounts.Remove(id);
                _state.MissingDetectedAt.Remove(id);
            }

            // Rebuilt from the final current list, which may come from a verification re-read
            // rather than the first snapshot.
            HashSet<string> newlyObservedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in current.Keys)
            {
                if (!knownBeforeScan.Contains(id))
                {
                    newlyObservedIds.Add(id);
                }
            }

            // 글이 있는 마지막 페이지를 기억합니다.
            if (highestPageWithItems > 0)
            {
                // FindAutoPremiumTargetAsync starts its backward page walk from this value. A scan
                // that found no items keeps the old value.
                _lastKnownListingPage = highestPageWithItems;
            }
            HashSet<string> usedReplacementIds = new HashSet<string>(StringComparer.Ordinal);

            // Iterating a copied key list keeps the loop valid even if calls in the body change
            // KnownItemServers.
            List<string> knownIds = new List<string>(_state.KnownItemServers.Keys);
            for (int index = 0; index < knownIds.Count; index++)
            {
                string id = knownIds[index];
                if (current.ContainsKey(id))
                {
                    continue;
                }
                // Each known id absent now is handled in this order. Unmanaged ids drop their
                // registration target. A same-server replacement takes over the old state. An id
                // whose server already has enough listings, and that was reported missing or is a
                // registration target, is released. Remaining registration targets stay pending,
                // and the rest are marked missing.
                string server = NormalizeServer(_state.KnownItemServers[id]);
                if (!IsManagedListingForCurrentMode(id, server))
                {
                    RemoveRegistrationTarget(_state, id);
                    continue;
                }
                string replacementId = FindNewReplacementListingId(current, newlyObservedIds, usedReplacementIds, server);
                if (!string.IsNullOrWhiteSpace(replacementId))
                {
                    usedReplacementIds.Add(replacementId);
                    // The replacement's current row is passed so the migrated state reflects it as
                    // it is now.
                    MigrateListingStateToReplacement(id, replacementId, server, current[replacementId]);
                    continue;
                }
                int serverCount = CountCurrentListingsForServer(current, server);
                if (IsMissingRecoveryTargetRedundant(_state.ReportedMissing.Contains(id) || IsRegistrationTargetId(id), serverCount, _listingsPerServer))
                {
                    RemoveRegistrationTarget(_state, id);
                    _log.Invoke("현재 판매목록의 서버별 글 수가 충족되어 오래된 상품등록 복구 대기를 해제했습니다: " + server);
                    continue;
                }
                if (IsRegistrationTargetId(id))
                {
                    EnsureRegistrationTargetPending(id, server);
                    continue;
                }
                MarkListingMissing(id, server);
            }
            if (firstLearning)
            {
                _log.Invoke("삭제 감지 기준 목록을 저장했습니다: " + current.Count + "개");
            }
            // Replaces this account's registry of own listing numbers with exactly the ids seen in
            // this scan.
            OwnListingNumberRegistry.ReplaceForAccount(_config.Index, current.Keys);
            // State is saved before the audit is marked complete, so a failed save leaves the next
            // audit still due.
            _stateStore.Save(_state);
            MarkInventoryAuditCompleted();
            _inventoryLoadedForSession = true;
            // Stamps the status with the time listing and premium data were last read, then
            // refreshes the derived status values before publishing them.
            _status.PremiumLastCheckedUtcTicks = DateTime.UtcNow.Ticks;
            RefreshInventoryStatus();
            RefreshSuccessStatus();
            PublishStatus();
        }

        /// <summary>
        /// Returns the first newly seen, unclaimed id on the given server, in dictionary
        /// enumeration order, or "" when there is none. Callers must add the result to
        /// usedReplacementIds so it is not claimed twice.
        /// </summary>
        private static string FindNewReplacementListingId(
            Dictionary<string, ListingItem> current,
            HashSet<string> newlyObservedIds,
            HashSet<string> usedReplacementIds,
            string server)
        {
            foreach (KeyValuePair<string, ListingItem> pair in current)
            {
                if (newlyObservedIds.Contains(pair.Key)
                    && !usedReplacementIds.Contains(pair.Key)
                    && string.Equals(NormalizeServer(pair.Value.Server), server, StringComparison.Ordinal))
                {
                    return pair.Key;
                }
            }
            return "";
        }

        /// <summary>
        /// Each item's server is normalized before comparing, so the server argument is expected to
        /// be normalized already.
        /// </summary>
        private static int CountCurrentListingsForServer(Dictionary<string, ListingItem> current, string server)
        {
            int count = 0;
            foreach (ListingItem item in current.Values)
            {
                if (string.Equals(NormalizeServer(item.Server), server, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
