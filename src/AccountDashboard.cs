/*
 * Holds references to an account card's controls and draws the card's progress ring.
 * AccountDashboard only stores controls that other code creates and updates. DashboardProgressRing
 * paints itself. Its Value and CountText setters clamp or normalise the input and repaint only on
 * a real change. Its OnPaint lays out the ring, the percentage and the count text from the current
 * client size on every paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Holds the controls of one account's dashboard card. BuildAccountDashboard and
    /// BuildOperationOverviewPanel create the controls; MainForm keeps this holder so it can
    /// update texts and colours later without searching the control tree. The value labels are
    /// fields because the builders hand them out through out parameters.
    /// </summary>
    internal sealed class AccountDashboard
    {
        public RoundedPanel Root;
        public TableLayoutPanel HeaderLayout;
        public Label HeaderTitle;
        public Button TitleButton;
        public Button PremiumHistoryButton;
        public Button CredentialButton;
        public RoundedLabel StatusBadge;

        public RoundedTableLayoutPanel MetricsCard;
        public Label ConnectionValue;
        public Label RunValue;
        public Label MemoryValue;
        public Label BrowserDataValue;
        public Label PublicIpValue;

        public RoundedTableLayoutPanel ServerCard;
        public ListView ServerList;
        public ImageList ServerRowHeightImages;
        public ServerStatusSummaryControl ServerFooterValue;

        public RoundedTableLayoutPanel ProgressCard;
        public DashboardProgressRing ProgressRing;
        public Label ProgressValue;
        public Label ProgressCount;
        public Label NextRunCardValue;
        public Label PremiumRemainingValue;
        public Label PremiumLastRefreshValue;
        public Label PremiumAutoRenewValue;
        public Button ImmediateRunButton;

        public RoundedTableLayoutPanel AlertCard;
        public AlertCenterListControl AlertCenterValue;
        public bool AlertCenterCollapsed;
        public Timer AlertAnimationTimer;

        public Button StartButton;
        public Button StopButton;
    }

    /// <summary>
    /// The dashboard's completion ring: a track circle, an arc for Value percent (0..100), the
    /// percentage in the middle and CountText under it.
    /// </summary>
    internal sealed class DashboardProgressRing : Control
    {
        private int _value;
        private string _countText = "";

        public DashboardProgressRing()
        {
            // User painting with optimized double buffering avoids flicker. ResizeRedraw repaints
            // the whole control on every resize, so the ring is centred again instead of left
            // partly stale.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            // These are default colours. The colour properties do not invalidate, so a colour
            // changed later shows only at the next repaint.
            TrackColor = Color.FromArgb(226, 232, 240);
            ValueColor = Color.FromArgb(59, 130, 246);
            SecondaryTextColor = Color.FromArgb(142, 155, 176);
        }

        public Color TrackColor { get; set; }

        public Color ValueColor { get; set; }

        public Color SecondaryTextColor { get; set; }

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamped to 0..100, so 150 becomes 100 and -5 becomes 0. An unchanged value skips
                // Invalidate and so avoids a repaint.
                int clamped = Math.Max(0, Math.Min(100, value));
                if (clamped == _value) return;
                _value = clamped;
                Invalidate();
            }
        }

        public string CountText
        {
            get { return _countText; }
            set
            {
                // Null is stored as an empty string, so OnPaint always draws a non-null string,
                // and setting null while the text is empty causes no repaint.
                string text = value ?? "";
                if (string.Equals(text, _countText, StringComparison.Ordinal)) return;
                _countText = text;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int thickness = 8;
            // Subtracting the pen width keeps the stroke, which straddles the ellipse edge, inside
            // the control with 2 px to spare. Example: a 100x80 client gives diameter 70 and ring
            // rectangle (15, 5, 70, 70).
            int diameter = Math.Min(ClientSize.Width, ClientSize.Height) - thickness - 2;
            // A control too small for a ring draws neither the ring nor the text.
            if (diameter <= 0) return;
            Rectangle ring = new Rectangle((ClientSize.Width - diameter) / 2, (ClientSize.Height - diameter) / 2, diameter, diameter);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen track = new Pen(TrackColor, thickness))
            {
                e.Graphics.DrawEllipse(track, ring);
            }
            // At 0 percent only the track is drawn.
            if (_value > 0)
            {
                // The sweep is 3.6 degrees per percent: 25 gives 90 degrees and 100 gives a full
                // circle.
                using (Pen arc = new Pen(ValueColor, thickness))
                {
                    arc.StartCap = LineCap.Round;
                    arc.EndCap = LineCap.Round;
                    // Starts at 12 o'clock and runs clockwise.
                    e.Graphics.DrawArc(arc, ring, -90f, 360f * _value / 100f);
                }
            }
            // Both fonts are created and disposed on every paint from the control's font family,
            // so only the family of Font matters here, not its size.
            using (Font valueFont = new Font(Font.FontFamily, 12f, FontStyle.Bold))
            using (Font countFont = new Font(Font.FontFamily, 7.5f))
            {
                // The percentage sits at the bottom of the upper box and the count at the top of
                // the lower box, meeting just below the centre. For diameter 70 at Y 5, the upper
                // box spans y 5 to 46 and the lower box starts at 44 with height 31.
                Rectangle upper = new Rectangle(ring.X, ring.Y, ring.Width, ring.Height / 2 + 6);
                Rectangle lower = new Rectangle(ring.X, ring.Y + ring.Height / 2 + 4, ring.Width, ring.Height / 2 - 4);
                TextRenderer.DrawText(e.Graphics, _value.ToString() + "%", valueFont, upper, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
                // EndEllipsis shortens a count text wider than the ring instead of letting it
                // spill out.
                TextRenderer.DrawText(e.Graphics, _countText, countFont, lower, SecondaryTextColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
