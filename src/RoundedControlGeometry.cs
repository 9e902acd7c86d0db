/*
 * Builds rounded-rectangle outlines and uses them to shape and paint several WinForms controls.
 * RoundedPanel and RoundedTableLayoutPanel fill their background and draw a border along a
 * CreatePath outline, and set a matching Region on resize so child controls are clipped to the
 * rounded shape; RoundedLabel only sets the Region. ServerStatusSummaryControl paints five counts
 * on one line, each after the first preceded by a colored dot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal static class RoundedControlGeometry {
    /// <summary>
    /// Clockwise outline starting at the top-left corner; AddArc joins consecutive arcs with
    /// straight edges, and the caller disposes the returned path.
    /// </summary>
    internal static GraphicsPath CreatePath(Rectangle bounds, int radius) {
        var path = new GraphicsPath();
        // Despite the name this is the arc's diameter, twice the radius, clamped to the shorter
        // side and at least 2; e.g. 100x30 with radius 10 gives 20, while radius 20 gives 40
        // clamped to 30, making the short ends semicircles.
        int normalizedRadius = Math.Max(2, Math.Min(Math.Min(bounds.Width, bounds.Height), radius * 2));
        var arc = new Rectangle(bounds.Left, bounds.Top, normalizedRadius, normalizedRadius);

        // Angles are degrees clockwise from the positive x axis: 180 to 270 is the top-left
        // corner, then top-right, bottom-right and bottom-left follow.
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - normalizedRadius;
        path.AddArc(arc, 270, 90);

        arc.Y = bounds.Bottom - normalizedRadius;
        path.AddArc(arc, 0, 90);

        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}

internal sealed class RoundedPanel : Panel {
    private int _cornerRadius = 10;

    internal int CornerRadius {
        get { return _cornerRadius; }
        set {
            // Values below 1 become 1; an unchanged value skips the region rebuild and repaint.
            int normalized = Math.Max(1, value);
            if (_cornerRadius == normalized) return;
            _cornerRadius = normalized;
            UpdateRoundedRegion();
            Invalidate();
        }
    }

    /// <summary>
    /// Read at paint time; setting this or BorderThickness does not invalidate by itself.
    /// </summary>
    internal Color BorderColor { get; set; } = Color.FromArgb(40, 52, 72);
    internal int BorderThickness { get; set; } = 1;

    internal RoundedPanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnResize(EventArgs eventargs) {
        base.OnResize(eventargs);
        UpdateRoundedRegion();
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width and height minus one so the fill matches the border outline drawn in OnPaint.
        using (var path = RoundedControlGeometry.CreatePath(
            new Rectangle(0, 0, Math.Max(1, ClientSize.Width - 1), Math.Max(1, ClientSize.Height - 1)), CornerRadius))
        using (var brush = new SolidBrush(BackColor)) {
            e.Graphics.FillPath(brush, path);
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // A thickness of zero or less disables the border.
        if (BorderThickness <= 0 || ClientSize.Width <= 2 || ClientSize.Height <= 2) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedControlGeometry.CreatePath(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), CornerRadius))
        using (var pen = new Pen(BorderColor, BorderThickness)) {
            e.Graphics.DrawPath(pen, path);
        }
    }

    private void UpdateRoundedRegion() {
        // At zero size the previous region is left in place.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using (var path = RoundedControlGeometry.CreatePath(
            new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), CornerRadius)) {
            Region oldRegion = Region;
            // The region uses the full client size, unlike the paint path, so the clip edge lies
            // just outside the drawn border; the old region is disposed only after the new one is
            // assigned.
            Region = new Region(path);
            oldRegion?.Dispose();
        }
    }
}

internal sealed class RoundedTableLayoutPanel : TableLayoutPanel {
    /// <summary>
    /// Unlike RoundedPanel, setting this does not rebuild the region; the new radius reaches the
    /// clip shape at the next resize and the painted outline at the next repaint.
    /// </summary>
    internal int CornerRadius { get; set; } = 10;
    internal Color BorderColor { get; set; } = Color.FromArgb(40, 52, 72);
    internal int BorderThickness { get; set; } = 1;

    internal RoundedTableLayoutPanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnResize(EventArgs eventargs) {
        base.OnResize(eventargs);
        UpdateRoundedRegion();
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedControlGeometry.CreatePath(
            new Rectangle(0, 0, Math.Max(1, ClientSize.Width - 1), Math.Max(1, ClientSize.Height - 1)), CornerRadius))
        using (var brush = new SolidBrush(BackColor)) {
            e.Graphics.FillPath(brush, path);
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (BorderThickness <= 0 || ClientSize.Width <= 2 || ClientSize.Height <= 2) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedControlGeometry.CreatePath(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), CornerRadius))
        using (var pen = new Pen(BorderColor, BorderThickness)) {
            e.Graphics.DrawPath(pen, path);
        }
    }

    private void UpdateRoundedRegion() {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using (var path = RoundedControlGeometry.CreatePath(
            new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), CornerRadius)) {
            Region oldRegion = Region;
            Region = new Region(path);
            oldRegion?.Dispose();
        }
    }
}

/// <summary>
/// Only clips the label to a rounded region; text and background are still painted by Label.
/// </summary>
internal sealed class RoundedLabel : Label {
    internal int CornerRadius { get; set; } = 8;

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using (var path = RoundedControlGeometry.CreatePath(
            new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), CornerRadius)) {
            Region oldRegion = Region;
            Region = new Region(path);
            oldRegion?.Dispose();
        }
    }
}

internal sealed class ServerStatusSummaryControl : Control {
    private int _total;
    private int _normal;
    private int _warning;
    private int _waiting;
    private int _error;

    internal ServerStatusSummaryControl() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal void SetCounts(int total, int normal, int warning, int waiting, int error) {
        // Identical counts skip the repaint.
        if (_total == total && _normal == normal && _warning == warning && _waiting == waiting && _error == error) return;
        _total = total;
        _normal = normal;
        _warning = warning;
        _waiting = waiting;
        _error = error;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int x = 2;
        int y = Math.Max(0, (ClientSize.Height - Font.Height) / 2);
        // Each DrawText call returns where the next piece starts: its x plus the measured width
        // plus the gap (15 after the total, 4 after each dot, 13 after each count).
        x = DrawText(e.Graphics, "전체 " + _total, x, y, ForeColor, 15);
        x = DrawText(e.Graphics, "●", x, y, Color.FromArgb(86, 202, 120), 4);
        x = DrawText(e.Graphics, "정상 " + _normal, x, y, ForeColor, 13);
        x = DrawText(e.Graphics, "●", x, y, Color.FromArgb(245, 174, 54), 4);
        x = DrawText(e.Graphics, "경고 " + _warning, x, y, ForeColor, 13);
        x = DrawText(e.Graphics, "●", x, y, Color.FromArgb(143, 157, 180), 4);
        x = DrawText(e.Graphics, "대기 " + _waiting, x, y, ForeColor, 13);
        x = DrawText(e.Graphics, "●", x, y, Color.FromArgb(238, 83, 83), 4);
        DrawText(e.Graphics, "오류 " + _error, x, y, ForeColor, 0);
    }

    private int DrawText(Graphics graphics, string text, int x, int y, Color color, int gap) {
        Size measured = TextRenderer.MeasureText(graphics, text, Font, Size.Empty, TextFormatFlags.NoPadding);
        // As wide as the measured text and extending to the bottom edge, so nothing is clipped or
        // ellipsized.
        var rectangle = new Rectangle(x, y, measured.Width, Math.Max(Font.Height, ClientSize.Height - y));
        TextRenderer.DrawText(graphics, text, Font, rectangle, color, TextFormatFlags.NoPadding);
        return x + measured.Width + gap;
    }
}
}
