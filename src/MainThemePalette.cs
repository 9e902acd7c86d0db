using System.Drawing;

namespace ItemManiaAutoRelist {
internal sealed class MainThemePalette {
}
}
