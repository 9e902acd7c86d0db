/*
 * Shows the recorded customer-centre inquiry receipts in a four-column list under a summary
 * header. The constructor builds the layout and loads the entries once. It then starts a
 * three-second timer that compares the store's change token with the token saved by the last load,
 * and reloads only when they differ. LoadEntries saves that token, refills the list and rewrites
 * the summary, and the timer is stopped and disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Lists the customer-centre inquiries submitted from the premium inspection, newest first.
    /// The list reloads whenever the receipt file changes while the window is open.
    /// </summary>
    internal sealed class CustomerInquiryReceiptDialog : Form
    {
        private readonly BufferedListView _list;
        private readonly Label _summaryLabel;
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Store change token captured by the last LoadEntries; the timer compares the store's
        /// current token against it.
        /// </summary>
        private string _renderedChangeToken;

        internal CustomerInquiryReceiptDialog()
        {
            TableLayoutPanel root = RecordDialogLayout.CreateRoot(
                this, "고객센터 접수 기록", new Size(820, 560), new Size(640, 420));
            _summaryLabel = RecordDialogLayout.AddHeader(root, "고객센터 접수 기록");
            _list = RecordDialogLayout.CreateList();
            _list.Columns.Add("접수 시각", 160, HorizontalAlignment.Left);
            _list.Columns.Add("접수 계정", 140, HorizontalAlignment.Left);
            _list.Columns.Add("물품 수", 70, HorizontalAlignment.Right);
            _list.Columns.Add("물품번호", 400, HorizontalAlignment.Left);
            root.Controls.Add(_list, 0, 1);

            RecordDialogLayout.AddButtons(this, root, new Button { Text = "닫기", Size = new Size(100, 34) });

            // Runs before the timer exists, so _renderedChangeToken is already set and the first
            // tick reloads only if the file changed in the meantime.
            LoadEntries();
            // Another window may record a receipt while this one is open. The file's change token
            // is compared first so an unchanged file is not re-read.
            _refreshTimer = new Timer { Interval = 3000 };
            _refreshTimer.Tick += delegate
            {
                if (!string.Equals(CustomerInquiryReceiptStore.GetChangeToken(), _renderedChangeToken, StringComparison.Ordinal))
                    LoadEntries();
            };
            _refreshTimer.Start();
            // Stopping and disposing on close keeps ticks from reloading a list on a form that is
            // already closed.
            FormClosed += delegate { _refreshTimer.Stop(); _refreshTimer.Dispose(); };
        }

        private void LoadEntries()
        {
            // The token is read before the entries, so a write landing between the two reads
            // leaves a stale token and the next tick reloads again instead of missing it.
            _renderedChangeToken = CustomerInquiryReceiptStore.GetChangeToken();
            List<CustomerInquiryReceipt> entries = CustomerInquiryReceiptStore.GetEntries();
            int productTotal = 0;
            // BeginUpdate/EndUpdate suspend redrawing while the rows are rebuilt; the finally
            // makes sure redrawing resumes even if building a row throws.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (CustomerInquiryReceipt entry in entries)
                {
                    // Two numbers "A" and "B" give "A, B"; an empty list shows "-" in the column
                    // but leaves the tooltip empty.
                    string numbers = string.Join(", ", entry.ProductNumbers.ToArray());
                    var row = new ListViewItem(entry.SubmittedAt);
                    row.SubItems.Add(entry.AccountId.Length > 0 ? entry.AccountId : "-");
                    row.SubItems.Add(entry.ProductNumberCount.ToString());
                    row.SubItems.Add(numbers.Length > 0 ? numbers : "-");
                    row.ToolTipText = numbers;
                    _list.Items.Add(row);
                    // The total adds each entry's ProductNumberCount, not the number of items in
                    // the joined text.
                    productTotal += entry.ProductNumberCount;
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            // The summary labels entries[0] as the latest receipt, so it relies on GetEntries
            // returning newest first.
            _summaryLabel.Text = entries.Count == 0
                ? "아직 접수한 기록이 없습니다."
                : "접수 " + entries.Count + "건 · 물품 " + productTotal + "개 · 최근 접수 " + entries[0].SubmittedAt;
        }
    }
}
