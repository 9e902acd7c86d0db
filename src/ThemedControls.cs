using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal sealed class StableComboBox : ComboBox {
}

internal sealed class ToggleSwitchControl : Control {
}

internal sealed class ThemedTextBox : TextBox {
}

internal sealed class BufferedListView : ListView {
}

internal class RoundedActionButton : Button {
}

internal sealed class SidebarAccountButton : Button {
}

internal sealed class HeaderLicenseLabel : Label {
}

internal sealed class TimelinePreviewLabel : Label {
}
}
