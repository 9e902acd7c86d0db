/*
 * Draws a read-only list of notification snapshots as rows, each with a colored dot, a relative
 * time and a one-line message, or a centered empty-state text when there are none. SetEntries
 * replaces the list and ApplyColors the palette; both only invalidate, and OnPaint does all the
 * layout, taking the dot color and the time text from AlertCenterListControl's static helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal sealed class AccountNotificationHistoryControl : Control {
    /// <summary>
    /// Entries in the order given to SetEntries; only the leading ones that fit are painted, with
    /// no scrolling.
    /// </summary>
    private readonly List<DashboardNotificationSnapshot> _entries = new List<DashboardNotificationSnapshot>();
    private Color _surfaceColor = Color.FromArgb(15, 22, 33);
    private Color _borderColor = Color.FromArgb(40, 52, 72);
    private Color _textColor = Color.FromArgb(238, 243, 250);
    private Color _mutedTextColor = Color.FromArgb(142, 155, 176);

    internal AccountNotificationHistoryControl() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
    }

    internal void ApplyColors(Color surface, Color border, Color text, Color mutedText) {
        _surfaceColor = surface;
        _borderColor = border;
        _textColor = text;
        _mutedTextColor = mutedText;
        BackColor = surface;
        Invalidate();
    }

    /// <summary>
    /// A null sequence just clears the list, and null items are dropped so OnPaint can read entry
    /// fields without checks.
    /// </summary>
    internal void SetEntries(IEnumerable<DashboardNotificationSnapshot> entries) {
        _entries.Clear();
        if (entries != null) _entries.AddRange(entries.Where(entry => entry != null));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (ClientSize.Width <= 2 || ClientSize.Height <= 2) return;
        e.Graphics.Clear(_surfaceColor);
        if (_entries.Count == 0) {
            using (var noticeFont = new Font("Malgun Gothic", 8.5f))
                TextRenderer.DrawText(e.Graphics, "최근 알림이 없습니다.", noticeFont, ClientRectangle, _mutedTextColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }
        // Rows get at least 38 pixels; e.g. a 120-pixel-high control with 5 entries shows 120/38 =
        // 3 rows, and the next line gives each 120/3 = 40 pixels.
        int visibleCount = Math.Min(_entries.Count, Math.Max(1, ClientSize.Height / 38));
        int rowHeight = Math.Max(38, ClientSize.Height / visibleCount);
        using (var timeFont = new Font("Malgun Gothic", 7.4f))
        using (var messageFont = new Font("Malgun Gothic", 8.4f)) {
            for (int visibleIndex = 0; visibleIndex < visibleCount; visibleIndex++) {
                DashboardNotificationSnapshot entry = _entries[visibleIndex];
                int top = visibleIndex * rowHeight;
                // The last row runs to the bottom edge so integer division leaves no unpainted
                // strip.
                int bottom = visibleIndex == visibleCount - 1 ? ClientSize.Height : Math.Min(ClientSize.Height, top + rowHeight);
                using (var dotBrush = new SolidBrush(AlertCenterListControl.GetDotColor(entry.Kind)))
                    e.Graphics.FillEllipse(dotBrush, 10, top + Math.Max(8, (bottom - top - 8) / 2), 8, 8);
                var timeRectangle = new Rectangle(28, top + 2, 66, Math.Max(1, bottom - top - 4));
                // The time column spans x 28 to 94; the message fills from 94 to 10 pixels short
                // of the right edge, ellipsized on one line.
                var messageRectangle = new Rectangle(94, top + 2, Math.Max(1, ClientSize.Width - 104), Math.Max(1, bottom - top - 4));
                TextRenderer.DrawText(e.Graphics, AlertCenterListControl.FormatRelativeTime(entry.CreatedAt), timeFont, timeRectangle,
                    _mutedTextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, entry.Message ?? "", messageFont, messageRectangle,
                    _textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Separators are drawn only between rows, never under the last one.
                if (bottom < ClientSize.Height) using (var separator = new Pen(_borderColor)) e.Graphics.DrawLine(separator, 0, bottom, ClientSize.Width, bottom);
            }
        }
    }
}
}
