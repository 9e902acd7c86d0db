/*
 * Persists per-account listing preferences as small UTF-8 text or JSON files under the account
 * storage scope, one file per account and setting, with the account index plus one in each file
 * name. Each store pairs a Normalize method with its Save and Get methods. Saves validate the
 * index and normalize before writing, and reads normalize again, so hand-edited files come back in
 * the same shape. Getters never throw for a bad index, missing file or read failure and fall back
 * to an empty string or a default, while savers throw for an invalid index. The hourly target
 * store keeps one account-wide default plus a JSON map of per-server overrides that only holds
 * values differing from that default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    static class AccountTitleStore
    {
        internal static string NormalizeTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "";

            // NBSP becomes a plain space and zero-width spaces vanish before NFKC folding, which
            // turns compatibility forms such as full-width "Ａ１" into "A1" so the ASCII ranges
            // below match them.
            var value = title
                .Replace('\u00A0', ' ')
                .Replace("\u200B", "")
                .Normalize(NormalizationForm.FormKC);
            // Any character outside ASCII letters and digits, Hangul syllables, Hangul jamo, the
            // six marks , . / % + ~ and whitespace becomes a space rather than being deleted, so
            // neighbouring words stay apart; "abc!def" becomes "abc def".
            value = Regex.Replace(
                value,
                @"[^a-zA-Z0-9가-힣ㄱ-ㅎㅏ-ㅣ,./%+~\s]",
                " ",
                RegexOptions.CultureInvariant);
            // Runs of two or more standalone jamo are replaced, while a single jamo survives;
            // "ㅋㅋㅋ" becomes a space.
            value = Regex.Replace(
                value,
                @"[ㄱ-ㅎㅏ-ㅣ]{2,}",
                " ",
                RegexOptions.CultureInvariant);
            // Repeated marks are treated the same way: "1..2" becomes "1 2", while a single "3.5"
            // or "50%" is kept.
            value = Regex.Replace(
                value,
                @"[,./%+~]{2,}",
                " ",
                RegexOptions.CultureInvariant);
            // Collapsing runs last folds together the spaces added by the earlier passes, so
            // "a!!b" ends as "a b" with no leading or trailing space.
            return Regex.Replace(
                value,
                @"\s+",
                " ",
                RegexOptions.CultureInvariant).Trim();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index the policy rejects, and
        /// InvalidOperationException when nothing is left after normalization, so a title made only
        /// of removed symbols is refused instead of being saved as empty.
        /// </summary>
        internal static void SaveTitle(int accountIndex, string title)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");

            var normalized = NormalizeTitle(title);
            if (normalized.Length == 0)
                throw new InvalidOperationException("상품 제목을 입력해 주세요.");

            var path = GetPath(accountIndex);
            // The settings folder may not exist on the first save, and CreateDirectory does
            // nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes UTF-8 without a byte order mark and replaces any earlier title in one call.
            File.WriteAllText(path, normalized, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns an empty string for an invalid index, a missing file or any read error, so
        /// callers cannot tell a title that was never saved from one that is unreadable.
        /// </summary>
        internal static string GetTitle(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return "";
            var path = GetPath(accountIndex);
            try
            {
                return File.Exists(path)
                    ? NormalizeTitle(File.ReadAllText(path, Encoding.UTF8))
                    : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Account index 0 maps to product-title-account-1.txt, index 1 to
        /// product-title-account-2.txt, and so on.
        /// </summary>
        static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "product-title-account-" + (accountIndex + 1) + ".txt");
        }
    }

    static class AccountCharacterStore
    {
        internal static string NormalizeCharacterName(string characterName)
        {
            if (string.IsNullOrWhiteSpace(characterName)) return "";

            // Whitespace, including tabs and line breaks, collapses to single spaces first, so
            // those characters survive as spaces; other control characters are removed in the loop
            // below.
            var value = Regex.Replace(
                characterName,
                @"\s+",
                " ",
                RegexOptions.CultureInvariant).Trim();
            var sanitized = new StringBuilder(value.Length);
            for (var index = 0; index < value.Length; index++)
            {
                if (!char.IsControl(value[index])) sanitized.Append(value[index]);
            }

            value = sanitized.ToString().Trim();
            // The limit counts UTF-16 characters: a 60-character name keeps its first 50, then
            // trims any space left at the cut.
            return value.Length <= 50
                ? value
                : value.Substring(0, 50).Trim();
        }

        /// <summary>
        /// Follows the same contract as the title store: a bad index throws
        /// ArgumentOutOfRangeException, an empty normalized name throws InvalidOperationException,
        /// and the file is overwritten as UTF-8 without a byte order mark.
        /// </summary>
        internal static void Save(int accountIndex, string characterName)
        {
            ValidateIndex(accountIndex);
            var normalized = NormalizeCharacterName(characterName);
            if (normalized.Length == 0)
                throw new InvalidOperationException("판매자 캐릭터명을 입력해 주세요.");

            var path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, normalized, new UTF8Encoding(false));
        }

        /// <summary>
        /// Falls back to an empty string for an invalid index, a missing file or a failed read.
        /// </summary>
        internal static string GetCharacterName(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return "";
            var path = GetPath(accountIndex);
            try
            {
                return File.Exists(path)
                    ? NormalizeCharacterName(
                        File.ReadAllText(path, Encoding.UTF8))
                    : "";
            }
            catch { return ""; }
        }

        static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "character-name-account-" + (accountIndex + 1) + ".txt");
        }

        static void ValidateIndex(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");
        }
    }

    static class AccountProductContentStore
    {
        /// <summary>
        /// The cap is applied after normalization and counts UTF-16 characters.
        /// </summary>
        internal const int MaximumLength = 5000;

        internal static string NormalizeContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return "";
            // CRLF is replaced before a lone CR; in the opposite order "\r\n" would turn into two
            // line breaks.
            var value = (content ?? "")
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace('\u00A0', ' ')
                .Replace("\u200B", "");
            // Line feeds are kept even though char.IsControl is true for them, so their check must
            // come first; tabs expand to four spaces and every other control character is dropped.
            var sanitized = new StringBuilder(value.Length);
            for (var index = 0; index < value.Length; index++)
            {
                var ch = value[index];
                if (ch == '\n') sanitized.Append('\n');
                else if (ch == '\t') sanitized.Append("    ");
                else if (!char.IsControl(ch)) sanitized.Append(ch);
            }
            // Trim also removes leading and trailing blank lines; past 5000 characters the text is
            // cut and whitespace at the cut is removed.
            var normalized = sanitized.ToString().Trim();
            return normalized.Length <= MaximumLength
                ? normalized
                : normalized.Substring(0, MaximumLength).TrimEnd();
        }

        /// <summary>
        /// Renders each line as its own paragraph with HTML-encoded text, and an empty line becomes
        /// a paragraph holding a line break so blank lines stay visible; "a\n\nb" gives
        /// &lt;p&gt;a&lt;/p&gt;&lt;p&gt;&lt;br&gt;&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;.
        /// </summary>
        internal static string ToHtml(string content)
        {
            var normalized = NormalizeContent(content);
            if (normalized.Length == 0) return "";

            var result = new StringBuilder(normalized.Length + 32);
            var lines = normalized.Split(new[] { '\n' });
            for (var index = 0; index < lines.Length; index++)
            {
                result.Append("<p>");
                if (lines[index].Length == 0)
                {
                    result.Append("<br>");
                }
                else
                {
                    result.Append(
                        System.Web.HttpUtility.HtmlEncode(lines[index]));
                }
                result.Append("</p>");
            }
            return result.ToString();
        }

        /// <summary>
        /// Unlike the title and character stores, empty content is not an error: it deletes the
        /// stored file, after which GetContent returns an empty string.
        /// </summary>
        internal static void Save(int accountIndex, string content)
        {
            ValidateIndex(accountIndex);
            var normalized = NormalizeContent(content);
            var path = GetPath(accountIndex);
            if (normalized.Length == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text goes to a sibling .tmp file first and is then swapped in, so an interrupted
            // write leaves the previous content file in place; File.Replace needs an existing
            // destination, so Move is used when there is none.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(
                temporaryPath,
                normalized,
                new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }

        internal static string GetContent(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return "";
            var path = GetPath(accountIndex);
            try
            {
                return File.Exists(path)
                    ? NormalizeContent(
                        File.ReadAllText(path, Encoding.UTF8))
                    : "";
            }
            catch { return ""; }
        }

        static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "product-content-account-" + (accountIndex + 1) + ".txt");
        }

        static void ValidateIndex(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");
        }
    }

    static class AccountHourlyTargetStore
    {
        /// <summary>
        /// GetTarget returns this whenever no valid stored value is available.
        /// </summary>
        internal const int DefaultTargetPerServerPerHour = 10;

        internal static int NormalizeTarget(int value)
        {
            // Clamps into 1..150: 0 becomes 1, 200 becomes 150 and 25 stays 25.
            return Math.Max(1, Math.Min(150, value));
        }

        internal static string NormalizeServerName(string value)
        {
            return (value ?? "").Trim();
        }

        /// <summary>
        /// Keeps only real overrides: names are trimmed, values clamped, and an entry is dropped
        /// when its name is empty or its clamped value equals the clamped default. With default 10,
        /// {"A":10,"B":200," ":5} gives {"B":150}. Names that match after trimming collide and the
        /// later entry wins, and a null input yields an empty map.
        /// </summary>
        internal static Dictionary<string, int> NormalizeServerTargets(
            IDictionary<string, int> values,
            int defaultTarget)
        {
            var normalizedDefault = NormalizeTarget(defaultTarget);
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (values == null) return result;

            foreach (var entry in values)
            {
                var serverName = NormalizeServerName(entry.Key);
                var target = NormalizeTarget(entry.Value);
                if (serverName.Length > 0 && target != normalizedDefault)
                    result[serverName] = target;
            }
            return result;
        }

        /// <summary>
        /// Reads the account-wide target and clamps it; an invalid index, missing file, non-integer
        /// text or read error all yield DefaultTargetPerServerPerHour.
        /// </summary>
        internal static int GetTarget(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                return DefaultTargetPerServerPerHour;
            try
            {
                var path = GetPath(accountIndex);
                int value;
                if (File.Exists(path) && int.TryParse(
                    File.ReadAllText(path, Encoding.UTF8).Trim(),
                    out value))
                {
                    return NormalizeTarget(value);
                }
            }
            catch { }
            return DefaultTargetPerServerPerHour;
        }

        internal static void SaveTarget(int accountIndex, int value)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");
            var path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(
                path,
                NormalizeTarget(value).ToString(),
                new UTF8Encoding(false));
        }

        /// <summary>
        /// The default is read first, so overrides equal to the account's current target are
        /// filtered out on every read. If the target changed after the map was saved, entries
        /// matching the new target disappear. A missing file or any parse failure gives an empty
        /// map.
        /// </summary>
        internal static Dictionary<string, int> GetServerTargets(
            int accountIndex)
        {
            var defaultTarget = GetTarget(accountIndex);
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                return new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                var path = GetServerTargetsPath(accountIndex);
                if (!File.Exists(path))
                    return new Dictionary<string, int>(StringComparer.Ordinal);
                var serializer = new JavaScriptSerializer();
                var values = serializer.Deserialize<Dictionary<string, int>>(
                    File.ReadAllText(path, Encoding.UTF8));
                return NormalizeServerTargets(values, defaultTarget);
            }
            catch
            {
                return new Dictionary<string, int>(StringComparer.Ordinal);
            }
        }

        internal static void SaveServerTargets(
            int accountIndex,
            IDictionary<string, int> values)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");
            // Filtering uses the target saved at this moment: with a stored target of 10, an
            // override of 10 is dropped even if the target is about to become 20, so save the new
            // target first when both change.
            var normalized = NormalizeServerTargets(
                values,
                GetTarget(accountIndex));
            var path = GetServerTargetsPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var serializer = new JavaScriptSerializer();
            // JavaScriptSerializer writes the map as a flat JSON object from server name to count.
            File.WriteAllText(
                path,
                serializer.Serialize(normalized),
                new UTF8Encoding(false));
        }

        static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "hourly-target-account-" + (accountIndex + 1) + ".txt");
        }

        static string GetServerTargetsPath(int accountIndex)
        {
            // Index 2 maps to hourly-targets-account-3.json, next to hourly-target-account-3.txt,
            // which holds the default.
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "hourly-targets-account-" + (accountIndex + 1) + ".json");
        }
    }

    static class AccountListingsPerServerStore
    {
        internal static int NormalizeCount(int value)
        {
            return 1;
        }

        internal static int ToggleCount(int value)
        {
            return 1;
        }

        /// <summary>
        /// Returns 1 for an invalid index, a missing file, unparsable text or a read error; a
        /// parsed value is passed through NormalizeCount.
        /// </summary>
        internal static int GetCount(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) return 1;
            try
            {
                var path = GetPath(accountIndex);
                int value;
                if (File.Exists(path))
                {
                    var raw = File.ReadAllText(path, Encoding.UTF8);
                    if (int.TryParse(raw.Trim(), out value))
                    {
                        return NormalizeCount(value);
                    }
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Stores the NormalizeCount result rather than the raw value, as UTF-8 text without a byte
        /// order mark.
        /// </summary>
        internal static void SaveCount(int accountIndex, int value)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
                throw new ArgumentOutOfRangeException("accountIndex");

            var path = GetPath(accountIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(
                path,
                NormalizeCount(value).ToString(),
                new UTF8Encoding(false));
        }

        static string GetPath(int accountIndex)
        {
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "listings-per-server-account-" + (accountIndex + 1) + ".txt");
        }
    }

    /// <summary>
    /// Plain settings holder: both flags start off and Volume starts at 100.
    /// </summary>
    sealed class PurchaseApplicationAlertSettings
    {
        internal bool Enabled;
        internal bool PopupEnabled;
        internal int Volume = 100;
    }
}
