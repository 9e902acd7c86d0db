/*
 * Holds payment catalog settings as plain mutable fields: an enabled flag, a discount window and
 * amount, trial-coupon limits and window, an extra-account price step and a plan list. It has no
 * logic of its own.
 */
using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPaymentCatalog
    {
        internal bool Enabled;

        internal bool DiscountAvailable;

        internal string DiscountPlanCode = "";

        internal long DiscountAmount;

        internal DateTime? DiscountValidFromUtc;

        internal DateTime? DiscountValidUntilUtc;

        internal bool TrialCouponAvailable;

        internal int TrialCouponDurationHours;

        internal int TrialCouponMaximumAccounts;

        internal DateTime? TrialCouponValidFromUtc;

        internal DateTime? TrialCouponValidUntilUtc;

        internal long AdditionalAccountPriceIncrement = 5000L;

        internal List<ProductPaymentPlan> Plans = new List<ProductPaymentPlan>();
    }
}
