using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Switches the native parts of a control (scroll bars, list chrome) between the Windows dark
    /// and light Explorer themes. Elsewhere, and before the handle exists, it does nothing.
    /// </summary>
    internal static class NativeControlTheme
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string subIdList);

        internal static void Apply(Control control, bool darkMode)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated
                || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            try
            {
                SetWindowTheme(control.Handle, darkMode ? "DarkMode_Explorer" : "Explorer", null);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Combo box whose native frame can be redrawn in place after its colours or flat style
    /// change, or after it was laid out while hidden. The handle is kept, so the size, items and
    /// selection stay as they are and no selection event is raised.
    /// </summary>
    internal sealed class StableComboBox : ComboBox
    {
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpFrameChanged = 0x0020;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        internal void RebuildNativeFrame()
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                        SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            }
            Invalidate(true);
            Update();
        }
    }

    /// <summary>
    /// On/off switch: a pill-shaped track with a round knob on the right when checked. A click or
    /// the space bar flips it.
    /// </summary>
    internal sealed class ToggleSwitchControl : Control
    {
        private bool _checked;

        internal event EventHandler CheckedChanged;

        internal bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal ToggleSwitchControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(44, 22);
        }

        protected override void OnClick(EventArgs e)
        {
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space) Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The track keeps a 2:1 shape centred in whatever cell the switch is docked into.
            int height = Math.Min(ClientSize.Height - 1, Math.Max(1, (ClientSize.Width - 1) / 2));
            int width = Math.Min(ClientSize.Width - 1, height * 2);
            if (width < 4 || height < 4) return;
            var track = new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color trackColor = !Enabled ? Color.FromArgb(100, 108, 120)
                : _checked ? Color.FromArgb(59, 112, 255) : Color.FromArgb(142, 155, 176);
            using (GraphicsPath path = RoundedControlGeometry.CreatePath(track, height / 2))
            using (var brush = new SolidBrush(trackColor))
            {
                e.Graphics.FillPath(brush, path);
            }
            int knobSize = Math.Max(2, height - 6);
            int knobLeft = _checked ? track.Right - 3 - knobSize : track.Left + 3;
            using (var knobBrush = new SolidBrush(Color.White))
            {
                e.Graphics.FillEllipse(knobBrush, knobLeft, track.Top + 3, knobSize, knobSize);
            }
        }
    }

    /// <summary>
    /// Text box whose native scroll bars follow the dark or light theme.
    /// </summary>
    internal sealed class ThemedTextBox : TextBox
    {
        private bool _darkMode;

        internal void SetDarkMode(bool darkMode)
        {
            _darkMode = darkMode;
            NativeControlTheme.Apply(this, darkMode);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A recreated handle starts with the default theme.
            NativeControlTheme.Apply(this, _darkMode);
        }
    }

    /// <summary>
    /// Double-buffered list view, so frequent row updates do not flicker, with native chrome that
    /// follows the dark or light theme.
    /// </summary>
    internal sealed class BufferedListView : ListView
    {
        private bool _darkMode;

        internal BufferedListView()
        {
            DoubleBuffered = true;
        }

        internal void SetDarkMode(bool darkMode)
        {
            _darkMode = darkMode;
            NativeControlTheme.Apply(this, darkMode);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeControlTheme.Apply(this, _darkMode);
        }
    }

    /// <summary>
    /// Flat button clipped to a rounded rectangle. Its region follows the size and CornerRadius,
    /// and a flat border is redrawn along the rounded edge because the region clips the square one.
    /// </summary>
    internal sealed class RoundedActionButton : Button
    {
        private int _cornerRadius = 8;

        internal int CornerRadius
        {
            get { return _cornerRadius; }
            set
            {
                int normalized = Math.Max(1, value);
                if (_cornerRadius == normalized) return;
                _cornerRadius = normalized;
                UpdateRoundedRegion();
                Invalidate();
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateRoundedRegion();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            UiLayoutHelper.DrawRoundedFlatBorder(this, e.Graphics, _cornerRadius);
        }

        private void UpdateRoundedRegion()
        {
            UiLayoutHelper.UpdateRoundedRegion(this, _cornerRadius);
        }
    }

    /// <summary>
    /// Account row of the side navigation, painted entirely by hand: a rounded card (HoverBackColor
    /// under the mouse), an accent bar while its Tag is "side-nav-active", a status dot in
    /// DotColor and the account name cut with an ellipsis.
    /// </summary>
    internal sealed class SidebarAccountButton : Button
    {
        private bool _hovered;

        internal Color HoverBackColor { get; set; } = Color.FromArgb(28, 38, 54);
        internal Color BorderColor { get; set; } = Color.FromArgb(40, 52, 72);
        internal Color AccentColor { get; set; } = Color.FromArgb(59, 112, 255);
        internal Color DotColor { get; set; } = Color.FromArgb(126, 143, 169);

        internal SidebarAccountButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hovered = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The corners outside the card show the parent's fill.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            if (ClientSize.Width <= 4 || ClientSize.Height <= 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var card = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (GraphicsPath path = RoundedControlGeometry.CreatePath(card, 8))
            {
                using (var fill = new SolidBrush(_hovered && Enabled ? HoverBackColor : BackColor))
                    e.Graphics.FillPath(fill, path);
                using (var border = new Pen(BorderColor))
                    e.Graphics.DrawPath(border, path);
            }
            if (string.Equals(Tag as string, "side-nav-active", StringComparison.Ordinal))
            {
                using (GraphicsPath accent = RoundedControlGeometry.CreatePath(new Rectangle(4, 10, 4, Math.Max(4, ClientSize.Height - 20)), 2))
                using (var accentBrush = new SolidBrush(AccentColor))
                    e.Graphics.FillPath(accentBrush, accent);
            }
            using (var dotBrush = new SolidBrush(DotColor))
                e.Graphics.FillEllipse(dotBrush, 16, (ClientSize.Height - 8) / 2, 8, 8);
            var textBounds = new Rectangle(32, 0, Math.Max(1, ClientSize.Width - 40), ClientSize.Height);
            TextRenderer.DrawText(e.Graphics, Text ?? "", Font, textBounds, Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Two-line licence summary of the app header: the account name, then the licence details. Each
    /// line is drawn on its own line and cut with an ellipsis, so a long detail line never wraps
    /// into a third line of the fixed-height label.
    /// </summary>
    internal sealed class HeaderLicenseLabel : Label
    {
        /// <summary>
        /// TextRenderer flags for one line drawn at a Label-style ContentAlignment.
        /// </summary>
        internal static TextFormatFlags GetLineFlags(ContentAlignment alignment)
        {
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
            switch (alignment)
            {
                case ContentAlignment.TopCenter:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.BottomCenter:
                    flags |= TextFormatFlags.HorizontalCenter;
                    break;
                case ContentAlignment.TopRight:
                case ContentAlignment.MiddleRight:
                case ContentAlignment.BottomRight:
                    flags |= TextFormatFlags.Right;
                    break;
            }
            return flags;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            string[] lines = (Text ?? "").Replace("\r\n", "\n").Split(new[] { '\n' }, 2);
            Rectangle content = new Rectangle(Padding.Left, Padding.Top,
                Math.Max(1, ClientSize.Width - Padding.Horizontal), Math.Max(1, ClientSize.Height - Padding.Vertical));
            int lineHeight = Font.Height;
            int top = content.Top + Math.Max(0, (content.Height - lineHeight * lines.Length) / 2);
            TextFormatFlags flags = GetLineFlags(TextAlign);
            foreach (string line in lines)
            {
                // A third line, if any, stays in the second element and shows as one line.
                TextRenderer.DrawText(e.Graphics, line.Replace('\n', ' '), Font,
                    new Rectangle(content.Left, top, content.Width, lineHeight), ForeColor, flags);
                top += lineHeight;
            }
        }
    }

    /// <summary>
    /// One-line preview of the newest activity log line. Long lines end in an ellipsis inside the
    /// padding instead of wrapping out of the header row.
    /// </summary>
    internal sealed class TimelinePreviewLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle content = new Rectangle(Padding.Left, Padding.Top,
                Math.Max(1, ClientSize.Width - Padding.Horizontal), Math.Max(1, ClientSize.Height - Padding.Vertical));
            TextFormatFlags flags = HeaderLicenseLabel.GetLineFlags(TextAlign) | TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(e.Graphics, (Text ?? "").Replace("\r", " ").Replace("\n", " "), Font, content, ForeColor, flags);
        }
    }
}
