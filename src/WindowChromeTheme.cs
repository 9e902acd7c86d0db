using System;
using System.Drawing;

namespace ItemManiaAutoRelist {
internal static class WindowChromeTheme {
}
}
