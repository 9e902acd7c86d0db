using System;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Decides what a signed-in licence unlocks. Buyer accounts, the administrator pages and
    /// premium inspection belong to an administrator licence whose status is active; a buyer
    /// licence, a missing licence or a null session unlocks none of them.
    /// </summary>
    internal static class ProductFeatureAccessPolicy
    {
        internal static bool CanCreateBuyerAccounts(ProductAuthSession session)
        {
            return IsActiveAdministrator(session);
        }

        internal static bool CanUsePremiumInspection(ProductAuthSession session)
        {
            return IsActiveAdministrator(session);
        }

        private static bool IsActiveAdministrator(ProductAuthSession session)
        {
            ProductLicenseInfo license = session == null ? null : session.License;
            // IsActive ignores the expiry for administrators, so only the status decides here.
            return license != null && license.IsAdministrator && license.IsActive(DateTime.UtcNow);
        }
    }
}
