/*
 * Before the registration button is pressed, this code checks that the marketplace's sell form
 * matches a listing template. BuildRegistrationContentExpectation turns the template into a
 * normalized expectation object. A registration target, when given, overrides the template's game
 * code, server code and server text. ClickRegistrationButtonIfTargetMatchesAsync checks the
 * target, serializes that expectation and runs a generated script in the page through
 * _client.EvaluateStringAsync. The script compares the form fields, body text and image layout,
 * and presses the button only when none differ. Outcomes come back as short status strings rather
 * than exceptions, with 'clicked' meaning the button was pressed.
 */
using Microsoft.Win32;
using System;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist {
    internal sealed partial class RelistEngine : IDisposable {
        /// <summary>
        /// expectedTemplate must be non-null, since its members are read directly. Missing strings
        /// become "" so the script compares empty text instead of null. The two flags at the end
        /// are derived from postRegistrationVerification and always take opposite values.
        /// </summary>
        private ProductRegistrationContentExpectation BuildRegistrationContentExpectation(
            ListingTemplate expectedTemplate,
            MarketplaceServerOption registrationTarget,
            bool requireProductImage,
            string listingId = "",
            bool allowPendingProductImage = false,
            bool postRegistrationVerification = false) {
            // Target values win over template values only when registrationTarget is non-null. A
            // null target falls back to the template's GameCode, ServerCode and ServerText.
            return new ProductRegistrationContentExpectation {
                ListingId = listingId ?? "",
                GameCode = AccountMarketplaceScopeStore.NormalizeGameCode(registrationTarget?.GameCode ?? expectedTemplate.GameCode),
                ServerCode = AccountMarketplaceScopeStore.NormalizeGameCode(registrationTarget?.EffectiveServerCode ?? expectedTemplate.ServerCode),
                ServerText = MarketplaceGameCatalog.NormalizeServerName(registrationTarget?.SubmissionServerText ?? expectedTemplate.ServerText),
                UserGoods = MarketplaceTradeCategory.Normalize(expectedTemplate.UserGoods),
                GoodsType = (expectedTemplate.GoodsType ?? "").Trim(),
                GamemoneyUnit = expectedTemplate.GamemoneyUnit ?? "",
                Quantity = expectedTemplate.Quantity ?? "",
                Price = expectedTemplate.Price ?? "",
                QuantityMin = expectedTemplate.QuantityMin ?? "",
                QuantityMax = expectedTemplate.QuantityMax ?? "",
                DivisionUnit = expectedTemplate.DivisionUnit ?? "",
                DivisionPrice = expectedTemplate.DivisionPrice ?? "",
                DiscountUse = expectedTemplate.DiscountUse,
                DiscountQuantity = expectedTemplate.DiscountQuantity ?? "",
                DiscountQuantityCount = expectedTemplate.DiscountQuantityCount ?? "",
                DiscountPrice = expectedTemplate.DiscountPrice ?? "",
                CharacterName = expectedTemplate.CharacterName ?? "",
                UserTitle = expectedTemplate.UserTitle ?? "",
                FixedTitle = expectedTemplate.FixedTitle,
                BodyText = GetPlainBodyText(expectedTemplate.UserText),
                RequireImage = requireProductImage,
                AllowPendingImage = allowPendingProductImage,
                AllowStoredImageLayoutNormalization = ShouldAllowStoredImageLayoutNormalization(postRegistrationVerification),
                ValidateServerText = ShouldValidateRegistrationServerText(postRegistrationVerification)
            };
        }

        /// <summary>
        /// The server name text is compared only before registration and not during
        /// post-registration verification. The script also skips the comparison when the expected
        /// ServerText cleans to an empty string.
        /// </summary>
        internal static bool ShouldValidateRegistrationServerText(bool postRegistrationVerification) {
            return !postRegistrationVerification;
        }

        /// <summary>
        /// Only post-registration verification relaxes the image layout check. In relaxed mode, the
        /// single image must merely come before any non-blank text node in document order. In
        /// strict mode, the first top-level body child that holds an image or text must contain
        /// that one image and no text of its own. For example, an image inside a paragraph placed
        /// after a text paragraph fails in both modes.
        /// </summary>
        internal static bool ShouldAllowStoredImageLayoutNormalization(bool postRegistrationVerification) {
            return postRegistrationVerification;
        }

        /// <summary>
        /// Returns 'invalid-expected-template', 'invalid-registration-target', 'missing-button-id',
        /// or whatever status the page script returns. Any status other than 'clicked' means the
        /// button was not pressed. When applyMarketAgreement is set, the script ticks the
        /// market_price_agree box if it exists and is unchecked.
        /// </summary>
        private async Task<string> ClickRegistrationButtonIfTargetMatchesAsync(
            ListingTemplate expectedTemplate,
            MarketplaceServerOption registrationTarget,
            bool requireProductImage,
            bool allowPendingProductImage,
            string buttonId,
            bool applyMarketAgreement,
            CancellationToken token) {
            // A null template or an unknown raw goods category stops the method before any value
            // is normalized or any script runs.
            if (expectedTemplate == null || !MarketplaceTradeCategory.IsKnownRaw(expectedTemplate.UserGoods)) {
                return "invalid-expected-template";
            }
            // These repeat the normalization in BuildRegistrationContentExpectation, so the target
            // can be validated before the expectation is built.
            string gameCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                registrationTarget?.GameCode ?? expectedTemplate.GameCode);
            string serverCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                registrationTarget?.EffectiveServerCode ?? expectedTemplate.ServerCode);
            string serverText = MarketplaceGameCatalog.NormalizeServerName(
                registrationTarget?.SubmissionServerText ?? expectedTemplate.ServerText);
            string goods = MarketplaceTradeCategory.Normalize(
                expectedTemplate.UserGoods);
            // Because && binds tighter than ||, empty game or server codes fail in every case. The
            // extra checks run only for a non-null target: it must pass
            // IsValidMarketplaceRegistrationTarget, and its effective server code must equal the
            // template's normalized ServerCode. For example, a target code of 12 against a
            // template code of 13 returns 'invalid-registration-target'.
            if (gameCode.Length == 0 || serverCode.Length == 0
                    || registrationTarget != null && (!IsValidMarketplaceRegistrationTarget(registrationTarget)
                        || !string.Equals(serverCode, AccountMarketplaceScopeStore.NormalizeGameCode(expectedTemplate.ServerCode), StringComparison.Ordinal))) {
                return "invalid-registration-target";
            }

            // The listing id is empty and postRegistrationVerification is false, so server text is
            // checked and the strict image layout applies.
            var contentExpectation = BuildRegistrationContentExpectation(
                expectedTemplate,
                registrationTarget,
                requireProductImage,
                "",
                allowPendingProductImage,
                false);
            string expectation = _serializer.Serialize(contentExpectation);
            // The JSON is Base64-encoded as UTF-8 bytes, and the Base64 alphabet has no quotes, so
            // the text can sit inside the script's single-quoted literal. In the page, atob
            // returns those bytes and escape plus decodeURIComponent rebuilds the Unicode text
            // before JSON.parse runs.
            string encodedExpectation = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectation));
            // Every character outside letters, digits, underscore and hyphen is removed before the
            // id is pasted into getElementById; for example, "btn'reg 1" becomes "btnreg1".
            string safeButtonId = Regex.Replace(buttonId ?? "", @"[^A-Za-z0-9_-]", "", RegexOptions.CultureInvariant);
            // If nothing remains after filtering, no script is run.
            if (safeButtonId.Length == 0) return "missing-button-id";
            // The script reports the first mismatch in a fixed field order. Text is compared after
            // NFKC normalization, zero-width removal and whitespace collapsing. Numbers drop
            // commas, spaces, leading zeros and trailing fraction zeros, so '01,000.50' equals
            // '1000.5'. Division listings compare min, max, unit and unit price. Otherwise
            // quantity is compared when goods is money or the field exists with a numeric expected
            // quantity, and price is always compared. Present premium, highlight, quick-icon and
            // re-registration fields must read 0, and compensation must be unchecked. A hidden or
            // rect-less button returns 'hidden-button'. The agreement box gets input and change
            // events before the click.
            return await _client.EvaluateStringAsync(
                "(function(){var e=JSON.parse(decodeURIComponent(escape(atob('" + encodedExpectation + "'))));" +
                "var form=document.querySelector('form[name=\"frmSell\"]');if(!form)return 'missing-form';" +
                "function validateRegistrationContent(form,e){" +
                "function value(name,id){var nodes=form.querySelectorAll('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;i++){if((nodes[i].type==='radio'||nodes[i].type==='checkbox')&&!nodes[i].checked)continue;if(String(nodes[i].value||'').length)return String(nodes[i].value||'');}var byId=id?document.getElementById(id):null;return byId?String(byId.value||''):'';}" +
                "function exists(name,id){return !!(form.querySelector('[name=\"'+name+'\"]')||(id&&document.getElementById(id)));}" +
                "function checked(name,id){var nodes=form.querySelectorAll('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;i++)if(nodes[i].checked)return true;var byId=id?document.getElementById(id):null;return !!(byId&&byId.checked);}" +
                "function clean(v){var s=String(v||'');try{s=s.normalize('NFKC');}catch(ignore){}return s.replace(/\\u00a0/g,' ').replace(/[\\u200b-\\u200d\\ufeff]/g,'').replace(/\\s+/g,' ').trim();}" +
                "function digits(v){return String(v||'').replace(/[^0-9]/g,'');}" +
                "function numberKey(v){var s=String(v||'');try{s=s.normalize('NFKC');}catch(ignore){}s=s.replace(/[,\\s]/g,'');if(!/^\\d+(?:\\.\\d+)?$/.test(s))return '';var p=s.split('.');p[0]=p[0].replace(/^0+(?=\\d)/,'');if(p.length>1){p[1]=p[1].replace(/0+$/,'');}return p.length>1&&p[1].length?p[0]+'.'+p[1]:p[0];}" +
                "function unitKey(v){var s=clean(v);return !s||s==='1'?'1':s;}" +
                "function semantic(root){if(!root)return '';var clone=root.cloneNode(true);var images=clone.querySelectorAll('img');for(var i=images.length-1;i>=0;i--)images[i].parentNode.removeChild(images[i]);var blocks=clone.querySelectorAll('br,p,div,li,tr,td,blockquote,h1,h2,h3,h4,h5,h6');for(var j=0;j<blocks.length;j++)blocks[j].appendChild(document.createTextNode(' '));return clean(clone.innerText||clone.textContent||'');}" +
                "function imagePrecedesBodyText(root,image){var walker=document.createTreeWalker(root,NodeFilter.SHOW_ELEMENT|NodeFilter.SHOW_TEXT,null,false);var node;while((node=walker.nextNode())){if(node===image)return true;if(node.nodeType===3&&clean(node.nodeValue).length)return false;}return false;}" +
                "function imageLayoutValid(root,required,allowPending,allowStoredLayoutNormalization){if(!root)return false;var images=root.querySelectorAll('img[src]');if(!required)return images.length===0;if(images.length!==1)return false;var raw=String(images[0].getAttribute('src')||images[0].currentSrc||'');var valid=allowPending&&/^data:image\\/(?:png|jpe?g);base64,/i.test(raw);if(!valid){var source='';try{source=(new URL(raw,location.href)).href;}catch(ignore){}valid=/^https?:\\/\\//i.test(source)&&!/^(?:blob|data):/i.test(source);}if(!valid)return false;if(allowStoredLayoutNormalization)return imagePrecedesBodyText(root,images[0]);var first=null;for(var i=0;i<root.children.length;i++){var child=root.children[i];if(child.querySelector('img[src]')||clean(child.innerText||child.textContent||'').length){first=child;break;}}return !!(first&&first.contains(images[0])&&first.querySelectorAll('img[src]').length===1&&clean(first.innerText||first.textContent||'').length===0);}" +
                "if(digits(value('game_code','game_code'))!==String(e.GameCode)||digits(value('server_code','server_code'))!==String(e.ServerCode))return 'target-code-mismatch';" +
                "if(clean(value('user_goods','user_goods')).toLowerCase()!==String(e.UserGoods||'').toLowerCase())return 'goods-mismatch';" +
                "if(!!e.ValidateServerText&&clean(e.ServerText)&&clean(value('server_code_text','server_code_text'))!==clean(e.ServerText))return 'server-text-mismatch';" +
                "if(clean(value('user_goods_type','user_goods_type')).toLowerCase()!==String(e.GoodsType||'').toLowerCase())return 'goods-type-mismatch';" +
                "if(clean(value('user_title','user_title'))!==clean(e.UserTitle))return 'title-mismatch';" +
                "if(clean(value('user_character','user_character'))!==clean(e.CharacterName))return 'character-mismatch';" +
                "if(checked('fixed_trade_subject','fixed_trade_subject')!==!!e.FixedTitle)return 'fixed-title-mismatch';" +
                "if(unitKey(value('gamemoney_unit','gamemoney_unit'))!==unitKey(e.GamemoneyUnit))return 'money-unit-mismatch';" +
                "if(String(e.GoodsType||'').toLowerCase()==='division'){if(numberKey(value('user_quantity_min','user_quantity_min'))!==numberKey(e.QuantityMin))return 'quantity-min-mismatch';if(numberKey(value('user_quantity_max','user_quantity_max'))!==numberKey(e.QuantityMax))return 'quantity-max-mismatch';if(numberKey(value('user_division_unit','user_division_unit'))!==numberKey(e.DivisionUnit))return 'division-unit-mismatch';if(numberKey(value('user_division_price','user_division_price'))!==numberKey(e.DivisionPrice))return 'division-price-mismatch';}else{var quantityRequired=String(e.UserGoods||'').toLowerCase()==='money';var quantityExists=exists('user_quantity','user_quantity');if(quantityRequired&&!quantityExists)return 'missing-quantity-field';if((quantityRequired||(quantityExists&&numberKey(e.Quantity)))&&numberKey(value('user_quantity','user_quantity'))!==numberKey(e.Quantity))return 'quantity-mismatch';if(numberKey(value('user_price','user_price'))!==numberKey(e.Price))return 'price-mismatch';}" +
                "if(checked('discount_use','discount_use')!==!!e.DiscountUse)return 'discount-use-mismatch';if(e.DiscountUse){if(numberKey(value('discount_quantity','discount_quantity'))!==numberKey(e.DiscountQuantity))return 'discount-quantity-mismatch';if(numberKey(value('discount_quantity_cnt','discount_quantity_cnt'))!==numberKey(e.DiscountQuantityCount))return 'discount-count-mismatch';if(numberKey(value('discount_price','discount_price'))!==numberKey(e.DiscountPrice))return 'discount-price-mismatch';}" +
                "var editor=form.querySelector('#editor .ql-editor,#editor .note-editable,.ql-editor,.note-editable');var hidden=document.getElementById('user_text')||form.querySelector('[name=\"user_text\"]');if(!editor||!hidden)return 'missing-content-fields';var hiddenRoot=document.createElement('div');hiddenRoot.innerHTML=String(hidden.value||'');" +
                "if(semantic(editor)!==clean(e.BodyText)||semantic(hiddenRoot)!==clean(e.BodyText))return 'body-mismatch';if(!imageLayoutValid(editor,!!e.RequireImage,!!e.AllowPendingImage,!!e.AllowStoredImageLayoutNormalization)||!imageLayoutValid(hiddenRoot,!!e.RequireImage,!!e.AllowPendingImage,!!e.AllowStoredImageLayoutNormalization))return 'image-layout-mismatch';" +
                "var zeroFields=[['user_premium_time','user_premium_time'],['user_highlight_time','user_highlight_time'],['user_quickicon_use','user_quickicon_use'],['rereg_count','rereg_count']];for(var z=0;z<zeroFields.length;z++){if(exists(zeroFields[z][0],zeroFields[z][1])&&numberKey(value(zeroFields[z][0],zeroFields[z][1]))!=='0')return 'paid-option-mismatch';}" +
                "if(exists('use_compensation','use_compensation')&&checked('use_compensation','use_compensation'))return 'compensation-mismatch';return 'ok';}" +
                "var validation=validateRegistrationContent(form,e);if(validation!=='ok')return validation;" +
                "var button=document.getElementById('" + safeButtonId + "');if(!button)return 'missing-button';" +
                "var style=window.getComputedStyle(button);if(style.display==='none'||style.visibility==='hidden'||button.getClientRects().length===0)return 'hidden-button';" +
                (applyMarketAgreement
                    ? "var agreement=document.getElementById('market_price_agree');if(agreement&&!agreement.checked){agreement.checked=true;agreement.dispatchEvent(new Event('input',{bubbles:true}));agreement.dispatchEvent(new Event('change',{bubbles:true}));}"
                    : "") +
                "button.click();return 'clicked';})()",
                token);
        }
    }
}
