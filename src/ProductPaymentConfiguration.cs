/*
 * Carries payment settings as plain fields: bank deposit details, discount and trial coupon codes
 * with optional UTC validity windows, and prices looked up by string key.
 */
using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPaymentConfiguration
    {
        internal bool Enabled;
        internal string BankCodeName = "";
        internal string BankAccountNo = "";
        internal string AccountHolder = "";
        internal string DiscountCode = "";
        internal long DiscountAmount = 5000L;
        internal DateTime? DiscountValidFromUtc;
        internal DateTime? DiscountValidUntilUtc;
        internal string TrialCouponCode = "";
        internal int TrialCouponDurationHours = 3;
        internal DateTime? TrialCouponValidFromUtc;
        internal DateTime? TrialCouponValidUntilUtc;
        /// <summary>
        /// Keys are compared ordinally, so keys that differ only in case or culture are stored as
        /// separate prices.
        /// </summary>
        internal Dictionary<string, long> Prices = new Dictionary<string, long>(StringComparer.Ordinal);
    }
}
