/*
 * Verifies and records product registrations and drives a single relist click, all through a
 * browser client that runs injected scripts. VerifyRegisteredListingAgainstTemplateAsync opens a
 * listing's re-registration page. It embeds a serialized expectation built from a template and has
 * an in-page script compare the form, the editor and its hidden HTML copy, returning a reason
 * code. ApplySuccessfulProductRegistration folds a confirmed new listing into the shared _state
 * dictionaries (servers, names, games, counts, primary ids, templates), then saves state and
 * publishes status. RelistOneDirectAsync clicks a row's relist button and waits for an alert or a
 * temporary overlay, keeping dialog auto-accept on only while it runs. The static helpers parse
 * completion pages, compute the post-registration count and apply per-account overrides to a
 * template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Returns true only when the page's script answers "ok". It returns false for an id that
        /// is not 10 or more digits, a null template, a page that is not ready within 20 seconds,
        /// or any field mismatch, and it logs the mismatch reason code.
        /// </summary>
        private async Task<bool> VerifyRegisteredListingAgainstTemplateAsync(string listingId, ListingTemplate expectedTemplate, bool requireProductImage, CancellationToken token)
        {
            string id = (listingId ?? "").Trim();
            // The digits-only check means nothing but digits reaches the URL query and the script
            // built below.
            if (!Regex.IsMatch(id, @"^\d{10,}$", RegexOptions.CultureInvariant) || expectedTemplate == null) return false;
            ProductRegistrationContentExpectation expected = BuildRegistrationContentExpectation(expectedTemplate, null, requireProductImage, id, false, true);
            // The JSON is UTF-8 encoded and then Base64 encoded, so it sits inside a single-quoted
            // script literal with no escaping. The page reverses this with atob, escape and
            // decodeURIComponent to get back non-ASCII text such as Korean names.
            string expectedBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_serializer.Serialize(expected)));
            await _client.NavigateAsync("https://www.itemmania.com/myroom/sell/sell_re_reg.html?id=" + id, token, false);
            // Checks run only after the sell form, a rich-text editor element and the hidden
            // user_text field all exist. Otherwise value reads would see an unfilled form.
            if (!await _client.WaitForConditionAsync("document.readyState !== 'loading' && !!document.querySelector('form[name=\"frmSell\"]') && !!document.querySelector('#editor .ql-editor, #editor .note-editable, .ql-editor, .note-editable') && !!document.getElementById('user_text')", TimeSpan.FromSeconds(20), token)) return false;
            // Returns the first failing check as a short code, or 'ok'. value() skips unchecked
            // radios and checkboxes and falls back to an element by id. clean() applies NFKC,
            // removes zero-width characters and collapses spaces. numberKey() turns '01,000.50'
            // into '1000.5' and any non-numeric text into ''. unitKey() treats empty and '1'
            // alike. Division listings compare min, max, unit and price, while other listings
            // compare quantity (required for money goods) and price. The body is compared in both
            // the editor and the hidden HTML with images removed, and image placement is checked
            // separately.
            string result = await _client.EvaluateStringAsync(
                "(function(){" +
                "var e=JSON.parse(decodeURIComponent(escape(atob('" + expectedBase64 + "'))));" +
                "if(String(location.pathname||'').toLowerCase()!=='/myroom/sell/sell_re_reg.html')return 'path-mismatch';" +
                "var ids=(new URLSearchParams(location.search)).getAll('id');if(ids.length!==1||String(ids[0])!==String(e.ListingId))return 'listing-id-mismatch';" +
                "var form=document.querySelector('form[name=\"frmSell\"]');if(!form)return 'missing-form';" +
                "function validateRegistrationContent(form,e){function value(name,id){var nodes=form.querySelectorAll('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;i++){if((nodes[i].type==='radio'||nodes[i].type==='checkbox')&&!nodes[i].checked)continue;if(String(nodes[i].value||'').length)return String(nodes[i].value||'');}var byId=id?document.getElementById(id):null;return byId?String(byId.value||''):'';}" +
                "function exists(name,id){return !!(form.querySelector('[name=\"'+name+'\"]')||(id&&document.getElementById(id)));}" +
                "function checked(name,id){var nodes=form.querySelectorAll('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;i++)if(nodes[i].checked)return true;var byId=id?document.getElementById(id):null;return !!(byId&&byId.checked);}" +
                "function clean(v){var s=String(v||'');try{s=s.normalize('NFKC');}catch(ignore){}return s.replace(/\\u00a0/g,' ').replace(/[\\u200b-\\u200d\\ufeff]/g,'').replace(/\\s+/g,' ').trim();}function digits(v){return String(v||'').replace(/[^0-9]/g,'');}" +
                "function numberKey(v){var s=String(v||'');try{s=s.normalize('NFKC');}catch(ignore){}s=s.replace(/[,\\s]/g,'');if(!/^\\d+(?:\\.\\d+)?$/.test(s))return '';var p=s.split('.');p[0]=p[0].replace(/^0+(?=\\d)/,'');if(p.length>1){p[1]=p[1].replace(/0+$/,'');}return p.length>1&&p[1].length?p[0]+'.'+p[1]:p[0];}function unitKey(v){var s=clean(v);return !s||s==='1'?'1':s;}" +
                "function semantic(root){if(!root)return '';var clone=root.cloneNode(true);var images=clone.querySelectorAll('img');for(var i=images.length-1;i>=0;i--)images[i].parentNode.removeChild(images[i]);var blocks=clone.querySelectorAll('br,p,div,li,tr,td,blockquote,h1,h2,h3,h4,h5,h6');for(var j=0;j<blocks.length;j++)blocks[j].appendChild(document.createTextNode(' '));return clean(clone.innerText||clone.textContent||'');}" +
                "function imagePrecedesBodyText(root,image){var walker=document.createTreeWalker(root,NodeFilter.SHOW_ELEMENT|NodeFilter.SHOW_TEXT,null,false);var node;while((node=walker.nextNode())){if(node===image)return true;if(node.nodeType===3&&clean(node.nodeValue).length)return false;}return false;}" +
                "function imageLayoutValid(root,required,allowPending,allowStoredLayoutNormalization){if(!root)return false;var images=root.querySelectorAll('img[src]');if(!required)return images.length===0;if(images.length!==1)return false;var raw=String(images[0].getAttribute('src')||images[0].currentSrc||'');var valid=allowPending&&/^data:image\\/(?:png|jpe?g);base64,/i.test(raw);" +
                "if(!valid){var source='';try{source=(new URL(raw,location.href)).href;}catch(ignore){}valid=/^https?:\\/\\//i.test(source)&&!/^(?:blob|data):/i.test(source);}if(!valid)return false;" +
                "if(allowStoredLayoutNormalization)return imagePrecedesBodyText(root,images[0]);var first=null;for(var i=0;i<root.children.length;i++){var child=root.children[i];if(child.querySelector('img[src]')||clean(child.innerText||child.textContent||'').length){first=child;break;}}return !!(first&&first.contains(images[0])&&first.querySelectorAll('img[src]').length===1&&clean(first.innerText||first.textContent||'').length===0);}" +
                "if(digits(value('game_code','game_code'))!==String(e.GameCode)||digits(value('server_code','server_code'))!==String(e.ServerCode))return 'target-code-mismatch';" +
                "if(clean(value('user_goods','user_goods')).toLowerCase()!==String(e.UserGoods||'').toLowerCase())return 'goods-mismatch';if(!!e.ValidateServerText&&clean(e.ServerText)&&clean(value('server_code_text','server_code_text'))!==clean(e.ServerText))return 'server-text-mismatch';" +
                "if(clean(value('user_goods_type','user_goods_type')).toLowerCase()!==String(e.GoodsType||'').toLowerCase())return 'goods-type-mismatch';if(clean(value('user_title','user_title'))!==clean(e.UserTitle))return 'title-mismatch';if(clean(value('user_character','user_character'))!==clean(e.CharacterName))return 'character-mismatch';if(checked('fixed_trade_subject','fixed_trade_subject')!==!!e.FixedTitle)return 'fixed-title-mismatch';if(unitKey(value('gamemoney_unit','gamemoney_unit'))!==unitKey(e.GamemoneyUnit))return 'money-unit-mismatch';" +
                "if(String(e.GoodsType||'').toLowerCase()==='division'){if(numberKey(value('user_quantity_min','user_quantity_min'))!==numberKey(e.QuantityMin))return 'quantity-min-mismatch';if(numberKey(value('user_quantity_max','user_quantity_max'))!==numberKey(e.QuantityMax))return 'quantity-max-mismatch';if(numberKey(value('user_division_unit','user_division_unit'))!==numberKey(e.DivisionUnit))return 'division-unit-mismatch';if(numberKey(value('user_division_price','user_division_price'))!==numberKey(e.DivisionPrice))return 'division-price-mismatch';}" +
                "else{var quantityRequired=String(e.UserGoods||'').toLowerCase()==='money';var quantityExists=exists('user_quantity','user_quantity');if(quantityRequired&&!quantityExists)return 'missing-quantity-field';if((quantityRequired||(quantityExists&&numberKey(e.Quantity)))&&numberKey(value('user_quantity','user_quantity'))!==numberKey(e.Quantity))return 'quantity-mismatch';if(numberKey(value('user_price','user_price'))!==numberKey(e.Price))return 'price-mismatch';}" +
                "if(checked('discount_use','discount_use')!==!!e.DiscountUse)return 'discount-use-mismatch';if(e.DiscountUse){if(numberKey(value('discount_quantity','discount_quantity'))!==numberKey(e.DiscountQuantity))return 'discount-quantity-mismatch';if(numberKey(value('discount_quantity_cnt','discount_quantity_cnt'))!==numberKey(e.DiscountQuantityCount))return 'discount-count-mismatch';if(numberKey(value('discount_price','discount_price'))!==numberKey(e.DiscountPrice))return 'discount-price-mismatch';}" +
                "var editor=form.querySelector('#editor .ql-editor,#editor .note-editable,.ql-editor,.note-editable');var hidden=document.getElementById('user_text')||form.querySelector('[name=\"user_text\"]');if(!editor||!hidden)return 'missing-content-fields';" +
                "var hiddenRoot=document.createElement('div');hiddenRoot.innerHTML=String(hidden.value||'');if(semantic(editor)!==clean(e.BodyText)||semantic(hiddenRoot)!==clean(e.BodyText))return 'body-mismatch';" +
                "if(!imageLayoutValid(editor,!!e.RequireImage,!!e.AllowPendingImage,!!e.AllowStoredImageLayoutNormalization)||!imageLayoutValid(hiddenRoot,!!e.RequireImage,!!e.AllowPendingImage,!!e.AllowStoredImageLayoutNormalization))return 'image-layout-mismatch';" +
                "var zeroFields=[['user_premium_time','user_premium_time'],['user_highlight_time','user_highlight_time'],['user_quickicon_use','user_quickicon_use'],['rereg_count','rereg_count']];for(var z=0;z<zeroFields.length;z++){if(exists(zeroFields[z][0],zeroFields[z][1])&&numberKey(value(zeroFields[z][0],zeroFields[z][1]))!=='0')return 'paid-option-mismatch';}" +
                "if(exists('use_compensation','use_compensation')&&checked('use_compensation','use_compensation'))return 'compensation-mismatch';return 'ok';" +
                "}return validateRegistrationContent(form,e);})()",
                token);
            // An ordinal compare, so a null result from a failed script evaluation also counts as
            // a failure.
            if (!string.Equals(result, "ok", StringComparison.Ordinal))
            {
                // The log line carries the listing id and the script's reason code, for example
                // "price-mismatch".
                _log("상품등록 후 상세 콘텐츠 검증 실패: " + id + " / " + result);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records a newly registered listing that replaces the registration target missingId. It
        /// throws when the new id is blank. All state changes happen before the single save near
        /// the end, so a throw here leaves the stored state untouched.
        /// </summary>
        private void ApplySuccessfulProductRegistration(string missingId, ListingItem registeredItem, string expectedServer, string templateGame, int previousItemCount, ListingTemplate completedTemplate = null)
        {
            string registeredId = registeredItem.Id;
            if (string.IsNullOrWhiteSpace(registeredId))
            {
                throw new InvalidOperationException("새로 등록된 상품 번호를 확인하지 못했습니다.");
            }
            string expected = NormalizeServer(expectedServer);
            // "서버 미확인" ("server unconfirmed") is the placeholder server name. When the expected
            // server is that placeholder, the server reported on the new item is used instead.
            string server = string.Equals(expected, "서버 미확인", StringComparison.Ordinal) ? NormalizeServer(registeredItem.Server) : expected;
            string knownGame = (templateGame ?? "").Trim();
            // The game name falls back in order: the template's game, then the item's own game,
            // then a name extracted from the item title for this server.
            if (string.IsNullOrWhiteSpace(knownGame))
            {
                knownGame = (registeredItem.Game ?? "").Trim();
            }
            if (string.IsNullOrWhiteSpace(knownGame))
            {
                knownGame = ExtractGameName(registeredItem.Name, server);
            }
            int reportedNewCount = GetItemCount(registeredId);
            int hourlyTarget = GetHourlyTargetForServer(server);
            int totalTarget = GetTotalHourlyTargetForServer(server);
            // Example with previousItemCount 2, reported 5 and hourly target 4: max(2, 5) + 1 = 6,
            // capped to 4.
            int liveCount = CalculateCountAfterProductRegistration(
                previousItemCount,
                reportedNewCount,
                hourlyTarget);
            // The server count is read before any state changes, so the final server count below
            // is at least one more than this value.
            int beforeOtherProductCount = GetServerCount(server);
            string existingPrimaryId;
            // A primary listing is only set in single-listing mode. It applies when the server has
            // no primary yet, the stored primary is blank, or the primary was the listing being
            // replaced.
            bool establishPrimaryListing = _listingsPerServer < 2 &&
                (!_state.PrimaryListingIds.TryGetValue(server, out existingPrimaryId) ||
                 string.IsNullOrWhiteSpace(existingPrimaryId) ||
                 string.Equals(existingPrimaryId, missingId, StringComparison.Ordinal));
            // Removes the registration target and maps the new id to its server and name. Later
            // lookups key on registeredId, not missingId.
            RemoveRegistrationTarget(_state, missingId); _state.KnownItemServers[registeredId] = server; _state.KnownItemNames[registeredId] = registeredItem.Name;
            if (establishPrimaryListing)
            {
                _state.PrimaryListingIds[server] = registeredId;
            }
            // "-" is treated as the unknown-game marker and is not stored.
            if (!string.IsNullOrWhiteSpace(knownGame) && !string.Equals(knownGame, "-", StringComparison.Ordinal))
            {
                _state.KnownItemGames[registeredId] = knownGame;
            }
            // The game code comes from the item and otherwise from configuration. When both
            // normalize to empty, no entry is written.
            string registeredGameCode = AccountMarketplaceScopeStore.NormalizeGameCode(registeredItem.GameCode);
            if (registeredGameCode.Length == 0)
            {
                registeredGameCode = AccountMarketplaceScopeStore.NormalizeGameCode(_config.MarketplaceGameCode);
            }
            if (registeredGameCode.Length > 0)
            {
                _state.KnownItemGameCodes[registeredId] = registeredGameCode;
            }
            // The category comes from the item's goods when known, and otherwise from the
            // configured marketplace category.
            _state.KnownItemCategories[registeredId] = registeredItem.HasKnownGoods
                ? MarketplaceTradeCategory.Normalize(registeredItem.goods)
                : MarketplaceTradeCategory.Normalize(_config.MarketplaceTradeCategory);
            if (completedTemplate != null)
            {
                // The template is cloned, so the caller's template is not changed. The clone is
                // stamped with the new id and today's Korea date as yyyyMMdd.
                ListingTemplate source = completedTemplate.Clone();
                source.SourceItemId = registeredId;
                source.CapturedDate = KoreaNow().ToString("yyyyMMdd");
                source.Normalize();
                // The stored template for the server is replaced only when the normalized clone is
                // usable and fits the configured marketplace. The write is done under
                // _templateLock.
                if (source.IsUsable() && IsTemplateForConfiguredMarketplace(source))
                {
                    lock (_templateLock)
                    {
                        _state.ListingTemplates[server] = source;
                    }
                }
            }
            UpdateKnownPremiumUsage(registeredItem);
            // The new id starts with the computed count, and any remaining-attempt or
            // limit-reached flags for it are cleared.
            _state.ItemCounts[registeredId] = liveCount;
            _state.SiteRemainingAttempts.Remove(registeredId);
            _state.LimitReachedItems.Remove(registeredId);
            // The server total is liveCount plus the counts of every other known item on the same
            // server. The replaced id, the new id and registration target ids are excluded, and
            // negative counts add 0.
            int resultingServerCount = liveCount;
            foreach (KeyValuePair<string, string> entry in _state.KnownItemServers)
            {
                if (!string.Equals(entry.Key, missingId, StringComparison.Ordinal) &&
                    !string.Equals(entry.Key, registeredId, StringComparison.Ordinal) &&
                    !IsRegistrationTargetId(entry.Key) &&
                    string.Equals(NormalizeServer(entry.Value), server, StringComparison.Ordinal))
                {
                    resultingServerCount += Math.Max(0, GetItemCount(entry.Key));
                }
            }
            // Example with 3 other products before, resultingServerCount 2 and totalTarget 10:
            // max(3 + 1, 2) = 4, then min(10, 4) = 4.
            _state.ServerCounts[server] = Math.Min(
                totalTarget,
                Math.Max(beforeOtherProductCount + 1, resultingServerCount)
            );
            // The new id starts with no missing-item tracking, so it is not treated as a listing
            // that disappeared.
            _state.MissingScans.Remove(registeredId);
            _state.ReportedMissing.Remove(registeredId);
            _state.MissingDetectedCounts.Remove(registeredId);
            _state.MissingDetectedAt.Remove(registeredId);
            _state.RecoveryLastAttemptTicks.Remove(registeredId);
            if (_listingsPerServer < 2)
            {
                // In single-listing mode the server counts are rebuilt from state after the direct
                // update above.
                RebuildServerCountsForCurrentMode();
            }
            if (_listingsPerServer >= 2)
            {
                // In multi-listing mode the last known listing page is raised to at least 10.
                _lastKnownListingPage = Math.Max(_lastKnownListingPage, 10);
            }
            // A blank catalog key, including when no template was supplied, leaves the
            // submitted-but-unverified entries alone.
            string catalogKey = BuildRegistrationCatalogKey(completedTemplate, null);
            if (catalogKey.Length > 0)
            {
                _state.SubmittedUnverifiedRegistrations.Remove(catalogKey);
            }
            RecordSuccessfulOperation(server);
            // Saved once after every mutation, then inventory, success and overall status are
            // refreshed from the saved state.
            _stateStore.Save(_state);
            RefreshInventoryStatus();
            RefreshSuccessStatus();
            PublishStatus();
            // The log shows the game when known, the server and the updated count.
            _log("새 상품등록 확인: " + (string.IsNullOrWhiteSpace(knownGame) ? "" : knownGame + " / ") + server + " / 상품등록 1회를 반영해 현재 " + liveCount + "회");
        }

        /// <summary>
        /// Uses MaximumConfigurablePerServerPerHour as the cap, so only the configurable maximum
        /// limits the result.
        /// </summary>
        internal static int CalculateCountAfterProductRegistration(int previousItemCount, int existingItemCount)
        {
            return CalculateCountAfterProductRegistration(
                previousItemCount,
                existingItemCount,
                MaximumConfigurablePerServerPerHour);
        }

        /// <summary>
        /// Takes the larger of the two counts with negatives floored to 0, adds one for this
        /// registration and caps the result at the normalized target. Example: counts -1 and 0 with
        /// target 3 give max(0, 0) + 1 = 1.
        /// </summary>
        internal static int CalculateCountAfterProductRegistration(
            int previousItemCount,
            int existingItemCount,
            int hourlyTarget)
        {
            return Math.Min(
                AccountHourlyTargetStore.NormalizeTarget(hourlyTarget),
                Math.Max(
                    Math.Max(0, previousItemCount),
                    Math.Max(0, existingItemCount)
                ) + 1
            );
        }

        /// <summary>
        /// All whitespace is stripped first, so line breaks or spacing cannot split the phrases.
        /// Both "상품이정상적으로등록되었습니다" (registered normally) and "상품정보" (product information) must
        /// appear.
        /// </summary>
        internal static bool IsCompletedProductRegistrationPage(string pageText)
        {
            string text = Regex.Replace(pageText ?? "", @"\s+", "", RegexOptions.CultureInvariant);
            return text.IndexOf("상품이정상적으로등록되었습니다", StringComparison.Ordinal) >= 0 &&
                   text.IndexOf("상품정보", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Matches "거래번호" (trade number), an optional '#' and at least 10 digits, with any
        /// whitespace between them. It returns "" when there is no match, and only the first match
        /// is used.
        /// </summary>
        internal static string ExtractCompletedProductRegistrationId(string pageText)
        {
            Match match = Regex.Match(
                pageText ?? "",
                @"거래번호\s*#?\s*(\d{10,})",
                RegexOptions.CultureInvariant
            );
            return match.Success ? KeepDigits(match.Groups[1].Value) : "";
        }

        /// <summary>
        /// Strips every img tag regardless of case and leaves all other markup as is. Null input
        /// becomes "".
        /// </summary>
        internal static string RemoveImageTags(string html)
        {
            return Regex.Replace(
                html ?? "",
                @"<img\b[^>]*>",
                "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
            );
        }

        /// <summary>
        /// A blank normalized title leaves the template as is. Setting a title also clears
        /// FixedTitle, so verification then expects fixed_trade_subject to be unchecked.
        /// </summary>
        internal static void ApplyAccountProductTitle(ListingTemplate template, string accountTitle)
        {
            if (template == null)
            {
                return;
            }
            string title = AccountTitleStore.NormalizeTitle(accountTitle);
            if (title.Length == 0)
            {
                return;
            }
            template.UserTitle = title;
            template.FixedTitle = false;
        }

        /// <summary>
        /// Only a non-empty normalized character name replaces the template's name.
        /// </summary>
        internal static void ApplyAccountCharacterName(ListingTemplate template, string accountCharacterName)
        {
            if (template == null)
            {
                return;
            }
            string character = AccountCharacterStore.NormalizeCharacterName(accountCharacterName);
            if (character.Length > 0)
            {
                template.CharacterName = character;
            }
        }

        /// <summary>
        /// The content is converted to HTML first, and empty HTML leaves the template's body
        /// unchanged.
        /// </summary>
        internal static void ApplyAccountProductContent(ListingTemplate template, string accountProductContent)
        {
            if (template == null)
            {
                return;
            }
            string userText = AccountProductContentStore.ToHtml(accountProductContent);
            if (userText.Length > 0)
            {
                template.UserText = userText;
            }
        }

        /// <summary>
        /// True only when both titles are non-empty and differ, so a listing whose current title
        /// reads blank is never retitled.
        /// </summary>
        internal static bool ShouldUpdateListingTitle(string configuredTitle, string currentTitle)
        {
            string configured = AccountTitleStore.NormalizeTitle(configuredTitle);
            string current = AccountTitleStore.NormalizeTitle(currentTitle);
            return configured.Length > 0 && current.Length > 0 &&
                !string.Equals(configured, current, StringComparison.Ordinal);
        }

        /// <summary>
        /// Unlike the title check, a blank current name still counts as needing an update whenever
        /// a configured name exists.
        /// </summary>
        internal static bool ShouldUpdateListingCharacterName(string configuredCharacterName, string currentCharacterName)
        {
            string configured = AccountCharacterStore.NormalizeCharacterName(configuredCharacterName);
            string current = AccountCharacterStore.NormalizeCharacterName(currentCharacterName);
            return configured.Length > 0 && !string.Equals(configured, current, StringComparison.Ordinal);
        }

        private Task<RelistResult> RelistOneAsync(Candidate candidate, CancellationToken token)
        {
            return RelistOneDirectAsync(candidate, token);
        }

        /// <summary>
        /// Relists one candidate by clicking its row's relist button and reading the site's alert.
        /// Dialog auto-accept and the alert handler are active only inside the try block and are
        /// always removed in finally.
        /// </summary>
        private async Task<RelistResult> RelistOneDirectAsync(Candidate candidate, CancellationToken token)
        {
            if (!candidate.ListingPageReady)
            {
                await NavigateToListingPageAsync(candidate.Page, token, false);
            }
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // TrySetResult on the dialog event's thread.
            TaskCompletionSource<string> alert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, string> dialogHandler = delegate (string type, string message) {
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase))
                {
                    // TrySetResult keeps only the first alert, and any later alerts in the same
                    // attempt are ignored.
                    alert.TrySetResult(message ?? "");
                }
            };
            // The handler is attached before the click so that an alert raised immediately is not
            // missed.
            _client.DialogOpened += dialogHandler;
            _client.AutoAcceptDialogs = true;
            try
            {
                // A candidate id with no digits fails at once without touching the page.
                string id = KeepDigits(candidate.Id);
                if (id.Length == 0)
                {
                    return RelistResult.Failed("잘못된 상품 번호입니다.");
                }
                // Finds the check[] checkbox whose value is the id and uses its table row. Rows
                // showing "숨김상태" (hidden state) report 'hidden' rather than being clicked, and
                // only the first matching checkbox is used.
                string clickScript = @"
(function () {
    var id = '" + id + @"';
    var inputs = Array.prototype.slice.call(document.querySelectorAll('input[name=""check[]""]'));
    for (var i = 0; i < inputs.length; i++) {
        if (String(inputs[i].value) !== id) continue;
        var row = inputs[i].closest('tr');
        if (!row) return 'missing-row';
        var text = row.innerText || row.textContent || '';
        if (text.indexOf('숨김상태') >= 0) return 'hidden';
        var button = row.querySelector('a.list_icon.reregist');
        if (!button) return 'missing-button';
        button.click();
        return 'clicked';
    }
    return 'missing-item';
})()";
                string clicked = await _client.EvaluateStringAsync(clickScript, token);
                // When the page was assumed ready but the row was not found, the listing page is
                // reloaded once and the click is retried. ListingPageReady is cleared so the page
                // is not trusted again.
                if (candidate.ListingPageReady &&
                    (string.Equals(clicked, "missing-item", StringComparison.Ordinal) ||
                     string.Equals(clicked, "missing-row", StringComparison.Ordinal)))
                {
                    candidate.ListingPageReady = false;
                    await NavigateToListingPageAsync(candidate.Page, token, true);
                    clicked = await _client.EvaluateStringAsync(clickScript, token);
                }
                if (string.Equals(clicked, "hidden", StringComparison.Ordinal))
                {
                    return RelistResult.HiddenItem();
                }
                if (!string.Equals(clicked, "clicked", StringComparison.Ordinal))
                {
                    return RelistResult.Failed(clicked ?? "버튼을 찾지 못했습니다.");
                }
                // An empty message means neither an alert nor the temporary popup appeared within
                // 20 seconds.
                string message = await WaitForRelistAlertOrDismissTemporaryPopupAsync(alert.Task, token);
                if (string.IsNullOrWhiteSpace(message))
                {
                    return RelistResult.Failed("완료 응답 시간이 초과되었습니다.");
                }
                // The temporary "not yet registrable on this server" message fails straight away,
                // without waiting to return to the listing.
                if (IsTemporaryServerRegistrationUnavailableMessage(message))
                {
                    return RelistResult.Failed(message);
                }
                await WaitForListingReturnAsync(token);
                // "정상적으로 등록" (registered normally) means success, and "숨김" (hidden) below reports
                // a hidden item. Any other text is returned as the failure reason.
                if (message.IndexOf("정상적으로 등록", StringComparison.Ordinal) >= 0)
                {
                    return RelistResult.Ok(message);
                }
                if (message.IndexOf("숨김", StringComparison.Ordinal) >= 0)
                {
                    return RelistResult.HiddenItem();
                }
                return RelistResult.Failed(message);
            }
            finally
            {
                // Auto-accept is turned off before the handler is detached, whatever path left the
                // try block.
                _client.AutoAcceptDialogs = false;
                _client.DialogOpened -= dialogHandler;
            }
        }

        /// <summary>
        /// Polls in steps of up to 220 ms for 20 seconds. The last step is shortened to the time
        /// remaining. Between polls it tries to dismiss the overlay version of the temporary
        /// message.
        /// </summary>
        private async Task<string> WaitForRelistAlertOrDismissTemporaryPopupAsync(Task<string> alert, CancellationToken token)
        {
            DateTime deadlineUtc = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadlineUtc)
            {
                TimeSpan remaining = deadlineUtc - DateTime.UtcNow;
                TimeSpan pollDelay = remaining < TimeSpan.FromMilliseconds(220)
                    ? remaining
                    : TimeSpan.FromMilliseconds(220);
                if (await Task.WhenAny(alert, Task.Delay(pollDelay, token)) == alert)
                {
                    return await alert;
                }
                // The site can overlay this temporary message instead of raising a
                // dialog. Confirm the visible popup, then retry the same listing.
                if (string.Equals(await DismissTemporaryServerRegistrationUnavailablePopupAsync(token), "dismissed", StringComparison.Ordinal))
                {
                    _log("해당 서버 등록 대기 안내를 즉시 확인하고 같은 글 재시도를 준비합니다.");
                    // The returned text is the spaced form of the popup phrase, so
                    // IsTemporaryServerRegistrationUnavailableMessage can handle it like the alert
                    // version.
                    return "해당 서버에 아직 등록할 수 없습니다.";
                }
            }
            // After the deadline, an alert that completed during the last check is still returned.
            // Otherwise the result is "".
            return alert.IsCompleted ? await alert : "";
        }

        /// <summary>
        /// Returns 'dismissed' after clicking a visible button labelled "확인" (OK), "닫기" (close) or
        /// "OK" inside a visible dialog-like box containing the phrase. It returns 'detected' when
        /// the first such box has no matching button, and 'not-found' otherwise. Whitespace is
        /// removed before comparing the text.
        /// </summary>
        private async Task<string> DismissTemporaryServerRegistrationUnavailablePopupAsync(CancellationToken token)
        {
            return await _client.EvaluateStringAsync(
                "(function(){function visible(n){if(!n)return false;var s=window.getComputedStyle(n);" +
                "return s.display!=='none'&&s.visibility!=='hidden'&&n.getClientRects().length>0;}" +
                "function clean(n){return String((n&&(n.innerText||n.textContent))||'').replace(/\\s+/g,'').trim();}" +
                "var key='해당서버에아직등록할수없습니다';" +
                "var boxes=document.querySelectorAll('[role=dialog],.modal,.layer,.popup,.alert,[class*=modal],[class*=layer],[class*=popup]');" +
                "for(var i=0;i<boxes.length;i++){var box=boxes[i];if(!visible(box)||clean(box).indexOf(key)<0)continue;" +
                "var controls=box.querySelectorAll('button,a,input[type=button],input[type=submit]');" +
                "for(var j=0;j<controls.length;j++){var control=controls[j];var label=String(control.value||control.innerText||control.textContent||'').replace(/\\s+/g,'').trim();" +
                "if(visible(control)&&(label==='확인'||label==='닫기'||label==='OK')){control.click();return 'dismissed';}}" +
                "return 'detected';}return 'not-found';})()",
                token);
        }
    }
}
