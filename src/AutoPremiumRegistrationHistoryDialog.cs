/*
 * Shows one account's automatic premium registrations in a list under a summary line. The
 * constructor builds the layout through RecordDialogLayout and fills the list once. RefreshEntries
 * re-reads the store on each call, rebuilds every row and recomputes the total hours, and the
 * refresh button calls the same method.
 */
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
            TableLayoutPanel root = RecordDialogLayout.CreateRoot(
                this, "계정 " + (accountIndex + 1) + " 프리미엄 자동등록 기록", new Size(900, 560), new Size(680, 420));
            _summaryLabel = RecordDialogLayout.AddHeader(root, "♢  프리미엄 자동등록 기록");
            _list = RecordDialogLayout.CreateList();
            _list.Columns.Add("등록 시각", 150, HorizontalAlignment.Left);
            _list.Columns.Add("시간", 60, HorizontalAlignment.Right);
            _list.Columns.Add("게임", 100, HorizontalAlignment.Left);
            _list.Columns.Add("서버", 150, HorizontalAlignment.Left);
            _list.Columns.Add("물품번호", 150, HorizontalAlignment.Left);
            _list.Columns.Add("제목", 230, HorizontalAlignment.Left);
            root.Controls.Add(_list, 0, 1);

            var closeButton = new Button { Text = "닫기", Size = new Size(100, 34) };
            var refreshButton = new Button { Text = "새로고침", Size = new Size(110, 34) };
            refreshButton.Click += delegate { RefreshEntries(); };
            RecordDialogLayout.AddButtons(this, root, closeButton, refreshButton);

            // This must run after the list and the summary label exist, because RefreshEntries
            // writes to both.
            RefreshEntries();
        }

        internal void RefreshEntries()
        {
            // Rows are rebuilt from scratch on each call, so a refresh never leaves duplicates.
            // The summary takes entries[0] as the latest registration.
            List<AutoPremiumRegistrationHistoryEntry> entries = AutoPremiumRegistrationHistoryStore.GetEntries(_accountIndex);
            int totalHours = 0;
            // BeginUpdate stops redrawing while the rows are added. The finally makes EndUpdate
            // run even if a row throws, so the list is not left frozen.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (AutoPremiumRegistrationHistoryEntry entry in entries)
                {
                    var row = new ListViewItem(entry.RegisteredAt);
                    row.SubItems.Add(entry.Hours + "시간");
                    // A blank game, server or title shows as -, while the product number is shown
                    // exactly as stored.
                    row.SubItems.Add(entry.Game.Length > 0 ? entry.Game : "-");
                    row.SubItems.Add(entry.Server.Length > 0 ? entry.Server : "-");
                    row.SubItems.Add(entry.ProductNumber);
                    row.SubItems.Add(entry.Title.Length > 0 ? entry.Title : "-");
                    // The full title also goes into the tooltip, because the title column is only
                    // 230 px wide.
                    row.ToolTipText = entry.Title;
                    _list.Items.Add(row);
                    // Example: entries of 1, 2 and 1 hours give a total of 4.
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
