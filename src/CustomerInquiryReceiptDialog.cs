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
        private string _renderedChangeToken;

        internal CustomerInquiryReceiptDialog()
        {
            Text = "고객센터 접수 기록";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = false;
            MinimumSize = new Size(640, 420);
            Size = new Size(820, 560);
            Font = new Font("Malgun Gothic", 9.5F);
            BackColor = Color.FromArgb(246, 248, 252);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 1,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(0, 0),
                Text = "고객센터 접수 기록",
                Font = new Font("Malgun Gothic", 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(53, 79, 144)
            });
            _summaryLabel = new Label
            {
                AutoSize = false,
                Location = new Point(2, 28),
                Size = new Size(740, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(80, 91, 110),
                AutoEllipsis = true
            };
            header.Controls.Add(_summaryLabel);
            root.Controls.Add(header, 0, 0);

            _list = new BufferedListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                ShowItemToolTips = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Margin = new Padding(0, 0, 0, 6)
            };
            _list.Columns.Add("접수 시각", 160, HorizontalAlignment.Left);
            _list.Columns.Add("접수 계정", 140, HorizontalAlignment.Left);
            _list.Columns.Add("물품 수", 70, HorizontalAlignment.Right);
            _list.Columns.Add("물품번호", 400, HorizontalAlignment.Left);
            root.Controls.Add(_list, 0, 1);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 6, 0, 0)
            };
            var closeButton = new Button { Text = "닫기", Size = new Size(100, 34) };
            closeButton.Click += delegate { Close(); };
            buttons.Controls.Add(closeButton);
            root.Controls.Add(buttons, 0, 2);
            CancelButton = closeButton;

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
            FormClosed += delegate { _refreshTimer.Stop(); _refreshTimer.Dispose(); };
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); };
        }

        private void LoadEntries()
        {
            _renderedChangeToken = CustomerInquiryReceiptStore.GetChangeToken();
            List<CustomerInquiryReceipt> entries = CustomerInquiryReceiptStore.GetEntries();
            int productTotal = 0;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (CustomerInquiryReceipt entry in entries)
                {
                    string numbers = string.Join(", ", entry.ProductNumbers.ToArray());
                    var row = new ListViewItem(entry.SubmittedAt);
                    row.SubItems.Add(entry.AccountId.Length > 0 ? entry.AccountId : "-");
                    row.SubItems.Add(entry.ProductNumberCount.ToString());
                    row.SubItems.Add(numbers.Length > 0 ? numbers : "-");
                    row.ToolTipText = numbers;
                    _list.Items.Add(row);
                    productTotal += entry.ProductNumberCount;
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            _summaryLabel.Text = entries.Count == 0
                ? "아직 접수한 기록이 없습니다."
                : "접수 " + entries.Count + "건 · 물품 " + productTotal + "개 · 최근 접수 " + entries[0].SubmittedAt;
        }
    }
}
