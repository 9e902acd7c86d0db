using System;
using System.Collections.Generic;
using System.Linq;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// What the administrator enters for a new buyer account. Validate trims the text fields,
    /// checks every value and sets ExpiresAtUtc from the plan, counted from the current UTC time.
    /// </summary>
    internal sealed class ProductBuyerAccountRequest
    {
        /// <summary>
        /// Plan names and their length in days, in the order the plan boxes list them.
        /// </summary>
        private static readonly KeyValuePair<string, int>[] Plans =
        {
            new KeyValuePair<string, int>("1일 이용권", 1),
            new KeyValuePair<string, int>("3일 이용권", 3),
            new KeyValuePair<string, int>("7일 이용권", 7),
            new KeyValuePair<string, int>("30일 이용권", 30),
        };

        internal string Email = "";
        internal string Password = "";
        internal string DisplayName = "";
        internal string Plan = "";
        internal int MaximumDevices = 1;
        internal int MaximumAccounts = 1;

        internal DateTime ExpiresAtUtc { get; private set; }

        internal static string[] GetAllowedPlanNames()
        {
            return Plans.Select(plan => plan.Key).ToArray();
        }

        /// <summary>
        /// Only the exact names from GetAllowedPlanNames are known; any other name gives false
        /// and 0 days.
        /// </summary>
        internal static bool TryGetPlanDurationDays(string planName, out int durationDays)
        {
            string normalized = (planName ?? "").Trim();
            foreach (KeyValuePair<string, int> plan in Plans)
            {
                if (string.Equals(plan.Key, normalized, StringComparison.Ordinal))
                {
                    durationDays = plan.Value;
                    return true;
                }
            }
            durationDays = 0;
            return false;
        }

        internal void Validate()
        {
            Email = (Email ?? "").Trim();
            DisplayName = (DisplayName ?? "").Trim();
            Plan = (Plan ?? "").Trim();
            ProductBuyerRequestRules.ValidateEmail(Email);
            // The password is checked as typed, matching the 6-character hint in the dialog and
            // the 128-character limit of its text box.
            if (string.IsNullOrEmpty(Password) || Password.Length < 6 || Password.Length > 128)
            {
                throw new ProductAuthException("임시 비밀번호는 6~128자로 입력해 주세요.", true, false);
            }
            ProductBuyerRequestRules.ValidateDisplayName(DisplayName, true);
            int durationDays;
            if (!TryGetPlanDurationDays(Plan, out durationDays))
            {
                throw new ProductAuthException("이용권 종류를 목록에서 선택해 주세요.", true, false);
            }
            ProductBuyerRequestRules.ValidateLimits(MaximumDevices, MaximumAccounts);
            ExpiresAtUtc = DateTime.UtcNow.AddDays(durationDays);
        }

        /// <summary>
        /// Empties the temporary password once the request has been used or rejected.
        /// </summary>
        internal void ClearSensitive()
        {
            Password = "";
        }
    }

    internal sealed class ProductBuyerAccountCreationResult
    {
        internal ProductAuthSession AdministratorSession;
        internal string UserId = "";
        internal string Email = "";
        internal ProductLicenseInfo License;
    }

    /// <summary>
    /// One buyer licence document: the Firebase UID it is stored under and its parsed licence.
    /// </summary>
    internal sealed class ProductBuyerLicenseRecord
    {
        internal string UserId = "";
        internal ProductLicenseInfo License;
    }

    internal sealed class ProductBuyerLicenseListResult
    {
        internal ProductAuthSession AdministratorSession;
        internal List<ProductBuyerLicenseRecord> Buyers = new List<ProductBuyerLicenseRecord>();
    }

    /// <summary>
    /// The administrator page's edit of one buyer licence. Validate trims the text fields and
    /// checks every value the update document writes.
    /// </summary>
    internal sealed class ProductBuyerLicenseUpdateRequest
    {
        internal string UserId = "";
        internal string Email = "";
        internal string DisplayName = "";
        internal string Plan = "";
        internal string Status = "active";
        internal DateTime ExpiresAtUtc;
        internal int MaximumDevices = 1;
        internal int MaximumAccounts = 1;

        internal void Validate()
        {
            UserId = (UserId ?? "").Trim();
            Email = (Email ?? "").Trim();
            DisplayName = (DisplayName ?? "").Trim();
            Plan = (Plan ?? "").Trim();
            Status = (Status ?? "").Trim().ToLowerInvariant();
            if (UserId.Length == 0 || UserId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException("수정할 구매자 계정을 목록에서 선택해 주세요.", true, false);
            }
            ProductBuyerRequestRules.ValidateEmail(Email);
            // Older licences may have no display name, so an edit may keep it blank.
            ProductBuyerRequestRules.ValidateDisplayName(DisplayName, false);
            // The plan box accepts typed text, so any name up to 100 characters is kept.
            if (Plan.Length == 0 || Plan.Length > 100)
            {
                throw new ProductAuthException("이용권 이름을 1~100자로 입력해 주세요.", true, false);
            }
            if (Status != "active" && Status != "suspended")
            {
                throw new ProductAuthException("이용 상태는 활성 또는 중지만 선택할 수 있습니다.", true, false);
            }
            if (ExpiresAtUtc == default(DateTime))
            {
                throw new ProductAuthException("만료일을 입력해 주세요.", true, false);
            }
            ProductBuyerRequestRules.ValidateLimits(MaximumDevices, MaximumAccounts);
            ExpiresAtUtc = ExpiresAtUtc.ToUniversalTime();
        }
    }

    internal sealed class ProductBuyerLicenseOperationResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductBuyerLicenseRecord Buyer;
    }

    internal sealed class ProductBuyerDeletionResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductBuyerLicenseRecord Buyer;
    }

    internal sealed class ProductReleaseSaveResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductReleaseInfo Release;
    }

    /// <summary>
    /// Checks shared by the creation and update requests. The bounds are those of the dialogs'
    /// boxes: email 254 characters, display name 100, 1 to 100 PCs and 1 to 30 accounts.
    /// </summary>
    internal static class ProductBuyerRequestRules
    {
        internal static void ValidateEmail(string email)
        {
            int atIndex = email.IndexOf('@');
            if (email.Length == 0 || email.Length > 254 || atIndex <= 0 ||
                atIndex != email.LastIndexOf('@') || atIndex == email.Length - 1 ||
                email.Any(char.IsWhiteSpace))
            {
                throw new ProductAuthException("구매자 로그인 이메일을 올바르게 입력해 주세요.", true, false);
            }
        }

        internal static void ValidateDisplayName(string displayName, bool required)
        {
            if ((required && displayName.Length == 0) || displayName.Length > 100)
            {
                throw new ProductAuthException("구매자 표시 이름을 100자 이내로 입력해 주세요. (새 계정은 필수)", true, false);
            }
        }

        internal static void ValidateLimits(int maximumDevices, int maximumAccounts)
        {
            if (maximumDevices < 1 || maximumDevices > 100)
            {
                throw new ProductAuthException("허용 PC 수는 1~100대로 입력해 주세요.", true, false);
            }
            if (maximumAccounts < 1 || maximumAccounts > RegularAccountIndexPolicy.MaximumBuyerAccountCount)
            {
                throw new ProductAuthException("사용 가능 계정 수는 1~30개로 입력해 주세요.", true, false);
            }
        }
    }
}
