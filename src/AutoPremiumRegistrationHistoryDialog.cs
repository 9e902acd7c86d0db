using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// One account's automatic premium registrations, newest first. The main window keeps at most
    /// one open per account and calls RefreshEntries when it brings an open one back.
    /// </summary>
    internal sealed class AutoPremiumRegistrationHistoryDialog : Form
    {
        private readonly int _accountIndex;
        private readonly BufferedListView _list;
        private readonly Label _summaryLabel;

        internal AutoPremiumRegistrationHistoryDialog(int accountIndex)
        {
            _accountIndex = accountIndex;
            Text = "계정 " + (accountIndex + 1) + " 프리미엄 자동등록 기록";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = false;
            MinimumSize = new Size(680, 420);
            Size = new Size(900, 560);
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
                Text = "♢  프리미엄 자동등록 기록",
                Font = new Font("Malgun Gothic", 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(53, 79, 144)
            });
            _summaryLabel = new Label
            {
                AutoSize = false,
                Location = new Point(2, 28),
                Size = new Size(820, 20),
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
            _list.Columns.Add("등록 시각", 150, HorizontalAlignment.Left);
            _list.Columns.Add("시간", 60, HorizontalAlignment.Right);
            _list.Columns.Add("게임", 100, HorizontalAlignment.Left);
            _list.Columns.Add("서버", 150, HorizontalAlignment.Left);
            _list.Columns.Add("물품번호", 150, HorizontalAlignment.Left);
            _list.Columns.Add("제목", 230, HorizontalAlignment.Left);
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
            var refreshButton = new Button { Text = "새로고침", Size = new Size(110, 34) };
            refreshButton.Click += delegate { RefreshEntries(); };
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(refreshButton);
            root.Controls.Add(buttons, 0, 2);
            CancelButton = closeButton;

            RefreshEntries();
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); };
        }

        internal void RefreshEntries()
        {
            List<AutoPremiumRegistrationHistoryEntry> entries = AutoPremiumRegistrationHistoryStore.GetEntries(_accountIndex);
            int totalHours = 0;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (AutoPremiumRegistrationHistoryEntry entry in entries)
                {
                    var row = new ListViewItem(entry.RegisteredAt);
                    row.SubItems.Add(entry.Hours + "시간");
                    row.SubItems.Add(entry.Game.Length > 0 ? entry.Game : "-");
                    row.SubItems.Add(entry.Server.Length > 0 ? entry.Server : "-");
                    row.SubItems.Add(entry.ProductNumber);
                    row.SubItems.Add(entry.Title.Length > 0 ? entry.Title : "-");
                    row.ToolTipText = entry.Title;
                    _list.Items.Add(row);
                    totalHours += entry.Hours;
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            // For example: "자동등록 12건 · 결제 시간 합계 15시간 · 최근 2026-07-29 10:00:00".
            _summaryLabel.Text = entries.Count == 0
                ? "아직 자동으로 등록한 프리미엄이 없습니다."
                : "자동등록 " + entries.Count + "건 · 결제 시간 합계 " + totalHours + "시간 · 최근 " + entries[0].RegisteredAt;
        }
    }
}
