/*
 * Registers a new marketplace listing from a template by driving the controlled browser. It opens
 * the registration form, fills the category, quantity, price and body through injected scripts,
 * and can upload one product image so it sits ahead of the body. It then clicks the submit button
 * and the second confirmation button. The new listing is proven either from the completion page or
 * by scanning the sell list for an ID that was not known before, and both paths match candidates
 * with VerifyRegisteredListingAgainstTemplateAsync. Persistent state guards against duplicates:
 * the catalog key is marked as submitted-but-unverified just before the first click, unmarked if
 * that click is refused, and re-marked with the failure reason when completion cannot be
 * confirmed. Later calls for a marked key throw instead of posting again. A dialog handler with
 * auto-accept stays attached for the whole attempt and is removed in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : System.IDisposable
    {
        /// <summary>
        /// Returns true only after a new listing is confirmed and passed to
        /// ApplySuccessfulProductRegistration. Returns false for failures that happen before
        /// anything is submitted: form not loaded, goods type mismatch, fill or image steps
        /// failing, or the pre-click check refusing. Once submission may have happened, any
        /// unconfirmed outcome ends in SubmittedUnverifiedRegistrationException rather than false.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RegisterProductFromTemplateAsync(string missingId, string server, ListingTemplate template, string productImagePath, System.Threading.CancellationToken token, MarketplaceServerOption registrationTarget = null)
        {
            // A null missingId becomes an empty string, and that value is kept so the resolved ID
            // can be compared against it.
            string replacementId = missingId ?? "";
            // The resolver may substitute an existing pending recovery ID for the same server. The
            // ordinal comparison detects that substitution, and only then is the link logged.
            missingId = ResolvePendingRegistrationReplacementId(_state, replacementId, server);
            if (!string.Equals(replacementId, missingId, StringComparison.Ordinal))
            {
                _log("신규 상품등록과 같은 서버의 기존 복구 대기를 연결했습니다: " + NormalizeServer(server));
            }

            // Snapshot of every item ID known before registering, copied into a new set. The list
            // scan later treats only IDs absent from this set as possibly new, so it must be taken
            // before the browser does anything.
            HashSet<string> itemIdsBefore = new HashSet<string>(_state.KnownItemServers.Keys, StringComparer.Ordinal);
            // The count before registering is handed to ApplySuccessfulProductRegistration on
            // every success path below.
            int previousItemCount = GetItemCount(missingId);
            // One key identifies this template and target pair both for the block check below and
            // for marking the submission later.
            string registrationCatalogKey = BuildRegistrationCatalogKey(template, registrationTarget);
            SubmittedUnverifiedRegistration blockedRegistration;
            // A key left unverified by an earlier attempt stops the call here, before the dialog
            // handler is attached or the browser is touched. The stored record supplies the key
            // and server carried by the exception.
            if (TryGetSubmittedUnverifiedRegistration(registrationCatalogKey, out blockedRegistration))
            {
                throw new SubmittedUnverifiedRegistrationException(
                    blockedRegistration.CatalogKey,
                    blockedRegistration.ServerName,
                    "이 서버는 이전 상품등록 완료 여부를 확정하지 못해 재등록이 차단되어 있습니다. " +
                    "판매목록에서 직접 확인한 뒤 시작 화면에서 차단을 해제해 주세요.",
                    null);
            }

            // Stays null until the clone is made; the catch filter requires it to be non-null, so
            // errors raised before cloning propagate without reconciliation.
            ListingTemplate registrationTemplate = null;
            // Set true immediately before the submit click and reset if the click does not happen.
            // While it is true, any exception (other than the block exception) is routed into the
            // reconciliation catch.
            bool submissionMayHaveStarted = false;
            bool hasProductImage = !string.IsNullOrWhiteSpace(productImagePath);
            // Holds the text of the first alert seen during the attempt; TrySetResult ignores
            // later alerts. RunContinuationsAsynchronously keeps code awaiting this task from
            // running inline on the thread that raised the dialog event.
            TaskCompletionSource<string> alert =
                new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            Action<string, string> dialogHandler = delegate(string type, string message)
            {
                // Only dialogs whose type is "alert", compared case-insensitively, are recorded; a
                // null message is stored as an empty string.
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase))
                {
                    alert.TrySetResult(message ?? "");
                }
            };

            // Subscribing and enabling auto-accept before navigation means alerts raised at any
            // step are captured; finally reverses both on every exit.
            _client.DialogOpened += dialogHandler;
            _client.AutoAcceptDialogs = true;

            try
            {
                await _client.NavigateAsync(ProductRegistrationUrl, token, false);
                // Waits up to 20 seconds for a fully loaded page that has the sell form and the
                // ok_btn button. A timeout returns false with no state changed.
                if (!await _client.WaitForConditionAsync(
                    "document.readyState === 'complete' && " +
                    "!!document.querySelector('form[name=\"frmSell\"]') && " +
                    "!!document.getElementById('ok_btn')",
                    TimeSpan.FromSeconds(20), token))
                {
                    return false;
                }

                // The account overrides and normalization below are applied to the clone; the
                // original template is still used later for the goods-type comparison.
                registrationTemplate = template.Clone();
                // Image tags are stripped from the body text because the product image is uploaded
                // separately. The body script later requires an exact image count in the editor.
                registrationTemplate.UserText = RemoveImageTags(
                    registrationTemplate.UserText);
                // The title, character name and content stored for the account at _config.Index
                // are applied before Normalize, so normalization sees the final values.
                ApplyAccountProductTitle(
                    registrationTemplate,
                    AccountTitleStore.GetTitle(_config.Index));
                ApplyAccountCharacterName(
                    registrationTemplate,
                    AccountCharacterStore.GetCharacterName(_config.Index));
                ApplyAccountProductContent(
                    registrationTemplate,
                    AccountProductContentStore.GetContent(_config.Index));
                registrationTemplate.Normalize();
                // If the money quantity unit cannot be normalized, the method stops before any
                // field on the page is touched.
                if (!NormalizeMarketplaceMoneyQuantityUnit(registrationTemplate))
                {
                    _log("상품등록 게임머니 수량 단위를 정규화하지 못했습니다: " + server);
                    return false;
                }
                // The template is sent to the page as Base64 of UTF-8 JSON, so it can be placed
                // inside a single-quoted JavaScript literal without escaping. The scripts reverse
                // this with atob, escape and decodeURIComponent, which restores non-ASCII text
                // such as titles.
                string registrationTemplateJson = _serializer.Serialize(registrationTemplate);
                string templateBase64 = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(registrationTemplateJson));

                // Sets game, server and goods codes, then drops a hidden marker span inside
                // d_template and selects and clicks the goods-type radio. The wait conditions
                // below require the marker to be gone, so they pass only after the page has
                // replaced that container's contents in response to the type change. The script
                // returns the lower-cased type, or 'missing-type' when no matching radio exists.
                // Doubled quotes are verbatim-string escapes for single double quotes in the
                // JavaScript.
                string categorySelectionScript = @"
(function () {
    var t = JSON.parse(
        decodeURIComponent(escape(atob('" + templateBase64 + @"'))));
    function fire(element, type) {
        if (!element) return;
        var event = document.createEvent('HTMLEvents');
        event.initEvent(type, true, false);
        element.dispatchEvent(event);
    }
    function setValue(id, value) {
        var element = document.getElementById(id);
        if (!element) return;
        element.value = value == null ? '' : String(value);
        fire(element, 'input');
        fire(element, 'change');
    }
    setValue('game_code', t.GameCode);
    setValue('game_code_text', t.GameText);
    setValue('server_code', t.ServerCode);
    setValue('server_code_text', t.ServerText);
    setValue('user_goods', t.UserGoods);

    var type = String(t.GoodsType || 'general').toLowerCase();
    var oldMarker = document.getElementById(
        'itemmania_autorelist_template_pending');
    if (oldMarker && oldMarker.parentNode) {
        oldMarker.parentNode.removeChild(oldMarker);
    }
    var templateContainer =
        document.getElementById('d_template');
    if (templateContainer) {
        var marker = document.createElement('span');
        marker.id = 'itemmania_autorelist_template_pending';
        marker.style.display = 'none';
        templateContainer.appendChild(marker);
    }

    var radio = document.querySelector(
        'input[name=""user_goods_type""][value=""' +
        type + '""]');
    if (!radio) return 'missing-type';
    radio.checked = true;
    radio.click();
    fire(radio, 'change');
    return type;
})()";

                // The result is compared to the caller's template.GoodsType, ignoring case. For
                // example, "Division" matches the returned "division". An empty GoodsType makes
                // the script fall back to 'general', which does not equal the empty string, so the
                // method returns false.
                string selectedType = await _client.EvaluateStringAsync(
                    categorySelectionScript, token);
                if (!string.Equals(selectedType, template.GoodsType,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // The fields awaited depend on the goods type. Division needs the min, max, unit
                // and unit-price inputs; categories that need a general quantity need quantity and
                // price; all others need only price. Every variant also requires the marker to be
                // gone.
                string conditionScript;
                if (string.Equals(registrationTemplate.GoodsType, "division",
                    StringComparison.OrdinalIgnoreCase))
                {
                    conditionScript =
                        "!document.getElementById('itemmania_autorelist_template_pending') && " +
                        "!!document.getElementById('user_quantity_min') && " +
                        "!!document.getElementById('user_quantity_max') && " +
                        "!!document.getElementById('user_division_unit') && " +
                        "!!document.getElementById('user_division_price')";
                }
                else if (MarketplaceTradeCategory.RequiresGeneralQuantity(
                    registrationTemplate.UserGoods))
                {
                    conditionScript =
                        "!document.getElementById('itemmania_autorelist_template_pending') && " +
                        "!!document.getElementById('user_quantity') && " +
                        "!!document.getElementById('user_price')";
                }
                else
                {
                    conditionScript =
                        "!document.getElementById('itemmania_autorelist_template_pending') && " +
                        "!!document.getElementById('user_price')";
                }

                // 20 seconds for the type-specific fields to appear; a timeout returns false
                // before anything is submitted.
                if (!await _client.WaitForConditionAsync(conditionScript,
                    TimeSpan.FromSeconds(20), token))
                {
                    return false;
                }

                // Writes each value into both the visible _tmp input and the real input. It calls
                // the page's setUnit and qtyStreamSetValue only when they are defined, and fires
                // input, change and blur so the page's own handlers run. Division listings also
                // get discount settings; other types get a single quantity and price. Premium
                // time, highlight time, quick-icon use and re-registration count are always forced
                // to '0', and compensation is always unchecked, whatever the template says. The
                // script returns 'filled', or 'missing-form' when the form is absent.
                string fillScript = @"
(function () {
    var t = JSON.parse(
        decodeURIComponent(escape(atob('" + templateBase64 + @"'))));
    var form = document.querySelector('form[name=""frmSell""]');
    if (!form) return 'missing-form';
    function fire(element, type) {
        if (!element) return;
        var event = document.createEvent('HTMLEvents');
        event.initEvent(type, true, false);
        element.dispatchEvent(event);
    }
    function setValue(id, value) {
        var element = document.getElementById(id);
        if (!element) return;
        element.value = value == null ? '' : String(value);
        fire(element, 'input');
        fire(element, 'change');
        fire(element, 'blur');
    }
    function setNamed(name, value) {
        var element = form.querySelector('[name=""' + name + '""]');
        if (!element) return;
        element.value = value == null ? '' : String(value);
        fire(element, 'input');
        fire(element, 'change');
        fire(element, 'blur');
    }
    function setChecked(name, checked) {
        var element = form.querySelector(
            'input[name=""' + name + '""]');
        if (!element) return;
        element.checked = !!checked;
        fire(element, 'change');
    }

    setValue('game_code', t.GameCode);
    setValue('game_code_text', t.GameText);
    setValue('server_code', t.ServerCode);
    setValue('server_code_text', t.ServerText);
    setValue('user_goods', t.UserGoods);
    var type = String(t.GoodsType || 'general').toLowerCase();
    var moneyUnit = String(t.GamemoneyUnit || '1');
    if (typeof setUnit === 'function') setUnit(moneyUnit, type);
    setValue('gamemoney_unit', moneyUnit);
    setValue('gamemoney_unit1', moneyUnit);
    setValue('gamemoney_unit2', moneyUnit);

    if (type === 'division') {
        setValue('user_quantity_min_tmp', t.QuantityMin);
        setValue('user_quantity_min', t.QuantityMin);
        setValue('user_quantity_max_tmp', t.QuantityMax);
        setValue('user_quantity_max', t.QuantityMax);
        setValue('user_division_unit_tmp', t.DivisionUnit);
        setValue('user_division_unit', t.DivisionUnit);
        if (typeof qtyStreamSetValue === 'function' && document.getElementById('user_quantity_min_tmp')) {
            qtyStreamSetValue(t.QuantityMin, 'min');
            qtyStreamSetValue(t.QuantityMax, 'max');
            qtyStreamSetValue(t.DivisionUnit, 'unit');
        }
        setValue('user_division_price', t.DivisionPrice);
        setChecked('discount_use', t.DiscountUse);
        setValue('discount_quantity', t.DiscountQuantity);
        setValue(
            'discount_quantity_cnt',
            t.DiscountQuantityCount);
        setValue('discount_price', t.DiscountPrice);
    } else {
        setValue('user_quantity_tmp', t.Quantity);
        setValue('user_quantity', t.Quantity);
        if (typeof qtyStreamSetValue === 'function' && document.getElementById('user_quantity_tmp')) qtyStreamSetValue(t.Quantity, 'general');
        setValue('user_price', t.Price);
    }

    setValue('user_character', t.CharacterName);
    setValue('user_title', t.UserTitle);
    setValue('user_text', t.UserText);
    setChecked('fixed_trade_subject', t.FixedTitle);
    setChecked('font_bold', t.FontBold);
    setChecked('font_blue', t.FontBlue);
    setNamed('use_flag', t.UseFlag);

    var editors = form.querySelectorAll(
        '.ql-editor, .note-editable');
    for (var i = 0; i < editors.length; i++) {
        editors[i].innerHTML = String(t.UserText || '');
        fire(editors[i], 'input');
    }

    setValue('user_premium_time', '0');
    setValue('user_highlight_time', '0');
    setValue('user_quickicon_use', '0');
    setValue('rereg_count', '0');
    setChecked('use_compensation', false);

    return 'filled';
})()";

                string filled = await _client.EvaluateStringAsync(fillScript, token);
                if (!string.Equals(filled, "filled", StringComparison.Ordinal))
                {
                    return false;
                }

                // Image path: clear the editor, upload through its file input, then wait until the
                // inserted image has a usable source. The body script that follows then places the
                // image ahead of the body text.
                if (hasProductImage)
                {
                    // Locates the Quill instance through window.editor, the container's __quill or
                    // Quill.find, and drops it if it has no setContents. It clears the editor with
                    // setContents([]) or, without Quill, with an empty paragraph, then empties the
                    // hidden user_text field. The caret goes to position 0 and the editor is
                    // focused before the file input is set. The script reports 'prepared' only if
                    // no image and no text remain.
                    string editorPrepared = await _client.EvaluateStringAsync(@"
(function () {
    var form = document.querySelector('form[name=""frmSell""]');
    var editor = form
        ? form.querySelector('#editor .ql-editor,#editor .note-editable')
        : null;
    var hidden = document.getElementById('user_text') ||
        (form ? form.querySelector('[name=""user_text""]') : null);
    if (!editor || !hidden) return 'missing-editor';
    function fire(element, type) {
        var event = document.createEvent('HTMLEvents');
        event.initEvent(type, true, false);
        element.dispatchEvent(event);
    }
    var quill = null;
    var container = editor.closest
        ? editor.closest('.ql-container') : null;
    try {
        if (window.editor && window.editor.root === editor)
            quill = window.editor;
        else if (container && container.__quill)
            quill = container.__quill;
        else if (window.Quill &&
            typeof window.Quill.find === 'function')
            quill = window.Quill.find(container || editor);
    } catch (ignore) {}
    if (quill && typeof quill.setContents !== 'function')
        quill = null;
    try {
        if (quill) {
            quill.setContents([], 'api');
            if (typeof quill.setSelection === 'function')
                quill.setSelection(0, 0, 'silent');
        } else {
            editor.innerHTML = '<p><br></p>';
        }
    } catch (error) {
        return 'clear-failed';
    }
    hidden.value = '';
    fire(editor, 'input');
    fire(editor, 'change');
    fire(hidden, 'input');
    fire(hidden, 'change');
    editor.focus();
    return editor.querySelectorAll('img').length === 0 &&
        String(editor.textContent || '').trim().length === 0
        ? 'prepared' : 'clear-failed';
})()", token);
                    if (!string.Equals(editorPrepared, "prepared", StringComparison.Ordinal))
                    {
                        _log("상품등록 사진 우선 배치 준비에 실패했습니다: " +
                            server + " / " + editorPrepared);
                        return false;
                    }

                    // Sets the product image on the file input inside #editor; false is treated as
                    // the input not being found.
                    if (!await _client.SetFileInputFilesAsync(
                        "#editor input[type=\"file\"]",
                        new[] { productImagePath }, token))
                    {
                        _log("상품등록 사진 입력을 찾지 못했습니다: " + server);
                        return false;
                    }

                    // Waits up to 30 seconds for an editor image whose src is a PNG or JPEG data
                    // URL or resolves to an http or https URL. For example, a blob: source keeps
                    // the wait running until the timeout returns false.
                    if (!await _client.WaitForConditionAsync(
                        "(function(){var image=document.querySelector(" +
                        "'#editor .ql-editor img[src], .note-editable img[src]');" +
                        "if(!image)return false;var source=String(image.getAttribute('src')" +
                        "||image.currentSrc||'');if(/^data:image\\/(?:png|jpe?g);base64,/i" +
                        ".test(source))return true;try{var url=new URL(source,location.href);" +
                        "return url.protocol==='http:'||url.protocol==='https:';" +
                        "}catch(error){return false;}})()",
                        TimeSpan.FromSeconds(30), token))
                    {
                        _log("상품등록 사진 업로드가 완료되지 않았습니다: " + server);
                        return false;
                    }
                }

                // This flag is written into the body script as the literal true or false.
                bool expectsUploadedImage = hasProductImage;
                // Rebuilds the editor so the uploaded image, if any, comes first and the template
                // body follows. With Quill it sets an image embed plus two newlines and pastes the
                // body HTML at the end; otherwise it assigns the combined HTML directly. It then
                // requires exactly one image when an image is expected and none otherwise, so a
                // body that still carried an image would fail. Finally it copies the editor HTML
                // into user_text, the field the form submits.
                string bodyScript = @"
(function () {
    var t = JSON.parse(decodeURIComponent(escape(atob('" + templateBase64 + @"'))));
    var editor = document.querySelector('#editor .ql-editor, .note-editable');
    var hidden = document.getElementById('user_text');
    if (!editor || !hidden) return false;
    var requireImage = " + (expectsUploadedImage ? "true" : "false") + @";
    var uploadedImage = editor.querySelector('img[src]');
    if (requireImage && !uploadedImage) return false;
    var body = String(t.UserText || '');
    var finalHtml = (uploadedImage ? '<p>' + uploadedImage.outerHTML + '</p>' : '') + body;
    var quill = null;
    var container = editor.closest ? editor.closest('.ql-container') : null;
    try { if (window.editor && window.editor.root === editor) quill = window.editor; else if (container && container.__quill) quill = container.__quill; else if (window.Quill && typeof window.Quill.find === 'function') quill = window.Quill.find(container || editor); } catch (ignore) {}
    if (quill && typeof quill.setContents !== 'function') quill = null;
    try {
        if (quill && quill.clipboard && typeof quill.clipboard.dangerouslyPasteHTML === 'function') {
            var imageSource = uploadedImage ? String(uploadedImage.getAttribute('src') || uploadedImage.currentSrc || '') : '';
            quill.setContents(imageSource ? [{insert:{image:imageSource}},{insert:'\n'},{insert:'\n'}] : [], 'silent');
            if (body.length) quill.clipboard.dangerouslyPasteHTML(Math.max(0, quill.getLength() - 1), body, 'api');
            if (typeof quill.update === 'function') quill.update('silent');
            if (typeof quill.setSelection === 'function' && typeof quill.getLength === 'function') quill.setSelection(Math.max(0, quill.getLength() - 1), 0, 'silent');
        } else {
            editor.innerHTML = finalHtml;
        }
    } catch (error) { return false; }
    if (requireImage && editor.querySelectorAll('img[src]').length !== 1) return false;
    if (!requireImage && editor.querySelectorAll('img[src]').length !== 0) return false;
    function fire(element, type) { var event = document.createEvent('HTMLEvents'); event.initEvent(type, true, false); element.dispatchEvent(event); }
    hidden.value = editor.innerHTML;
    fire(editor, 'input'); fire(editor, 'change'); fire(hidden, 'input'); fire(hidden, 'change');
    return true;
})()";

                // Only a boxed boolean true counts as success; any other value, including a
                // string, returns false.
                object bodyFilled = await _client.EvaluateAsync(bodyScript, token);
                if (!(bodyFilled is bool) || !(bool)bodyFilled)
                {
                    return false;
                }

                // The key is marked before the click, so that if the process stops after the click
                // the key stays blocked and is not posted twice. The returned CatalogKey replaces
                // the local key, so the removal and re-marking below use the stored record's key.
                SubmittedUnverifiedRegistration submittedRegistration =
                    MarkSubmittedUnverifiedRegistration(
                        registrationCatalogKey,
                        server,
                        "상품등록 제출 요청 처리 중",
                        false);
                registrationCatalogKey = submittedRegistration.CatalogKey;
                submissionMayHaveStarted = true;

                // The helper checks the page against the template and target before clicking
                // ok_btn. Any result other than "clicked" means the button was not clicked.
                string submissionAttempt =
                    await ClickRegistrationButtonIfTargetMatchesAsync(
                        registrationTemplate,
                        registrationTarget,
                        hasProductImage,
                        hasProductImage,
                        "ok_btn",
                        false,
                        token);
                // Because nothing was submitted, the mark is removed and the state saved at once,
                // and the call returns false without leaving a block.
                if (!string.Equals(submissionAttempt, "clicked", StringComparison.Ordinal))
                {
                    submissionMayHaveStarted = false;
                    _state.SubmittedUnverifiedRegistrations.Remove(
                        registrationCatalogKey);
                    _stateStore.Save(_state);
                    _log("상품등록 제출 직전 안전검증 실패: " + server +
                        " / " + submissionAttempt);
                    return false;
                }

                // Polls every 50 ms for up to 8 seconds until either the sell-list path is reached
                // or the reg_submit confirmation is visible. While a premium notice layer is
                // shown, its confirm button is clicked at most once per 600 ms, using a timestamp
                // stored on the button, and the poll keeps returning false. For example, after a
                // click at 1000 ms the next click can happen at 1600 ms at the earliest.
                bool confirmationReady = await _client.WaitForConditionAsync(
                    "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || " +
                    "(function () {\n" +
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
                    "})()",
                    TimeSpan.FromSeconds(8d), TimeSpan.FromMilliseconds(50), token);
                // A single retry, taken only when no alert text was captured, calls the page's
                // createLayerContent to reopen the confirmation layer and then waits up to 12 more
                // seconds. Captured alert text skips the retry and leads straight to the failure
                // below.
                if (!confirmationReady)
                {
                    string dialogText = alert.Task.IsCompleted ? await alert.Task : "";
                    confirmationReady = string.IsNullOrWhiteSpace(dialogText) &&
                        string.Equals(await _client.EvaluateStringAsync(
                            "(function () {\n" +
                            "    if (typeof createLayerContent !== 'function') {\n" +
                            "        return 'missing-create-layer';\n" +
                            "    }\n" +
                            "    createLayerContent();\n" +
                            "    return 'retry-opened';\n" +
                            "})()",
                            token), "retry-opened", StringComparison.Ordinal);
                    if (confirmationReady)
                    {
                        _log("상품등록 확인창 전환이 지연되어 한 번 더 진행합니다: " + server);
                        confirmationReady = await _client.WaitForConditionAsync(
                            "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || " +
                            "(function () {\n" +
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
                            "})()",
                            TimeSpan.FromSeconds(12), TimeSpan.FromMilliseconds(50), token);
                    }
                }
                // Still unconfirmed: the alert text is logged and the exception goes to the
                // reconciliation catch, since submissionMayHaveStarted is true.
                if (!confirmationReady)
                {
                    string dialogText = alert.Task.IsCompleted ? await alert.Task : "";
                    _log("상품등록 두 번째 확인창을 찾지 못했습니다: " + server +
                        (string.IsNullOrWhiteSpace(dialogText) ? "" : " / " + OneLine(dialogText)));
                    throw new InvalidOperationException("상품등록 요청 후 확인 화면 전환을 확인하지 못했습니다.");
                }

                if (hasProductImage)
                {
                    // Before the final confirmation, the editor image must resolve to an http or
                    // https URL; a data URL now counts as 'pending-image', unlike in the upload
                    // wait. The editor HTML is then copied into user_text again.
                    string synchronizedEditor = await _client.EvaluateStringAsync(@"
(function(){var form=document.querySelector('form[name=""frmSell""]');" +
                        @"var editor=form?form.querySelector('#editor .ql-editor,#editor .note-editable'):null;" +
                        @"var hidden=document.getElementById('user_text')||(form?form.querySelector('[name=""user_text""]'):null);" +
                        @"if(!editor||!hidden)return 'missing-editor';var image=editor.querySelector('img[src]');" +
                        @"if(!image)return 'missing-image';var source=String(image.getAttribute('src')" +
                        @"||image.currentSrc||'');try{var url=new URL(source,location.href);" +
                        @"if(url.protocol!=='http:'&&url.protocol!=='https:')return 'pending-image';" +
                        @"}catch(error){return 'pending-image';}hidden.value=editor.innerHTML;" +
                        @"function fire(element,type){var event=document.createEvent('HTMLEvents');" +
                        @"event.initEvent(type,true,false);element.dispatchEvent(event);}" +
                        @"fire(hidden,'input');fire(hidden,'change');return 'synchronized';})()", token);
                    if (!string.Equals(synchronizedEditor, "synchronized", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "상품 사진 업로드 후 본문 동기화에 실패했습니다: " + synchronizedEditor);
                    }
                }

                // If the page already moved to the sell list, the second confirmation is skipped
                // and recorded as "already-returned".
                string currentPath = await _client.EvaluateStringAsync(
                    "String(location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0)",
                    token);
                bool alreadyReturnedToSellList = string.Equals(
                    currentPath, "true", StringComparison.OrdinalIgnoreCase);
                string finalConfirmationResult = "already-returned";
                if (!alreadyReturnedToSellList)
                {
                    // The same target check guards the reg_submit click; "clicked" is renamed
                    // "confirmed", and any other result is kept so it can be logged.
                    string confirmationResult =
                        await ClickRegistrationButtonIfTargetMatchesAsync(
                            registrationTemplate,
                            registrationTarget,
                            hasProductImage,
                            false,
                            "reg_submit",
                            true,
                            token);
                    finalConfirmationResult = string.Equals(
                        confirmationResult, "clicked", StringComparison.Ordinal)
                        ? "confirmed"
                        : confirmationResult;
                }
                // Any outcome other than confirmed or already-returned throws and goes into
                // reconciliation.
                if (!string.Equals(finalConfirmationResult, "confirmed", StringComparison.Ordinal) &&
                    !string.Equals(finalConfirmationResult, "already-returned", StringComparison.Ordinal))
                {
                    _log("상품등록 두 번째 확인 버튼 처리 실패: " + server + " / " + finalConfirmationResult);
                    throw new InvalidOperationException("상품등록 최종 확인 처리 결과를 확정하지 못했습니다: " +
                        finalConfirmationResult);
                }

                // First verification path: read the registration ID from the completion page and
                // check that listing's details against the template. If either step fails, the
                // method falls through to the sell-list scan.
                ListingItem completedRegistration =
                    await TryReadCompletedProductRegistrationAsync(
                        server, registrationTemplate, token);
                if (completedRegistration != null)
                {
                    if (await VerifyRegisteredListingAgainstTemplateAsync(
                        completedRegistration.Id, registrationTemplate,
                        hasProductImage, token))
                    {
                        // Game code and goods code come from the template, since the item built
                        // from the completion page lacks them.
                        completedRegistration.gameCode = registrationTemplate.GameCode;
                        completedRegistration.goods = registrationTemplate.UserGoods;
                        ApplySuccessfulProductRegistration(
                            missingId, completedRegistration, server,
                            registrationTemplate.GameText, previousItemCount,
                            registrationTemplate);
                        return true;
                    }
                    _log("상품등록 완료 거래번호의 상세 확인이 지연되어 판매목록에서 한 번 더 검증합니다: " +
                        server);
                }

                // Waits 5 seconds for the redirect to the sell list. A timeout only logs,
                // including any alert text, and the list is scanned regardless.
                if (!await _client.WaitForConditionAsync(
                    "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0",
                    TimeSpan.FromSeconds(5), token))
                {
                    string completionMessage = alert.Task.IsCompleted ? await alert.Task : "";
                    if (!string.IsNullOrWhiteSpace(completionMessage))
                    {
                        _log("상품등록 안내: " + server + " / " + completionMessage);
                    }
                    _log("판매목록 자동 복귀 확인이 늦어 1페이지에서 실제 등록 결과를 직접 확인합니다: " +
                        server);
                }

                // Second verification path: scan for a listing with an unseen ID that matches the
                // template. Null here throws and is handled by reconciliation.
                ListingItem registeredListing = await WaitForNewlyRegisteredListingAsync(
                    itemIdsBefore, server, registrationTemplate, hasProductImage, token);
                if (registeredListing == null)
                {
                    _log("상품등록 후 새 글이 목록에 나타나기를 기다렸지만 아직 확인되지 않았습니다: " + server);
                    throw new InvalidOperationException("상품등록 후 새 글이 판매목록에 반영됐는지 확인하지 못했습니다.");
                }

                ApplySuccessfulProductRegistration(
                    missingId, registeredListing, server,
                    registrationTemplate.GameText, previousItemCount, registrationTemplate);
                return true;
            }
            catch (Exception reconciliationCandidateError)
                when (submissionMayHaveStarted && registrationTemplate != null &&
                    !(reconciliationCandidateError is SubmittedUnverifiedRegistrationException))
            {
                _log("상품등록 요청 뒤 완료 확인이 중단되거나 실패해 새 글 생성 여부를 독립적으로 재확인합니다: " +
                    server);
                // Uses its own 12-second token rather than the caller's, so the list can still be
                // checked when the original failure was a cancellation of that token.
                using (CancellationTokenSource reconciliationCancellation =
                    new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    try
                    {
                        ListingItem registeredListing =
                            await WaitForNewlyRegisteredListingAsync(
                                itemIdsBefore, server, registrationTemplate, hasProductImage,
                                reconciliationCancellation.Token);
                        if (registeredListing != null)
                        {
                            ApplySuccessfulProductRegistration(
                                missingId, registeredListing, server,
                                registrationTemplate.GameText, previousItemCount,
                                registrationTemplate);
                            _log("독립 재확인에서 새 상품등록을 확인했습니다: " + server);
                            return true;
                        }
                    }
                    catch (Exception reconciliationError)
                    {
                        _log("상품등록 독립 재확인 오류: " + server + " / " +
                            OneLine(reconciliationError.Message));
                    }

                    // Re-marks the key with the reason and flag true, then throws the block
                    // exception with the original error as its inner exception; later calls for
                    // this key stop at the check near the top.
                    string unverifiedReason = "상품등록 요청 후 완료 여부를 확정하지 못했습니다: " +
                        OneLine(reconciliationCandidateError.Message);
                    SubmittedUnverifiedRegistration registration =
                        MarkSubmittedUnverifiedRegistration(
                            registrationCatalogKey, server, unverifiedReason, true);
                    throw new SubmittedUnverifiedRegistrationException(
                        registration.CatalogKey,
                        registration.ServerName,
                        unverifiedReason + " 판매목록에서 해당 서버를 직접 확인할 때까지 같은 서버의 신규 등록을 차단했습니다.",
                        reconciliationCandidateError);
                }
            }
            finally
            {
                // Runs on every exit, including early returns: auto-accept is turned off and the
                // handler detached so dialogs after this attempt are not captured.
                _client.AutoAcceptDialogs = false;
                _client.DialogOpened -= dialogHandler;
            }
        }

        /// <summary>
        /// Polls the current page up to 12 times, 500 ms apart, which is 11 delays or about 5.5
        /// seconds in all. It returns an item only when a completion page shows a readable
        /// registration ID. It returns null if the page is already the sell list, if the ID cannot
        /// be read, or if the attempts run out. The returned item is built from the expected server
        /// and the template, not from the listing itself.
        /// </summary>
        private async System.Threading.Tasks.Task<ListingItem> TryReadCompletedProductRegistrationAsync(
            string expectedServer,
            ListingTemplate registrationTemplate,
            System.Threading.CancellationToken token)
        {
            const int maximumAttempts = 12;
            int attempt = 0;

            while (attempt < maximumAttempts)
            {
                // Takes the path and the body's visible text as one JSON string so both are read
                // at the same moment.
                string snapshotJson = await _client.EvaluateStringAsync(@"
(function () {
    return JSON.stringify({
        path: String(location.pathname || ''),
        text: document.body ? String(document.body.innerText || document.body.textContent || '') : ''
    });
})()",
                    token);

                ProductRegistrationPageSnapshot snapshot = null;
                // A snapshot that is empty or fails to deserialize is treated like a page that is
                // not ready, and the next attempt reads it again.
                try
                {
                    if (!string.IsNullOrWhiteSpace(snapshotJson))
                    {
                        snapshot = _serializer.Deserialize<ProductRegistrationPageSnapshot>(snapshotJson);
                    }
                }
                catch
                {
                }

                if (snapshot != null)
                {
                    string path = snapshot.path ?? "";
                    // Being on the sell list means no completion page is left to read; returning
                    // null sends the caller to the list scan.
                    if (path.IndexOf("/myroom/sell/sell_regist.html", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return null;
                    }

                    string pageText = snapshot.text;
                    if (IsCompletedProductRegistrationPage(pageText))
                    {
                        string registeredId = ExtractCompletedProductRegistrationId(pageText);
                        if (registeredId.Length == 0)
                        {
                            _log("상품등록 완료 화면은 확인했지만 거래번호를 읽지 못했습니다: " + expectedServer);
                            return null;
                        }

                        ListingItem item = new ListingItem();
                        item.id = registeredId;
                        item.name = expectedServer;
                        item.game = registrationTemplate.GameText;
                        item.title = registrationTemplate.UserTitle;
                        item.server = expectedServer;
                        item.canRelist = true;
                        _log("상품등록 완료 화면 확인: " + expectedServer + " / 거래번호 " + registeredId);
                        return item;
                    }
                }

                // No delay follows the last attempt, so a failed call ends right after the twelfth
                // read.
                if (attempt < maximumAttempts - 1)
                {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(500), token);
                }

                attempt++;
            }

            return null;
        }

        /// <summary>
        /// Runs up to 4 rounds, each reading sell-list pages 1 to 10, with 1.5 seconds between
        /// rounds; at worst that is 40 page reads. A candidate must have a non-blank ID that is not
        /// in itemIdsBefore. New items whose normalized server matches are verified immediately in
        /// page order, and the first match is returned. The remaining new items are checked
        /// afterwards, with matching-server items ordered first, skipping any already verified.
        /// </summary>
        private async System.Threading.Tasks.Task<ListingItem> WaitForNewlyRegisteredListingAsync(System.Collections.Generic.HashSet<string> itemIdsBefore, string expectedServer, ListingTemplate expectedTemplate, bool requireProductImage, System.Threading.CancellationToken token)
        {
            string normalizedExpectedServer = NormalizeMarketplaceServerDisplayKey(expectedServer);
            for (int attempt = 0; attempt < 4; attempt++)
            {
                List<ListingItem> candidates = new List<ListingItem>();
                HashSet<string> alreadyVerified = new HashSet<string>(StringComparer.Ordinal);

                for (int page = 1; page <= 10; page++)
                {
                    // A logged-out page throws LoginRequiredException instead of returning null,
                    // so a lost session is not mistaken for a missing listing.
                    PageItems pageItems = await ReadPageItemsAsync(page, token, true, true);
                    if (!pageItems.LoggedIn)
                    {
                        throw new LoginRequiredException();
                    }

                    for (int i = 0; i < pageItems.Items.Count; i++)
                    {
                        ListingItem item = pageItems.Items[i];
                        if (string.IsNullOrWhiteSpace(item.Id) || itemIdsBefore.Contains(item.Id))
                        {
                            continue;
                        }

                        if (string.Equals(NormalizeMarketplaceServerDisplayKey(item.Server), normalizedExpectedServer, StringComparison.Ordinal))
                        {
                            // Recording the ID before verifying keeps the second pass from
                            // checking the same listing again, whether or not verification
                            // succeeded.
                            alreadyVerified.Add(item.Id);
                            if (await VerifyRegisteredListingAgainstTemplateAsync(item.Id, expectedTemplate, requireProductImage, token))
                            {
                                item.gameCode = expectedTemplate.GameCode;
                                item.goods = expectedTemplate.UserGoods;
                                // The expected server string replaces the displayed one, along
                                // with the template's game and goods codes.
                                item.server = expectedServer;
                                return item;
                            }
                        }
                        candidates.Add(item);
                    }
                }

                // Ordering by a boolean in descending order puts same-server items first, and
                // LINQ's ordering is stable, so page order is kept within each group. Since
                // same-server items were all verified above, this pass checks new listings whose
                // displayed server did not normalize to the expected key.
                List<ListingItem> ordered = candidates
                    .OrderByDescending(candidate => string.Equals(NormalizeMarketplaceServerDisplayKey(candidate.Server), normalizedExpectedServer, StringComparison.Ordinal))
                    .ToList();
                foreach (ListingItem candidate in ordered)
                {
                    if (alreadyVerified.Contains(candidate.Id))
                    {
                        continue;
                    }

                    if (await VerifyRegisteredListingAgainstTemplateAsync(candidate.Id, expectedTemplate, requireProductImage, token))
                    {
                        candidate.gameCode = expectedTemplate.GameCode;
                        candidate.goods = expectedTemplate.UserGoods;
                        candidate.server = expectedServer;
                        return candidate;
                    }
                }

                // No delay after the fourth round; the method then returns null.
                if (attempt < 3)
                {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(1500), token);
                }
            }
            return null;
        }
    }
}
