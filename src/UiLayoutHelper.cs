using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Shared finishing passes for dialogs: the program icon, buttons big enough for their text in
    /// the final font, and rounded buttons.
    /// </summary>
    internal static class UiLayoutHelper
    {
        private static Icon _applicationIcon;
        private static bool _applicationIconLoaded;
        // Buttons that already follow their size with a rounded region, so a second pass over the
        // same controls adds no second set of handlers.
        private static readonly ConditionalWeakTable<Button, object> RoundedButtons = new ConditionalWeakTable<Button, object>();

        /// <summary>
        /// Gives the form the icon of the running executable. The icon is read once; when it cannot
        /// be read the form keeps its default icon.
        /// </summary>
        internal static void ApplyApplicationIcon(Form form)
        {
            if (form == null) return;
            if (!_applicationIconLoaded)
            {
                _applicationIconLoaded = true;
                try
                {
                    _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
                catch
                {
                }
            }
            if (_applicationIcon != null) form.Icon = _applicationIcon;
        }

        /// <summary>
        /// Grows every button under root that is too small for its text in its current font. Docked,
        /// auto-sized and ellipsis buttons are left alone, as is a side that is stretched by its
        /// anchors. A button anchored only to the right (or bottom) grows leftward (or upward), so
        /// its anchored edge stays put.
        /// </summary>
        internal static void NormalizeButtons(Control root)
        {
            if (root == null || root.IsDisposed) return;
            foreach (Control child in root.Controls)
            {
                Button button = child as Button;
                if (button != null && !button.AutoSize && button.Dock == DockStyle.None && !string.IsNullOrEmpty(button.Text))
                {
                    Size text = TextRenderer.MeasureText(button.Text, button.Font);
                    int imageWidth = button.Image == null ? 0 : button.Image.Width + 6;
                    int neededWidth = text.Width + imageWidth + button.Padding.Horizontal + 16;
                    int neededHeight = text.Height + button.Padding.Vertical + 10;
                    AnchorStyles anchor = button.Anchor;
                    bool stretchedX = (anchor & AnchorStyles.Left) != 0 && (anchor & AnchorStyles.Right) != 0;
                    bool stretchedY = (anchor & AnchorStyles.Top) != 0 && (anchor & AnchorStyles.Bottom) != 0;
                    if (!button.AutoEllipsis && !stretchedX && button.Width < neededWidth)
                    {
                        if ((anchor & AnchorStyles.Right) != 0) button.Left -= neededWidth - button.Width;
                        button.Width = neededWidth;
                    }
                    if (!stretchedY && button.Height < neededHeight)
                    {
                        if ((anchor & AnchorStyles.Bottom) != 0) button.Top -= neededHeight - button.Height;
                        button.Height = neededHeight;
                    }
                }
                NormalizeButtons(child);
            }
        }

        /// <summary>
        /// Clips every plain button under root to a rounded rectangle of the given radius, rebuilt
        /// on each resize, and redraws a flat border along the rounded edge. RoundedActionButton
        /// and the sidebar buttons round themselves and are skipped.
        /// </summary>
        internal static void ApplyRoundedButtonCards(Control root, int radius)
        {
            if (root == null || root.IsDisposed) return;
            foreach (Control child in root.Controls)
            {
                Button button = child as Button;
                object marker;
                if (button != null && !(button is RoundedActionButton) && !(button is SidebarAccountButton)
                    && !RoundedButtons.TryGetValue(button, out marker))
                {
                    RoundedButtons.Add(button, radius);
                    button.Resize += delegate { UpdateRoundedRegion(button, radius); };
                    button.Paint += (sender, e) => DrawRoundedFlatBorder(button, e.Graphics, radius);
                    UpdateRoundedRegion(button, radius);
                }
                ApplyRoundedButtonCards(child, radius);
            }
        }

        /// <summary>
        /// Draws the flat border of a rounded button, which its region would otherwise cut at the
        /// corners. An empty border colour is drawn in the text colour, as a flat button does.
        /// </summary>
        internal static void DrawRoundedFlatBorder(Button button, Graphics graphics, int radius)
        {
            if (button.FlatStyle != FlatStyle.Flat || button.FlatAppearance.BorderSize <= 0
                || button.ClientSize.Width <= 2 || button.ClientSize.Height <= 2)
                return;
            Color borderColor = button.FlatAppearance.BorderColor.IsEmpty ? button.ForeColor : button.FlatAppearance.BorderColor;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedControlGeometry.CreatePath(
                new Rectangle(0, 0, button.ClientSize.Width - 1, button.ClientSize.Height - 1), radius))
            using (var pen = new Pen(borderColor, button.FlatAppearance.BorderSize))
            {
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The new region is assigned before the old one is disposed, so the button never holds a
        /// disposed region. A zero-sized button keeps its region.
        /// </summary>
        internal static void UpdateRoundedRegion(Control control, int radius)
        {
            if (control.IsDisposed || control.ClientSize.Width <= 0 || control.ClientSize.Height <= 0) return;
            using (GraphicsPath path = RoundedControlGeometry.CreatePath(
                new Rectangle(0, 0, control.ClientSize.Width, control.ClientSize.Height), radius))
            {
                Region oldRegion = control.Region;
                control.Region = new Region(path);
                oldRegion?.Dispose();
            }
        }
    }
}
