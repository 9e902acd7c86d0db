/*
 * Plain data carriers for purchasing: a buyer identity with tokens, an order with pricing, a
 * discount flag, billing and bank-deposit details and an expiry, a configuration result paired
 * with an administrator session, and a trial coupon redemption outcome.
 */
using System;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPurchaseIdentity
    {
        internal string UserId = "";
        internal string Email = "";
        internal string IdToken = "";
        internal string RefreshToken = "";
    }

    internal sealed class ProductPurchaseOrder
    {
        internal string OrderId = "";
        internal string Status = "";
        internal int MaximumAccounts;
        internal long Amount;
        internal long BaseAmount;
        internal long DiscountAmount;
        internal bool DiscountApplied;
        internal string PlanName = "";
        internal string BillingName = "";
        internal string BankCodeName = "";
        internal string BankAccountNo = "";
        internal string AccountHolder = "";
        /// <summary>
        /// As a non-nullable DateTime, an unset expiry reads as DateTime.MinValue rather than null.
        /// </summary>
        internal DateTime ExpiresAtUtc;
    }

    internal sealed class ProductPaymentConfigurationResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductPaymentConfiguration Configuration;
    }

    internal sealed class ProductTrialCouponRedemption
    {
        internal string Status = "";
        internal int DurationHours;
        internal int MaximumAccounts;
        internal DateTime ExpiresAtUtc;
    }
}
