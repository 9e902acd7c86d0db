/*
 * Provides two fixed palettes, Dark and Light, each built once by an object initializer. Because
 * every colour property has a private setter, only these initializers can assign values, and
 * callers can only read the palette they pick. Both palettes fill the same twenty named slots, so
 * code that styles the window can switch themes by changing which instance it reads.
 */
using System.Drawing;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Colours of the main window for one theme. Callers tell dark from light by Background.R
    /// below 40, so the dark background keeps its red channel under that value and the light one
    /// well above it. The app header stays a dark banner in both themes, because the licence label
    /// and header buttons draw light text on it.
    /// </summary>
    internal sealed class MainThemePalette
    {
        /// <summary>
        /// The Dark background has a red channel of 12, which sits under the threshold. Its Header
        /// (24, 32, 45) is only slightly lighter than the background, so the banner keeps
        /// HeaderText (235, 242, 255) readable.
        /// </summary>
        internal static readonly MainThemePalette Dark = new MainThemePalette
        {
            Background = Color.FromArgb(12, 18, 28),
            Header = Color.FromArgb(24, 32, 45),
            HeaderText = Color.FromArgb(235, 242, 255),
            HeaderButton = Color.FromArgb(30, 41, 59),
            HeaderButtonBorder = Color.FromArgb(55, 71, 96),
            Sidebar = Color.FromArgb(17, 24, 36),
            SidebarText = Color.FromArgb(190, 201, 218),
            SidebarSectionText = Color.FromArgb(125, 139, 163),
            CommandBar = Color.FromArgb(28, 38, 54),
            Card = Color.FromArgb(20, 28, 41),
            Input = Color.FromArgb(15, 22, 33),
            LogSurface = Color.FromArgb(11, 16, 25),
            MutedSurface = Color.FromArgb(36, 47, 64),
            Border = Color.FromArgb(40, 52, 72),
            Text = Color.FromArgb(238, 243, 250),
            TextSecondary = Color.FromArgb(142, 155, 176),
            Primary = Color.FromArgb(59, 112, 255),
            Stop = Color.FromArgb(214, 69, 69),
            Premium = Color.FromArgb(149, 105, 232),
            Success = Color.FromArgb(52, 185, 139)
        };

        /// <summary>
        /// The Light background has a red channel of 245, far above the threshold. Header (28, 43,
        /// 68) and HeaderButton (36, 78, 164) stay dark even in this theme, and HeaderText keeps
        /// the same near-white value as Dark. This keeps light banner text readable in both
        /// palettes.
        /// </summary>
        internal static readonly MainThemePalette Light = new MainThemePalette
        {
            Background = Color.FromArgb(245, 247, 251),
            Header = Color.FromArgb(28, 43, 68),
            HeaderText = Color.FromArgb(235, 242, 255),
            HeaderButton = Color.FromArgb(36, 78, 164),
            HeaderButtonBorder = Color.FromArgb(190, 211, 255),
            Sidebar = Color.White,
            SidebarText = Color.FromArgb(48, 58, 74),
            SidebarSectionText = Color.FromArgb(125, 139, 163),
            CommandBar = Color.FromArgb(238, 243, 250),
            Card = Color.White,
            Input = Color.White,
            LogSurface = Color.FromArgb(250, 251, 253),
            MutedSurface = Color.FromArgb(239, 242, 247),
            Border = Color.FromArgb(205, 214, 228),
            Text = Color.FromArgb(33, 41, 54),
            TextSecondary = Color.FromArgb(100, 108, 120),
            Primary = Color.FromArgb(49, 104, 205),
            Stop = Color.FromArgb(200, 55, 55),
            Premium = Color.FromArgb(112, 83, 172),
            Success = Color.FromArgb(28, 126, 96)
        };

        /// <summary>
        /// Keep Background's red channel on its side of the threshold when changing either palette.
        /// For example, setting Dark to (40, 18, 28) would make callers treat it as light.
        /// </summary>
        internal Color Background { get; private set; }
        internal Color Header { get; private set; }
        internal Color HeaderText { get; private set; }
        internal Color HeaderButton { get; private set; }
        internal Color HeaderButtonBorder { get; private set; }
        internal Color Sidebar { get; private set; }
        internal Color SidebarText { get; private set; }
        /// <summary>
        /// SidebarSectionText is the same (125, 139, 163) in both palettes, so section headings
        /// look alike in either theme.
        /// </summary>
        internal Color SidebarSectionText { get; private set; }
        internal Color CommandBar { get; private set; }
        internal Color Card { get; private set; }
        internal Color Input { get; private set; }
        internal Color LogSurface { get; private set; }
        internal Color MutedSurface { get; private set; }
        internal Color Border { get; private set; }
        internal Color Text { get; private set; }
        internal Color TextSecondary { get; private set; }
        /// <summary>
        /// The accent colours Primary, Stop, Premium and Success differ between the two palettes.
        /// In each, Light uses a darker value than Dark; for example, Success is (28, 126, 96)
        /// against (52, 185, 139).
        /// </summary>
        internal Color Primary { get; private set; }
        internal Color Stop { get; private set; }
        internal Color Premium { get; private set; }
        internal Color Success { get; private set; }
    }
}
