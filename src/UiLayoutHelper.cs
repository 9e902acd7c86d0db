using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal static class UiLayoutHelper {
}
}
