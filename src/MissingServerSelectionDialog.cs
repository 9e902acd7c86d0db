using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal enum MissingServerSelectionAction
    {
        Cancel,
        StartExistingOnly,
        RegisterSelected
    }

    internal sealed class MissingServerSelectionDialog : Form
    {
    }
}
