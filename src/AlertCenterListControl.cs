/*
 * Keeps a capped, newest-first list of dashboard notifications and paints up to three of them in a
 * rounded card above a clickable footer strip. AddNotification normalizes and filters each message
 * before inserting it at the front, and GetSnapshot copies entries out as
 * DashboardNotificationSnapshot objects for other views. RefreshRelativeTimes repaints only when
 * the minute changes, which keeps the relative times current. A left-button release in the bottom
 * 34 pixels raises MoreRequested. The static GetDotColor and FormatRelativeTime are shared with
 * AccountNotificationHistoryControl.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal sealed class AlertCenterListControl : Control {
    private sealed class NotificationEntry {
        internal string Message;
        internal DashboardNotificationKind Kind;
        internal DateTime CreatedAt;
    }

    /// <summary>
    /// Raised on a left-button release inside the footer strip; the control does nothing else with
    /// clicks.
    /// </summary>
    internal event EventHandler MoreRequested;

    /// <summary>
    /// Newest first with at most 40 entries; index 0 is the most recent.
    /// </summary>
    private readonly List<NotificationEntry> _entries = new List<NotificationEntry>();
    private Color _surfaceColor = Color.FromArgb(15, 22, 33);
    private Color _borderColor = Color.FromArgb(40, 52, 72);
    private Color _textColor = Color.FromArgb(238, 243, 250);
    private Color _mutedTextColor = Color.FromArgb(142, 155, 176);
    /// <summary>
    /// Whole minutes since DateTime.MinValue at the last repaint requested by RefreshRelativeTimes;
    /// -1 makes the first call always invalidate.
    /// </summary>
    private int _lastRelativeMinute = -1;

    internal AlertCenterListControl() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Default;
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

    internal void AddNotification(string rawMessage, DashboardNotificationKind kind, DateTime createdAt) {
        string message = DashboardNotificationPolicy.NormalizeMessage(rawMessage);
        // Messages that normalize to empty, and this one fixed status text, are never stored.
        if (message.Length == 0 || string.Equals(message, "삭제·사라짐 감지 없음", StringComparison.Ordinal)) return;
        // Only a repeat of the newest entry is dropped; the same message after a different one is
        // added again.
        if (_entries.Count > 0 && string.Equals(_entries[0].Message, message, StringComparison.Ordinal)) return;
        // A default timestamp is replaced by the current local time.
        _entries.Insert(0, new NotificationEntry { Message = message, Kind = kind, CreatedAt = createdAt == default(DateTime) ? DateTime.Now : createdAt });
        // Trims the oldest entries so the list stays at 40.
        if (_entries.Count > 40) _entries.RemoveRange(40, _entries.Count - 40);
        Invalidate();
    }

    internal void RefreshRelativeTimes() {
        // Repeated calls within the same wall-clock minute return without repainting, so this can
        // be called often.
        int minute = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMinute);
        if (_lastRelativeMinute == minute) return;
        _lastRelativeMinute = minute;
        Invalidate();
    }

    internal List<DashboardNotificationSnapshot> GetSnapshot(int maximumCount) {
        // A negative maximumCount yields an empty list; the copies are new objects, so later
        // changes here do not alter them.
        int count = Math.Min(_entries.Count, Math.Max(0, maximumCount));
        var snapshot = new List<DashboardNotificationSnapshot>(count);
        for (int i = 0; i < count; i++) {
            NotificationEntry entry = _entries[i];
            snapshot.Add(new DashboardNotificationSnapshot { Message = entry.Message, Kind = entry.Kind, CreatedAt = entry.CreatedAt });
        }
        return snapshot;
    }

    internal void ClearNotifications() {
        _entries.Clear();
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        // The footer strip is the bottom 34 pixels, the same test OnMouseUp uses to raise
        // MoreRequested.
        Cursor = e.Y >= Math.Max(0, ClientSize.Height - 34) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        Cursor = Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        if (e.Y >= Math.Max(0, ClientSize.Height - 34)) MoreRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (ClientSize.Width <= 4 || ClientSize.Height <= 4) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Radius 7 becomes a 14-pixel corner arc in CreatePath; the rectangle is one pixel smaller
        // so the border pen stays inside the client area.
        using (GraphicsPath path = RoundedControlGeometry.CreatePath(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), 7)) {
            using (var background = new SolidBrush(_surfaceColor)) using (var border = new Pen(_borderColor)) { e.Graphics.FillPath(background, path); e.Graphics.DrawPath(border, path); }
        }
        int footerY = Math.Max(0, ClientSize.Height - 34);
        // Only the three newest entries are painted; the rest stay in the list for GetSnapshot.
        int visibleCount = Math.Min(3, _entries.Count);
        using (var timeFont = new Font("Malgun Gothic", 7.5f, FontStyle.Regular))
        using (var messageFont = new Font("Malgun Gothic", 8.5f, FontStyle.Regular))
        using (var footerFont = new Font("Malgun Gothic", 8.3f, FontStyle.Bold)) {
            if (visibleCount == 0) {
                Rectangle empty = new Rectangle(16, 0, Math.Max(1, ClientSize.Width - 32), footerY);
                TextRenderer.DrawText(e.Graphics, "최근 알림이 없습니다.", messageFont, empty, _mutedTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } else {
                // Rows are at least 43 pixels; e.g. at height 200 the footer starts at 166, and
                // three entries get 55-pixel rows ending at 55, 110 and 166, the last stretched to
                // the footer.
                int rowHeight = Math.Max(43, footerY / visibleCount);
                for (int i = 0; i < visibleCount; i++) {
                    NotificationEntry entry = _entries[i];
                    int top = i * rowHeight;
                    int bottom = i == visibleCount - 1 ? footerY : Math.Min(footerY, top + rowHeight);
                    // Each row stacks the relative time (top + 5) over the message (top + 23),
                    // with the dot at the left and a chevron in a 20-pixel column at the right.
                    using (var dotBrush = new SolidBrush(GetDotColor(entry.Kind))) e.Graphics.FillEllipse(dotBrush, 14, top + 15, 9, 9);
                    Rectangle time = new Rectangle(34, top + 5, Math.Max(1, ClientSize.Width - 68), 18);
                    Rectangle message = new Rectangle(34, top + 23, Math.Max(1, ClientSize.Width - 76), Math.Max(18, bottom - top - 25));
                    Rectangle chevron = new Rectangle(Math.Max(0, ClientSize.Width - 30), top, 20, Math.Max(1, bottom - top));
                    TextRenderer.DrawText(e.Graphics, FormatRelativeTime(entry.CreatedAt), timeFont, time, _mutedTextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(e.Graphics, entry.Message, messageFont, message, _textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(e.Graphics, "›", messageFont, chevron, _mutedTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // No separator under the last row, because the footer divider is drawn at that
                    // height.
                    if (bottom < footerY) using (var separator = new Pen(_borderColor)) e.Graphics.DrawLine(separator, 1, bottom, ClientSize.Width - 2, bottom);
                }
            }
            using (var divider = new Pen(_borderColor)) e.Graphics.DrawLine(divider, 1, footerY, ClientSize.Width - 2, footerY);
            Rectangle footer = new Rectangle(10, footerY, Math.Max(1, ClientSize.Width - 22), 33);
            TextRenderer.DrawText(e.Graphics, "모두 보기  ›", footerFont, footer, _textColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Warning gets an orange dot; every other kind, Success included, gets the same blue.
    /// </summary>
    internal static Color GetDotColor(DashboardNotificationKind kind) {
        switch (kind) {
            case DashboardNotificationKind.Success: return Color.FromArgb(59, 112, 255);
            case DashboardNotificationKind.Warning: return Color.FromArgb(245, 166, 35);
            default: return Color.FromArgb(59, 112, 255);
        }
    }

    /// <summary>
    /// Future times and anything under a minute give the fixed immediate text; e.g. 90 minutes ago
    /// has TotalHours 1.5, giving 1 with the hours suffix; a day or more shows createdAt's month,
    /// day and time.
    /// </summary>
    internal static string FormatRelativeTime(DateTime createdAt) {
        TimeSpan elapsed = DateTime.Now - createdAt;
        if (elapsed < TimeSpan.Zero || elapsed.TotalMinutes < 1d) return "방금 전";
        if (elapsed.TotalHours < 1d) return Math.Max(1, (int)elapsed.TotalMinutes) + "분 전";
        if (elapsed.TotalDays < 1d) return Math.Max(1, (int)elapsed.TotalHours) + "시간 전";
        return createdAt.ToString("MM-dd HH:mm");
    }
}
}
