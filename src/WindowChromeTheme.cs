using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Colours a window's title bar through DWM: dark or light mode, then caption, caption text
    /// and border colours. Windows versions without an attribute ignore it, and systems without
    /// dwmapi (Mono on Linux) get nothing at all.
    /// </summary>
    internal static class WindowChromeTheme
    {
        private const int DwmUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmBorderColor = 34;
        private const int DwmCaptionColor = 35;
        private const int DwmTextColor = 36;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        internal static void Apply(IntPtr handle, bool darkTheme, Color caption, Color text, Color border)
        {
            if (handle == IntPtr.Zero || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try
            {
                int dark = darkTheme ? 1 : 0;
                // Builds before Windows 10 20H1 know the dark-mode switch only under attribute 19.
                if (SetAttribute(handle, DwmUseImmersiveDarkMode, dark) != 0)
                    SetAttribute(handle, DwmUseImmersiveDarkModeBefore20H1, dark);
                // Caption, text and border colours exist from Windows 11; older systems refuse them.
                SetAttribute(handle, DwmCaptionColor, ToColorRef(caption));
                SetAttribute(handle, DwmTextColor, ToColorRef(text));
                SetAttribute(handle, DwmBorderColor, ToColorRef(border));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        private static int SetAttribute(IntPtr handle, int attribute, int value)
        {
            return DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int));
        }

        /// <summary>
        /// COLORREF is 0x00BBGGRR.
        /// </summary>
        private static int ToColorRef(Color color)
        {
            return color.R | (color.G << 8) | (color.B << 16);
        }
    }
}
