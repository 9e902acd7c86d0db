/*
 * Keeps a per-server set of placeholder registration targets and re-registers deleted listings on
 * the sales site through the embedded browser client. Placeholder ids live in the same `_state`
 * dictionaries as real listing ids and are told apart only by their seed prefixes.
 * `SynchronizeRegistrationTargets` adds or trims placeholders so that real listings plus
 * placeholders reach the configured per-server count. `EnsureListingTemplateAsync` captures a
 * per-server `ListingTemplate` from a listing's re-registration form, and the idle-time backup
 * calls it for one listing at a time. `TryRecoverOneMissingProductAsync` walks the ids in
 * `ReportedMissing` and registers them one at a time, building a template from account settings
 * and the server catalog when no stored one is ready, with a ten-minute cooldown per id; state is
 * saved through `_stateStore` after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Scrapes the in-progress sales list in the page's own session, up to 20 pages and 200
        /// unique trade ids. Scraping stops early when a page has no detail links or adds no new
        /// id, so a site that repeats its last page does not use up all 20 requests. Any script
        /// error, including being redirected away from the list path (reported as LOGIN_REQUIRED),
        /// comes back as JSON with ok false rather than as a rejected promise.
        /// </summary>
        private async Task<List<PurchaseChatTarget>> ReadPendingPurchaseChatTargetsAsync(
            int maximumCount,
            CancellationToken token)
        {
            // The id must be 6 to 24 digits taken from an id query parameter, and the seen map
            // drops duplicates across pages. Subjects are whitespace-collapsed and cut to 160
            // characters.
            var raw = await _client.EvaluateStringAsync(@"(async function(){
 var results=[], seen={};
 for(var page=1;page<=20&&results.length<200;page++){
  var url='/myroom/sell/sell_ing.html?strRelationType=ing&page='+page;
  var response=await fetch(url,{method:'GET',credentials:'same-origin',cache:'no-store'});
  if(!response.ok)throw new Error('HTTP '+response.status);
  var responseUrl=new URL(response.url,location.origin);
  if(responseUrl.pathname.indexOf('/myroom/sell/sell_ing.html')<0)throw new Error('LOGIN_REQUIRED');
  var html=await response.text();
  var doc=new DOMParser().parseFromString(html,'text/html');
  var links=Array.prototype.slice.call(doc.querySelectorAll('a[href*=""sell_ing_view.html""]'));
  var before=results.length;
  links.forEach(function(link){
   var href=String(link.getAttribute('href')||'');
   var match=href.match(/[?&]id=([0-9]{6,24})/i);
   if(!match||seen[match[1]])return;
   seen[match[1]]=true;
   results.push({
    tradeId:match[1],
    channelNo:'',
    tradeType:'sell',
    subject:String(link.innerText||link.textContent||'').replace(/\s+/g,' ').trim().slice(0,160)
   });
  });
  if(links.length===0||results.length===before)break;
 }
 return JSON.stringify({ok:true,error:'',items:results});
})().catch(function(error){return JSON.stringify({ok:false,error:String(error&&error.message||error||'request failed'),items:[]});})", token);

            // A blank string means the evaluation itself produced nothing. Failures inside the
            // script arrive instead as ok false with an error text.
            if (string.IsNullOrWhiteSpace(raw))
                throw new InvalidOperationException("Purchase chat query returned no response.");

            var parsed = _serializer.Deserialize<PurchaseChatTargetResponse>(raw);
            if (parsed == null || !parsed.ok)
                throw new InvalidOperationException("Purchase chat query failed: " + (parsed == null || parsed.error == null ? "unknown error" : parsed.error));

            // Math.Max makes a zero or negative maximumCount still return up to one item, e.g.
            // maximumCount 0 becomes Take(1). Null entries and entries whose IsValid is false are
            // dropped before counting.
            return (parsed.items ?? new List<PurchaseChatTarget>())
                .Where(item => item != null && item.IsValid)
                .Take(Math.Max(1, maximumCount))
                .ToList();
        }

        /// <summary>
        /// Builds the desired server list from real managed listings and hands it to the static
        /// reconciler. A server only qualifies when a recovery template snapshot exists for it, so
        /// placeholders are only created where re-registration has a template to start from.
        /// </summary>
        private void SynchronizeDesiredRegistrationTargets()
        {
            var activeTargetServers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in _state.KnownItemServers)
            {
                // Placeholder ids are skipped so existing placeholders cannot make their own
                // server qualify.
                if (IsRegistrationTargetId(pair.Key)) continue;
                string pairServer = NormalizeServer(pair.Value);
                if (!IsManagedListingForCurrentMode(pair.Key, pairServer)) continue;
                if (GetRecoveryTemplateSnapshot(pairServer) != null)
                    activeTargetServers.Add(pairServer);
            }
            // The unconfirmed-server label is never a target, and removing it here keeps the empty
            // check below accurate.
            activeTargetServers.Remove("서버 미확인");
            // This early return matters: with an empty list the reconciler would treat every
            // server as undesired and delete all existing placeholders.
            if (activeTargetServers.Count == 0) return;

            var targetServers = new List<string>(activeTargetServers);
            targetServers.Sort(delegate(string left, string right) { return string.Compare(left, right, StringComparison.CurrentCulture); });
            int added;
            int removed;
            // State is saved and the status refreshed only when the reconciler reports an actual
            // addition or removal.
            if (!SynchronizeRegistrationTargets(
                    _state,
                    targetServers,
                    _listingsPerServer,
                    KoreaNow(),
                    out added,
                    out removed))
                return;

            _stateStore.Save(_state);
            RefreshInventoryStatus();
            PublishStatus();
            if (added > 0)
                _log("서버당 글 " + _listingsPerServer + "개 기준 상품등록 대기 목록 생성: " + added + "개");
            if (removed > 0)
                _log("현재 서버당 글 수 설정에 불필요한 미등록 대상 정리: " + removed + "개");
        }

        /// <summary>
        /// Fixed one-listing-per-server form of the reconciler below.
        /// </summary>
        internal static bool SynchronizeRegistrationTargets(
            MacroState state,
            IList<string> accountOneServers,
            DateTime detectedAt,
            out int added,
            out int removed)
        {
            return SynchronizeRegistrationTargets(state, accountOneServers, 1, detectedAt, out added, out removed);
        }

        /// <summary>
        /// Counts real listings per normalized server as "observed" and groups placeholder ids per
        /// server, then first trims and afterwards adds placeholders. Example with desired 3:
        /// server A has 1 real listing and 4 placeholders, so keepCount is 2, two are removed, and
        /// missing is 3-1-2 = 0. Server B, with nothing, gets 3 new placeholders numbered 1 to 3.
        /// Returns false for null inputs or when nothing changed.
        /// </summary>
        internal static bool SynchronizeRegistrationTargets(
            MacroState state,
            IList<string> targetServers,
            int desiredListingsPerServer,
            DateTime detectedAt,
            out int added,
            out int removed)
        {
            added = 0;
            removed = 0;
            // Both out counters are already zero here, so callers can read them even on the false
            // path.
            if (state == null || targetServers == null) return false;
            // State is normalized before its collections are read or written below.
            state.Normalize();
            int desired = AccountListingsPerServerStore.NormalizeCount(desiredListingsPerServer);

            var desiredServers = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < targetServers.Count; index++)
            {
                string server = NormalizeServer(targetServers[index]);
                // Servers are normalized before comparison, and the unconfirmed-server label is
                // excluded here too, so the static entry point keeps the same rule as the instance
                // caller.
                if (!string.Equals(server, "서버 미확인", StringComparison.Ordinal))
                    desiredServers.Add(server);
            }

            var observedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var registrationTargetsByServer = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // A single pass splits every known id: placeholder ids are grouped by server, and real
            // ids only raise that server's observed count.
            foreach (var pair in state.KnownItemServers)
            {
                string server = NormalizeServer(pair.Value);
                if (IsRegistrationTargetId(pair.Key))
                {
                    List<string> values;
                    if (!registrationTargetsByServer.TryGetValue(server, out values))
                    {
                        values = new List<string>();
                        registrationTargetsByServer[server] = values;
                    }
                    values.Add(pair.Key);
                    continue;
                }
                int previous;
                observedCounts.TryGetValue(server, out previous);
                observedCounts[server] = previous + 1;
            }

            var targetServerList = new List<string>(registrationTargetsByServer.Keys);
            for (int serverIndex = 0; serverIndex < targetServerList.Count; serverIndex++)
            {
                string server = targetServerList[serverIndex];
                var ids = registrationTargetsByServer[server];
                // The ids are sorted ordinally and trimmed from the end, so the ordinally lowest
                // ids survive. Because the ordinal sits in the text, a "…10:" id sorts before a
                // "…2:" id.
                ids.Sort(StringComparer.Ordinal);
                int observed;
                observedCounts.TryGetValue(server, out observed);
                // A server missing from the desired set keeps zero placeholders, so all of its
                // placeholders are removed. A server whose real listings already meet the target
                // also keeps none.
                int keepCount = desiredServers.Contains(server) ? Math.Max(0, desired - observed) : 0;
                // Walking backwards keeps RemoveAt from shifting the indexes still to be visited.
                for (int removeIndex = ids.Count - 1; removeIndex >= keepCount; removeIndex--)
                {
                    RemoveRegistrationTarget(state, ids[removeIndex]);
                    ids.RemoveAt(removeIndex);
                    removed++;
                }
            }

            var desiredServerList = new List<string>(desiredServers);
            // Servers get new placeholders in current-culture order, which fixes the order in
            // which ids are created.
            desiredServerList.Sort(delegate(string left, string right)
            {
                return string.Compare(left, right, StringComparison.CurrentCulture);
            });
            // The timestamp is stored without a year, as month-day and time.
            string detectedSignature = detectedAt.ToString("MM-dd HH:mm:ss");
            for (int serverIndex = 0; serverIndex < desiredServerList.Count; serverIndex++)
            {
                string server = desiredServerList[serverIndex];
                int observed;
                observedCounts.TryGetValue(server, out observed);
                int targetCount;
                List<string> existingTargets;
                targetCount = registrationTargetsByServer.TryGetValue(server, out existingTargets) ? existingTargets.Count : 0;
                // For example, desired 3 with 1 observed and 1 existing placeholder gives 1
                // missing. Negative results are clamped to zero.
                int missingCount = Math.Max(0, desired - observed - targetCount);
                for (int missingIndex = 0; missingIndex < missingCount; missingIndex++)
                {
                    // Numbering continues after real listings and existing placeholders. In that
                    // example the new ordinal is 1+1+0+1 = 3.
                    int ordinal = observed + targetCount + missingIndex + 1;
                    string targetId = DesiredListingSeedPrefix + ordinal + ":" + server;
                    int suffix = 1;
                    // If the id is already taken, a ":1", ":2", … suffix is appended until a free
                    // key is found.
                    while (state.KnownItemServers.ContainsKey(targetId))
                        targetId = DesiredListingSeedPrefix + ordinal + ":" + server + ":" + (suffix++);
                    state.KnownItemServers[targetId] = server;
                    state.KnownItemNames[targetId] = server + " " + ordinal + "번째 신규 상품등록";
                    // Each new placeholder is entered as an already-reported missing listing, with
                    // MissingScans set to 2 and the id in ReportedMissing. This is what puts it on
                    // the recovery path.
                    state.MissingScans[targetId] = 2;
                    if (!state.ReportedMissing.Contains(targetId))
                        state.ReportedMissing.Add(targetId);
                    int observedSnapshot;
                    state.ServerCounts.TryGetValue(server, out observedSnapshot);
                    // Stores the server's current ServerCounts value at creation, or 0 when the
                    // server has no entry.
                    state.MissingDetectedCounts[targetId] = observedSnapshot;
                    state.MissingDetectedAt[targetId] = detectedSignature;
                    // Clearing any old cooldown makes the new placeholder eligible for recovery
                    // right away.
                    state.RecoveryLastAttemptTicks.Remove(targetId);
                    added++;
                }
            }
            return added > 0 || removed > 0;
        }

        /// <summary>
        /// True for ids carrying either the legacy or the current seed prefix. Blank ids are never
        /// placeholders.
        /// </summary>
        private static bool IsRegistrationTargetId(string id)
        {
            return !string.IsNullOrWhiteSpace(id)
                && (id.StartsWith(LegacyAccountOneSeedPrefix, StringComparison.Ordinal)
                    || id.StartsWith(DesiredListingSeedPrefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns the requested id, trimmed, while it is still a key of KnownItemServers.
        /// Otherwise it picks another id on the same normalized server, skipping "page:" ids. The
        /// choice prefers real listings over placeholders, then the higher page from
        /// ExtractPageFromId (0 when that is not numeric), then ordinal id order. If nothing
        /// matches, it falls back to the trimmed requested id.
        /// </summary>
        internal static string ResolvePendingRegistrationReplacementId(
            MacroState state,
            string requestedMissingId,
            string expectedServer)
        {
            string missingId = (requestedMissingId ?? "").Trim();
            // A null state returns the trimmed id without any lookup or normalization.
            if (state == null) return missingId;
            state.Normalize();
            string server = NormalizeServer(expectedServer);

            bool requestedExists = state.KnownItemServers.Keys.Any(delegate(string id)
            {
                return string.Equals(id, missingId, StringComparison.Ordinal);
            });
            if (requestedExists)
                return missingId;

            var replacement = state.KnownItemServers
                .Where(delegate(KeyValuePair<string, string> pair)
                {
                    return !pair.Key.StartsWith("page:", StringComparison.Ordinal)
                        && string.Equals(NormalizeServer(pair.Value), server, StringComparison.Ordinal);
                })
                .OrderBy(delegate(KeyValuePair<string, string> pair)
                {
                    return IsRegistrationTargetId(pair.Key) ? 1 : 0;
                })
                .ThenByDescending(delegate(KeyValuePair<string, string> pair)
                {
                    int page;
                    return int.TryParse(ExtractPageFromId(pair.Key), out page) ? page : 0;
                })
                .ThenBy(delegate(KeyValuePair<string, string> pair)
                {
                    return pair.Key;
                }, StringComparer.Ordinal)
                .Select(delegate(KeyValuePair<string, string> pair)
                {
                    return pair.Key;
                })
                .FirstOrDefault();
            return replacement ?? missingId;
        }

        /// <summary>
        /// True only while a recovery is pending and the server already has the normalized desired
        /// count. For example, pending with 3 current and 3 desired is redundant. A negative
        /// current count is treated as 0.
        /// </summary>
        internal static bool IsMissingRecoveryTargetRedundant(
            bool pendingRecovery,
            int currentListingCount,
            int desiredListingsPerServer)
        {
            if (!pendingRecovery) return false;
            return Math.Max(0, currentListingCount)
                >= AccountListingsPerServerStore.NormalizeCount(desiredListingsPerServer);
        }

        /// <summary>
        /// Removes every trace of one id from the per-id state collections. Entries in
        /// PrimaryListingIds whose value is this id are collected first and removed afterwards,
        /// because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void RemoveRegistrationTarget(MacroState state, string id)
        {
            if (state.PrimaryListingIds != null)
            {
                var primaryKeys = new List<string>();
                foreach (var pair in state.PrimaryListingIds)
                {
                    if (string.Equals(pair.Value, id, StringComparison.Ordinal))
                        primaryKeys.Add(pair.Key);
                }
                for (int index = 0; index < primaryKeys.Count; index++)
                    state.PrimaryListingIds.Remove(primaryKeys[index]);
            }

            state.ItemCounts.Remove(id);
            state.SiteRemainingAttempts.Remove(id);
            state.SiteInitialRemainingAttempts.Remove(id);
            state.LimitReachedItems.Remove(id);
            state.KnownItemServers.Remove(id);
            state.KnownItemNames.Remove(id);
            state.KnownItemGames.Remove(id);
            state.KnownItemGameCodes.Remove(id);
            state.KnownItemCategories.Remove(id);
            state.KnownItemPremiumUsage.Remove(id);
            state.MissingScans.Remove(id);
            state.ReportedMissing.Remove(id);
            state.MissingDetectedCounts.Remove(id);
            state.MissingDetectedAt.Remove(id);
            state.CurrentlyHidden.Remove(id);
            state.HiddenDetectedAt.Remove(id);
            state.UnhiddenRelistSuccessCounts.Remove(id);
            state.RecoveryLastAttemptTicks.Remove(id);
        }

        /// <summary>
        /// A fresh capture is needed when the server has no template, or when the template is
        /// unusable, belongs to another configured marketplace, came from a different listing, or
        /// was not captured today in Korea time. This limits re-capture to once per day per server
        /// and source listing. Returns false for a null candidate or a blank server or id.
        /// </summary>
        private bool NeedsListingTemplate(Candidate candidate)
        {
            if (candidate == null) return false;
            string server = NormalizeServer(candidate.Server);
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(candidate.Id)) return false;
            string today = KoreaNow().ToString("yyyyMMdd");
            ListingTemplate template;
            return !_state.ListingTemplates.TryGetValue(server, out template)
                || template == null
                || !template.IsUsable()
                || !IsTemplateForConfiguredMarketplace(template)
                || !string.Equals(template.SourceItemId, candidate.Id, StringComparison.Ordinal)
                || !string.Equals(template.CapturedDate, today, StringComparison.Ordinal);
        }

        /// <summary>
        /// Opens the listing's re-registration form, reads its fields with a script, fixes up the
        /// identity fields, validates the result and stores it under the normalized server. The
        /// listing's game, game code and category are recorded at the same time. Failures are
        /// logged and swallowed, except cancellation, and the browser is left on the form, so
        /// callers navigate back afterwards.
        /// </summary>
        private async Task EnsureListingTemplateAsync(Candidate candidate, CancellationToken token)
        {
            if (!NeedsListingTemplate(candidate)) return;
            string server = NormalizeServer(candidate.Server);
            string today = KoreaNow().ToString("yyyyMMdd");

            try
            {
                string idDigits = KeepDigits(candidate.Id);
                // Only the digits of the id go into the URL. An id with no digits returns silently
                // without navigating.
                if (idDigits.Length == 0) return;
                await _client.NavigateAsync("https://www.itemmania.com/myroom/sell/sell_re_reg.html?id=" + idDigits, token, false);
                // Waits up to 20 seconds for a fully loaded document that contains the sell form.
                bool loaded = await _client.WaitForConditionAsync("document.readyState === 'complete' && !!document.querySelector('form[name=\"frmSell\"]')", TimeSpan.FromSeconds(20), token);
                if (!loaded)
                {
                    _log("상품 복구정보 저장 실패: " + server);
                    return;
                }

                // value() returns the first non-empty value among elements of that name, skipping
                // unchecked radios and checkboxes so the selected option is read. If none has a
                // value, it falls back to the element with the given id. checked() is true if any
                // element of that name, or the id fallback, is checked.
                const string script = @"
(function () {
    var form = document.querySelector('form[name=""frmSell""]');
    if (!form) return '';
    function elements(name) {
        return Array.prototype.slice.call(
            form.querySelectorAll('[name=""' + name + '""]'));
    }
    function value(name, id) {
        var list = elements(name);
        for (var i = 0; i < list.length; i++) {
            if ((list[i].type === 'radio' ||
                 list[i].type === 'checkbox') &&
                !list[i].checked) continue;
            if (String(list[i].value || '').length > 0) {
                return String(list[i].value || '');
            }
        }
        var byId = id ? document.getElementById(id) : null;
        return byId ? String(byId.value || '') : '';
    }
    function checked(name, id) {
        var list = elements(name);
        for (var i = 0; i < list.length; i++) {
            if (list[i].checked) return true;
        }
        var byId = id ? document.getElementById(id) : null;
        return !!(byId && byId.checked);
    }
    return JSON.stringify({
        SourceItemId: value('id', 'inptType'),
        GameCode: value('game_code', 'game_code'),
        GameText: value('game_text', 'game_text'),
        ServerCode: value('server_code', 'server_code'),
        UserGoods: value('user_goods', 'user_goods'),
        GoodsType: value('user_goods_type', 'user_goods_type'),
        GamemoneyUnit: value('gamemoney_unit', 'gamemoney_unit'),
        Quantity: value('user_quantity', 'user_quantity'),
        Price: value('user_price', 'user_price'),
        QuantityMin: value('user_quantity_min', 'user_quantity_min'),
        QuantityMax: value('user_quantity_max', 'user_quantity_max'),
        DivisionUnit: value('user_division_unit', 'user_division_unit'),
        DivisionPrice: value('user_division_price', 'user_division_price'),
        DiscountUse: checked('discount_use', 'discount_use'),
        DiscountQuantity: value('discount_quantity', 'discount_quantity'),
        DiscountQuantityCount: value(
            'discount_quantity_cnt',
            'discount_quantity_cnt'),
        DiscountPrice: value('discount_price', 'discount_price'),
        CharacterName: value('user_character', 'user_character'),
        FixedTitle: checked('fixed_trade_subject', 'fixed_trade_subject'),
        UserTitle: value('user_title', 'user_title'),
        UseFlag: value('use_flag', ''),
        UserText: value('user_text', 'user_text'),
        FontBold: checked('font_bold', ''),
        FontBlue: checked('font_blue', '')
    });
})()";
                string rawTemplate = await _client.EvaluateStringAsync(script, token);
                if (string.IsNullOrWhiteSpace(rawTemplate))
                {
                    _log("상품 복구정보 저장 실패: " + server);
                    return;
                }
                ListingTemplate template = _serializer.Deserialize<ListingTemplate>(rawTemplate);
                // A null deserialization returns without logging, unlike the blank-response case
                // above.
                if (template == null) return;
                // Overwrites the form's id with the candidate id so that NeedsListingTemplate's
                // SourceItemId comparison matches on later checks.
                template.SourceItemId = candidate.Id;
                string playerServerText = await _client.EvaluateStringAsync(
                    "(function () { var element = document.getElementById('server_code_text') || "
                    + "document.querySelector('[name=\"server_code_text\"]'); return element ? "
                    + "String(element.value || '') : ''; })()",
                    token);
                // Prefers the page's own server text, normalized through the catalog. When that is
                // blank it falls back to the normalized server key.
                template.ServerText = string.IsNullOrWhiteSpace(playerServerText)
                    ? server
                    : MarketplaceGameCatalog.NormalizeServerName(playerServerText);
                template.CapturedDate = today;
                template.Normalize();
                // Validity is checked after Normalize, so a template from another game or goods
                // type is logged and never stored.
                if (!template.IsUsable() || !IsTemplateForConfiguredMarketplace(template))
                {
                    _log("선택한 게임·물품 종류와 일치하는 상품 복구정보가 아닙니다: " + server);
                    return;
                }

                // Writing the template, writing the listing metadata and saving happen together
                // under _templateLock.
                lock (_templateLock)
                {
                    _state.ListingTemplates[server] = template;
                    _state.KnownItemGames[candidate.Id] = template.GameText;
                    _state.KnownItemGameCodes[candidate.Id] = template.GameCode;
                    _state.KnownItemCategories[candidate.Id] = MarketplaceTradeCategory.Normalize(template.UserGoods);
                    _stateStore.Save(_state);
                }
                _log("상품 자동복구 준비 완료: " + server);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not swallowed by the general catch below.
                throw;
            }
            catch (Exception exception)
            {
                _log("상품 복구정보 저장 오류: " + server + " / " + exception.Message);
            }
        }

        /// <summary>
        /// Runs only when at least 60 seconds remain before nextRun and the 30-second throttle has
        /// passed. It captures the template of the first managed, not-missing listing that needs
        /// one. Afterwards it returns the browser to listing page 10.
        /// </summary>
        private async Task TryBackupOneRecoveryTemplateDuringWaitAsync(DateTime now, DateTime nextRun, CancellationToken token)
        {
            if (now < _nextRecoveryTemplateBackupAttempt
                || nextRun - now < TimeSpan.FromSeconds(60))
                return;

            // The throttle is set before scanning, so a scan that finds nothing or fails still
            // waits 30 seconds.
            _nextRecoveryTemplateBackupAttempt = now.AddSeconds(30);
            Candidate candidate = null;
            foreach (var pair in _state.KnownItemServers)
            {
                if (_state.ReportedMissing.Contains(pair.Key))
                    continue;
                if (!IsManagedListingForCurrentMode(pair.Key, pair.Value))
                    continue;
                // Page 10 matches the listing page the browser is sent back to below.
                var item = new Candidate { Id = pair.Key, Server = pair.Value, Page = 10 };
                _state.KnownItemGames.TryGetValue(item.Id, out item.Game);
                _state.KnownItemGameCodes.TryGetValue(item.Id, out item.GameCode);
                _state.KnownItemCategories.TryGetValue(item.Id, out item.Goods);
                string name;
                item.Name = _state.KnownItemNames.TryGetValue(item.Id, out name) ? name : item.Server;
                if (NeedsListingTemplate(item))
                {
                    candidate = item;
                    break;
                }
            }
            if (candidate == null) return;

            _log("재등록 대기 시간에 삭제 글 복구정보를 백업합니다: " + candidate.Server);
            await EnsureListingTemplateAsync(candidate, token);
            await NavigateToListingPageAsync(10, token, false);
        }

        /// <summary>
        /// Returns true once at least one registration has been started. Nothing is attempted while
        /// any submitted-but-unverified registration exists, and that notice is logged only once.
        /// Ids are processed in ReportedMissing order.
        /// </summary>
        private async Task<bool> TryRecoverOneMissingProductAsync(CancellationToken token)
        {
            if (_state.SubmittedUnverifiedRegistrations.Count > 0)
            {
                LogRecoveryWaitNotice(
                    "submitted-unverified",
                    "상품등록 여부 미확정 차단이 있어 삭제 글 자동 복구를 진행하지 않습니다. "
                    + "판매목록을 직접 확인해 주세요.");
                return false;
            }

            if (_state.ReportedMissing.Count == 0) return false;

            // Works on a copy because registration and the awaits below can change
            // ReportedMissing.
            var missingIds = new List<string>(_state.ReportedMissing);
            long now = KoreaNow().Ticks;
            long cooldown = TimeSpan.FromMinutes(10).Ticks;
            bool attempted = false;
            for (int index = 0; index < missingIds.Count; index++)
            {
                string id = missingIds[index];
                string server;
                if (!_state.KnownItemServers.TryGetValue(id, out server)) continue;
                server = NormalizeServer(server);
                long lastTicks;
                // Skips ids tried in the last 10 minutes. For example, a last attempt at 09:55 and
                // now 10:03 is only 8 minutes apart, so the id is skipped. The now >= lastTicks
                // test keeps a timestamp in the future from blocking the id.
                if (_state.RecoveryLastAttemptTicks.TryGetValue(id, out lastTicks)
                    && lastTicks > 0 && now >= lastTicks
                    && now - lastTicks < cooldown)
                    continue;

                ListingTemplate fallbackTemplate = GetRecoveryTemplate(server);
                if (fallbackTemplate != null) fallbackTemplate.Normalize();
                MarketplaceServerOption registrationTarget = null;
                // If the stored server template is not ready for cloning, one is built from
                // account settings and the server catalog. registrationTarget is only set on this
                // path. A build failure stamps the cooldown and moves on to the next id.
                if (!IsReferenceTemplateReadyForCloning(fallbackTemplate))
                {
                    var recoveryCandidate = await BuildAccountRegistrationCandidateAsync(server, token);
                    if (!recoveryCandidate.Success)
                    {
                        MarkRecoveryRegistrationWait(
                            id, server, recoveryCandidate.ErrorMessage, now);
                        continue;
                    }
                    fallbackTemplate = recoveryCandidate.Template;
                    registrationTarget = recoveryCandidate.Target;
                    _log(
                        "저장된 원본 상품정보가 없어 계정 설정의 "
                        + "상품정보와 기본 판매 조건으로 등록을 준비합니다: "
                        + server);
                }
                // The reason reported is the first gap found, checked in order: title, then
                // character name, then image. The image check fills in its own reason through the
                // out parameter.
                if (!HasCompleteRecoveryProductSettings())
                {
                    string reason;
                    if (string.IsNullOrWhiteSpace(
                        AccountTitleStore.GetTitle(_config.Index))) reason = "계정 설정의 상품 제목이 비어 있습니다.";
                    else if (string.IsNullOrWhiteSpace(
                        AccountCharacterStore.GetCharacterName(_config.Index))) reason = "계정 설정의 판매자 캐릭터명이 비어 있습니다.";
                    else
                    {
                        HasUsableConfiguredProductImage(out reason);
                    }
                    MarkRecoveryRegistrationWait(id, server, reason, now);
                    continue;
                }
                string referenceImagePath = AccountImageStore.GetImagePath(_config.Index);

                // The attempt time is saved before registering, so a failed or interrupted attempt
                // still respects the cooldown.
                _state.RecoveryLastAttemptTicks[id] = now;
                _stateStore.Save(_state);
                attempted = true;
                // Marks which server is being recovered while registration runs. The finally block
                // always clears it and republishes the status.
                _recoveringServer = server;
                RefreshInventoryStatus();
                PublishStatus();
                _log("삭제된 서버 상품을 새로 등록합니다: " + server);
                bool recovered = false;
                try
                {
                    recovered = await RegisterProductFromTemplateAsync(
                        id, server, fallbackTemplate,
                        referenceImagePath, token, registrationTarget);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    _log("자동 상품등록 오류: " + server + " / " + exception.Message);
                }
                finally
                {
                    _recoveringServer = "";
                    RefreshInventoryStatus();
                    PublishStatus();
                }

                // The browser always goes back to the listing page. Navigation errors are logged
                // but do not stop the flow.
                try { await NavigateToListingPageAsync(10, token, false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { _log("판매 목록 복귀 오류: " + server + " / " + exception.Message); }

                // On success NextRoundTicks is set to now so the relist round follows at once,
                // with a 500 ms pause before the next id. On failure the loop stops, leaving the
                // remaining ids for a later call and this id for after its cooldown.
                if (recovered)
                {
                    _state.NextRoundTicks = KoreaNow().Ticks;
                    _stateStore.Save(_state);
                    _log("자동 상품등록 완료: " + server + " / 남은 재등록 횟수를 이어갑니다.");
                    if (index < missingIds.Count - 1)
                        await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                }
                else
                {
                    _log("자동 상품등록을 확인하지 못했습니다: " + server + " / " + 10 + "분 후 다시 시도합니다.");
                    break;
                }
            }
            return attempted;
        }

        /// <summary>
        /// Stamps the cooldown for the id and logs the reason once per id-and-reason pair. A blank
        /// reason falls back to a generic settings message.
        /// </summary>
        private void MarkRecoveryRegistrationWait(
            string id,
            string server,
            string reason,
            long nowTicks)
        {
            string detail = string.IsNullOrWhiteSpace(reason)
                ? "계정 설정의 신규 등록정보를 확인해 주세요."
                : reason.Trim();
            _state.RecoveryLastAttemptTicks[id] = nowTicks;
            _stateStore.Save(_state);
            LogRecoveryWaitNotice(
                id + "|" + detail,
                "자동 상품등록 대기: " + server + " / " + detail
                + " 계정 설정을 저장하면 다시 확인합니다.");
            RefreshInventoryStatus();
            PublishStatus();
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so each distinct key is logged only
        /// once while it stays in _recoveryWaitNotices. The lock guards only the set, and logging
        /// happens outside it.
        /// </summary>
        private void LogRecoveryWaitNotice(string key, string message)
        {
            bool firstNotice;
            lock (_recoveryNoticeLock)
            {
                firstNotice = _recoveryWaitNotices.Add(key ?? "");
            }
            if (firstNotice) _log(message ?? "");
        }

        /// <summary>
        /// Builds a registration template purely from account settings, the configured marketplace
        /// scope and the official server list. It returns at the first failure with only
        /// ErrorMessage set. On success both Template and Target are filled.
        /// </summary>
        private async Task<RecoveryRegistrationCandidate> BuildAccountRegistrationCandidateAsync(
            string server,
            CancellationToken token)
        {
            var result = new RecoveryRegistrationCandidate();
            string settingsError;
            if (!HasCompleteAccountRegistrationSettings(out settingsError))
            {
                result.ErrorMessage = settingsError;
                return result;
            }

            var scope = GetMarketplaceScopeSnapshot();
            List<MarketplaceServerOption> options;
            try
            {
                // Catalog load errors, including the timeout, become an error message.
                // Cancellation still propagates.
                options = await GetRecoveryCatalogServersAsync(scope.GameCode, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                result.ErrorMessage = "공식 서버 목록을 불러오지 못했습니다: " + exception.Message;
                return result;
            }

            // A null match, meaning the catalog gave no usable option for this server, ends the
            // build with an error.
            MarketplaceServerOption target = FindCatalogOptionForListing(options, server, null)?.Clone();
            if (target == null)
            {
                result.ErrorMessage =
                    "공식 서버 목록에서 이 서버의 등록 코드를 하나로 "
                    + "확정하지 못했습니다.";
                return result;
            }

            bool moneyCategory = string.Equals(
                MarketplaceTradeCategory.Normalize(scope.TradeCategory),
                "money",
                StringComparison.Ordinal);
            // Game-money listings use the catalog option's trimmed unit, or "1" when it is blank.
            // Every other category uses "1".
            string moneyUnit = moneyCategory
                ? string.IsNullOrWhiteSpace(target.Unit) ? "1" : target.Unit.Trim()
                : "1";
            string saleTermsError;
            ListingTemplate template = AccountRegistrationSaleTermsStore.CreateTemplate(
                AccountRegistrationSaleTermsStore.Load(_config.Index),
                scope.TradeCategory,
                moneyUnit,
                out saleTermsError);
            if (template == null)
            {
                result.ErrorMessage = saleTermsError;
                return result;
            }

            // There is no source listing, so SourceItemId stays empty and the capture date is
            // today in Korea time.
            template.SourceItemId = "";
            template.CapturedDate = KoreaNow().ToString("yyyyMMdd");
            template.GameCode = scope.GameCode;
            template.GameText = scope.GameName;
            template.ServerCode = target.EffectiveServerCode;
            template.ServerText = target.SubmissionServerText;
            template.UserGoods = MarketplaceTradeCategory.Normalize(scope.TradeCategory);
            template.UserText = AccountProductContentStore.ToHtml(
                AccountProductContentStore.GetContent(_config.Index));
            ApplyAccountProductTitle(template, AccountTitleStore.GetTitle(_config.Index));
            ApplyAccountCharacterName(template,
                AccountCharacterStore.GetCharacterName(_config.Index));
            template.Normalize();
            // Normalized again after the quantity-unit conversion so that the readiness check sees
            // the converted fields.
            if (!NormalizeMarketplaceMoneyQuantityUnit(template))
            {
                result.ErrorMessage = "게임머니 판매수량 단위를 등록 가능한 값으로 "
                    + "변환하지 못했습니다.";
                return result;
            }
            template.Normalize();
            if (!IsReferenceTemplateReadyForCloning(template))
            {
                result.ErrorMessage = "계정 설정의 판매방식·수량·금액과 "
                    + "상품 내용 또는 사진을 확인해 주세요.";
                return result;
            }

            result.Template = template;
            result.Target = target;
            return result;
        }

        /// <summary>
        /// Caches the server list per normalized game code for 10 minutes (UTC). An empty cached
        /// list is never reused. A blank game code throws before any load.
        /// </summary>
        private async Task<List<MarketplaceServerOption>> GetRecoveryCatalogServersAsync(
            string gameCode,
            CancellationToken token)
        {
            string normalizedGameCode = AccountMarketplaceScopeStore.NormalizeGameCode(gameCode);
            if (normalizedGameCode.Length == 0)
                throw new InvalidOperationException("계정 설정의 게임 서버코드가 비어 있습니다.");
            if (string.Equals(_recoveryCatalogGameCode, normalizedGameCode, StringComparison.Ordinal)
                && DateTime.UtcNow < _recoveryCatalogExpiresUtc
                && _recoveryCatalogServers.Count > 0)
                return _recoveryCatalogServers;

            var loadTask = MarketplaceGameCatalog.LoadServersAsync(normalizedGameCode);
            // Races the load against a 20-second delay. On timeout it throws TimeoutException and
            // leaves the load task running unobserved. Cancelling the token ends the delay and is
            // then rethrown by ThrowIfCancellationRequested.
            var completedTask = await Task.WhenAny(loadTask, Task.Delay(
                TimeSpan.FromSeconds(20), token));
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(completedTask, loadTask))
                throw new TimeoutException("공식 서버 목록 응답 시간이 초과되었습니다.");

            var catalog = await loadTask;
            // An empty or null catalog throws and is not cached, so the next call loads it again.
            if (catalog == null || catalog.Count == 0)
                throw new InvalidOperationException("선택한 게임의 공식 서버 목록이 비어 있습니다.");
            _recoveryCatalogGameCode = normalizedGameCode;
            _recoveryCatalogServers = catalog;
            _recoveryCatalogExpiresUtc = DateTime.UtcNow.AddMinutes(10);
            return _recoveryCatalogServers;
        }

    }
}
