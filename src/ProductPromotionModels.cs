/*
 * Plain data holders for promotions: a preview of one discount or coupon outcome, one recorded
 * activation with buyer, benefit and UTC times, and a result that groups activation totals,
 * entries and an administrator session.
 */
using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPromotionPreview
    {
        internal string Kind = "";
        internal string Code = "";
        internal string PlanCode = "";
        internal int MaximumAccounts;
        internal long BaseAmount;
        internal long Amount;
        internal long DiscountAmount;
        internal int DurationHours;
    }

    internal sealed class ProductPromotionUsageEntry
    {
        internal string PromotionType = "";
        internal string ReferenceId = "";
        internal string UserId = "";
        internal string Email = "";
        internal string BuyerName = "";
        internal string PlanName = "";
        internal int MaximumAccounts;
        internal int DurationHours;
        internal long BaseAmount;
        internal long FinalAmount;
        internal long DiscountAmount;
        /// <summary>
        /// Both times stay at default(DateTime) when unset, and the usage dialog treats that value
        /// as missing.
        /// </summary>
        internal DateTime ActivatedAtUtc;
        internal DateTime ExpiresAtUtc;
    }

    internal sealed class ProductPromotionUsageResult
    {
        internal ProductAuthSession AdministratorSession;
        internal int DiscountActivatedCount;
        internal int TrialActivatedCount;
        /// <summary>
        /// Starts empty and non-null, so callers can iterate it without a null check; its length
        /// need not match either count.
        /// </summary>
        internal List<ProductPromotionUsageEntry> Entries = new List<ProductPromotionUsageEntry>();
    }
}
