using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Appends to and replaces the text of log boxes without pulling the view away from a user who
    /// has scrolled up to read older lines. The view follows the newest line only while it was
    /// already showing it (or the box was empty).
    /// </summary>
    internal static class LogTextBoxViewport
    {
        /// <summary>
        /// Appends text and a line break. When the box would grow past maximumLength, only the last
        /// trimmedLength characters are kept, cut at a line start. followLatest false never moves
        /// the view to the new line.
        /// </summary>
        internal static void AppendLine(TextBox logBox, string text, int maximumLength, int trimmedLength, bool followLatest = true)
        {
            if (logBox == null || logBox.IsDisposed) return;
            string line = (text ?? "") + Environment.NewLine;
            bool followTail = followLatest && ShouldFollowTail(logBox.TextLength > 0, IsShowingTail(logBox));
            int firstVisibleIndex = GetFirstVisibleCharIndex(logBox);
            int selectionStart = logBox.SelectionStart;
            int selectionLength = logBox.SelectionLength;
            int removedLength = 0;
            if (logBox.TextLength + line.Length > maximumLength)
            {
                string combined = logBox.Text + line;
                removedLength = Math.Max(0, combined.Length - Math.Max(0, trimmedLength));
                // The kept text starts after a line break, so no half line stays at the top.
                int lineBreak = removedLength > 0 ? combined.IndexOf('\n', removedLength - 1) : -1;
                if (lineBreak >= 0 && lineBreak + 1 < combined.Length) removedLength = lineBreak + 1;
                logBox.Text = combined.Substring(removedLength);
            }
            else
            {
                logBox.AppendText(line);
            }
            if (followTail)
            {
                FollowLatest(logBox);
                return;
            }
            RestoreViewport(logBox, firstVisibleIndex - removedLength, selectionStart - removedLength, selectionLength);
        }

        /// <summary>
        /// Replaces the whole text, keeping the view on the same character offset unless the view
        /// was following the tail.
        /// </summary>
        internal static void ReplaceText(TextBox logBox, string text)
        {
            if (logBox == null || logBox.IsDisposed) return;
            bool followTail = ShouldFollowTail(logBox.TextLength > 0, IsShowingTail(logBox));
            int firstVisibleIndex = GetFirstVisibleCharIndex(logBox);
            int selectionStart = logBox.SelectionStart;
            int selectionLength = logBox.SelectionLength;
            logBox.Text = text ?? "";
            if (followTail)
            {
                FollowLatest(logBox);
                return;
            }
            RestoreViewport(logBox, firstVisibleIndex, selectionStart, selectionLength);
        }

        /// <summary>
        /// Moves the caret to the end and scrolls it into view.
        /// </summary>
        internal static void FollowLatest(TextBox logBox)
        {
            if (logBox == null || logBox.IsDisposed) return;
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionLength = 0;
            logBox.ScrollToCaret();
        }

        internal static bool ShouldFollowTailForSelfTest(bool hadText, bool wasShowingTail)
        {
            return ShouldFollowTail(hadText, wasShowingTail);
        }

        /// <summary>
        /// An empty box always follows. A box with text follows only while its last line was in
        /// view, so a user reading older lines keeps the viewport.
        /// </summary>
        private static bool ShouldFollowTail(bool hadText, bool wasShowingTail)
        {
            return !hadText || wasShowingTail;
        }

        private static bool IsShowingTail(TextBox logBox)
        {
            // Without a window nothing has been scrolled yet.
            if (!logBox.IsHandleCreated || logBox.TextLength == 0) return true;
            // Mono maps points to characters without the scroll offset, so there the caret stands
            // for the view: FollowLatest leaves it at the end and a click into older text moves it.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return logBox.SelectionStart + logBox.SelectionLength >= logBox.TextLength;
            int lastVisibleIndex = logBox.GetCharIndexFromPosition(new Point(1, Math.Max(0, logBox.ClientSize.Height - 2)));
            // Log text ends in a line break, so the empty line after it may sit just below the view.
            return logBox.GetLineFromCharIndex(lastVisibleIndex) >= logBox.GetLineFromCharIndex(logBox.TextLength) - 1;
        }

        private static int GetFirstVisibleCharIndex(TextBox logBox)
        {
            if (!logBox.IsHandleCreated || logBox.TextLength == 0) return 0;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return logBox.SelectionStart;
            return logBox.GetCharIndexFromPosition(new Point(1, 1));
        }

        private static void RestoreViewport(TextBox logBox, int firstVisibleIndex, int selectionStart, int selectionLength)
        {
            int length = logBox.TextLength;
            // Scrolling to the end first makes the caret move upward, which puts its line at the top
            // of the view.
            logBox.SelectionStart = length;
            logBox.ScrollToCaret();
            logBox.SelectionStart = Math.Max(0, Math.Min(length, firstVisibleIndex));
            logBox.SelectionLength = 0;
            logBox.ScrollToCaret();
            int start = Math.Max(0, Math.Min(length, selectionStart));
            logBox.Select(start, Math.Max(0, Math.Min(length - start, selectionLength)));
        }
    }
}
