/*
 * Defines the outcome records for relist, title-check and unhide operations, a template of the
 * form fields needed to recreate a listing, and the persisted macro state together with the store
 * that reads and writes it as JSON. StateStore.Load deserializes a MacroState from a file under
 * the product storage root and runs MacroState.Normalize, which fills null collections, clamps
 * hourly targets and normalizes each nested ListingTemplate and submitted registration. Save
 * serializes whatever the caller has changed on that instance, writes it to a temporary file
 * first, then copies or moves it over the real file. A file that failed to load is copied to a
 * backup before the first Save overwrites it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Success and Hidden are set independently by the factories: a failure has both false, and a
    /// hidden item reports Hidden with Success still false.
    /// </summary>
    internal sealed class RelistResult
    {
        internal bool Success;
        internal bool Hidden;
        internal string Message;

        /// <summary>
        /// A null message becomes an empty string, so Message is never null on a success.
        /// </summary>
        internal static RelistResult Ok(string message)
        {
            return new RelistResult { Success = true, Message = message ?? "" };
        }

        /// <summary>
        /// This is its own outcome rather than a success or a failure, and it always carries the
        /// same fixed message.
        /// </summary>
        internal static RelistResult HiddenItem()
        {
            return new RelistResult { Hidden = true, Message = "숨김 상태" };
        }

        /// <summary>
        /// A null, empty or whitespace-only message is replaced by a fixed generic error text, so a
        /// failure never has a blank Message.
        /// </summary>
        internal static RelistResult Failed(string message)
        {
            return new RelistResult { Message = string.IsNullOrWhiteSpace(message) ? "알 수 없는 오류" : message };
        }
    }

    /// <summary>
    /// Updated is only ever true together with Success, through Changed; Matched is a success with
    /// no change and a fixed message.
    /// </summary>
    internal sealed class TitleVerificationResult
    {
        internal bool Success;
        internal bool Updated;
        internal string Message;

        internal static TitleVerificationResult Matched()
        {
            return new TitleVerificationResult { Success = true, Message = "제목·캐릭터명 일치" };
        }

        internal static TitleVerificationResult Changed(string message)
        {
            return new TitleVerificationResult { Success = true, Updated = true, Message = message ?? "" };
        }

        internal static TitleVerificationResult Failed(string message)
        {
            return new TitleVerificationResult { Message = string.IsNullOrWhiteSpace(message) ? "알 수 없는 오류" : message };
        }
    }

    /// <summary>
    /// An admin restriction is reported with Success false and AdminRestricted true, so callers can
    /// tell it apart from an ordinary failure by flag rather than by message.
    /// </summary>
    internal sealed class UnhideResult
    {
        internal bool Success;
        internal bool AdminRestricted;
        internal string Message;

        internal static UnhideResult Ok(string message)
        {
            return new UnhideResult { Success = true, Message = message ?? "" };
        }

        internal static UnhideResult Admin(string message)
        {
            return new UnhideResult { AdminRestricted = true, Message = message ?? "" };
        }

        internal static UnhideResult Failed(string message)
        {
            return new UnhideResult { Message = string.IsNullOrWhiteSpace(message) ? "알 수 없는 오류" : message };
        }
    }

    /// <summary>
    /// Values are kept as strings exactly as captured; GoodsType "division" selects the
    /// min/max/division-price fields, and any other type uses Price and possibly Quantity. Public
    /// get/set properties let the serializer round-trip it inside MacroState.ListingTemplates.
    /// </summary>
    internal sealed class ListingTemplate
    {
        public string SourceItemId { get; set; }
        public string CapturedDate { get; set; }
        public string GameCode { get; set; }
        public string GameText { get; set; }
        public string ServerCode { get; set; }
        public string ServerText { get; set; }
        public string UserGoods { get; set; }
        public string GoodsType { get; set; }
        public string GamemoneyUnit { get; set; }
        public string Quantity { get; set; }
        public string Price { get; set; }
        public string QuantityMin { get; set; }
        public string QuantityMax { get; set; }
        public string DivisionUnit { get; set; }
        public string DivisionPrice { get; set; }
        public bool DiscountUse { get; set; }
        public string DiscountQuantity { get; set; }
        public string DiscountQuantityCount { get; set; }
        public string DiscountPrice { get; set; }
        public string CharacterName { get; set; }
        public bool FixedTitle { get; set; }
        public string UserTitle { get; set; }
        public string UseFlag { get; set; }
        public string UserText { get; set; }
        public bool FontBold { get; set; }
        public bool FontBlue { get; set; }

        /// <summary>
        /// Four fields get non-empty defaults: GamemoneyUnit and DivisionUnit "1", DiscountPrice
        /// "0", UseFlag "y"; every other string starts empty and every bool false.
        /// </summary>
        public ListingTemplate()
        {
            SourceItemId = "";
            CapturedDate = "";
            GameCode = "";
            GameText = "";
            ServerCode = "";
            ServerText = "";
            UserGoods = "";
            GoodsType = "";
            GamemoneyUnit = "1";
            Quantity = "";
            Price = "";
            QuantityMin = "";
            QuantityMax = "";
            DivisionUnit = "1";
            DivisionPrice = "";
            DiscountQuantity = "";
            DiscountQuantityCount = "";
            DiscountPrice = "0";
            CharacterName = "";
            UserTitle = "";
            UseFlag = "y";
            UserText = "";
        }

        /// <summary>
        /// Repairs a template after deserialization, where explicit JSON nulls overwrite the
        /// constructor defaults. The four defaulted fields are also reset when whitespace-only
        /// (DivisionUnit " " becomes "1"), while the other fields only replace null and keep any
        /// whitespace.
        /// </summary>
        internal void Normalize()
        {
            SourceItemId = SourceItemId ?? "";
            CapturedDate = CapturedDate ?? "";
            GameCode = GameCode ?? "";
            GameText = GameText ?? "";
            ServerCode = ServerCode ?? "";
            ServerText = ServerText ?? "";
            UserGoods = UserGoods ?? "";
            GoodsType = GoodsType ?? "";
            GamemoneyUnit = string.IsNullOrWhiteSpace(GamemoneyUnit) ? "1" : GamemoneyUnit;
            Quantity = Quantity ?? "";
            Price = Price ?? "";
            QuantityMin = QuantityMin ?? "";
            QuantityMax = QuantityMax ?? "";
            DivisionUnit = string.IsNullOrWhiteSpace(DivisionUnit) ? "1" : DivisionUnit;
            DivisionPrice = DivisionPrice ?? "";
            DiscountQuantity = DiscountQuantity ?? "";
            DiscountQuantityCount = DiscountQuantityCount ?? "";
            DiscountPrice = string.IsNullOrWhiteSpace(DiscountPrice) ? "0" : DiscountPrice;
            CharacterName = CharacterName ?? "";
            UserTitle = UserTitle ?? "";
            UseFlag = string.IsNullOrWhiteSpace(UseFlag) ? "y" : UseFlag;
            UserText = UserText ?? "";
        }

        /// <summary>
        /// Checks presence only, not format: a Price of "abc" passes. The five core fields must be
        /// non-blank for every goods type.
        /// </summary>
        internal bool IsUsable()
        {
            if (string.IsNullOrWhiteSpace(GameCode) ||
                string.IsNullOrWhiteSpace(ServerCode) ||
                string.IsNullOrWhiteSpace(UserGoods) ||
                string.IsNullOrWhiteSpace(GoodsType) ||
                string.IsNullOrWhiteSpace(UserTitle))
            {
                return false;
            }
            // Compared case-insensitively, so "Division" also matches. In this branch Price and
            // Quantity are not checked at all.
            if (string.Equals(GoodsType, "division", StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(QuantityMin) &&
                       !string.IsNullOrWhiteSpace(QuantityMax) &&
                       !string.IsNullOrWhiteSpace(DivisionPrice);
            }
            // For any non-division type a price is required; a quantity is required only when
            // MarketplaceTradeCategory.RequiresGeneralQuantity returns true for UserGoods.
            if (string.IsNullOrWhiteSpace(Price))
            {
                return false;
            }
            return !MarketplaceTradeCategory.RequiresGeneralQuantity(UserGoods) ||
                   !string.IsNullOrWhiteSpace(Quantity);
        }

        /// <summary>
        /// MemberwiseClone is shallow, but every member is a string or bool, so the copy shares no
        /// mutable state with the original.
        /// </summary>
        internal ListingTemplate Clone()
        {
            return (ListingTemplate)MemberwiseClone();
        }
    }

    /// <summary>
    /// Nearly all maps are keyed by string with ordinal, case-sensitive comparison as built here;
    /// Normalize must be run after deserialization because any of them can arrive null.
    /// </summary>
    internal sealed class MacroState
    {
        public string MarketScopeKey { get; set; }
        public string HourKey { get; set; }
        public int QuotaVersion { get; set; }
        public int HourlyTargetPerServer { get; set; }
        public Dictionary<string, int> ServerHourlyTargets { get; set; }
        public long ScheduleStartTicks { get; set; }
        public long NextRoundTicks { get; set; }
        public double EstimatedRoundSeconds { get; set; }
        public Dictionary<string, int> ItemCounts { get; set; }
        public Dictionary<string, int> SiteRemainingAttempts { get; set; }
        public Dictionary<string, int> SiteInitialRemainingAttempts { get; set; }
        public List<string> LimitReachedItems { get; set; }
        public Dictionary<string, int> ServerCounts { get; set; }
        public List<string> CompletedRounds { get; set; }
        public Dictionary<string, List<string>> RoundItems { get; set; }
        public Dictionary<string, string> KnownItemServers { get; set; }
        public Dictionary<string, string> KnownItemNames { get; set; }
        public Dictionary<string, string> KnownItemGames { get; set; }
        public Dictionary<string, string> KnownItemGameCodes { get; set; }
        public Dictionary<string, string> KnownItemCategories { get; set; }
        public Dictionary<string, bool> KnownItemPremiumUsage { get; set; }
        public Dictionary<string, long> AutoPremiumPurchaseTicks { get; set; }
        public Dictionary<string, int> AutoPremiumPurchaseHours { get; set; }
        public Dictionary<string, string> PrimaryListingIds { get; set; }
        public Dictionary<string, int> MissingScans { get; set; }
        public List<string> ReportedMissing { get; set; }
        public Dictionary<string, int> MissingDetectedCounts { get; set; }
        public Dictionary<string, string> MissingDetectedAt { get; set; }
        public Dictionary<string, string> HiddenDetectedAt { get; set; }
        public Dictionary<string, int> UnhiddenRelistSuccessCounts { get; set; }
        public List<string> CurrentlyHidden { get; set; }
        public string LastUnhideHour { get; set; }
        public Dictionary<string, ListingTemplate> ListingTemplates { get; set; }
        public Dictionary<string, long> RecoveryLastAttemptTicks { get; set; }
        public Dictionary<string, SubmittedUnverifiedRegistration> SubmittedUnverifiedRegistrations { get; set; }

        public MacroState()
        {
            MarketScopeKey = "";
            HourKey = "";
            QuotaVersion = 0;
            HourlyTargetPerServer = 0;
            ServerHourlyTargets = new Dictionary<string, int>(StringComparer.Ordinal);
            ScheduleStartTicks = 0;
            NextRoundTicks = 0;
            // Fallback round duration in seconds; Normalize restores the same 45 whenever the
            // stored value is zero or negative.
            EstimatedRoundSeconds = 45d;
            ItemCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            SiteRemainingAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
            SiteInitialRemainingAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
            LimitReachedItems = new List<string>();
            ServerCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            CompletedRounds = new List<string>();
            RoundItems = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            KnownItemServers = new Dictionary<string, string>(StringComparer.Ordinal);
            KnownItemNames = new Dictionary<string, string>(StringComparer.Ordinal);
            KnownItemGames = new Dictionary<string, string>(StringComparer.Ordinal);
            KnownItemGameCodes = new Dictionary<string, string>(StringComparer.Ordinal);
            KnownItemCategories = new Dictionary<string, string>(StringComparer.Ordinal);
            KnownItemPremiumUsage = new Dictionary<string, bool>(StringComparer.Ordinal);
            AutoPremiumPurchaseTicks = new Dictionary<string, long>(StringComparer.Ordinal);
            AutoPremiumPurchaseHours = new Dictionary<string, int>(StringComparer.Ordinal);
            PrimaryListingIds = new Dictionary<string, string>(StringComparer.Ordinal);
            MissingScans = new Dictionary<string, int>(StringComparer.Ordinal);
            ReportedMissing = new List<string>();
            MissingDetectedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            MissingDetectedAt = new Dictionary<string, string>(StringComparer.Ordinal);
            HiddenDetectedAt = new Dictionary<string, string>(StringComparer.Ordinal);
            UnhiddenRelistSuccessCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            CurrentlyHidden = new List<string>();
            LastUnhideHour = "";
            ListingTemplates = new Dictionary<string, ListingTemplate>(StringComparer.Ordinal);
            RecoveryLastAttemptTicks = new Dictionary<string, long>(StringComparer.Ordinal);
            SubmittedUnverifiedRegistrations = new Dictionary<string, SubmittedUnverifiedRegistration>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Makes a deserialized state usable: replaces null strings and collections with empty
        /// ones, clamps counts, and normalizes nested templates and registrations so later code can
        /// index into every map without null checks.
        /// </summary>
        internal void Normalize()
        {
            if (MarketScopeKey == null) MarketScopeKey = "";
            if (HourKey == null) HourKey = "";
            if (QuotaVersion < 0) QuotaVersion = 0;
            // Clamped to the range 0..150: 200 becomes 150 and -5 becomes 0.
            if (HourlyTargetPerServer < 0) HourlyTargetPerServer = 0;
            else if (HourlyTargetPerServer > 150) HourlyTargetPerServer = 150;
            // The per-server map is rebuilt through
            // AccountHourlyTargetStore.NormalizeServerTargets; when the global target is 0, 150 is
            // passed instead (target 0 passes 150, target 80 passes 80). This runs after the clamp
            // above, so the value passed is always within 1..150.
            if (ServerHourlyTargets == null)
                ServerHourlyTargets = new Dictionary<string, int>(StringComparer.Ordinal);
            else
                ServerHourlyTargets = AccountHourlyTargetStore.NormalizeServerTargets(
                    ServerHourlyTargets,
                    HourlyTargetPerServer <= 0 ? 150 : HourlyTargetPerServer);
            // Non-positive estimates are reset to the constructor default of 45 seconds.
            if (EstimatedRoundSeconds <= 0d) EstimatedRoundSeconds = 45d;
            if (ItemCounts == null) ItemCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (SiteRemainingAttempts == null) SiteRemainingAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (SiteInitialRemainingAttempts == null) SiteInitialRemainingAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (LimitReachedItems == null) LimitReachedItems = new List<string>();
            if (ServerCounts == null) ServerCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (CompletedRounds == null) CompletedRounds = new List<string>();
            if (RoundItems == null) RoundItems = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (KnownItemServers == null) KnownItemServers = new Dictionary<string, string>(StringComparer.Ordinal);
            if (KnownItemNames == null) KnownItemNames = new Dictionary<string, string>(StringComparer.Ordinal);
            if (KnownItemGames == null) KnownItemGames = new Dictionary<string, string>(StringComparer.Ordinal);
            if (KnownItemGameCodes == null) KnownItemGameCodes = new Dictionary<string, string>(StringComparer.Ordinal);
            if (KnownItemCategories == null) KnownItemCategories = new Dictionary<string, string>(StringComparer.Ordinal);
            if (KnownItemPremiumUsage == null) KnownItemPremiumUsage = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (AutoPremiumPurchaseTicks == null) AutoPremiumPurchaseTicks = new Dictionary<string, long>(StringComparer.Ordinal);
            if (AutoPremiumPurchaseHours == null) AutoPremiumPurchaseHours = new Dictionary<string, int>(StringComparer.Ordinal);
            if (PrimaryListingIds == null) PrimaryListingIds = new Dictionary<string, string>(StringComparer.Ordinal);
            if (MissingScans == null) MissingScans = new Dictionary<string, int>(StringComparer.Ordinal);
            if (ReportedMissing == null) ReportedMissing = new List<string>();
            if (MissingDetectedCounts == null) MissingDetectedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (MissingDetectedAt == null) MissingDetectedAt = new Dictionary<string, string>(StringComparer.Ordinal);
            if (HiddenDetectedAt == null) HiddenDetectedAt = new Dictionary<string, string>(StringComparer.Ordinal);
            if (UnhiddenRelistSuccessCounts == null) UnhiddenRelistSuccessCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (CurrentlyHidden == null) CurrentlyHidden = new List<string>();
            if (LastUnhideHour == null) LastUnhideHour = "";
            if (ListingTemplates == null) ListingTemplates = new Dictionary<string, ListingTemplate>(StringComparer.Ordinal);
            if (RecoveryLastAttemptTicks == null) RecoveryLastAttemptTicks = new Dictionary<string, long>(StringComparer.Ordinal);
            if (SubmittedUnverifiedRegistrations == null)
                SubmittedUnverifiedRegistrations = new Dictionary<string, SubmittedUnverifiedRegistration>(StringComparer.Ordinal);
            else
            {
                // Keys are gathered first and removed after the loop because removing from a
                // Dictionary while enumerating it throws.
                var invalidUniqueKeys = new List<string>();
                foreach (var entry in SubmittedUnverifiedRegistrations)
                {
                    // Non-null entries are normalized in place; entries with a null value or a
                    // blank key are dropped afterwards.
                    if (entry.Value != null) entry.Value.Normalize();
                    if (entry.Value == null || string.IsNullOrWhiteSpace(entry.Key)) invalidUniqueKeys.Add(entry.Key);
                }
                foreach (var invalid in invalidUniqueKeys) SubmittedUnverifiedRegistrations.Remove(invalid);
            }
            // Unlike registrations, null template values are skipped but left in the map.
            foreach (var entry in ListingTemplates.Values)
            {
                if (entry != null) entry.Normalize();
            }
        }
    }

    /// <summary>
    /// Persists a single MacroState as a JSON file named by the caller inside the product storage
    /// root.
    /// </summary>
    internal sealed class StateStore
    {
        private readonly string _path;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so a large state does not exceed the
        /// serializer's default length limit on either read or write.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// True when the state file existed but could not be read or parsed; it tells the next Save
        /// to keep a .bak copy of that file before replacing it.
        /// </summary>
        private bool _loadFailed;
        internal StateStore(string fileName)
        {
            // The directory is created up front so Load and Save can work with the path without
            // checking for it.
            var root = ProductAccountStorageScope.GetRootPath();
            System.IO.Directory.CreateDirectory(root);
            _path = System.IO.Path.Combine(root, fileName);
        }

        /// <summary>
        /// Never throws: a missing file, a null result or any read or parse failure all yield a
        /// fresh default state; an unreadable file is copied aside before the next Save replaces it.
        /// </summary>
        internal MacroState Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new MacroState();
                }
                // Read as UTF-8, matching the BOM-less UTF-8 that Save writes.
                var state = _serializer.Deserialize<MacroState>(File.ReadAllText(_path, Encoding.UTF8));
                // JSON content of "null" deserializes to null and yields a fresh state; this path
                // does not reset _loadFailed.
                if (state == null)
                {
                    return new MacroState();
                }
                state.Normalize();
                _loadFailed = false;
                return state;
            }
            catch
            {
                // The backup flag is set only if the file is still present; a file that
                // disappeared after the existence check leaves nothing to back up.
                _loadFailed = File.Exists(_path);
                return new MacroState();
            }
        }

        internal void Save(MacroState state)
        {
            // The temporary file sits next to the target, so a failed serialization or write
            // leaves the existing state file untouched.
            var tempPath = _path + ".tmp";
            var json = _serializer.Serialize(state);
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            // The backup is taken only on the first Save after a failed load; clearing the flag
            // stops later saves from overwriting .bak with good data.
            if (_loadFailed && File.Exists(_path))
            {
                File.Copy(_path, _path + ".bak", true);
                _loadFailed = false;
            }
            // File.Move fails when the destination exists, so an existing file is overwritten by
            // Copy and the temporary file is then deleted; Move is used only when there is no file
            // yet.
            if (File.Exists(_path))
            {
                File.Copy(tempPath, _path, true);
                File.Delete(tempPath);
            }
            else
            {
                File.Move(tempPath, _path);
            }
        }
    }
}
