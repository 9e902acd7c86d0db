using System;
using System.Text.RegularExpressions;

namespace ItemManiaAutoRelist
{
    internal enum DashboardNotificationKind
    {
        Information,
        Success,
        Warning,
        Transaction
    }

    /// <summary>
    /// Copy of one alert-centre entry, handed to the notification history.
    /// </summary>
    internal sealed class DashboardNotificationSnapshot
    {
        internal string Message;
        internal DashboardNotificationKind Kind;
        internal DateTime CreatedAt;
    }

    /// <summary>
    /// Decides which account log lines become dashboard alerts. Only purchase applications,
    /// failures, vanished or hidden listings and hidden listings coming back are alerts; routine
    /// progress, per-server successes and saved settings are not.
    /// </summary>
    internal static class DashboardNotificationPolicy
    {
        // The "[HH:mm:ss] " stamp and "[계정 n] " tag that AppendLog puts before each message.
        private static readonly Regex LogPrefixPattern = new Regex(
            @"^\s*(?:\[\d{1,2}:\d{2}(?::\d{2})?\]\s*)?(?:\[계정\s*\d+\]\s*)?", RegexOptions.CultureInvariant);

        private static readonly string[] TransactionPrefixes = { "신규 거래번호 감지", "판매중 수량 증가 감지" };
        private static readonly string[] WarningFragments = { "사라진 글 감지", "숨김 글 감지", "재등록 실패", "최종 실패" };

        /// <summary>
        /// Strips the time stamp and account tag and folds line breaks into spaces, so
        /// "[10:30:15] [계정 1] 재등록 실패" becomes "재등록 실패". Null gives "".
        /// </summary>
        internal static string NormalizeMessage(string rawMessage)
        {
            string message = LogPrefixPattern.Replace(rawMessage ?? "", "", 1);
            return Regex.Replace(message, @"\s*[\r\n]+\s*", " ").Trim();
        }

        internal static bool TryCreate(string logLine, out string message, out DashboardNotificationKind kind)
        {
            message = NormalizeMessage(logLine);
            kind = DashboardNotificationKind.Information;
            if (message.Length == 0) return false;
            foreach (string prefix in TransactionPrefixes)
            {
                if (message.StartsWith(prefix, StringComparison.Ordinal))
                {
                    kind = DashboardNotificationKind.Transaction;
                    return true;
                }
            }
            foreach (string fragment in WarningFragments)
            {
                if (message.IndexOf(fragment, StringComparison.Ordinal) >= 0)
                {
                    kind = DashboardNotificationKind.Warning;
                    return true;
                }
            }
            // "숨김 해제 성공", "숨김 해제 후 재등록 2회 성공" and the premium auto-registration
            // successes are the only successes worth an alert.
            if ((message.StartsWith("숨김 해제", StringComparison.Ordinal) && message.IndexOf("성공", StringComparison.Ordinal) >= 0)
                || (message.StartsWith("프리미엄", StringComparison.Ordinal) && message.IndexOf("자동 등록 성공", StringComparison.Ordinal) >= 0))
            {
                kind = DashboardNotificationKind.Success;
                return true;
            }
            return false;
        }
    }
}
