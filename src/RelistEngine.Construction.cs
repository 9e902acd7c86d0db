/*
 * Sets up the account's relist engine and runs the checks needed before a start. The constructor
 * loads normalized limits and alert settings from config, then loads persisted state. It clears
 * the quota and round data when the stored quota version or hourly targets no longer match, saves
 * once, and publishes an initial status. Begin/EndStartPreparationPlan guard a start-preparation
 * window with an interlocked flag. The inspection and template-resolution methods take
 * _browserLifecycleGate before driving the browser. They read or update the shared _state, touch
 * its template map only under _templateLock, and persist changes through _stateStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        private readonly EngineStatus _status = new EngineStatus();
        /// <summary>
        /// Holds the signature of the last published status. It starts empty, so it matches no real
        /// signature.
        /// </summary>
        private string _lastPublishedStatusSignature = "";
        private readonly PurchaseApplicationCountTracker _purchaseApplicationCountTracker =
            new PurchaseApplicationCountTracker();
        private readonly PurchaseChatTargetSnapshotTracker _purchaseChatTargetSnapshotTracker =
            new PurchaseChatTargetSnapshotTracker();
        private readonly PurchaseTradeCompletionTracker _purchaseTradeCompletionTracker =
            new PurchaseTradeCompletionTracker();
        /// <summary>
        /// DateTime.MinValue is earlier than any real UTC time, so a comparison of this or any
        /// other "next ... Utc" field below against the current time finds it already passed.
        /// </summary>
        private DateTime _nextPurchaseApplicationMonitorUtc = DateTime.MinValue;
        private readonly object _templateLock = new object();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly object _runLifecycleLock = new object();
        /// <summary>
        /// Starts unsignaled with a maximum count of 1. A second Release while it is already
        /// signaled throws SemaphoreFullException instead of queuing another wake-up.
        /// </summary>
        private readonly SemaphoreSlim _runWakeSignal = new SemaphoreSlim(0, 1);
        /// <summary>
        /// A single-slot async mutex. Both browser-driving methods in this file wait on it before
        /// navigating and release it in a finally block, so their browser sessions never overlap.
        /// </summary>
        private readonly SemaphoreSlim _browserLifecycleGate = new SemaphoreSlim(1, 1);
        private readonly object _bodyImageReplacementLock = new object();
        private readonly object _titleCheckLock = new object();
        private readonly object _proactiveMemoryRestartLock = new object();
        private string _proactiveMemoryRestartReason = "";
        private DateTime _lastMemoryRestartCompletedUtc = DateTime.MinValue;
        private DateTime _lastInventoryAuditUtc = DateTime.MinValue;
        private DateTime _autoPremiumMissingFirstDetectedUtc = DateTime.MinValue;
        private DateTime _autoPremiumRetryAfterUtc = DateTime.MinValue;
        private DateTime _nextAutoPremiumCheckUtc = DateTime.MinValue;
        private string _lastTargetCompletionLogHour = "";
        private DateTime _lastProgressPublishUtc = DateTime.MinValue;
        private DateTime _lastStateCheckpointUtc = DateTime.MinValue;
        private DateTime _lastInventoryStatusRefreshUtc = DateTime.MinValue;
        private DateTime _throughputStartUtc = DateTime.MinValue;
        /// <summary>
        /// Success timestamps kept in arrival order, oldest first, so entries can be dropped from
        /// the front.
        /// </summary>
        private readonly Queue<DateTime> _recentSuccessUtc = new Queue<DateTime>();
        private readonly object _runtimeStatisticsLock = new object();
        private DateTime _runtimeStatisticsActiveStartedUtc = DateTime.MinValue;
        private TimeSpan _runtimeStatisticsAccumulatedActiveTime = TimeSpan.Zero;
        /// <summary>
        /// Keyed by server name with ordinal comparison, so names that differ only in case or
        /// culture are counted separately.
        /// </summary>
        private readonly Dictionary<string, int> _runtimeStatisticsSuccessByServer =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly SemaphoreSlim _browserIdleResourceModeGate = new SemaphoreSlim(1, 1);
        private string _vpnPublicIp = "";
        private readonly Queue<int> _recentConnectionLatencyMilliseconds = new Queue<int>();
        private DateTime _nextConnectionProbeUtc = DateTime.MinValue;
        private DateTime _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
        private string _lastPreferredVpnServerSelectionHour = "";
        private DateTime _nextVpnLatencyReselectionAllowedUtc = DateTime.MinValue;
        private DateTime _nextHiddenVisibilityCheck = DateTime.MinValue;
        private DateTime _nextRecoveryTemplateBackupAttempt = DateTime.MinValue;
        private DateTime _nextPremiumListingMonitorUtc = DateTime.MinValue;
        private DateTime _nextPremiumInquirySubmitUtc = DateTime.MinValue;
        private DateTime _nextPremiumInspectionBrowserResumeAttemptUtc = DateTime.MinValue;
        private readonly object _premiumStatisticsMonitorLock = new object();
        private readonly object _customerInquiryPreparationLock = new object();
        /// <summary>
        /// This default of 5 is replaced in the constructor by 10 or 5, depending on the
        /// listings-per-server setting. The start inspection later sets it from the highest page
        /// that held items.
        /// </summary>
        private int _lastKnownListingPage = 5;
        private string _recoveringServer = "";
        private readonly object _recoveryNoticeLock = new object();
        /// <summary>
        /// Uses an ordinal set, so each distinct notice text is kept at most once.
        /// </summary>
        private readonly HashSet<string> _recoveryWaitNotices =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// This cached server catalog goes with _recoveryCatalogGameCode and
        /// _recoveryCatalogExpiresUtc. Those two record which game the list belongs to and when it
        /// stops being valid.
        /// </summary>
        private List<MarketplaceServerOption> _recoveryCatalogServers =
            new List<MarketplaceServerOption>();
        private string _recoveryCatalogGameCode = "";
        private DateTime _recoveryCatalogExpiresUtc = DateTime.MinValue;

        /// <summary>
        /// Construction does real work: it reads stores, may write the state file, and invokes
        /// statusChanged through PublishStatus before returning. A caller's handler can therefore
        /// run before the constructor completes. The last three callbacks are optional and default
        /// to null.
        /// </summary>
        internal RelistEngine(AccountConfig config, System.Action<string> log, Action<EngineStatus> statusChanged, System.Action customerInquiryCompleted = null, Action<PurchaseApplicationDetection> purchaseApplicationDetected = null, Action<string> purchaseTradeCompleted = null)
        {
            _config = config;
            _hourlyTargetPerServer = AccountHourlyTargetStore.NormalizeTarget(
                config.HourlyTargetPerServer);
            _serverHourlyTargets = AccountHourlyTargetStore.GetServerTargets(config.Index);
            _listingsPerServer = AccountListingsPerServerStore.NormalizeCount(
                config.ListingsPerServer);
            // With one listing per server the page guess is 5. With two or more it is 10. For
            // example, ListingsPerServer = 2 gives 10.
            _lastKnownListingPage = _listingsPerServer >= 2 ? 10 : 5;
            _log = log;
            _statusChanged = statusChanged;
            _customerInquiryCompleted = customerInquiryCompleted;
            _purchaseApplicationDetected = purchaseApplicationDetected;
            _purchaseTradeCompleted = purchaseTradeCompleted;
            // Saved alert settings are loaded only for an index that RegularAccountIndexPolicy
            // accepts. Any other index falls back to a default PurchaseApplicationAlertSettings
            // instance, so the three alert fields are always assigned.
            var purchaseApplicationAlertSettings = RegularAccountIndexPolicy.IsValid(config.Index)
                ? AccountPurchaseApplicationAlertSettingsStore.Load(config.Index)
                : new PurchaseApplicationAlertSettings();
            _purchaseApplicationAlertEnabled = purchaseApplicationAlertSettings.Enabled;
            _purchaseApplicationAlertVolume = purchaseApplicationAlertSettings.Volume;
            _purchaseApplicationPopupEnabled = purchaseApplicationAlertSettings.PopupEnabled;
            _stateStore = new StateStore(config.StateFileName);
            _state = _stateStore.Load();
            // The scope reconciliation runs before the quota comparison below. That comparison
            // then sees state already aligned with the configured marketplace.
            EnsureStateMatchesMarketplaceScope();
            // stateChanged accumulates every reason to persist, so the state file is written at
            // most once here.
            bool stateChanged = EnsureAutoPremiumPurchaseHoursState();
            // Single-listing mode: primary listing choices are derived from known state and extra
            // listings are suppressed before the quota check.
            if (_listingsPerServer < 2)
            {
                EnsurePrimaryListingSelectionsFromKnownState();
                SuppressInactiveListingsForSingleMode();
            }
            // The quota state is rebuilt when the stored version is older than QuotaStateVersion,
            // when the global hourly target differs, or when any per-server target differs. For
            // example, a stored target of 3 with a configured 4 clears every per-site counter and
            // round record and zeroes NextRoundTicks.
            if (_state.QuotaVersion < QuotaStateVersion ||
                _state.HourlyTargetPerServer != _hourlyTargetPerServer ||
                !AreServerTargetsEqual(
                    _state.ServerHourlyTargets,
                    _serverHourlyTargets,
                    _hourlyTargetPerServer))
            {
                _state.SiteRemainingAttempts.Clear();
                _state.SiteInitialRemainingAttempts.Clear();
                _state.LimitReachedItems.Clear();
                _state.CompletedRounds.Clear();
                _state.RoundItems.Clear();
                _state.NextRoundTicks = 0L;
                _state.QuotaVersion = QuotaStateVersion;
                _state.HourlyTargetPerServer = _hourlyTargetPerServer;
                // The targets are copied into a new ordinal dictionary, so later changes to
                // _serverHourlyTargets do not alter the saved state object.
                _state.ServerHourlyTargets = new Dictionary<string, int>(
                    _serverHourlyTargets,
                    StringComparer.Ordinal);
                stateChanged = true;
            }
            if (stateChanged)
            {
                _stateStore.Save(_state);
            }
            _koreaTimeZone = FindKoreaTimeZone();
            // JavaScriptSerializer caps input length by default, and this limit counts characters.
            // It is raised so large JSON returned from pages can be deserialized; longer input
            // still throws.
            _serializer.MaxJsonLength = 16777216;
            // Counts are reset and inventory status refreshed before the first PublishStatus, so
            // the first published status reflects the freshly loaded state.
            ResetServerCountsForProgramStart();
            RefreshInventoryStatus();
            PublishStatus();
        }

        /// <summary>
        /// The server name is normalized, the lookup runs under _templateLock, and a clone is
        /// returned so callers cannot modify the stored template. It returns null when no entry
        /// exists, the entry is null, or the template belongs to a different marketplace than the
        /// configured one.
        /// </summary>
        internal ListingTemplate GetRecoveryTemplateSnapshot(string server)
        {
            string key = NormalizeServer(server);
            lock (_templateLock)
            {
                ListingTemplate template;
                if (!_state.ListingTemplates.TryGetValue(key, out template) || template == null)
                {
                    return null;
                }
                ListingTemplate snapshot = template.Clone();
                return IsTemplateForConfiguredMarketplace(snapshot) ? snapshot : null;
            }
        }

        /// <summary>
        /// Builds a new object from the current config values on each call, so callers cannot
        /// change engine config through the result.
        /// </summary>
        internal AccountMarketplaceScope GetMarketplaceScopeSnapshot()
        {
            return new AccountMarketplaceScope
            {
                GameName = _config.MarketplaceGameName,
                GameCode = _config.MarketplaceGameCode,
                TradeCategory = _config.MarketplaceTradeCategory
            };
        }

        /// <summary>
        /// Only one start preparation may be active at a time. The compare-exchange moves the flag
        /// from 0 to 1, and a concurrent second call throws InvalidOperationException. If the
        /// availability check fails, the flag is reset before rethrowing so later attempts are not
        /// blocked. A successful call must be paired with EndStartPreparationPlan.
        /// </summary>
        internal void BeginStartPreparationPlan()
        {
            ThrowIfDisposed();
            if (Interlocked.CompareExchange(ref _startPreparationPlanActive, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "이 계정의 자동재등록 시작 준비가 이미 진행 중입니다.");
            }
            try
            {
                EnsureStartPreparationAvailable();
            }
            catch
            {
                Interlocked.Exchange(ref _startPreparationPlanActive, 0);
                throw;
            }
        }

        /// <summary>
        /// Clears the flag unconditionally, so calling it twice, or without a matching Begin, is
        /// harmless.
        /// </summary>
        internal void EndStartPreparationPlan()
        {
            Interlocked.Exchange(ref _startPreparationPlanActive, 0);
        }

        private bool IsStartPreparationPlanActive
        {
            // Volatile.Read makes a flag set on another thread through Interlocked visible here
            // without a lock.
            get { return Volatile.Read(ref _startPreparationPlanActive) != 0; }
        }

        /// <summary>
        /// Loads the listing's re-registration page and returns the game code, server code, server
        /// text and goods stored in its frmSell form. It returns null when the digit-only id is
        /// empty, the form does not appear within 20 seconds, the script returns an empty string,
        /// or any non-cancellation error occurs. Its only caller here already holds
        /// _browserLifecycleGate.
        /// </summary>
        private async Task<ProductRegistrationVerificationSnapshot>
            TryReadListingMarketplaceIdentityAsync(string listingId, CancellationToken token)
        {
            string id = KeepDigits(listingId);
            if (id.Length == 0)
                return null;
            try
            {
                await _client.NavigateAsync(
                    "https://www.itemmania.com/myroom/sell/sell_re_reg.html?id=" + id,
                    token,
                    false);
                if (!await _client.WaitForConditionAsync(
                        "document.readyState !== 'loading' && " +
                        "!!document.querySelector('form[name=\"frmSell\"]')",
                        TimeSpan.FromSeconds(20),
                        token))
                    return null;
                // For each field the script takes the first non-empty value among same-named
                // inputs, skipping unchecked radio buttons and checkboxes. Failing that it uses
                // the element with the matching id, and an empty string if neither exists.
                string raw = await _client.EvaluateStringAsync(
                    "(function(){var form=document.querySelector('form[name=\"frmSell\"]');" +
                    "if(!form)return '';" +
                    "function value(name,id){var nodes=form.querySelectorAll" +
                    "('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;" +
                    "i++){if((nodes[i].type==='radio'||nodes[i].type==='checkbox')&&" +
                    "!nodes[i].checked)continue;" +
                    "if(String(nodes[i].value||'').length)return " +
                    "String(nodes[i].value||'');}var byId=id?document.getElementById(id):null;" +
                    "return byId?String(byId.value||''):'';}" +
                    "return JSON.stringify({gameCode:value('game_code','game_code')," +
                    "serverCode:value('server_code','server_code')," +
                    "serverText:value('server_code_text','server_code_text')," +
                    "goods:value('user_goods','user_goods')});})()",
                    token);
                if (string.IsNullOrWhiteSpace(raw))
                    return null;
                return _serializer.Deserialize<
                    ProductRegistrationVerificationSnapshot>(raw);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller's token aborts the whole inspection
                // instead of being treated as an unreadable listing.
                throw;
            }
            catch
            {
                // Every other failure, including a deserialization error, becomes null. The caller
                // records that listing as unverifiable.
                return null;
            }
        }

        /// <summary>
        /// Classifies every live listing against the server catalog, re-reading a listing's form
        /// when its identity is unclear. The result reports the counted listings and the servers
        /// that have one, and lists recoverable, missing and unmatched servers. It also returns
        /// template references for the start dialog, clears settled unverified registrations, and
        /// saves state changes once. The browser gate is held for the entire run.
        /// </summary>
        internal async Task<MarketplaceStartPreflightResult>
            InspectMarketplaceServersForStartAsync(
                IList<MarketplaceServerOption> catalogServers,
                CancellationToken token)
        {
            // The argument is checked before the gate is taken, so a null catalog never blocks
            // other browser work.
            if (catalogServers == null)
                throw new ArgumentNullException("catalogServers");
            EnsureStartPreparationAvailable();
            await _browserLifecycleGate.WaitAsync(token);
            try
            {
                // Availability is checked again after the wait, because waiting for the gate can
                // take a long time and conditions may have changed.
                EnsureStartPreparationAvailable();
                // An empty first read is retried once after 700 ms. An inventory that is truly
                // empty yields a second empty snapshot and the method carries on with no listings.
                var snapshot = await ReadInventorySnapshotAsync(token, true, false);
                if (snapshot.Items.Count == 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(700), token);
                    snapshot = await ReadInventorySnapshotAsync(token, true, false);
                }
                var result = new MarketplaceStartPreflightResult
                {
                    CurrentListingCount = 0
                };
                // Math.Max keeps the page at least 1. For example, HighestPageWithItems = 0 gives
                // 1.
                _lastKnownListingPage = Math.Max(1, snapshot.HighestPageWithItems);
                // Null options are dropped and duplicate catalog keys collapse to their first
                // occurrence. Without this, ToDictionary would throw on a repeated key.
                var catalogByKey = catalogServers
                    .Where(option => option != null)
                    .GroupBy(option => option.CatalogKey)
                    .Select(group => group.First())
                    .ToDictionary(option => option.CatalogKey, StringComparer.Ordinal);
                // Maps the effective server code to an option. Options without a code are left
                // out, and a later option with the same code replaces an earlier one.
                var catalogByCode = new Dictionary<string, MarketplaceServerOption>(
                    StringComparer.Ordinal);
                foreach (var option in catalogByKey.Values)
                {
                    string code = option.EffectiveServerCode;
                    if (code.Length > 0)
                    {
                        catalogByCode[code] = option;
                    }
                }
                // currentKeys collects catalog keys that have a live listing. backupKeys collects
                // keys that can be rebuilt from a stored template of a listing no longer in
                // inventory. referenceKeys prevents duplicate entries in result.References.
                var currentKeys = new HashSet<string>(StringComparer.Ordinal);
                var backupKeys = new HashSet<string>(StringComparer.Ordinal);
                var referenceKeys = new HashSet<string>(StringComparer.Ordinal);
                var referenceTemplates = GetAllUsableMarketplaceReferenceTemplates();
                string configuredGameCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                    _config.MarketplaceGameCode);
                string configuredGoods = MarketplaceTradeCategory.Normalize(
                    _config.MarketplaceTradeCategory);
                bool stateChanged = false;
                foreach (var pair in snapshot.Items)
                {
                    ListingItem item = pair.Value;
                    if (item == null)
                        continue;
                    string itemId = KeepDigits(item.Id);
                    string serverName = NormalizeServer(item == null ? null : item.Server);
                    var storedTemplate = FindReferenceTemplateForListing(
                        referenceTemplates, item == null ? null : item.Id, serverName);
                    // A stored template whose source id differs from this listing's digit id is
                    // ignored, so one listing's settings are never credited to another.
                    if (storedTemplate != null &&
                        !string.Equals(
                            KeepDigits(storedTemplate.SourceItemId),
                            itemId,
                            StringComparison.Ordinal))
                        storedTemplate = null;
                    string itemGameCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                        item.GameCode);
                    // When the inventory row lacks a game code or a known goods value, the values
                    // remembered in state for this id fill the gap before any filtering.
                    if (itemGameCode.Length == 0 &&
                        itemId.Length > 0 &&
                        _state.KnownItemGameCodes.TryGetValue(itemId, out var stateGameCode))
                    {
                        itemGameCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                            stateGameCode);
                    }
                    string itemGoods = item.goods;
                    if (!MarketplaceTradeCategory.IsKnownRaw(itemGoods) &&
                        itemId.Length > 0 &&
                        _state.KnownItemCategories.TryGetValue(itemId, out var stateGoods))
                    {
                        itemGoods = stateGoods;
                    }
                    // Listings known to belong to another game are skipped outright and are
                    // neither counted nor reported.
                    if (itemGameCode.Length > 0 &&
                        !string.Equals(
                            itemGameCode,
                            configuredGameCode,
                            StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // A category mismatch skips the listing only when its game code is known. When
                    // the game code is missing, the listing falls through to verification.
                    if (itemGameCode.Length > 0 &&
                        MarketplaceTradeCategory.IsKnownRaw(itemGoods) &&
                        !string.Equals(
                            MarketplaceTradeCategory.Normalize(itemGoods),
                            configuredGoods,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Two independent matches are made: one by displayed server name and one by
                    // the stored template's server code. The display match wins. When both exist
                    // but name different catalog keys, the identity counts as conflicting.
                    var displayMatch = FindCatalogOptionForListing(
                        catalogByKey.Values, serverName, null);
                    MarketplaceServerOption referenceMatch = null;
                    string refCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                        storedTemplate == null ? null : storedTemplate.ServerCode);
                    if (refCode.Length > 0)
                    {
                        catalogByCode.TryGetValue(refCode, out referenceMatch);
                    }
                    var bestMatch = displayMatch ?? referenceMatch;
                    bool identityConflict = displayMatch != null &&
                        referenceMatch != null &&
                        !string.Equals(displayMatch.CatalogKey,
                            referenceMatch.CatalogKey,
                            StringComparison.Ordinal);
                    // Any doubt triggers a form read costing one page navigation per listing:
                    // missing game code, unknown goods, the placeholder server name, no catalog
                    // match, or conflicting matches.
                    if (itemGameCode.Length == 0 ||
                        !MarketplaceTradeCategory.IsKnownRaw(itemGoods) ||
                        string.Equals(serverName, "서버 미확인", StringComparison.Ordinal) ||
                        bestMatch == null ||
                        identityConflict)
                    {
                        var verified = await TryReadListingMarketplaceIdentityAsync(
                            itemId, token);
                        var verifiedGame =
                            AccountMarketplaceScopeStore.NormalizeGameCode(
                                verified == null ? null : verified.gameCode);
                        var verifiedServer =
                            AccountMarketplaceScopeStore.NormalizeGameCode(
                                verified == null ? null : verified.serverCode);
                        // If the game, server code or goods cannot be confirmed, the listing is
                        // reported with its id (or a placeholder) and its server, and is not
                        // counted.
                        if (verified == null ||
                            verifiedGame.Length == 0 ||
                            verifiedServer.Length == 0 ||
                            !MarketplaceTradeCategory.IsKnownRaw(verified.goods))
                        {
                            string marker = "거래 " +
                                (itemId.Length > 0 ? itemId : "번호 미확인") +
                                " · " + serverName + " (게임·종류·서버 확인 불가)";
                            if (!result.UnmatchedCurrentServers.Contains(marker))
                            {
                                result.UnmatchedCurrentServers.Add(marker);
                            }
                            continue;
                        }
                        // A listing confirmed to belong to another game or category is skipped
                        // without a report.
                        if (!string.Equals(
                                verifiedGame,
                                configuredGameCode,
                                StringComparison.Ordinal) ||
                            !string.Equals(
                                MarketplaceTradeCategory.Normalize(verified.goods),
                                configuredGoods,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A failed TryGetValue leaves bestMatch null. A verified in-scope listing
                        // with an uncatalogued server code is still counted and remembered, but
                        // its server is not added to currentKeys, so it never marks a server as
                        // present.
                        if (!catalogByCode.TryGetValue(verifiedServer, out bestMatch))
                        {
                            result.CurrentListingCount++;
                            if (itemId.Length > 0)
                            {
                                _state.KnownItemGames[itemId] = _config.MarketplaceGameName;
                                _state.KnownItemGameCodes[itemId] = configuredGameCode;
                                _state.KnownItemCategories[itemId] = configuredGoods;
                                stateChanged = true;
                            }
                            string marker = "거래 " + itemId + " · 서버코드 " +
                                verifiedServer + " (공식 서버 목록과 불일치)";
                            if (!result.UnmatchedCurrentServers.Contains(marker))
                            {
                                result.UnmatchedCurrentServers.Add(marker);
                            }
                            continue;
                        }
                        // The verified identity overwrites the inventory item's game code, goods
                        // and server, and the server name becomes the catalog's expected display
                        // name.
                        itemGameCode = verifiedGame;
                        itemGoods = verified.goods;
                        serverName = NormalizeServer(bestMatch.ExpectedDisplayName);
                        item.gameCode = verifiedGame;
                        item.goods = configuredGoods;
                        item.server = serverName;
                    }
                    if (bestMatch == null)
                    {
                        string marker = "거래 " + itemId + " · " + serverName;
                        if (!result.UnmatchedCurrentServers.Contains(marker))
                        {
                            result.UnmatchedCurrentServers.Add(marker);
                        }
                        continue;
                    }
                    // The listing is counted and its catalog key marks that server as present. Two
                    // listings on the same server raise the count twice but add the key once.
                    result.CurrentListingCount++;
                    currentKeys.Add(bestMatch.CatalogKey);
                    // Identity maps are keyed by the digit-only id. stateChanged is set for every
                    // listing that has an id, even if the values were already stored, so any such
                    // listing causes a save.
                    if (itemId.Length > 0)
                    {
                        _state.KnownItemServers[itemId] = bestMatch.ExpectedDisplayName;
                        _state.KnownItemGames[itemId] = _config.MarketplaceGameName;
                        _state.KnownItemGameCodes[itemId] = configuredGameCode;
                        _state.KnownItemCategories[itemId] = configuredGoods;
                        if (storedTemplate != null)
                        {
                            // The first template whose source id equals this listing's id is
                            // re-keyed under the catalog's display name when it is stored under
                            // another key. For example, a template kept under "A" for a listing
                            // matched to catalog name "B" moves to "B" and overwrites whatever was
                            // stored under "B".
                            lock (_templateLock)
                            {
                                string oldTemplateKey = _state.ListingTemplates.FirstOrDefault(
                                    entry => entry.Value != null &&
                                        string.Equals(
                                            KeepDigits(entry.Value.SourceItemId),
                                            itemId,
                                            StringComparison.Ordinal)).Key;
                                string newTemplateKey = bestMatch.ExpectedDisplayName;
                                if (!string.IsNullOrWhiteSpace(oldTemplateKey) &&
                                    !string.Equals(
                                        oldTemplateKey,
                                        newTemplateKey,
                                        StringComparison.Ordinal))
                                {
                                    var movedTemplate =
                                        _state.ListingTemplates[oldTemplateKey];
                                    _state.ListingTemplates.Remove(oldTemplateKey);
                                    _state.ListingTemplates[newTemplateKey] = movedTemplate;
                                }
                            }
                        }
                        stateChanged = true;
                    }
                    // Only the first live listing per catalog key yields a "current" reference,
                    // which carries a clone of the matching stored template or null.
                    string currentMarker = "current|" + bestMatch.CatalogKey;
                    if (referenceKeys.Add(currentMarker))
                    {
                        result.References.Add(new MarketplaceListingReference
                        {
                            ListingId = item.Id,
                            ServerName = bestMatch.ExpectedDisplayName,
                            DisplayName = "현재 글 · " + bestMatch.DisplayName,
                            Template = storedTemplate == null
                                ? null
                                : storedTemplate.Clone()
                        });
                    }
                }
                // Keys are copied into a list first because removing dictionary entries while
                // enumerating the dictionary throws. A pending registration whose key now has a
                // live listing is cleared and logged. The rest are normalized and cloned into the
                // result.
                if (_state.SubmittedUnverifiedRegistrations.Count > 0)
                {
                    var unverifiedKeys = new List<string>(
                        _state.SubmittedUnverifiedRegistrations.Keys);
                    for (int i = 0; i < unverifiedKeys.Count; i++)
                    {
                        string unverifiedKey = unverifiedKeys[i];
                        if (currentKeys.Contains(unverifiedKey))
                        {
                            _state.SubmittedUnverifiedRegistrations.Remove(unverifiedKey);
                            stateChanged = true;
                            _log("판매목록 재확인으로 상품등록 완료를 확인해 미확정 차단을 해제했습니다: " +
                                unverifiedKey);
                            continue;
                        }
                        SubmittedUnverifiedRegistration unverified;
                        if (!_state.SubmittedUnverifiedRegistrations.TryGetValue(
                                unverifiedKey, out unverified) ||
                            unverified == null)
                        {
                            continue;
                        }
                        unverified.Normalize();
                        result.SubmittedUnverifiedRegistrations.Add(unverified.Clone());
                    }
                }
                // Builds the recoverable set from remembered listings that are not registration
                // targets and not in the live inventory. A usable template comes from state under
                // the server name, otherwise from the reference list. Its server code must map to
                // a catalog option whose server has no live listing.
                foreach (var pair in _state.KnownItemServers)
                {
                    string seedId = pair.Key ?? "";
                    if (IsRegistrationTargetId(seedId) ||
                        snapshot.Items.ContainsKey(seedId) ||
                        !_state.KnownItemServers.TryGetValue(seedId, out string seedServer))
                    {
                        continue;
                    }
                    ListingTemplate seedTemplate = null;
                    lock (_templateLock)
                    {
                        if (_state.ListingTemplates.TryGetValue(
                                NormalizeServer(seedServer), out seedTemplate))
                            seedTemplate = seedTemplate == null
                                ? null
                                : seedTemplate.Clone();
                    }
                    if (seedTemplate == null)
                    {
                        seedTemplate = FindReferenceTemplateForListing(
                            referenceTemplates, seedId, seedServer);
                        if (seedTemplate != null)
                            seedTemplate = seedTemplate.Clone();
                    }
                    if (seedTemplate == null ||
                        !IsReferenceTemplateReadyForCloning(seedTemplate))
                        continue;
                    string seedCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                        seedTemplate.ServerCode);
                    if (seedCode.Length == 0 ||
                        !catalogByCode.TryGetValue(seedCode, out var seedOption) ||
                        currentKeys.Contains(seedOption.CatalogKey))
                        continue;
                    backupKeys.Add(seedOption.CatalogKey);
                }
                // Every reference template whose server code is in the catalog produces one entry
                // per catalog key and source id. The label marks it as a recovery backup when that
                // server is recoverable, and as a saved reference otherwise.
                for (int i = 0; i < referenceTemplates.Count; i++)
                {
                    ListingTemplate reference = referenceTemplates[i];
                    string refCode =
                        AccountMarketplaceScopeStore.NormalizeGameCode(reference.ServerCode);
                    if (refCode.Length == 0 ||
                        !catalogByCode.TryGetValue(refCode, out var option))
                    {
                        continue;
                    }
                    string marker = "template|" + option.CatalogKey + "|" +
                        reference.SourceItemId;
                    if (referenceKeys.Add(marker))
                    {
                        string prefix = backupKeys.Contains(option.CatalogKey)
                            ? "복구 백업 · "
                            : "저장 기준 · ";
                        result.References.Add(new MarketplaceListingReference
                        {
                            ListingId = reference.SourceItemId,
                            ServerName = option.ExpectedDisplayName,
                            DisplayName = prefix + option.DisplayName,
                            Template = reference.Clone()
                        });
                    }
                }
                // All state changes from the passes above are written in a single save.
                if (stateChanged)
                {
                    _stateStore.Save(_state);
                }
                result.CurrentServerCount = currentKeys.Count;
                result.RecoverableServerCount = backupKeys.Count;
                // Catalog servers that are neither live nor recoverable are reported as missing.
                // They are ordered by sort order, then channel sort order, then display name in
                // current-culture order.
                foreach (var option in catalogByKey.Values
                    .OrderBy(value => value.SortOrder)
                    .ThenBy(value => value.ChannelSortOrder)
                    .ThenBy(value => value.DisplayName, StringComparer.CurrentCulture))
                {
                    if (!currentKeys.Contains(option.CatalogKey) &&
                        !backupKeys.Contains(option.CatalogKey))
                    {
                        result.MissingServers.Add(option.Clone());
                    }
                }
                result.UnmatchedCurrentServers.Sort(
                    (left, right) => string.Compare(left, right, StringComparison.CurrentCulture));
                return result;
            }
            finally
            {
                // The release sits in finally so an exception or cancellation after acquisition
                // does not leave the browser gate held. A cancelled WaitAsync throws before the
                // try, so nothing is released in that case.
                _browserLifecycleGate.Release();
            }
        }

        /// <summary>
        /// Returns a normalized template clone ready for cloning, or null. A ready template carried
        /// on the reference is used without touching the browser. Otherwise the listing is loaded
        /// through EnsureListingTemplateAsync, and stored templates are searched for one with the
        /// same source id. The browser gate is held throughout.
        /// </summary>
        internal async Task<ListingTemplate> ResolveMarketplaceReferenceTemplateAsync(
            MarketplaceListingReference reference,
            CancellationToken token)
        {
            if (reference == null)
                return null;
            EnsureStartPreparationAvailable();
            await _browserLifecycleGate.WaitAsync(token);
            try
            {
                EnsureStartPreparationAvailable();
                ListingTemplate immediate = reference.Template == null
                    ? null
                    : reference.Template.Clone();
                if (immediate != null)
                {
                    immediate.Normalize();
                    if (IsReferenceTemplateReadyForCloning(immediate))
                        return immediate;
                }
                string id = KeepDigits(reference.ListingId);
                string server = NormalizeServer(reference.ServerName);
                // Loading is refused without a digit id or when the server is the placeholder
                // name, since the lookup needs both.
                if (id.Length == 0 ||
                    string.Equals(server, "서버 미확인", StringComparison.Ordinal))
                    return null;
                // The candidate takes game, game code and goods from the configured marketplace
                // rather than from the reference, and its name is the server name.
                var candidate = new Candidate
                {
                    Id = id,
                    Server = server,
                    Page = 10,
                    Game = _config.MarketplaceGameName,
                    GameCode = _config.MarketplaceGameCode,
                    Goods = _config.MarketplaceTradeCategory,
                    Name = server
                };
                await EnsureListingTemplateAsync(candidate, token);
                // The search uses the source id rather than the server key, because the template
                // may be stored under a different key than the reference's server name. The first
                // ready match is returned as a normalized clone.
                lock (_templateLock)
                {
                    foreach (var pair in _state.ListingTemplates)
                    {
                        ListingTemplate template = pair.Value;
                        if (template == null || !string.Equals(
                                KeepDigits(template.SourceItemId),
                                id,
                                StringComparison.Ordinal))
                            continue;
                        ListingTemplate snapshot = template.Clone();
                        snapshot.Normalize();
                        if (IsReferenceTemplateReadyForCloning(snapshot))
                            return snapshot;
                    }
                }
                return null;
            }
            finally
            {
                _browserLifecycleGate.Release();
            }
        }
    }
}
