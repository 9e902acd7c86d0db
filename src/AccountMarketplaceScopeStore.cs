/*
 * Describes which game and trade category an account lists under, and stores that choice as one
 * JSON file per account. AccountMarketplaceScopeStore.Normalize is the common gate: it cleans the
 * game name and the digit-only code, fills in defaults, and maps the category through
 * MarketplaceTradeCategory. Both Load and Save pass through it. Load falls back to the defaults on
 * any failure, while Save writes to a temporary file and then swaps it into place.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class AccountMarketplaceScope
    {
        public int SchemaVersion { get; set; }
        public string GameName { get; set; }
        public string GameCode { get; set; }
        public string TradeCategory { get; set; }

        /// <summary>
        /// A new instance already holds the default values, so JSON that lacks a property keeps the
        /// default for it after deserializing.
        /// </summary>
        public AccountMarketplaceScope()
        {
            SchemaVersion = 1;
            GameName = AccountMarketplaceScopeStore.DefaultGameName;
            GameCode = AccountMarketplaceScopeStore.DefaultGameCode;
            TradeCategory = MarketplaceTradeCategory.Other;
        }

        internal AccountMarketplaceScope Clone()
        {
            return new AccountMarketplaceScope
            {
                SchemaVersion = SchemaVersion,
                GameName = GameName,
                GameCode = GameCode,
                TradeCategory = TradeCategory
            };
        }
    }

    internal static class MarketplaceTradeCategory
    {
        internal const string Money = "money";
        internal const string Item = "item";
        internal const string Other = "etc";

        internal static bool IsKnownRaw(string value)
        {
            // The value is trimmed and lowercased, then compared against both the stored tokens
            // and their Korean labels; null counts as empty and is unknown.
            string text = (value ?? "").Trim().ToLowerInvariant();
            return text == Money || text == Item || text == Other ||
                   text == "게임머니" || text == "아이템" || text == "기타";
        }

        internal static string Normalize(string value)
        {
            string text = (value ?? "").Trim().ToLowerInvariant();
            if (text == Money || text == "게임머니") return Money;
            if (text == Item || text == "아이템") return Item;
            // Anything unrecognised, including null or empty, maps to Other.
            return Other;
        }

        internal static bool RequiresGeneralQuantity(string value)
        {
            // True for money and for any unrecognised value: "" gives true even though
            // Normalize("") yields Other, while "etc", "기타" or "item" give false.
            return !IsKnownRaw(value) || string.Equals(Normalize(value), Money, StringComparison.Ordinal);
        }

        internal static string DisplayName(string value)
        {
            switch (Normalize(value))
            {
                case Money:
                    return "게임머니";
                case Item:
                    return "아이템";
                default:
                    return "기타";
            }
        }
    }

    internal sealed class MarketplaceGameOption
    {
        internal string Code = "";
        internal string Name = "";

        public override string ToString()
        {
            // Only the name is shown; Code is not part of the text.
            return Name ?? "";
        }
    }

    internal static class AccountMarketplaceScopeStore
    {
        internal const string DefaultGameName = "아이온2";
        internal const string DefaultGameCode = "5799";

        internal static AccountMarketplaceScope CreateDefault()
        {
            return new AccountMarketplaceScope
            {
                SchemaVersion = 1,
                GameName = DefaultGameName,
                GameCode = DefaultGameCode,
                TradeCategory = MarketplaceTradeCategory.Other
            };
        }

        internal static AccountMarketplaceScope Normalize(AccountMarketplaceScope value)
        {
            if (value == null) return CreateDefault();
            string gameName = NormalizeGameName(value.GameName);
            string gameCode = NormalizeGameCode(value.GameCode);
            // A blank name discards the whole input, code and category included, and returns the
            // defaults.
            if (gameName.Length == 0) return CreateDefault();
            // Only the default game gets its code filled in when missing; other games may keep an
            // empty code.
            if (string.Equals(gameName, DefaultGameName, StringComparison.OrdinalIgnoreCase) &&
                gameCode.Length == 0)
            {
                gameCode = DefaultGameCode;
            }

            return new AccountMarketplaceScope
            {
                SchemaVersion = 1,
                GameName = gameName,
                GameCode = gameCode,
                TradeCategory = MarketplaceTradeCategory.Normalize(value.TradeCategory)
            };
        }

        internal static string NormalizeGameName(string value)
        {
            string normalized = (value ?? "").Replace('\u00A0', ' ');
            string collapsed = Regex.Replace(normalized, @"\s+", " ", RegexOptions.CultureInvariant).Trim();
            // A name over 80 characters is cut to 80 and trimmed again, so a space at the cut
            // point is dropped.
            return collapsed.Length <= 80 ? collapsed : collapsed.Substring(0, 80).Trim();
        }

        internal static string NormalizeGameCode(string value)
        {
            // Keeps ASCII digits only, up to the first 16; "ab-12 3" becomes "123" and null
            // becomes empty.
            string digits = Regex.Replace(value ?? "", @"[^0-9]", "", RegexOptions.CultureInvariant);
            return digits.Length <= 16 ? digits : digits.Substring(0, 16);
        }

        internal static string BuildKey(AccountMarketplaceScope value)
        {
            AccountMarketplaceScope normalized = Normalize(value);
            // Normalizing first makes equivalent scopes produce one key: code "12a3", name " foo
            // bar " and category "아이템" give "123|FOO BAR|item".
            return normalized.GameCode + "|" + normalized.GameName.ToUpperInvariant() +
                   "|" + normalized.TradeCategory;
        }

        internal static AccountMarketplaceScope Load(int accountIndex)
        {
            ValidateIndex(accountIndex);
            try
            {
                string path = GetPath(accountIndex);
                if (!File.Exists(path)) return CreateDefault();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return Normalize(
                    serializer.Deserialize<AccountMarketplaceScope>(File.ReadAllText(path, Encoding.UTF8)));
            }
            catch
            {
                // Any read, parse or normalize failure yields the defaults, so a corrupt file acts
                // like no file.
                return CreateDefault();
            }
        }

        internal static void Save(int accountIndex, AccountMarketplaceScope value)
        {
            ValidateIndex(accountIndex);
            AccountMarketplaceScope normalized = Normalize(value);
            string path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The JSON goes to a sibling .tmp file first. File.Replace then swaps it over the
            // existing file, or File.Move renames it when there is none, so a failed write leaves
            // the earlier file untouched.
            string temp = path + ".tmp";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            File.WriteAllText(temp, serializer.Serialize(normalized), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        private static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "market-scope-account-" + (accountIndex + 1) + ".json");
        }

        private static void ValidateIndex(int accountIndex)
        {
            // Valid indexes come from RegularAccountIndexPolicy, not from the credential store's
            // own ranges.
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) throw new ArgumentOutOfRangeException("accountIndex");
        }
    }
}
