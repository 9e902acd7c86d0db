using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal enum OverallAccountIndicatorState
    {
        Neutral,
        Healthy,
        Warning
    }

    /// <summary>
    /// One account's part of the window-wide status. Included is false for accounts outside the
    /// licence's allowed range, which then do not count at all.
    /// </summary>
    internal sealed class OverallAccountStatusInput
    {
        internal bool Included { get; set; }
        internal bool BrowserConnected { get; set; }
        internal bool Ready { get; set; }
        internal bool Running { get; set; }
        internal bool HasWarning { get; set; }
    }

    /// <summary>
    /// Decides whether an account's status needs the user's attention. The sidebar dot, the
    /// dashboard badge and the overall status all use the same answer.
    /// </summary>
    internal static class AccountStatusIndicatorPolicy
    {
        /// <summary>
        /// Run-state words that mean an error or a delay. "재등록 오류 후 재시도 중" and
        /// "완료 · 최종 실패 2개" warn, while "서버별 남은 횟수 조정 중" does not.
        /// </summary>
        private static readonly string[] WarningRunStateWords = { "오류", "실패", "지연" };

        /// <summary>
        /// Server rows in these states have lost their listing or cannot be recovered without the
        /// user. Rows being checked or recovered are still in progress and do not warn.
        /// </summary>
        private static readonly string[] WarningServerStates = { "사라짐", "숨김", "등록정보 필요", "설정 필요" };

        internal static bool HasWarning(EngineStatus status)
        {
            if (status == null) return false;
            // Any alert the dashboard would show is a warning.
            if (MissingAlertVisibilityPolicy.ShouldDisplay(status.Alert)) return true;
            string runState = status.RunState ?? "";
            foreach (string word in WarningRunStateWords)
            {
                if (runState.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
            }
            if (status.ServerCounts != null)
            {
                foreach (ServerCounter counter in status.ServerCounts)
                {
                    if (counter != null && Array.IndexOf(WarningServerStates, (counter.State ?? "").Trim()) >= 0) return true;
                }
            }
            return false;
        }
    }

    internal static class OverallAccountStatusPolicy
    {
        /// <summary>
        /// Only included accounts count. Any warning, or an account whose browser is connected or
        /// whose engine runs without being ready, gives Warning. Otherwise at least one ready
        /// account gives Healthy, and nothing ready gives Neutral (null or no included account
        /// too).
        /// </summary>
        internal static OverallAccountIndicatorState Resolve(IEnumerable<OverallAccountStatusInput> inputs)
        {
            if (inputs == null) return OverallAccountIndicatorState.Neutral;
            bool anyReady = false;
            foreach (OverallAccountStatusInput input in inputs)
            {
                if (input == null || !input.Included) continue;
                if (input.HasWarning) return OverallAccountIndicatorState.Warning;
                if (input.Ready)
                {
                    anyReady = true;
                    continue;
                }
                if (input.BrowserConnected || input.Running) return OverallAccountIndicatorState.Warning;
            }
            return anyReady ? OverallAccountIndicatorState.Healthy : OverallAccountIndicatorState.Neutral;
        }
    }

    internal static class MissingAlertVisibilityPolicy
    {
        /// <summary>
        /// The engine's all-clear text used when nothing is missing.
        /// </summary>
        internal const string NoMissingAlert = "삭제·사라짐 감지 없음";

        /// <summary>
        /// Blank text and the all-clear text stay hidden. Everything else, such as
        /// "⚠ 사라진 글: 네몬(마족)", is shown.
        /// </summary>
        internal static bool ShouldDisplay(string alert)
        {
            string text = (alert ?? "").Trim();
            return text.Length > 0 && !string.Equals(text, NoMissingAlert, StringComparison.Ordinal);
        }
    }
}
