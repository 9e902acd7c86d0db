using System;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal static class LogTextBoxViewport {
}
}
