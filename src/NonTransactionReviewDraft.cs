/*
 * String helpers for review entries: they extract digits from item numbers, normalize whitespace,
 * match excluded words case-insensitively and assemble the inquiry text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ItemManiaAutoRelist
{
    internal static class NonTransactionReviewDraft
    {
        internal static string NormalizeTransactionNumber(string value)
        {
            StringBuilder digits = new StringBuilder();
            for (int index = 0; index < (value ?? "").Length; index++)
            {
                // char.IsDigit accepts any Unicode decimal digit, so full-width digits are kept
                // alongside ASCII ones. Null input yields an empty string.
                if (char.IsDigit(value[index])) { digits.Append(value[index]); }
            }
            return digits.ToString();
        }

        internal static string NormalizeText(string value)
        {
            return Regex.Replace(value ?? "", @"\s+", " ").Trim();
        }

        internal static bool ContainsExcludedWord(string title, string excludedWords)
        {
            string normalizedTitle = NormalizeText(title);
            if (normalizedTitle.Length == 0) { return false; }
            // Words are comma-separated and blank entries are skipped. E.g. title "Big  Sword"
            // with words "sword, ,axe" returns true via "sword".
            foreach (string word in (excludedWords ?? "").Split(','))
            {
                string normalizedWord = NormalizeText(word);
                if (normalizedWord.Length > 0 && normalizedTitle.IndexOf(normalizedWord, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static string Build(string transactionNumber, string seller, string title)
        {
            string number = NormalizeTransactionNumber(transactionNumber);
            StringBuilder builder = new StringBuilder();
            builder.Append("거래번호: #").Append(number);
            string cleanSeller = NormalizeText(seller);
            string cleanTitle = NormalizeText(title);
            // Seller and title lines appear only when they are non-blank after normalization. The
            // number line always appears, even when the number is empty.
            if (cleanSeller.Length > 0) { builder.Append("\r\n판매자: ").Append(cleanSeller); }
            if (cleanTitle.Length > 0) { builder.Append("\r\n상품 제목: ").Append(cleanTitle); }
            builder.Append("\r\n\r\n위 거래번호의 상품이 비거래 물품에 해당하는지 확인을 요청드립니다.\r\n확인 부탁드립니다.");
            return builder.ToString();
        }
    }
}
