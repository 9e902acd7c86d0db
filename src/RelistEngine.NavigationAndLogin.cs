/*
 * Drives a browser session through a marketplace's seller pages: it re-registers one listing after
 * fixing its title and character name, or after replacing its body with a fresh image plus text,
 * and it also moves between listing pages and checks whether the session is logged in. The two
 * relist methods share one sequence: fill the re-registration form through injected scripts, click
 * save, poll ConfirmationCondition, run ConfirmRelistScript, then poll ListingReturnedCondition.
 * During that sequence a dialog handler records the first alert text, which decides between
 * success, a hidden item and failure. A failed page load is checked with IsLoggedInAsync, so a
 * dropped session raises LoginRequiredException instead of a plain failure.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist {
    internal sealed partial class RelistEngine : IDisposable {
        /// <summary>
        /// Polled while waiting for the relist confirmation step. It is true once the page is back
        /// on the sell list, or once the reg_submit button is visible. When the premium notice's
        /// confirm button is found (by id, or as a visible button labelled 확인 inside a container
        /// whose text holds 프리미엄 등록안내), it clicks that button and returns false so polling
        /// continues. A data attribute limits these clicks to one per 600 ms: a click at t=1000
        /// blocks the poll at t=1100 (100 &lt; 600), and the poll at t=1600 clicks again.
        /// </summary>
        private const string ConfirmationCondition =
            "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || (function () {\n" +
            "    function visible(element) {\n" +
            "        if (!element) return false;\n" +
            "        var style = window.getComputedStyle(element);\n" +
            "        return style.display !== 'none' && style.visibility !== 'hidden' && element.getClientRects().length > 0;\n" +
            "    }\n" +
            "    function clean(value) {\n" +
            "        return String(value || '').replace(/\\s+/g, ' ').trim();\n" +
            "    }\n" +
            "    function findPremiumConfirmButton() {\n" +
            "        var direct = document.getElementById('premium_btn');\n" +
            "        if (visible(direct)) return direct;\n" +
            "        var buttons = Array.prototype.slice.call(document.querySelectorAll('button, a, input[type=\"button\"], input[type=\"submit\"]'));\n" +
            "        for (var i = 0; i < buttons.length; i++) {\n" +
            "            var button = buttons[i];\n" +
            "            if (!visible(button)) continue;\n" +
            "            var label = clean(button.value || button.textContent);\n" +
            "            if (label !== '확인') continue;\n" +
            "            var container = button.closest('[role=\"dialog\"], .modal, .layer, .popup, [class*=\"premium\"]') || button.parentElement;\n" +
            "            var surrounding = clean(container ? (container.innerText || container.textContent) : '');\n" +
            "            if (surrounding.indexOf('프리미엄 등록안내') >= 0) return button;\n" +
            "        }\n" +
            "        return null;\n" +
            "    }\n" +
            "    var premiumButton = findPremiumConfirmButton();\n" +
            "    if (premiumButton) {\n" +
            "        var now = Date.now();\n" +
            "        var lastClick = parseInt(premiumButton.getAttribute('data-autorelist-clicked-at') || '0', 10);\n" +
            "        if (!lastClick || now - lastClick >= 600) {\n" +
            "            premiumButton.setAttribute('data-autorelist-clicked-at', String(now));\n" +
            "            premiumButton.click();\n" +
            "        }\n" +
            "        return false;\n" +
            "    }\n" +
            "    return visible(document.getElementById('reg_submit'));\n" +
            "})()";

        /// <summary>
        /// Returns a status word that the callers check. 'already-returned' counts as success
        /// because the site has already gone back to the list. If the market-price agreement box is
        /// unchecked, the script checks it and dispatches bubbling input and change events so the
        /// page's own listeners see the change. It then clicks the visible reg_submit button.
        /// </summary>
        private const string ConfirmRelistScript =
            "(function () {\n" +
            "    if (location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0) return 'already-returned';\n" +
            "    var button = document.getElementById('reg_submit');\n" +
            "    if (!button) return 'missing-confirm-button';\n" +
            "    var style = window.getComputedStyle(button);\n" +
            "    if (style.display === 'none' || style.visibility === 'hidden' || button.getClientRects().length === 0) return 'hidden-confirm-button';\n" +
            "    var agreement = document.getElementById('market_price_agree');\n" +
            "    if (agreement && !agreement.checked) {\n" +
            "        agreement.checked = true;\n" +
            "        var inputEvent = document.createEvent('HTMLEvents');\n" +
            "        inputEvent.initEvent('input', true, false);\n" +
            "        agreement.dispatchEvent(inputEvent);\n" +
            "        var changeEvent = document.createEvent('HTMLEvents');\n" +
            "        changeEvent.initEvent('change', true, false);\n" +
            "        agreement.dispatchEvent(changeEvent);\n" +
            "    }\n" +
            "    button.click();\n" +
            "    return 'confirmed';\n" +
            "})()";

        /// <summary>
        /// Requires the sell-list path, a document past the loading state and at least one table. A
        /// bare path match could succeed before the list has rendered.
        /// </summary>
        private const string ListingReturnedCondition =
            "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 && document.readyState !== 'loading' && !!document.querySelector('table')";

        /// <summary>
        /// Expects the re-registration form for this candidate to be open already. It waits up to
        /// 20 s for it but does not navigate there itself. It returns Ok with a fixed marker string
        /// when nothing differs, HiddenItem when an alert contains 숨김, and otherwise Ok or Failed
        /// with the alert text or a default message.
        /// </summary>
        private async Task<RelistResult> RelistOneWithTitleAndCharacterUpdateAsync(Candidate candidate, string expectedTitle, string expectedCharacterName, CancellationToken token) {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
            // client's dialog event. TrySetResult keeps only the first alert, so later alerts are
            // ignored.
            var alert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only alerts are captured; other dialog types pass through unrecorded. A null message
            // is stored as an empty string, so the IndexOf checks below never see null.
            Action<string, string> dialogHandler = delegate(string type, string message) {
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase)) {
                    alert.TrySetResult(message ?? "");
                }
            };

            // The handler is attached before any form action so that an alert raised by the first
            // click is not missed. The finally block detaches it on every return path.
            _client.DialogOpened += dialogHandler;
            _client.AutoAcceptDialogs = true;
            try {
                // An empty result from KeepDigits fails at once. The same cleaned id is also
                // spliced into the readiness script, so the script only ever receives this cleaned
                // value.
                string safeId = KeepDigits(candidate.Id);
                if (safeId.Length == 0) return RelistResult.Failed("잘못된 상품 번호입니다.");

                // The form must match this id in the query string and must expose the title,
                // character and OK controls. Polling runs every 100 ms for up to 20 s.
                if (!await _client.WaitForConditionAsync(
                    "document.readyState !== 'loading' && location.pathname.indexOf('/myroom/sell/sell_re_reg.html') >= 0 && location.search.indexOf('id=" + safeId + "') >= 0 && !!document.querySelector('form[name=\"frmSell\"]') && !!document.getElementById('user_title') && !!document.getElementById('user_character') && !!document.getElementById('ok_btn')",
                    TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(100), token)) {
                    // A missing form can mean the session expired, so that case becomes
                    // LoginRequiredException, which the caller handles separately from a per-item
                    // failure.
                    if (!await IsLoggedInAsync(token)) throw new LoginRequiredException();
                    return RelistResult.Failed("제목·캐릭터명 수정 화면을 불러오지 못했습니다.");
                }

                // Each read falls back to an empty string when the input is absent, so the
                // comparisons below always receive a string.
                string currentTitle = await _client.EvaluateStringAsync(
                    "(function () { var title = document.getElementById('user_title'); return title ? String(title.value || '') : ''; })()", token);
                string currentCharacterName = await _client.EvaluateStringAsync(
                    "(function () { var character = document.getElementById('user_character'); return character ? String(character.value || '') : ''; })()", token);
                // Each flag decides separately whether its field needs rewriting. The flags also
                // choose the log label below.
                bool titleChanged = ShouldUpdateListingTitle(expectedTitle, currentTitle);
                bool characterChanged = ShouldUpdateListingCharacterName(expectedCharacterName, currentCharacterName);

                // When both fields already match, the method returns without submitting anything,
                // so the listing is not re-registered.
                if (!titleChanged && !characterChanged) {
                    _log("제목·캐릭터명 일치 확인: " + candidate.Server);
                    return RelistResult.Ok("__identity-matched__");
                }

                // For example, titleChanged=true and characterChanged=false gives 제목, and both
                // true gives 제목과 캐릭터명.
                string changedLabel = titleChanged && characterChanged ? "제목과 캐릭터명"
                    : titleChanged ? "제목" : "캐릭터명";
                _log(changedLabel + " 변경 확인: " + candidate.Server + " / 설정값으로 수정 후 재등록합니다.");

                // Base64 keeps quotes, backslashes and non-ASCII text from breaking the JavaScript
                // string literal. In the page, atob, then escape, then decodeURIComponent turns
                // the UTF-8 bytes back into the original text.
                string titleBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedTitle));
                string characterBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedCharacterName));
                // setValue focuses the field, assigns the value, fires input, change and blur,
                // then reads the value back, so any field that does not keep the exact text
                // reports value-mismatch. If the fixed-title checkbox is checked, it is unchecked
                // and re-read, and a box that stays checked stops the flow before the OK click.
                string fillResult = await _client.EvaluateStringAsync(
                    "(function () {\n" +
                    "    function decode(value) {\n" +
                    "        return decodeURIComponent(escape(atob(value)));\n" +
                    "    }\n" +
                    "    function fire(element, type) {\n" +
                    "        var event = document.createEvent('HTMLEvents');\n" +
                    "        event.initEvent(type, true, false);\n" +
                    "        element.dispatchEvent(event);\n" +
                    "    }\n" +
                    "    function setValue(element, value) {\n" +
                    "        element.focus();\n" +
                    "        element.value = value;\n" +
                    "        fire(element, 'input');\n" +
                    "        fire(element, 'change');\n" +
                    "        fire(element, 'blur');\n" +
                    "        return String(element.value || '') === value;\n" +
                    "    }\n" +
                    "    var title = document.getElementById('user_title');\n" +
                    "    var character = document.getElementById('user_character');\n" +
                    "    var button = document.getElementById('ok_btn');\n" +
                    "    if (!title || !character || !button) return 'missing-control';\n" +
                    "    var expectedTitle = decode('" + titleBase64 + "');\n" +
                    "    var expectedCharacter = decode('" + characterBase64 + "');\n" +
                    "    if (!setValue(title, expectedTitle) || !setValue(character, expectedCharacter)) return 'value-mismatch';\n" +
                    "    var fixedTitle = document.getElementById('fixed_trade_subject') || document.querySelector('input[name=\"fixed_trade_subject\"]');\n" +
                    "    if (fixedTitle && fixedTitle.checked) {\n" +
                    "        fixedTitle.checked = false;\n" +
                    "        fire(fixedTitle, 'change');\n" +
                    "    }\n" +
                    "    if (fixedTitle && fixedTitle.checked) return 'fixed-title-error';\n" +
                    "    button.click();\n" +
                    "    return 'clicked';\n" +
                    "})()", token);
                // Any status other than 'clicked' (missing-control, value-mismatch or
                // fixed-title-error) is reported together with the save action's failure message.
                if (!string.Equals(fillResult, "clicked", StringComparison.Ordinal)) {
                    return RelistResult.Failed("제목·캐릭터명 변경값을 적용하지 못했습니다: " + fillResult);
                }

                // The first confirmation wait lasts 8 s. With the retry below, the worst case is
                // about 20 s.
                bool confirmationReady = await _client.WaitForConditionAsync(ConfirmationCondition, TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(100), token);
                if (!confirmationReady) {
                    // A completed task is awaited only to read its value, so this never blocks.
                    // With no alert yet, the message is empty.
                    string earlyMessage = alert.Task.IsCompleted ? await alert.Task : "";
                    if (earlyMessage.IndexOf("숨김", StringComparison.Ordinal) >= 0) return RelistResult.HiddenItem();
                    // The layer is reopened only when no alert was shown and the page defines
                    // createLayerContent. An alert message means the site already answered, so the
                    // method skips the retry and reports that message.
                    bool retryOpened = string.IsNullOrWhiteSpace(earlyMessage) && string.Equals(
                        await _client.EvaluateStringAsync(
                            "(function () {\n" +
                            "    if (typeof createLayerContent !== 'function') return 'missing-create-layer';\n" +
                            "    createLayerContent();\n" +
                            "    return 'retry-opened';\n" +
                            "})()", token),
                        "retry-opened", StringComparison.Ordinal);
                    // The second wait lasts 12 s and polls the same condition, including the
                    // premium-notice auto-click.
                    if (retryOpened) {
                        confirmationReady = await _client.WaitForConditionAsync(ConfirmationCondition, TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(100), token);
                    }
                    // If an alert arrived, its text becomes the failure reason. Otherwise a
                    // default message is used.
                    if (!confirmationReady) {
                        return RelistResult.Failed(string.IsNullOrWhiteSpace(earlyMessage) ? "재등록 확인창을 찾지 못했습니다." : earlyMessage);
                    }
                }

                // Both 'confirmed' and 'already-returned' count as progress. Any other status word
                // is reported together with the failure message.
                string confirmResult = await _client.EvaluateStringAsync(ConfirmRelistScript, token);
                if (!string.Equals(confirmResult, "confirmed", StringComparison.Ordinal) && !string.Equals(confirmResult, "already-returned", StringComparison.Ordinal)) {
                    return RelistResult.Failed("재등록 확인 버튼 처리 실패: " + confirmResult);
                }

                // The return to the sell list is allowed 20 s. A timeout still checks the captured
                // alert for 숨김 before failing.
                if (!await _client.WaitForConditionAsync(ListingReturnedCondition, TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(100), token)) {
                    string failureMessage = alert.Task.IsCompleted ? await alert.Task : "";
                    if (failureMessage.IndexOf("숨김", StringComparison.Ordinal) >= 0) return RelistResult.HiddenItem();
                    return RelistResult.Failed(string.IsNullOrWhiteSpace(failureMessage) ? "제목·캐릭터명 수정 후 판매 목록으로 돌아오지 못했습니다." : failureMessage);
                }

                // When no alert came, a default success message is used. An alert containing 숨김
                // turns an apparent success into HiddenItem.
                string edited = alert.Task.IsCompleted ? await alert.Task : "제목·캐릭터명 수정 후 정상적으로 등록되었습니다.";
                if (edited.IndexOf("숨김", StringComparison.Ordinal) >= 0) {
                    return RelistResult.HiddenItem();
                } else {
                    return RelistResult.Ok(edited);
                }
            } finally {
                // Auto-accept is switched off instead of being set back to an earlier value. The
                // handler is removed so later dialogs no longer complete this call's task.
                _client.AutoAcceptDialogs = false;
                _client.DialogOpened -= dialogHandler;
            }
        }

        /// <summary>
        /// Opens the re-registration page itself, empties the editor, uploads imagePath through the
        /// editor's file input and waits for the image. It then rebuilds the body as the image
        /// followed by the converted productContent, with the title and character also set when
        /// replaceIdentity is true. It checks the result in both the editor and the hidden
        /// user_text field, then runs the same save, confirm and return sequence as the title-only
        /// path.
        /// </summary>
        private async Task<RelistResult> ReplaceBodyImageAndRelistAsync(
            Candidate candidate,
            string imagePath,
            string productContent,
            string expectedTitle,
            string expectedCharacterName,
            bool replaceIdentity,
            CancellationToken token) {
            // Alert capture works as in the title-only path: only the first alert text is kept,
            // and it later decides between HiddenItem, Ok and Failed.
            var alert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, string> dialogHandler = delegate(string type, string message) {
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase)) {
                    alert.TrySetResult(message ?? "");
                }
            };

            _client.DialogOpened += dialogHandler;
            _client.AutoAcceptDialogs = true;
            try {
                // The label appears in every failure and success message, so the messages show
                // which kind of edit was attempted.
                string actionName = replaceIdentity ? "모두 변경" : "내용·사진 변경";
                string safeId = KeepDigits(candidate.Id);
                if (safeId.Length == 0) return RelistResult.Failed("잘못된 상품 번호입니다.");
                // The cleaned id is used in the address and in the readiness script, which checks
                // that the loaded page is for this id.
                await _client.NavigateAsync("https://www.itemmania.com/myroom/sell/sell_re_reg.html?id=" + safeId, token);
                // The base condition requires the form, the OK button and a Quill (.ql-editor) or
                // Summernote-style (.note-editable) editing area. The title and character inputs
                // are required only when they are going to be set.
                string readyCondition = "document.readyState !== 'loading' && location.pathname.indexOf('/myroom/sell/sell_re_reg.html') >= 0 && location.search.indexOf('id=" + safeId + "') >= 0 && !!document.querySelector('form[name=\"frmSell\"]') && !!document.getElementById('ok_btn') && !!document.querySelector('#editor .ql-editor, #editor .note-editable, .ql-editor, .note-editable')" +
                    (replaceIdentity ? " && !!document.getElementById('user_title') && !!document.getElementById('user_character')" : "");
                if (!await _client.WaitForConditionAsync(readyCondition, TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(100), token)) {
                    if (!await IsLoggedInAsync(token)) throw new LoginRequiredException();
                    return RelistResult.Failed(actionName + " 화면을 불러오지 못했습니다.");
                }

                // The editor is reset to a single empty paragraph and the hidden user_text is
                // blanked, with input and change events fired on both. The selection is then
                // collapsed to the end of the editor, and errors from the Range API are swallowed.
                // The script reports 'prepared' only if no img is left and the editor text is
                // blank, so leftover content stops the flow.
                string prepareResult = await _client.EvaluateStringAsync(
                    "(function () {\n" +
                    "    function fire(element, type) {\n" +
                    "        if (!element) return;\n" +
                    "        var event = document.createEvent('HTMLEvents');\n" +
                    "        event.initEvent(type, true, false);\n" +
                    "        element.dispatchEvent(event);\n" +
                    "    }\n" +
                    "    var form = document.querySelector('form[name=\"frmSell\"]');\n" +
                    "    var editor = form ? form.querySelector('#editor .ql-editor, #editor .note-editable') : null;\n" +
                    "    var hidden = document.getElementById('user_text') || (form ? form.querySelector('[name=\"user_text\"]') : null);\n" +
                    "    if (!form || !editor || !hidden) return 'missing-editor';\n" +
                    "    editor.innerHTML = '<p><br></p>';\n" +
                    "    hidden.value = '';\n" +
                    "    fire(editor, 'input');\n" +
                    "    fire(editor, 'change');\n" +
                    "    fire(hidden, 'input');\n" +
                    "    fire(hidden, 'change');\n" +
                    "    editor.focus();\n" +
                    "    try {\n" +
                    "        var range = document.createRange();\n" +
                    "        range.selectNodeContents(editor);\n" +
                    "        range.collapse(false);\n" +
                    "        var selection = window.getSelection();\n" +
                    "        selection.removeAllRanges();\n" +
                    "        selection.addRange(range);\n" +
                    "    } catch (e) {\n" +
                    "    }\n" +
                    "    return editor.querySelectorAll('img').length === 0 && String(editor.textContent || '').trim().length === 0 ? 'prepared' : 'remove-failed';\n" +
                    "})()", token);
                // Stopping here keeps an old body image from ending up next to the new one.
                if (!string.Equals(prepareResult, "prepared", StringComparison.Ordinal)) {
                    return RelistResult.Failed("기존 본문 내용을 제거하지 못했습니다: " + prepareResult);
                }

                // The file input is looked up inside #editor, and a false result means it was not
                // found. The image path is passed as a one-element array.
                if (!await _client.SetFileInputFilesAsync("#editor input[type=\"file\"]", new[] { imagePath }, token)) {
                    return RelistResult.Failed("본문 사진 입력을 찾지 못했습니다.");
                }

                // Waiting for img[src] inside the editor gives the upload up to 30 s, polled every
                // 100 ms.
                const string uploadReadyCondition =
                    "(function () { var editor = document.querySelector('#editor .ql-editor, #editor .note-editable'); return !!(editor && editor.querySelector('img[src]')); })()";
                if (!await _client.WaitForConditionAsync(uploadReadyCondition, TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(100), token)) {
                    return RelistResult.Failed("본문 사진 업로드가 완료되지 않았습니다.");
                }

                // bodyHtml is what gets inserted. expectedBody is the normalized text that the
                // page's text extraction must equal afterwards.
                string bodyHtml = AccountProductContentStore.ToHtml(productContent);
                string expectedBody = AccountProductContentStore.NormalizeContent(productContent);
                // All four values are Base64-encoded for the same reason as in the title path.
                // Null title and character values become empty strings before encoding.
                string bodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(bodyHtml));
                string expectedBodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedBody));
                string titleBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedTitle ?? ""));
                string characterBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedCharacterName ?? ""));
                string replaceIdentityLiteral = replaceIdentity ? "true" : "false";
                // The script puts the uploaded image's outerHTML in a leading paragraph, appends
                // bodyHtml and copies the result into user_text. imageFirst requires exactly one
                // img[src], held alone and without text in the first non-empty child. semantic
                // removes images, adds a space after each block element, and collapses whitespace
                // and nbsp. For example, <p>A</p><p>B</p> becomes 'A B' instead of 'AB'. Both
                // checks run on the editor and on a detached div parsed from user_text.
                string insertResult = await _client.EvaluateStringAsync(
                    "(function () {\n" +
                    "    function decode(value) {\n" +
                    "        return decodeURIComponent(escape(atob(value)));\n" +
                    "    }\n" +
                    "    function fire(element, type) {\n" +
                    "        if (!element) return;\n" +
                    "        var event = document.createEvent('HTMLEvents');\n" +
                    "        event.initEvent(type, true, false);\n" +
                    "        element.dispatchEvent(event);\n" +
                    "    }\n" +
                    "    function clean(value) {\n" +
                    "        return String(value || '').replace(/\\u00a0/g, ' ').replace(/\\s+/g, ' ').trim();\n" +
                    "    }\n" +
                    "    function setValue(element, value) {\n" +
                    "        if (!element) return false;\n" +
                    "        element.focus();\n" +
                    "        element.value = value;\n" +
                    "        fire(element, 'input');\n" +
                    "        fire(element, 'change');\n" +
                    "        fire(element, 'blur');\n" +
                    "        return String(element.value || '') === value;\n" +
                    "    }\n" +
                    "    function semantic(root) {\n" +
                    "        if (!root) return '';\n" +
                    "        var clone = root.cloneNode(true);\n" +
                    "        var images = Array.prototype.slice.call(clone.querySelectorAll('img'));\n" +
                    "        for (var i = 0; i < images.length; i++) {\n" +
                    "            if (images[i].parentNode) images[i].parentNode.removeChild(images[i]);\n" +
                    "        }\n" +
                    "        var blocks = clone.querySelectorAll('br,p,div,li,tr,td,blockquote,h1,h2,h3,h4,h5,h6');\n" +
                    "        for (var j = 0; j < blocks.length; j++) {\n" +
                    "            blocks[j].appendChild(document.createTextNode(' '));\n" +
                    "        }\n" +
                    "        return clean(clone.innerText || clone.textContent || '');\n" +
                    "    }\n" +
                    "    function imageFirst(root) {\n" +
                    "        if (!root) return false;\n" +
                    "        var images = root.querySelectorAll('img[src]');\n" +
                    "        if (images.length !== 1) return false;\n" +
                    "        var first = null;\n" +
                    "        for (var i = 0; i < root.children.length; i++) {\n" +
                    "            var child = root.children[i];\n" +
                    "            if (child.querySelector('img[src]') || clean(child.innerText || child.textContent || '').length > 0) {\n" +
                    "                first = child;\n" +
                    "                break;\n" +
                    "            }\n" +
                    "        }\n" +
                    "        return !!(first && first.contains(images[0]) && first.querySelectorAll('img[src]').length === 1 && clean(first.innerText || first.textContent || '').length === 0);\n" +
                    "    }\n" +
                    "    var form = document.querySelector('form[name=\"frmSell\"]');\n" +
                    "    var editor = form ? form.querySelector('#editor .ql-editor, #editor .note-editable') : null;\n" +
                    "    var hidden = document.getElementById('user_text') || (form ? form.querySelector('[name=\"user_text\"]') : null);\n" +
                    "    if (!editor || !hidden) return 'missing-editor';\n" +
                    "    var image = editor.querySelector('img[src]');\n" +
                    "    if (!image) return 'missing-image';\n" +
                    "    var bodyHtml = decode('" + bodyBase64 + "');\n" +
                    "    var expectedBody = clean(decode('" + expectedBodyBase64 + "'));\n" +
                    "    editor.innerHTML = '<p>' + image.outerHTML + '</p>' + bodyHtml;\n" +
                    "    hidden.value = editor.innerHTML;\n" +
                    "    fire(editor, 'input');\n" +
                    "    fire(editor, 'change');\n" +
                    "    fire(hidden, 'input');\n" +
                    "    fire(hidden, 'change');\n" +
                    "    var hiddenRoot = document.createElement('div');\n" +
                    "    hiddenRoot.innerHTML = String(hidden.value || '');\n" +
                    "    if (!imageFirst(editor) || !imageFirst(hiddenRoot)) return 'image-order-error';\n" +
                    "    if (semantic(editor) !== expectedBody || semantic(hiddenRoot) !== expectedBody) return 'content-mismatch';\n" +
                    "    if (" + replaceIdentityLiteral + ") {\n" +
                    "        var expectedTitle = decode('" + titleBase64 + "');\n" +
                    "        var expectedCharacter = decode('" + characterBase64 + "');\n" +
                    "        var title = document.getElementById('user_title');\n" +
                    "        var character = document.getElementById('user_character');\n" +
                    "        if (!setValue(title, expectedTitle) || !setValue(character, expectedCharacter)) return 'identity-mismatch';\n" +
                    "        var fixedTitle = document.getElementById('fixed_trade_subject') || document.querySelector('input[name=\"fixed_trade_subject\"]');\n" +
                    "        if (fixedTitle && fixedTitle.checked) {\n" +
                    "            fixedTitle.checked = false;\n" +
                    "            fire(fixedTitle, 'change');\n" +
                    "        }\n" +
                    "        if (fixedTitle && fixedTitle.checked) return 'fixed-title-error';\n" +
                    "    }\n" +
                    "    return 'synchronized';\n" +
                    "})()", token);
                // Each status word (missing-editor, missing-image, image-order-error,
                // content-mismatch, identity-mismatch or fixed-title-error) is passed into the
                // failure message.
                if (!string.Equals(insertResult, "synchronized", StringComparison.Ordinal)) {
                    return RelistResult.Failed(actionName + " 값을 적용하지 못했습니다: " + insertResult);
                }

                // Saving is only attempted after the synchronized check, so a mismatched body is
                // never submitted.
                string submitResult = await _client.EvaluateStringAsync(
                    "(function () { var button = document.getElementById('ok_btn'); if (!button) return 'missing-button'; button.click(); return 'clicked'; })()", token);
                if (!string.Equals(submitResult, "clicked", StringComparison.Ordinal)) {
                    return RelistResult.Failed(actionName + " 저장 버튼을 찾지 못했습니다.");
                }

                // From here the flow matches the title-only path: an 8 s wait, an optional
                // createLayerContent retry with 12 s more, then confirmation.
                bool confirmationReady = await _client.WaitForConditionAsync(ConfirmationCondition, TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(100), token);
                if (!confirmationReady) {
                    string earlyMessage = alert.Task.IsCompleted ? await alert.Task : "";
                    if (earlyMessage.IndexOf("숨김", StringComparison.Ordinal) >= 0) return RelistResult.HiddenItem();
                    // As before, the retry runs only when no alert text exists and the page
                    // defines createLayerContent.
                    bool retryOpened = string.IsNullOrWhiteSpace(earlyMessage) && string.Equals(
                        await _client.EvaluateStringAsync(
                            "(function () { if (typeof createLayerContent !== 'function') return 'missing-create-layer'; createLayerContent(); return 'retry-opened'; })()", token),
                        "retry-opened", StringComparison.Ordinal);
                    if (retryOpened) {
                        confirmationReady = await _client.WaitForConditionAsync(ConfirmationCondition, TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(100), token);
                    }
                    if (!confirmationReady) {
                        return RelistResult.Failed(string.IsNullOrWhiteSpace(earlyMessage) ? "재등록 확인창을 찾지 못했습니다." : earlyMessage);
                    }
                }

                // 'already-returned' is accepted because the site may go back to the list before
                // this script runs.
                string confirmResult = await _client.EvaluateStringAsync(ConfirmRelistScript, token);
                if (!string.Equals(confirmResult, "confirmed", StringComparison.Ordinal) && !string.Equals(confirmResult, "already-returned", StringComparison.Ordinal)) {
                    return RelistResult.Failed("재등록 확인 버튼 처리 실패: " + confirmResult);
                }

                // On a 20 s timeout, a captured alert containing 숨김 gives HiddenItem. Otherwise
                // the alert text or a default message becomes the failure reason.
                if (!await _client.WaitForConditionAsync(ListingReturnedCondition, TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(100), token)) {
                    string failureMessage = alert.Task.IsCompleted ? await alert.Task : "";
                    if (failureMessage.IndexOf("숨김", StringComparison.Ordinal) >= 0) return RelistResult.HiddenItem();
                    return RelistResult.Failed(string.IsNullOrWhiteSpace(failureMessage) ? actionName + " 후 판매 목록으로 돌아오지 못했습니다." : failureMessage);
                }

                // Uses the alert text when one arrived, and otherwise a success message that
                // includes the action label.
                string edited = alert.Task.IsCompleted ? await alert.Task : actionName + " 후 정상적으로 등록되었습니다.";
                if (edited.IndexOf("숨김", StringComparison.Ordinal) >= 0) {
                    return RelistResult.HiddenItem();
                } else {
                    return RelistResult.Ok(edited);
                }
            } finally {
                // Auto-accept is switched off and the handler is detached on every exit, including
                // exceptions.
                _client.AutoAcceptDialogs = false;
                _client.DialogOpened -= dialogHandler;
            }
        }

        /// <summary>
        /// Navigation is skipped when the browser is already at the exact target address, compared
        /// without regard to case. For example, page 3 already open at that address only waits for
        /// readiness. A page that is not ready after 8 s gets one more navigation after a 350 ms
        /// pause and a 12 s wait.
        /// </summary>
        private async Task NavigateToListingPageAsync(int page, CancellationToken token, bool forceReload = false) {
            string target = "https://www.itemmania.com/myroom/sell/sell_regist.html?page=" + page + "&strRelationType=";
            // The tick count makes each forced target unique. forceReload also skips the
            // current-address check below.
            if (forceReload) {
                target += "&_autorelist=" + DateTime.UtcNow.Ticks;
            }
            bool navigated = forceReload;
            if (!navigated) {
                string current = await _client.EvaluateStringAsync("String(location.href)", token);
                navigated = !string.Equals(current, target, StringComparison.OrdinalIgnoreCase);
            }
            // NavigateAsync is passed the high-performance setting from the config.
            if (navigated) {
                await _client.NavigateAsync(target, token, _config.HighPerformanceMode);
            }
            bool ready = await _client.WaitForConditionAsync(
                ListingPageReadyCondition,
                TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(100), token);
            // The retry navigates without checking the current address, because the first load may
            // have stalled on the right address.
            if (!ready) {
                await Task.Delay(TimeSpan.FromMilliseconds(350), token);
                await _client.NavigateAsync(target, token, _config.HighPerformanceMode);
                ready = await _client.WaitForConditionAsync(
                    ListingPageReadyCondition,
                    TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(100), token);
            }
            // A login check tells an expired session, which throws LoginRequiredException, apart
            // from a slow page, which throws TimeoutException.
            if (!ready) {
                if (!await IsLoggedInAsync(token)) throw new LoginRequiredException();
                throw new TimeoutException("판매등록물품 페이지를 불러오지 못했습니다.");
            }
        }

        /// <summary>
        /// Recycles the browser page onto listing page 5 and records in _browserMemoryPrepared
        /// whether that worked. Failures other than cancellation are logged and swallowed, so the
        /// run continues.
        /// </summary>
        private async Task TryRecycleBrowserMemoryAsync(CancellationToken token) {
            try {
                string target = "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType=";
                // The 20 s readiness wait uses the overload without a poll interval. A timeout is
                // raised as an exception so that it reaches the logging catch below.
                await _client.RecyclePageAsync(target, token);
                if (!await _client.WaitForConditionAsync(ListingPageReadyCondition, TimeSpan.FromSeconds(20), token)) {
                    throw new TimeoutException("판매등록물품 화면 복귀 시간이 초과되었습니다.");
                }
                // This is set only after the listing page has been confirmed ready.
                _browserMemoryPrepared = true;
            } catch (OperationCanceledException) {
                // Cancellation is rethrown so a stop request is not mistaken for a recycling
                // failure.
                throw;
            } catch (Exception ex) {
                // The flag is cleared on failure, so it does not stay true from an earlier
                // success.
                _browserMemoryPrepared = false;
                _log("브라우저 메모리 정리를 건너뜁니다: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the site 3 s, polled every 80 ms, to show the sell list on its own before
        /// navigating to listing page 10 explicitly.
        /// </summary>
        private async Task WaitForListingReturnAsync(CancellationToken token) {
            if (!await _client.WaitForConditionAsync(
                ListingPageReadyCondition,
                TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(80), token)) {
                await NavigateToListingPageAsync(10, token);
            }
        }

        /// <summary>
        /// Returns false without a connected client. The script returns true when a logout control
        /// exists and false when the login form with both credential boxes is present. Otherwise it
        /// counts as logged in only on the site's sell path with matching list text and a table.
        /// </summary>
        private async Task<bool> IsLoggedInAsync(CancellationToken token) {
            if (_client == null || !_client.IsConnected) return false;
            try {
                // The regex matches 판매등록, 등록물품 or 판매중인 물품, with optional whitespace in the last
                // phrase. Combined with the table check, this treats a rendered seller list as
                // proof of a session.
                object value = await _client.EvaluateAsync("(function () { var logout = document.querySelector('a[href*=\"logout\"], [onclick*=\"logout\"], [data-action*=\"logout\"], [data-logout]'); if (logout) return true; var form = document.forms['g_LOGIN_FORM']; var idBox = document.getElementById('user_id'); var passwordBox = document.getElementById('user_password'); if (form && idBox && passwordBox && form.contains(idBox) && form.contains(passwordBox)) return false; var text = String(document.body && (document.body.innerText || document.body.textContent) || ''); return location.hostname.indexOf('itemmania.com') >= 0 && location.pathname.indexOf('/myroom/sell/') >= 0 && /판매등록|등록물품|판매중인\\s*물품/.test(text) && !!document.querySelector('table'); })()", token);
                // A non-bool result and any exception, cancellation included, both give false.
                return value is bool && (bool)value;
            } catch { return false; }
        }

        /// <summary>
        /// Tries to reuse an existing session before a fresh login. It returns true at once if
        /// already logged in. Otherwise it opens listing page 5 with dialogs auto-accepted and
        /// checks the login state again.
        /// </summary>
        private async Task<bool> ConfirmExistingSessionBeforeLoginAsync(CancellationToken token) {
            if (await IsLoggedInAsync(token)) return true;
            // When a VPN is enabled but not yet confirmed, the method returns false before any
            // navigation is attempted.
            if (_client == null || !_client.IsConnected || (_config.VpnEnabled && !_hasConfirmedVpn)) return false;

            string href;
            try { href = await _client.EvaluateStringAsync("String(location.href || '')", token); }
            catch { return false; }
            // Being on the login form already means there is no session to confirm.
            if ((href ?? "").IndexOf("/portal/user/p_login_form.html", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            // The earlier auto-accept setting is saved so the finally block can restore it, unlike
            // the relist methods, which switch it off.
            bool previousAutoAccept = _client.AutoAcceptDialogs;
            try {
                SetConnectionStatus("기존 로그인 확인 중");
                _client.AutoAcceptDialogs = true;
                const string target = "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType=";
                await _client.NavigateAsync(target, token);
                // The 650 ms pause and the dialog accept give a redirect or notice dialog time to
                // appear before the page-complete wait, whose result is ignored.
                await Task.Delay(TimeSpan.FromMilliseconds(650), token);
                await _client.TryAcceptDialogAsync(token);
                await _client.WaitForConditionAsync("document.readyState === 'complete'", TimeSpan.FromSeconds(10), token);
                if (await IsLoggedInAsync(token)) {
                    _log("기존 로그인 세션을 확인했습니다.");
                    return true;
                }
                return false;
            } catch (OperationCanceledException) {
                throw;
            } catch {
                return false;
            } finally {
                // The null check guards the restore in case the client is missing at this point.
                if (_client != null) _client.AutoAcceptDialogs = previousAutoAccept;
            }
        }

        /// <summary>
        /// Accepts any pending dialog and opens the login form with listing page 5 as the return
        /// address, escaped as one query value. It returns whether either state below appeared
        /// within 20 s.
        /// </summary>
        private async Task<bool> NavigateToLoginFormAsync(CancellationToken token) {
            await _client.TryAcceptDialogAsync(token);
            const string returnUrl = "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType=";
            // EscapeDataString encodes the return address's own '?', '=' and '&', so they stay
            // inside the returnUrl value.
            string loginUrl = "https://www.itemmania.com/portal/user/p_login_form.html?returnUrl=" + Uri.EscapeDataString(returnUrl);
            await _client.NavigateAsync(loginUrl, token);
            // Success means either a login form with both credential inputs and no logout control,
            // or a sell page with a table. The second case covers a site that redirects an already
            // logged-in session straight back to the list.
            return await _client.WaitForConditionAsync(
                "(!document.querySelector('a[href*=\"logout\"], [onclick*=\"logout\"], [data-action*=\"logout\"], [data-logout]') && !!document.getElementById('user_id') && !!document.getElementById('user_password') && !!document.forms['g_LOGIN_FORM']) || (location.hostname.indexOf('itemmania.com') >= 0 && location.pathname.indexOf('/myroom/sell/') >= 0 && !!document.querySelector('table'))",
                TimeSpan.FromSeconds(20), token);
        }
    }
}
