/*
 * Holds an account's default sale terms, either a general quantity and price or a division range
 * with a unit and unit price, and persists them as one JSON file per account. Normalize
 * canonicalizes every field through NFKC, trimming and a 40-character cap, and runs on load, save,
 * template import and apply. Terms come in from a ListingTemplate through FromTemplate. They go
 * back out through TryApplyToTemplate or CreateTemplate, which hand the checking of values to
 * ProductRegistrationSettingsDialog.TryApplySaleTerms. Load falls back to defaults on failure, and
 * Save writes through a temporary file.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class AccountRegistrationSaleTerms
    {
        public int SchemaVersion { get; set; }
        public string GoodsType { get; set; }
        public string Quantity { get; set; }
        public string Price { get; set; }
        public string QuantityMin { get; set; }
        public string QuantityMax { get; set; }
        public string DivisionUnit { get; set; }
        public string DivisionPrice { get; set; }

        public AccountRegistrationSaleTerms()
        {
            // With these defaults a fresh instance has HasAnyValue false, since only DivisionUnit
            // is set.
            SchemaVersion = 1;
            GoodsType = "general";
            Quantity = "";
            Price = "";
            QuantityMin = "";
            QuantityMax = "";
            DivisionUnit = "1";
            DivisionPrice = "";
        }

        internal bool HasAnyValue
        {
            get
            {
                // Which fields count depends on the mode: QuantityMin, QuantityMax and
                // DivisionPrice in division mode, otherwise Quantity and Price; DivisionUnit never
                // counts.
                if (string.Equals(GoodsType, "division", StringComparison.OrdinalIgnoreCase))
                {
                    return !string.IsNullOrWhiteSpace(QuantityMin) ||
                           !string.IsNullOrWhiteSpace(QuantityMax) ||
                           !string.IsNullOrWhiteSpace(DivisionPrice);
                }

                return !string.IsNullOrWhiteSpace(Quantity) ||
                       !string.IsNullOrWhiteSpace(Price);
            }
        }

        internal AccountRegistrationSaleTerms Clone()
        {
            return new AccountRegistrationSaleTerms
            {
                SchemaVersion = SchemaVersion,
                GoodsType = GoodsType,
                Quantity = Quantity,
                Price = Price,
                QuantityMin = QuantityMin,
                QuantityMax = QuantityMax,
                DivisionUnit = DivisionUnit,
                DivisionPrice = DivisionPrice
            };
        }
    }

    internal static class AccountRegistrationSaleTermsStore
    {
        internal static AccountRegistrationSaleTerms CreateDefault()
        {
            return new AccountRegistrationSaleTerms();
        }

        internal static AccountRegistrationSaleTerms Normalize(AccountRegistrationSaleTerms value)
        {
            if (value == null) return CreateDefault();
            // Only "division", in any letter case, selects division mode; null or any other text
            // becomes "general".
            bool division = string.Equals(value.GoodsType, "division", StringComparison.OrdinalIgnoreCase);
            // Fields of both modes are kept whatever the mode, and a blank DivisionUnit falls back
            // to "1".
            return new AccountRegistrationSaleTerms
            {
                SchemaVersion = 1,
                GoodsType = division ? "division" : "general",
                Quantity = NormalizeInput(value.Quantity),
                Price = NormalizeInput(value.Price),
                QuantityMin = NormalizeInput(value.QuantityMin),
                QuantityMax = NormalizeInput(value.QuantityMax),
                DivisionUnit = string.IsNullOrWhiteSpace(value.DivisionUnit) ? "1" : NormalizeInput(value.DivisionUnit),
                DivisionPrice = NormalizeInput(value.DivisionPrice)
            };
        }

        internal static AccountRegistrationSaleTerms FromTemplate(ListingTemplate template)
        {
            if (template == null) return CreateDefault();
            // The template is cloned before its own Normalize runs, so the caller's template stays
            // unchanged.
            ListingTemplate clone = template.Clone();
            clone.Normalize();
            return Normalize(new AccountRegistrationSaleTerms
            {
                GoodsType = clone.GoodsType,
                Quantity = clone.Quantity,
                Price = clone.Price,
                QuantityMin = clone.QuantityMin,
                QuantityMax = clone.QuantityMax,
                DivisionUnit = clone.DivisionUnit,
                DivisionPrice = clone.DivisionPrice
            });
        }

        internal static AccountRegistrationSaleTerms Load(int accountIndex)
        {
            ValidateIndex(accountIndex);
            try
            {
                string path = GetPath(accountIndex);
                if (!File.Exists(path)) return CreateDefault();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return Normalize(
                    serializer.Deserialize<AccountRegistrationSaleTerms>(File.ReadAllText(path, Encoding.UTF8)));
            }
            catch
            {
                // Any read, parse or normalize failure yields the defaults instead of an
                // exception.
                return CreateDefault();
            }
        }

        internal static void Save(int accountIndex, AccountRegistrationSaleTerms value)
        {
            ValidateIndex(accountIndex);
            AccountRegistrationSaleTerms normalized = Normalize(value);
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            File.WriteAllText(temp, serializer.Serialize(normalized), new UTF8Encoding(false));
            // The data goes to a .tmp file first and is then swapped or moved over the real path,
            // so a failed write keeps the earlier file.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        internal static bool TryApplyToTemplate(
            AccountRegistrationSaleTerms value,
            ListingTemplate template,
            out string errorMessage)
        {
            AccountRegistrationSaleTerms normalized = Normalize(value);
            // Terms with nothing set for the current mode fail here with a message; for example,
            // division mode with only Quantity filled counts as empty.
            if (!normalized.HasAnyValue)
            {
                errorMessage = "계정 설정에 기본 판매 조건이 저장되지 않았습니다.";
                return false;
            }

            // The normalized strings are handed on, and the result and errorMessage come back
            // unchanged.
            return ProductRegistrationSettingsDialog.TryApplySaleTerms(
                template,
                normalized.GoodsType,
                normalized.Quantity,
                normalized.Price,
                normalized.QuantityMin,
                normalized.QuantityMax,
                normalized.DivisionUnit,
                normalized.DivisionPrice,
                out errorMessage);
        }

        internal static ListingTemplate CreateTemplate(
            AccountRegistrationSaleTerms value,
            string userGoods,
            string gamemoneyUnit,
            out string errorMessage)
        {
            // UserGoods gets the normalized category token, and a blank GamemoneyUnit becomes "1".
            ListingTemplate template = new ListingTemplate
            {
                UserGoods = MarketplaceTradeCategory.Normalize(userGoods),
                GamemoneyUnit = string.IsNullOrWhiteSpace(gamemoneyUnit) ? "1" : gamemoneyUnit.Trim()
            };
            // Returns null, with errorMessage from TryApplyToTemplate, when the terms cannot be
            // applied.
            return TryApplyToTemplate(value, template, out errorMessage) ? template : null;
        }

        private static string NormalizeInput(string value)
        {
            // NFKC folds compatibility forms, so full-width "１，０００" becomes "1,000"; the
            // 40-character cut comes after the trim and is not trimmed again.
            string normalized = (value ?? "").Normalize(NormalizationForm.FormKC).Trim();
            return normalized.Length <= 40 ? normalized : normalized.Substring(0, 40);
        }

        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "registration-sale-terms-account-" + (accountIndex + 1) + ".json");
        }

        private static void ValidateIndex(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) throw new ArgumentOutOfRangeException("accountIndex");
        }
    }
}
