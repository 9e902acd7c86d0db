using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class CustomerInquiryReceiptDialog : Form
    {
    }
}
