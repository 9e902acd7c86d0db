/*
 * Binds the relist engine to one configured marketplace scope (game name, game code and trade
 * category) and applies settings changes coming from the UI. Scope checks filter page items and
 * templates, and changing the scope wipes the persisted per-scope state. Setters share one
 * pattern: normalize the input, return early when nothing changed, refuse changes while automation
 * or start preparation is active, then update the in-memory fields, `_config` and `_state`
 * together and save, refresh and publish. Money templates are rewritten to the largest exact unit
 * before registration, and the secondary-listing cleanup reads up to ten listing pages to build a
 * per-server removal preview.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        /// <summary>
        /// Picks the catalog server for a listing in three steps, returning the first hit. The
        /// template's normalized server code is matched first, ordinally. Failing that, the
        /// normalized display key of `serverName` is compared against each option's
        /// `ExpectedDisplayName`, then against its live `Name`. A name step only counts when
        /// exactly one option matches, so an ambiguous name returns null rather than a guess.
        /// `catalogServers` is enumerated up to three times, so it should be a materialized
        /// collection.
        /// </summary>
        private static MarketplaceServerOption FindCatalogOptionForListing(
            IEnumerable<MarketplaceServerOption> catalogServers,
            string serverName,
            ListingTemplate template)
        {
            string templateCode = AccountMarketplaceScopeStore.NormalizeGameCode(template?.ServerCode);
            if (templateCode.Length > 0)
            {
                MarketplaceServerOption byCode = catalogServers.FirstOrDefault(
                    option => string.Equals(option.EffectiveServerCode, templateCode, StringComparison.Ordinal));
                if (byCode != null)
                {
                    return byCode;
                }
            }

            // An empty or null `serverName` normalizes to "", so it can still match one option
            // whose name also normalizes to "".
            string displayKey = NormalizeMarketplaceServerDisplayKey(serverName);
            List<MarketplaceServerOption> expectedMatches = catalogServers.Where(
                option => string.Equals(
                    NormalizeMarketplaceServerDisplayKey(option.ExpectedDisplayName),
                    displayKey,
                    StringComparison.Ordinal)).ToList();
            if (expectedMatches.Count == 1)
            {
                return expectedMatches[0];
            }

            List<MarketplaceServerOption> liveMatches = catalogServers.Where(
                option => string.Equals(
                    NormalizeMarketplaceServerDisplayKey(option.Name),
                    displayKey,
                    StringComparison.Ordinal)).ToList();
            return liveMatches.Count == 1 ? liveMatches[0] : null;
        }

        /// <summary>
        /// Builds a comparison key for server names that ignores separators, width, spacing and
        /// case. NFKC folds full-width and compatibility characters to their plain forms,
        /// whitespace is then removed, and the result is upper-cased. Example: "Ab &gt; 1" becomes
        /// "Ab   1" and then "AB1", the same key as "ab/１".
        /// </summary>
        private static string NormalizeMarketplaceServerDisplayKey(string value)
        {
            string normalized = (value ?? "")
                .Replace(">", " ")
                .Replace("/", " ")
                .Normalize(NormalizationForm.FormKC);
            return Regex.Replace(normalized, @"\s+", "", RegexOptions.CultureInvariant)
                .ToUpperInvariant();
        }

        /// <summary>
        /// Gives the visible text of an HTML body: image tags are removed first, then every other
        /// tag becomes a space, entities are decoded, and whitespace runs collapse to one space.
        /// Decoding after tag removal keeps text such as "&amp;lt;b&amp;gt;" from being stripped as
        /// a tag. Example: "&lt;p&gt;a&amp;amp;b&lt;/p&gt;" gives " a&amp;amp;b ", then " a&amp;b
        /// ", then "a&amp;b".
        /// </summary>
        private static string GetPlainBodyText(string html)
        {
            string withoutImages = RemoveImageTags(html);
            string noTags = Regex.Replace(withoutImages, "<[^>]+>", " ", RegexOptions.CultureInvariant);
            string decoded = WebUtility.HtmlDecode(noTags);
            return Regex.Replace(decoded, @"\s+", " ", RegexOptions.CultureInvariant).Trim();
        }

        /// <summary>
        /// Rewrites a money template so its quantities use the largest unit that divides every
        /// value exactly and keeps each under that unit's cap. Templates of other categories return
        /// true untouched. Returns false for a null template, an unparsable quantity, or when no
        /// unit fits. Example: quantity "50000" with unit "1" gives base 50000; the 조 and 억 factors
        /// leave a remainder, the 만 factor gives 5, so the template becomes quantity "5" with unit
        /// "만".
        /// </summary>
        internal static bool NormalizeMarketplaceMoneyQuantityUnit(ListingTemplate template)
        {
            if (template == null) return false;
            if (!string.Equals(MarketplaceTradeCategory.Normalize(template.UserGoods), "money", StringComparison.Ordinal))
            {
                return true;
            }
            // Maps the stored unit, either a unit word or its numeric spelling, to a multiplier.
            // Any unknown or empty unit counts as 1.
            decimal UnitFactor(string unit)
            {
                switch ((unit ?? "").Trim())
                {
                    case "만":
                    case "10000":
                        return 10000m;
                    case "억":
                    case "100000000":
                        return 100000000m;
                    case "조":
                    case "1000000000000":
                        return 1000000000000m;
                    default:
                        return 1m;
                }
            }
            var values = new List<decimal>();
            // Division listings carry three amounts (minimum, maximum, division unit) and all of
            // them must convert with the same unit. Other listings carry one `Quantity`.
            bool division = string.Equals(template.GoodsType, "division", StringComparison.OrdinalIgnoreCase);
            if (division)
            {
                if (!TryParsePositiveWholeNumber(template.QuantityMin, out decimal min)
                    || !TryParsePositiveWholeNumber(template.QuantityMax, out decimal max)
                    || !TryParsePositiveWholeNumber(template.DivisionUnit, out decimal size))
                {
                    return false;
                }
                values.Add(min);
                values.Add(max);
                values.Add(size);
            }
            else if (!TryParsePositiveWholeNumber(template.Quantity, out decimal amount))
            {
                return false;
            }
            else
            {
                values.Add(amount);
            }
            decimal currentFactor = UnitFactor(template.GamemoneyUnit);
            // Converts every amount to base currency using the template's current unit, so a
            // template already stored in a larger unit can be re-expressed in a smaller one when
            // needed.
            List<decimal> base_inGameCurrency = values.Select(value => value * currentFactor).ToList();
            string Format(decimal value)
            {
                // Only whole numbers reach this point, because each base value divides exactly by
                // the selected factor.
                return value.ToString("0", CultureInfo.InvariantCulture);
            }
            // The four arrays are parallel and ordered from the largest unit to the smallest. The
            // first unit for which every value divides exactly and stays within that entry of
            // `maximums` wins.
            string[] units = { "조", "억", "만", "1" };
            decimal[] factors = { 1000000000000m, 100000000m, 10000m, 1m };
            decimal[] maximums = { 999999m, 9900000000m, 99000000000000m, 99999999999999m };
            int selected = -1;
            for (int i = 0; i < units.Length; i++)
            {
                bool exactAndCapped = true;
                for (int j = 0; j < base_inGameCurrency.Count; j++)
                {
                    decimal value = base_inGameCurrency[j];
                    if (value % factors[i] != 0 || value / factors[i] > maximums[i])
                    {
                        exactAndCapped = false;
                        break;
                    }
                }
                if (exactAndCapped)
                {
                    selected = i;
                    break;
                }
            }
            // No unit fits when a value exceeds even the last cap (the base-unit entry, factor 1),
            // since that factor divides every whole number.
            if (selected < 0) return false;
            template.GamemoneyUnit = units[selected];
            // The index order 0, 1, 2 matches how `values` was filled for division templates.
            if (division)
            {
                template.QuantityMin = Format(base_inGameCurrency[0] / factors[selected]);
                template.QuantityMax = Format(base_inGameCurrency[1] / factors[selected]);
                template.DivisionUnit = Format(base_inGameCurrency[2] / factors[selected]);
            }
            else
            {
                template.Quantity = Format(base_inGameCurrency[0] / factors[selected]);
            }
            return true;
        }

        /// <summary>
        /// Checks that a template has registrable numbers. Division templates need positive min,
        /// max, division unit and division price with min &lt;= max, and their `Price` field is not
        /// checked. Other templates need a positive `Price`, plus a positive `Quantity` only when
        /// the category requires a general quantity.
        /// </summary>
        internal static bool HasValidRegistrationValues(ListingTemplate template)
        {
            if (template == null || !template.IsUsable()) return false;
            if (string.Equals(template.GoodsType, "division", StringComparison.OrdinalIgnoreCase))
            {
                return TryParsePositiveNumber(template.QuantityMin, out decimal min)
                    && TryParsePositiveNumber(template.QuantityMax, out decimal max)
                    && min <= max
                    && TryParsePositiveNumber(template.DivisionUnit, out _)
                    && TryParsePositiveNumber(template.DivisionPrice, out _);
            }
            return TryParsePositiveNumber(template.Price, out _)
                && (!MarketplaceTradeCategory.RequiresGeneralQuantity(template.UserGoods) ||
                    TryParsePositiveNumber(template.Quantity, out _));
        }

        /// <summary>
        /// A template can serve as the cloning reference only when it is usable, has valid numbers,
        /// has some body content (its own visible text, the account's stored content, or a
        /// configured product image) and belongs to the configured scope. The scope check runs last
        /// and calls `template.Normalize()`, so the template is only mutated once the other checks
        /// have passed.
        /// </summary>
        private bool IsReferenceTemplateReadyForCloning(ListingTemplate template)
        {
            return template != null
                && template.IsUsable()
                && HasValidRegistrationValues(template)
                && (GetPlainBodyText(template.UserText).Length > 0
                    || AccountProductContentStore.GetContent(_config.Index).Length > 0
                    || HasConfiguredProductImage())
                && IsTemplateForConfiguredMarketplace(template);
        }

        /// <summary>
        /// Collects every game the engine knows of from the config, the item-game maps and the
        /// saved templates, keyed case-insensitively by normalized code, or by normalized name when
        /// the code is empty. Entries without a name are dropped. A later source with the same
        /// identity overwrites an earlier one, so template values win over item and config values.
        /// The result is sorted by name in the current culture.
        /// </summary>
        internal List<MarketplaceGameOption> GetKnownMarketplaceGamesSnapshot()
        {
            var games = new Dictionary<string, MarketplaceGameOption>(StringComparer.OrdinalIgnoreCase);
            void Add(string code, string name)
            {
                string normalizedName = AccountMarketplaceScopeStore.NormalizeGameName(name);
                string normalizedCode = AccountMarketplaceScopeStore.NormalizeGameCode(code);
                if (normalizedName.Length == 0)
                {
                    return;
                }
                string identity = normalizedCode.Length > 0 ? normalizedCode : normalizedName;
                games[identity] = new MarketplaceGameOption
                {
                    Code = normalizedCode,
                    Name = normalizedName
                };
            }

            Add(_config.MarketplaceGameCode, _config.MarketplaceGameName);
            foreach (KeyValuePair<string, string> item in _state.KnownItemGames)
            {
                // Items without a stored code leave `code` null, and such a game is then keyed by
                // its name.
                _state.KnownItemGameCodes.TryGetValue(item.Key, out string code);
                Add(code, item.Value);
            }
            foreach (ListingTemplate template in _state.ListingTemplates.Values)
            {
                if (template != null)
                {
                    Add(template.GameCode, template.GameText);
                }
            }

            return games.Values.OrderBy(option => option.Name, StringComparer.CurrentCulture).ToList();
        }

        internal void SetMarketplaceScope(AccountMarketplaceScope scope)
        {
            // The scope is normalized before the busy check, so the same normalized values are
            // compared and stored.
            AccountMarketplaceScope normalized = AccountMarketplaceScopeStore.Normalize(scope);
            if (IsRunning || IsReplacingBodyImages || IsCheckingTitles || IsStartPreparationPlanActive)
            {
                throw new InvalidOperationException("자동 작업과 시작 준비를 중지한 뒤 게임과 물품 종류를 변경해 주세요.");
            }
            // `before` is read from the current configuration. `after` is used only for the
            // unverified-registration guard; the reset decision below recomputes the key after the
            // config fields are assigned.
            string before = GetConfiguredMarketplaceKey();
            string after = AccountMarketplaceScopeStore.BuildKey(normalized);
            // A scope change is refused while submitted registrations are still unverified,
            // because the reset below would discard the state needed to confirm them. Re-applying
            // the same scope is allowed.
            if (!string.Equals(before, after, StringComparison.Ordinal)
                && _state.SubmittedUnverifiedRegistrations.Count > 0)
            {
                throw new InvalidOperationException("상품등록 완료 여부를 확인하지 못한 서버가 있어 게임 또는 물품 종류를 변경할 수 없습니다. 판매목록을 직접 확인하고 미확정 차단을 먼저 해제해 주세요.");
            }
            _config.MarketplaceGameName = normalized.GameName;
            _config.MarketplaceGameCode = normalized.GameCode;
            _config.MarketplaceTradeCategory = normalized.TradeCategory;
            if (!string.Equals(before, GetConfiguredMarketplaceKey(), StringComparison.Ordinal))
            {
                // Never carry old server counts or listing baselines across scopes.
                ResetStateForMarketplaceScope(_state, GetConfiguredMarketplaceKey());
                // These runtime flags belong to the previous scope. Clearing them forces a fresh
                // inventory scan and audit, and the listing-page hint returns to 5.
                _initialInventoryScanned = false;
                _inventoryLoadedForSession = false;
                _lastInventoryAuditUtc = DateTime.MinValue;
                _lastKnownListingPage = 5;
                _stateStore.Save(_state);
                ResetServerCountsForProgramStart();
                RefreshInventoryStatus();
                PublishStatus();
            }
        }

        /// <summary>
        /// Called when recovery registration settings change so that reported-missing listings can
        /// be retried without waiting for their previous attempt's back-off. The last-attempt ticks
        /// are removed only for IDs in `ReportedMissing`, which is copied first. Pending wait
        /// notices are always cleared under their lock, but state is saved and status published
        /// only when a tick entry was actually removed.
        /// </summary>
        internal void NotifyRecoveryRegistrationSettingsChanged()
        {
            bool changed = false;
            List<string> missingIds = new List<string>(_state.ReportedMissing);
            for (int index = 0; index < missingIds.Count; index++)
            {
                changed |= _state.RecoveryLastAttemptTicks.Remove(missingIds[index]);
            }
            lock (_recoveryNoticeLock)
            {
                _recoveryWaitNotices.Clear();
            }
            if (changed)
            {
                _stateStore.Save(_state);
                RefreshInventoryStatus();
                PublishStatus();
            }
        }

        /// <summary>
        /// The key depends on the game and category fields written by `SetMarketplaceScope`, so it
        /// must be read again after those fields change.
        /// </summary>
        private string GetConfiguredMarketplaceKey()
        {
            return AccountMarketplaceScopeStore.BuildKey(GetMarketplaceScopeSnapshot());
        }

        /// <summary>
        /// Startup-style consistency check: when the persisted state was built for another scope
        /// key, it is wiped and saved. Unlike `SetMarketplaceScope`, this does not touch the
        /// in-memory inventory flags or server counts. Inquiry-only profiles keep their state
        /// regardless of scope.
        /// </summary>
        private void EnsureStateMatchesMarketplaceScope()
        {
            if (_config.InquiryOnlyProfile)
            {
                return;
            }
            string configuredKey = GetConfiguredMarketplaceKey();
            if (!string.Equals(_state.MarketScopeKey, configuredKey, StringComparison.Ordinal))
            {
                ResetStateForMarketplaceScope(_state, configuredKey);
                _stateStore.Save(_state);
            }
        }

        /// <summary>
        /// Clears every per-scope collection and schedule value and stamps the new key (null
        /// becomes ""). It leaves `SubmittedUnverifiedRegistrations` and the hourly-target fields
        /// alone, and `SetMarketplaceScope` refuses a scope change while that set is non-empty.
        /// </summary>
        private static void ResetStateForMarketplaceScope(MacroState state, string configuredKey)
        {
            if (state == null) return;
            state.MarketScopeKey = configuredKey ?? "";
            state.HourKey = "";
            state.ScheduleStartTicks = 0;
            state.NextRoundTicks = 0;
            state.ItemCounts.Clear();
            state.SiteRemainingAttempts.Clear();
            state.SiteInitialRemainingAttempts.Clear();
            state.LimitReachedItems.Clear();
            state.ServerCounts.Clear();
            state.CompletedRounds.Clear();
            state.RoundItems.Clear();
            state.KnownItemServers.Clear();
            state.KnownItemNames.Clear();
            state.KnownItemGames.Clear();
            state.KnownItemGameCodes.Clear();
            state.KnownItemCategories.Clear();
            state.KnownItemPremiumUsage.Clear();
            state.AutoPremiumPurchaseTicks.Clear();
            state.AutoPremiumPurchaseHours.Clear();
            state.PrimaryListingIds.Clear();
            state.MissingScans.Clear();
            state.ReportedMissing.Clear();
            state.MissingDetectedCounts.Clear();
            state.MissingDetectedAt.Clear();
            state.HiddenDetectedAt.Clear();
            state.UnhiddenRelistSuccessCounts.Clear();
            state.CurrentlyHidden.Clear();
            state.LastUnhideHour = "";
            state.ListingTemplates.Clear();
            state.RecoveryLastAttemptTicks.Clear();
        }

        /// <summary>
        /// Decides whether a listing belongs to the configured scope. Inquiry-only profiles and
        /// null items always pass. When a game code is configured, the item's code (or the code
        /// stored for its ID) must match it ordinally, and the game name is then ignored. Without a
        /// configured code, the item's name (or stored name) must match case-insensitively, and an
        /// empty configured name accepts any game. The category must finally be a known raw value
        /// whose normalized form equals the configured one.
        /// </summary>
        private bool MatchesConfiguredMarketplace(ListingItem item)
        {
            if (_config.InquiryOnlyProfile || item == null)
            {
                return true;
            }
            string itemCode = AccountMarketplaceScopeStore.NormalizeGameCode(item.GameCode);
            if (itemCode.Length == 0 && !string.IsNullOrWhiteSpace(item.Id))
            {
                _state.KnownItemGameCodes.TryGetValue(item.Id, out string storedCode);
                itemCode = AccountMarketplaceScopeStore.NormalizeGameCode(storedCode);
            }
            string configuredCode = AccountMarketplaceScopeStore.NormalizeGameCode(_config.MarketplaceGameCode);
            if (configuredCode.Length > 0)
            {
                // An item whose code cannot be resolved is rejected when a code is configured, so
                // items without a code are never assumed to be in scope.
                if (itemCode.Length == 0
                    || !string.Equals(configuredCode, itemCode, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            else
            {
                string itemGame = AccountMarketplaceScopeStore.NormalizeGameName(item.Game);
                if (itemGame.Length == 0 && !string.IsNullOrWhiteSpace(item.Id))
                {
                    _state.KnownItemGames.TryGetValue(item.Id, out string storedGame);
                    itemGame = AccountMarketplaceScopeStore.NormalizeGameName(storedGame);
                }
                string configuredGame = AccountMarketplaceScopeStore.NormalizeGameName(_config.MarketplaceGameName);
                if (configuredGame.Length > 0
                    && (itemGame.Length == 0
                        || !string.Equals(configuredGame, itemGame, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            // The category falls back to the one recorded for the item's ID. An unknown or missing
            // category fails `IsKnownRaw` and excludes the item.
            string itemGoods = item.goods;
            if (string.IsNullOrWhiteSpace(itemGoods) && !string.IsNullOrWhiteSpace(item.Id))
            {
                _state.KnownItemCategories.TryGetValue(item.Id, out itemGoods);
            }
            return MarketplaceTradeCategory.IsKnownRaw(itemGoods) && string.Equals(
                MarketplaceTradeCategory.Normalize(itemGoods),
                MarketplaceTradeCategory.Normalize(_config.MarketplaceTradeCategory),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Template counterpart of `MatchesConfiguredMarketplace`, but stricter. The configured
        /// game name and code are checked independently, each only when configured, and the
        /// template's own fields are used with no fallback to stored item data. `Normalize()`
        /// mutates the template before its fields are read.
        /// </summary>
        private bool IsTemplateForConfiguredMarketplace(ListingTemplate template)
        {
            if (template == null) return false;
            template.Normalize();
            string configuredGame = AccountMarketplaceScopeStore.NormalizeGameName(_config.MarketplaceGameName);
            string templateGame = AccountMarketplaceScopeStore.NormalizeGameName(template.GameText);
            if (configuredGame.Length > 0
                && (templateGame.Length == 0
                    || !string.Equals(configuredGame, templateGame, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            string configuredCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                _config.MarketplaceGameCode);
            string templateCode = AccountMarketplaceScopeStore.NormalizeGameCode(template.GameCode);
            if (configuredCode.Length > 0
                && (templateCode.Length == 0
                    || !string.Equals(configuredCode, templateCode, StringComparison.Ordinal)))
            {
                return false;
            }
            return MarketplaceTradeCategory.IsKnownRaw(template.UserGoods) && string.Equals(
                MarketplaceTradeCategory.Normalize(template.UserGoods),
                MarketplaceTradeCategory.Normalize(_config.MarketplaceTradeCategory),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces the page's item list in place with the in-scope items only. Inquiry-only
        /// profiles and pages without items are left unchanged.
        /// </summary>
        private void FilterPageItemsForConfiguredMarketplace(PageItems pageItems)
        {
            if (pageItems?.items == null || _config.InquiryOnlyProfile) return;
            pageItems.items = pageItems.items.Where(MatchesConfiguredMarketplace).ToList();
        }

        /// <summary>
        /// Refused while start preparation runs. The launcher's per-port background flag is set
        /// before the no-change check, so it is updated even when the config already holds the
        /// value. Only a real change marks the browser mode as changed and re-applies the window
        /// mode.
        /// </summary>
        internal void SetBackgroundMode(bool enabled)
        {
            if (IsStartPreparationPlanActive)
            {
                throw new InvalidOperationException("자동재등록 시작 준비 중에는 브라우저 실행 모드를 변경할 수 없습니다.");
            }
            ChromeLauncher.SetPortBackgroundMode(_config.DebugPort, enabled);
            if (_config.BackgroundMode == enabled)
            {
                return;
            }
            _config.BackgroundMode = enabled;
            _browserModeChanged = true;
            ApplyBrowserWindowModeAsync();
        }

        /// <summary>
        /// Switching performance mode resets the progress-publish and connection-probe timestamps
        /// to `DateTime.MinValue`, so both are due on the next check, and requests an inventory
        /// status refresh. Turning the mode off also requests a state checkpoint.
        /// </summary>
        internal void SetHighPerformanceMode(bool enabled)
        {
            if (_config.HighPerformanceMode == enabled)
            {
                return;
            }
            _config.HighPerformanceMode = enabled;
            _lastProgressPublishUtc = DateTime.MinValue;
            _nextConnectionProbeUtc = DateTime.MinValue;
            _inventoryStatusRefreshPending = true;
            if (!enabled)
            {
                _stateCheckpointPending = true;
            }
        }

        /// <summary>
        /// Updates the alert settings with no change check. The volume is normalized and stored
        /// with `Interlocked.Exchange`, while the two flags are plain assignments.
        /// </summary>
        internal void SetPurchaseApplicationAlertConfiguration(
            bool enabled,
            int volume,
            bool popupEnabled)
        {
            _purchaseApplicationAlertEnabled = enabled;
            Interlocked.Exchange(
                ref _purchaseApplicationAlertVolume,
                AccountPurchaseApplicationAlertSettingsStore.NormalizeVolume(volume));
            _purchaseApplicationPopupEnabled = popupEnabled;
        }

        /// <summary>
        /// Values are normalized before the comparison, so inputs that normalize to the current
        /// settings are a no-op with no timer reset or log line. Inquiry-only profiles force auto
        /// premium off with 1 hour and no pause, leaving the pause minutes unchanged.
        /// </summary>
        internal void SetAutoPremiumConfiguration(
            bool enabled,
            int hours,
            bool pauseEnabled,
            int pauseStartMinute,
            int pauseEndMinute)
        {
            hours = AccountAutoPremiumSettingsStore.NormalizeHours(hours);
            pauseStartMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(pauseStartMinute);
            pauseEndMinute = AccountAutoPremiumSettingsStore.NormalizeMinute(pauseEndMinute);
            if (_config.InquiryOnlyProfile)
            {
                _config.AutoPremiumOneHourEnabled = false;
                _config.AutoPremiumHours = 1;
                _config.AutoPremiumPauseEnabled = false;
                return;
            }
            if (_config.AutoPremiumOneHourEnabled == enabled
                && _config.AutoPremiumHours == hours
                && _config.AutoPremiumPauseEnabled == pauseEnabled
                && _config.AutoPremiumPauseStartMinute == pauseStartMinute
                && _config.AutoPremiumPauseEndMinute == pauseEndMinute)
            {
                return;
            }
            _config.AutoPremiumOneHourEnabled = enabled;
            _config.AutoPremiumHours = hours;
            _config.AutoPremiumPauseEnabled = pauseEnabled;
            _config.AutoPremiumPauseStartMinute = pauseStartMinute;
            _config.AutoPremiumPauseEndMinute = pauseEndMinute;
            // Any real change clears the missing-premium detection time, the retry back-off and
            // the next-check time, so the new settings are evaluated from scratch on the next
            // check.
            _autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
            _autoPremiumRetryAfterUtc = DateTime.MinValue;
            _nextAutoPremiumCheckUtc = DateTime.MinValue;
            _autoPremiumPauseLogged = false;
            if (!enabled)
            {
                _log("프리미엄 자동 등록을 중지했습니다.");
                return;
            }
            // The pause range is added to the log only when the pause is enabled and its start and
            // end minutes differ.
            string pauseText = pauseEnabled && pauseStartMinute != pauseEndMinute
                ? " 중지 시간 " + AutoPremiumPausePolicy.FormatRange(pauseStartMinute, pauseEndMinute) + "은 제외합니다."
                : "";
            _log("정상 노출 프리미엄 글이 없을 때 " + hours.ToString() + "시간 자동 등록을 사용합니다." + pauseText);
        }

        /// <summary>
        /// The no-change check runs before the busy check, so re-applying the current VPN settings
        /// succeeds even while automation runs. `reopenBrowser` is captured before any state is
        /// reset, so a browser connected at call time is closed, its tracked processes are
        /// terminated, and it is reopened under the new settings. Disabling releases this account's
        /// Proton VPN server slot. All VPN confirmation, IP and server-selection state is cleared
        /// so it is confirmed again.
        /// </summary>
        internal async Task SetVpnConfigurationAsync(bool enabled, string provider)
        {
            string normalizedProvider = VpnProviderSettings.Normalize(provider);
            if (_config.VpnEnabled == enabled
                && string.Equals(_config.VpnProvider, normalizedProvider, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (IsRunning || IsReplacingBodyImages || IsCheckingTitles || IsStartPreparationPlanActive)
            {
                throw new InvalidOperationException(
                    "실행 또는 시작 준비 중에는 VPN 설정을 변경할 수 없습니다.");
            }

            bool reopenBrowser = HasConnectedBrowser;
            _config.VpnEnabled = enabled;
            _config.VpnProvider = normalizedProvider;
            if (!enabled)
            {
                ProtonVpnServerCoordinator.Release(_config.Index);
            }
            _hasConfirmedVpn = false;
            _hasConfirmedLogin = false;
            _vpnPublicIp = "";
            _status.PublicIp = "-";
            _status.VpnServer = enabled ? "확인 중" : "-";
            ResetConnectionMetrics();
            _vpnSetupGuidanceLogged = false;
            _preferredVpnServerSelected = false;
            _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
            _lastPreferredVpnServerSelectionHour = "";
            _preferredVpnServerSelectionFailureLogged = false;
            _duplicateVpnServerReselectionLogged = false;
            _vpnLatencyReselectionRequested = false;
            _nextVpnLatencyReselectionAllowedUtc = DateTime.MinValue;
            _log(enabled
                ? VpnProviderSettings.DisplayName(normalizedProvider)
                  + " 사용을 활성화했습니다."
                : "VPN 사용을 비활성화했습니다.");

            try
            {
                if (reopenBrowser)
                {
                    await CloseAutomationBrowserAsync(CancellationToken.None);
                    ChromeLauncher.TerminateTrackedProcesses(_config.DebugPort);
                }

                // A failed extension configuration only logs guidance; the method still continues
                // and reopens the browser when one was connected.
                if (enabled
                    && !ChromeLauncher.ConfigureVpnExtensionProvider(
                        _config.ChromeProfileFolder,
                        normalizedProvider))
                {
                    _log("선택한 VPN 확장 설정을 아직 확인하지 못했습니다. 선택 계정 브라우저를 연 뒤 NordVPN 또는 Proton VPN 확장을 설치·로그인해 주세요.");
                }

                if (!reopenBrowser)
                {
                    SetConnectionStatus("연결 안 됨");
                    return;
                }

                _log("변경된 VPN 확장 설정을 적용하기 위해 계정 브라우저를 다시 시작합니다.");
                await OpenBrowserAsync();
            }
            catch (Exception ex)
            {
                ResetConnection();
                _log("VPN 설정은 저장했지만 브라우저를 다시 열지 못했습니다: " + ex.Message);
            }
        }

        internal void SetHourlyTargets(
            int defaultValue,
            System.Collections.Generic.IDictionary<string, int> serverValues)
        {
            // Per-server targets are normalized against the normalized default, and the no-change
            // check runs before the busy check.
            int normalizedDefault = AccountHourlyTargetStore.NormalizeTarget(defaultValue);
            var normalizedServers = AccountHourlyTargetStore.NormalizeServerTargets(
                serverValues,
                normalizedDefault);
            if (normalizedDefault == _hourlyTargetPerServer
                && AreServerTargetsEqual(_serverHourlyTargets, normalizedServers, normalizedDefault))
            {
                return;
            }
            if (IsRunning || IsReplacingBodyImages || IsCheckingTitles || IsStartPreparationPlanActive)
            {
                throw new InvalidOperationException(
                    "실행 또는 시작 준비 중에는 서버당 시간 처리 횟수를 변경할 수 없습니다.");
            }

            _hourlyTargetPerServer = normalizedDefault;
            _serverHourlyTargets = normalizedServers;
            _config.HourlyTargetPerServer = normalizedDefault;
            _state.HourlyTargetPerServer = normalizedDefault;
            // The state gets its own ordinal copy, so later changes to `_serverHourlyTargets` do
            // not leak into the persisted dictionary.
            _state.ServerHourlyTargets = new Dictionary<string, int>(_serverHourlyTargets, StringComparer.Ordinal);

            // A changed ceiling must take effect immediately, even in the middle
            // of the current cycle: clear the per-site attempt and round state
            // and schedule the next pass for now.
            _state.SiteRemainingAttempts.Clear();
            _state.SiteInitialRemainingAttempts.Clear();
            _state.LimitReachedItems.Clear();
            _state.CompletedRounds.Clear();
            _state.RoundItems.Clear();
            _state.NextRoundTicks = KoreaNow().Ticks;
            _stateStore.Save(_state);
            RefreshInventoryStatus();
            RefreshSuccessStatus();
            PublishStatus();
            _log("서버당 기본 시간 처리 횟수를 " + normalizedDefault.ToString() + "회로 변경했습니다. 개별 서버 설정: " + _serverHourlyTargets.Count.ToString() + "개");
        }

        /// <summary>
        /// Changing listings per server resets round state and schedules the next round now. With 2
        /// or more listings the page hint becomes 10. Otherwise it is capped at 5, for example 10
        /// becomes 5 and 3 stays 3.
        /// </summary>
        internal void SetListingsPerServer(int value)
        {
            int normalized = AccountListingsPerServerStore.NormalizeCount(value);
            if (normalized == _listingsPerServer)
            {
                return;
            }
            if (IsRunning || IsReplacingBodyImages || IsCheckingTitles || IsStartPreparationPlanActive)
            {
                throw new InvalidOperationException(
                    "실행 또는 시작 준비 중에는 서버당 등록 글 수를 변경할 수 없습니다.");
            }

            _listingsPerServer = normalized;
            _config.ListingsPerServer = normalized;
            _lastKnownListingPage = normalized >= 2 ? 10 : Math.Min(5, _lastKnownListingPage);
            _state.CompletedRounds.Clear();
            _state.RoundItems.Clear();
            _state.NextRoundTicks = KoreaNow().Ticks;

            // In single mode each server's primary listing is resolved from known state before
            // inactive listings are suppressed, so the suppression knows which listing to keep.
            if (normalized < 2)
            {
                EnsurePrimaryListingSelectionsFromKnownState();
                SuppressInactiveListingsForSingleMode();
            }
            // Server counts and desired registration targets are rebuilt for the new mode before
            // saving, so the persisted state and published status agree.
            RebuildServerCountsForCurrentMode();
            SynchronizeDesiredRegistrationTargets();
            _stateStore.Save(_state);
            RefreshInventoryStatus();
            RefreshSuccessStatus();
            PublishStatus();
            _log(
                "서버당 등록 글 수를 " + normalized.ToString() + "개로 변경했습니다."
                + (normalized >= 2
                    ? " 부족한 두 번째 글은 자동재등록 시작 후 순서대로 등록합니다."
                    : " 기존 두 번째 글은 삭제하지 않고 대표 글 1개만 자동 처리합니다."));
        }

        /// <summary>
        /// Builds a preview of extra listings to remove after leaving two-per-server mode, and
        /// removes nothing itself. It requires a regular profile, single mode, no running work and
        /// a ready login. Pages 1 to 10 are always read; a logged-out page throws
        /// `LoginRequiredException`. At most one entry per server is proposed, and state is saved
        /// because primary IDs may have been filled in.
        /// </summary>
        internal async Task<SecondaryListingCleanupPreview> PrepareSecondaryListingCleanupAsync(
            CancellationToken token)
        {
            ThrowIfDisposed();
            if (_config.InquiryOnlyProfile)
            {
                throw new InvalidOperationException(
                    "프리미엄 검열 전용 프로필에서는 추가 글 정리를 사용할 수 없습니다.");
            }
            if (_listingsPerServer >= 2)
            {
                throw new InvalidOperationException(
                    "먼저 서버당 글 2개 모드를 해제해 주세요.");
            }
            if (IsRunning || IsReplacingBodyImages || IsCheckingTitles)
            {
                throw new InvalidOperationException(
                    "실행 중인 작업을 모두 중지한 뒤 추가 글 정리를 진행해 주세요.");
            }
            if (!IsReadyForAutoRelist)
            {
                throw new InvalidOperationException(
                    "선택 계정의 브라우저 연결과 로그인을 먼저 완료해 주세요.");
            }

            var listingsByServer = new Dictionary<string, List<SecondaryListingCleanupEntry>>(
                StringComparer.Ordinal);
            for (int page = 1; page <= 10; page++)
            {
                PageItems pageItems = await ReadPageItemsAsync(page, token, true, true);
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                foreach (ListingItem item in pageItems.Items)
                {
                    string serial = KeepDigits(item?.Id);
                    string server = NormalizeServer(item?.Server);
                    // Entries with no digits in their ID, registration-target IDs and listings
                    // without a known server are skipped, so they are never proposed for removal.
                    if (serial.Length == 0
                        || IsRegistrationTargetId(item?.Id)
                        || string.Equals(server, "서버 미확인", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (!listingsByServer.TryGetValue(server, out List<SecondaryListingCleanupEntry> entries))
                    {
                        entries = new List<SecondaryListingCleanupEntry>();
                        listingsByServer[server] = entries;
                    }
                    entries.Add(new SecondaryListingCleanupEntry
                    {
                        Id = serial,
                        Server = server,
                        Name = item.Name ?? "",
                        Page = page,
                        Hidden = item.Hidden
                    });
                }
            }

            var preview = new SecondaryListingCleanupPreview();
            foreach (KeyValuePair<string, List<SecondaryListingCleanupEntry>> serverEntry in listingsByServer)
            {
                List<SecondaryListingCleanupEntry> entries = serverEntry.Value;
                // A server with a single listing has nothing extra to remove.
                if (entries.Count < 2)
                {
                    continue;
                }
                string primaryId;
                // The saved primary is kept only when it still appears on the pages read.
                // Otherwise a new primary is chosen from the listings found and persisted, unless
                // the selection comes back empty.
                if (!_state.PrimaryListingIds.TryGetValue(serverEntry.Key, out string savedPrimaryId)
                    || !entries.Any(entry => string.Equals(
                        entry.Id,
                        savedPrimaryId,
                        StringComparison.Ordinal)))
                {
                    primaryId = SelectPreferredListingId(entries.Select(entry => entry.Id));
                    if (primaryId.Length > 0)
                    {
                        _state.PrimaryListingIds[serverEntry.Key] = primaryId;
                    }
                }
                else
                {
                    primaryId = savedPrimaryId;
                }
                var sacrificial = entries
                    .Where(entry => !string.Equals(entry.Id, primaryId, StringComparison.Ordinal))
                    .ToList();
                // The comparer's arguments are swapped, which sorts descending by
                // `CompareListingIds`, so the first listing after sorting becomes the single
                // candidate for that server.
                sacrificial.Sort((left, right) => CompareListingIds(right.Id, left.Id));
                if (sacrificial.Count > 0)
                {
                    preview.Entries.Add(sacrificial[0]);
                }
            }
            // The preview is ordered by page, highest first, then by server name in the current
            // culture.
            preview.Entries.Sort((left, right) =>
            {
                int page = right.Page.CompareTo(left.Page);
                return page != 0 ? page : string.Compare(left.Server, right.Server, StringComparison.CurrentCulture);
            });
            _stateStore.Save(_state);
            return preview;
        }
    }
}
