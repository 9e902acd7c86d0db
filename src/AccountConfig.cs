/*
 * Builds the per-account settings objects the engine runs with. CreateDefaults turns each index
 * into a regular account through CreateRegular, which reads every saved per-account store.
 * CreatePremiumInquiryProfile builds the single inquiry-only profile for a rotation slot.
 * Credential index, debug port, profile folder and state file name are all worked out from the
 * index or slot, so the same index always gives the same browser and saved login. Settings that
 * the inquiry profile does not load keep the field initialisers below.
 */
using System;
using System.IO;
using System.Linq;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// One account's engine configuration. Regular accounts are indexes 0..99, and the premium
    /// inquiry profile is index 10000. Each gets its own debug port, Chrome profile folder, state
    /// file and credential index, so no two accounts share a browser or a saved login.
    /// </summary>
    internal sealed class AccountConfig
    {
        /// <summary>
        /// Every inquiry profile shares this Index whatever its slot; slots differ only in
        /// credential index, port, folder and state file.
        /// </summary>
        internal const int PremiumInquiryProfileIndex = 10000;
        /// <summary>
        /// Port base for accounts below DefaultAdministratorAccountCount: index 0 gets 17771 and
        /// index 2 gets 17773.
        /// </summary>
        private const int FirstDebugPort = 17771;
        /// <summary>
        /// Added accounts add their own index to this base instead of counting from zero, so index
        /// 3 gets 17804, clear of the 17771 block.
        /// </summary>
        private const int FirstAddedAccountDebugPort = 17801;
        /// <summary>
        /// Inquiry ports are this base plus the normalized slot: slot 0 gets 17761 and slot 1 gets
        /// 17762.
        /// </summary>
        private const int FirstPremiumInquiryDebugPort = 17761;
        private const int FirstAddedRegularCredentialIndex = 1000;
        private const int FirstPremiumInquiryCredentialIndex = 3;

        /// <summary>
        /// Regular accounts keep their 0-based position here; every inquiry profile uses
        /// PremiumInquiryProfileIndex.
        /// </summary>
        internal int Index;
        internal int CredentialIndex;
        internal int DebugPort;
        internal string ChromeProfileFolder = "";
        internal string StateFileName = "";
        /// <summary>
        /// Only CreatePremiumInquiryProfile sets this.
        /// </summary>
        internal bool InquiryOnlyProfile;
        /// <summary>
        /// Regular accounts copy the application-wide setting, while the inquiry profile reads its
        /// own store.
        /// </summary>
        internal bool BackgroundMode = true;
        /// <summary>
        /// Neither factory sets this, so every config built here keeps true.
        /// </summary>
        internal bool HighPerformanceMode = true;
        internal bool VpnEnabled;
        internal string VpnProvider = VpnProviderSettings.Proton;
        internal bool OtherListingReviewEnabled;
        internal int HourlyTargetPerServer = AccountHourlyTargetStore.DefaultTargetPerServerPerHour;
        internal int ListingsPerServer = 1;
        internal string MarketplaceGameName = AccountMarketplaceScopeStore.DefaultGameName;
        internal string MarketplaceGameCode = AccountMarketplaceScopeStore.DefaultGameCode;
        internal string MarketplaceTradeCategory = ItemManiaAutoRelist.MarketplaceTradeCategory.Other;
        internal bool AutoPremiumOneHourEnabled;
        internal int AutoPremiumHours = 1;
        internal bool AutoPremiumPauseEnabled;
        /// <summary>
        /// Copied from the saved pause schedule together with AutoPremiumPauseEnabled; the two
        /// minutes are not compared or range-checked here.
        /// </summary>
        internal int AutoPremiumPauseStartMinute;
        internal int AutoPremiumPauseEndMinute;

        /// <summary>
        /// Builds the regular accounts 0..count-1 with the settings each has saved. The stores
        /// fall back to their defaults when nothing is saved or storage is not ready yet.
        /// </summary>
        internal static AccountConfig[] CreateDefaults(int count)
        {
            // Math.Max turns a negative count into an empty array, because Enumerable.Range throws
            // on a negative count.
            return Enumerable.Range(0, Math.Max(0, count)).Select(CreateRegular).ToArray();
        }

        internal static AccountConfig CreatePremiumInquiryProfile(int slot)
        {
            // The slot is normalized once, and that value drives the port, folder and state file.
            // Names are one-based: slot 0 gives inquiry-profile-1 and
            // state-inquiry-profile-1.json.
            int normalizedSlot = PremiumInquiryProfileRotationStore.NormalizeSlot(slot);
            // Only identity, background mode and other-listing review are set. VPN stays off,
            // listings per server stays 1 and automatic premium stays off, as the field
            // initialisers give.
            return new AccountConfig
            {
                Index = PremiumInquiryProfileIndex,
                CredentialIndex = GetPremiumInquiryCredentialIndex(normalizedSlot),
                DebugPort = FirstPremiumInquiryDebugPort + normalizedSlot,
                ChromeProfileFolder = GetChromeProfileFolder("inquiry-profile-" + (normalizedSlot + 1)),
                StateFileName = "state-inquiry-profile-" + (normalizedSlot + 1) + ".json",
                InquiryOnlyProfile = true,
                BackgroundMode = PremiumInquiryProfileSettingsStore.GetBackgroundMode(),
                OtherListingReviewEnabled = AccountOtherListingReviewSettingsStore.GetEnabled(PremiumInquiryProfileIndex)
            };
        }

        /// <summary>
        /// Accounts 1 to 3 keep credential indexes 0..2; added accounts use 1000 + index, so they
        /// never meet the inquiry profiles' 3..5.
        /// </summary>
        internal static int GetRegularCredentialIndex(int accountIndex)
        {
            // With the default count of 3, index 2 gives 2, index 3 gives 1003 and index 99 gives
            // 1099.
            return accountIndex < RegularAccountIndexPolicy.DefaultAdministratorAccountCount
                ? accountIndex
                : FirstAddedRegularCredentialIndex + accountIndex;
        }

        internal static int GetPremiumInquiryCredentialIndex(int slot)
        {
            return FirstPremiumInquiryCredentialIndex + PremiumInquiryProfileRotationStore.NormalizeSlot(slot);
        }

        internal static string GetRegularAccountLabel(int accountIndex)
        {
            // The label is one-based, so index 0 is shown as 계정 1.
            return "계정 " + (accountIndex + 1);
        }

        /// <summary>
        /// Every index whose premium inspection results may be stored: the regular accounts and
        /// the inquiry profile.
        /// </summary>
        internal static int[] GetPremiumSourceAccountIndexes()
        {
            // Indexes run from 0 to MaximumAccountCount minus 1, with 10000 appended last, so the
            // array has MaximumAccountCount plus one entries.
            return Enumerable.Range(0, RegularAccountIndexPolicy.MaximumAccountCount)
                .Concat(new[] { PremiumInquiryProfileIndex })
                .ToArray();
        }

        /// <summary>
        /// Reads every per-account store for this index, so CreateDefaults costs one full set of
        /// storage reads per account.
        /// </summary>
        private static AccountConfig CreateRegular(int accountIndex)
        {
            // Accounts 1 to 3 keep their original names; added accounts use "regular-account-".
            string name = accountIndex < RegularAccountIndexPolicy.DefaultAdministratorAccountCount
                ? "account-" + (accountIndex + 1)
                : "regular-account-" + (accountIndex + 1);
            // Game name, code and trade category all come from this one loaded scope, so the three
            // fields always match one saved selection.
            AccountMarketplaceScope scope = AccountMarketplaceScopeStore.Load(accountIndex);
            AutoPremiumPauseSchedule pause = AccountAutoPremiumSettingsStore.GetPauseSchedule(accountIndex);
            return new AccountConfig
            {
                Index = accountIndex,
                CredentialIndex = GetRegularCredentialIndex(accountIndex),
                DebugPort = accountIndex < RegularAccountIndexPolicy.DefaultAdministratorAccountCount
                    ? FirstDebugPort + accountIndex
                    : FirstAddedAccountDebugPort + accountIndex,
                ChromeProfileFolder = GetChromeProfileFolder(name),
                StateFileName = "state-" + name + ".json",
                BackgroundMode = ApplicationSettingsStore.GetBackgroundMode(),
                VpnEnabled = AccountVpnSettingsStore.GetEnabled(accountIndex),
                VpnProvider = AccountVpnProviderSettingsStore.GetProvider(accountIndex),
                OtherListingReviewEnabled = AccountOtherListingReviewSettingsStore.GetEnabled(accountIndex),
                HourlyTargetPerServer = AccountHourlyTargetStore.GetTarget(accountIndex),
                ListingsPerServer = AccountListingsPerServerStore.GetCount(accountIndex),
                MarketplaceGameName = scope.GameName,
                MarketplaceGameCode = scope.GameCode,
                MarketplaceTradeCategory = scope.TradeCategory,
                AutoPremiumOneHourEnabled = AccountAutoPremiumSettingsStore.GetEnabled(accountIndex),
                AutoPremiumHours = AccountAutoPremiumSettingsStore.GetHours(accountIndex),
                AutoPremiumPauseEnabled = pause.Enabled,
                AutoPremiumPauseStartMinute = pause.StartMinute,
                AutoPremiumPauseEndMinute = pause.EndMinute
            };
        }

        private static string GetChromeProfileFolder(string name)
        {
            // Resolves to LocalApplicationData\ItemManiaAutoRelist\ChromeProfiles\name, so the
            // distinct names above give each account its own folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ItemManiaAutoRelist",
                "ChromeProfiles",
                name);
        }
    }
}
