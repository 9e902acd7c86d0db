/*
 * Shows a resizable window where the user types item numbers they have checked by hand, keeps them
 * in a review list, and previews an inquiry text for the one selected entry. Adding goes through
 * NonTransactionReviewDraft, which strips the input to digits so short numbers can be rejected,
 * and each selection change rebuilds the preview through the same class. A separate
 * comma-separated excluded-words box is loaded in normalized form and saved per account. It is
 * saved with a message when its button is pressed and silently when the window closes. Nothing is
 * submitted automatically; the only output is text copied to the clipboard.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ItemManiaAutoRelist
{
    internal sealed class NonTransactionReviewDialog : Form
    {
        /// <summary>
        /// Zero-based account index. It selects where excluded words are saved and appears
        /// one-based in the confirmation message.
        /// </summary>
        private readonly int _accountIndex;
        private readonly TextBox _transactionNumberBox;
        private readonly TextBox _excludedWordsBox;
        private readonly ListView _entries;
        private readonly TextBox _draftBox;
        /// <summary>
        /// currentExcludedWords is shown only after passing through NormalizeWords.
        /// </summary>
        internal NonTransactionReviewDialog(int accountIndex, string currentExcludedWords)
        {
            _accountIndex = accountIndex;
            Text = "기타 물품 검토"; UiLayoutHelper.ApplyApplicationIcon(this); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable; MinimumSize = new Size(720, 560); Size = new Size(820, 650);
            Font = new Font("Malgun Gothic", 9.5F, FontStyle.Regular); BackColor = Color.FromArgb(246, 248, 252);
            // Six stacked rows. The guide, entry, excluded-words and button rows have fixed
            // heights, while the list and preview split the remaining height about 48 to 52 as the
            // window is resized.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 6
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 52F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            Controls.Add(root);
            Label guide = new Label
            {
                Dock = DockStyle.Fill, Text = "기타 탭에서 직접 확인한 내 계정 외 물품만 검토 목록에 추가하세요.\r\n고객센터 접수는 자동으로 진행되지 않으며, 문안을 복사한 뒤 사용자가 직접 확인·접수합니다.",
                ForeColor = Color.FromArgb(65, 74, 88), Font = new Font("Malgun Gothic", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            root.Controls.Add(guide, 0, 0);
            TableLayoutPanel entryPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = Padding.Empty
            };
            entryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            entryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            entryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            entryPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            entryPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            root.Controls.Add(entryPanel, 0, 1);
            // The caption takes the first column of the top row, while the number box and add
            // button take the second and third columns of the bottom row.
            entryPanel.Controls.Add(CreateFieldLabel("물품번호"), 0, 0);
            _transactionNumberBox = CreateEntryBox(40);
            // Disabling the IME keeps Korean input composition out of this box, since only digits
            // are kept anyway.
            _transactionNumberBox.ImeMode = ImeMode.Disable;
            entryPanel.Controls.Add(_transactionNumberBox, 1, 1);
            Button addButton = new Button { Dock = DockStyle.Fill, Text = "검토 목록 추가", BackColor = Color.FromArgb(49, 104, 205), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(6, 1, 0, 1) };
            addButton.FlatAppearance.BorderSize = 0;
            entryPanel.Controls.Add(addButton, 2, 1);
            TableLayoutPanel excludePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 3, RowCount = 1
            };
            excludePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            excludePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            excludePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 238F));
            excludePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            excludePanel.Controls.Add(CreateFieldLabel("제외 단어 (,로 구분)"), 0, 0);
            _excludedWordsBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 6, 2), MaxLength = 500 };
            // The box starts with the normalized form of the stored words.
            _excludedWordsBox.Text = AccountOtherListingReviewExcludedWordsStore.NormalizeWords(currentExcludedWords);
            excludePanel.Controls.Add(_excludedWordsBox, 1, 0);
            Label exactOnlyNote = new Label
            {
                Dock = DockStyle.Fill, Text = "물품번호만 입력하는 현재 방식에서는 제목을 판별하지 않습니다.",
                ForeColor = Color.FromArgb(90, 98, 112), Font = new Font("Malgun Gothic", 8.3F), TextAlign = ContentAlignment.MiddleLeft
            };
            excludePanel.Controls.Add(exactOnlyNote, 2, 0);
            root.Controls.Add(excludePanel, 0, 2);
            _entries = new ListView
            {
                Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 6), View = View.Details, FullRowSelect = true,
                GridLines = true, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Single column. Each row's first subitem holds the digit-only number, which the
            // duplicate check and the preview read back.
            _entries.Columns.Add("물품번호", 660, HorizontalAlignment.Left);
            root.Controls.Add(_entries, 0, 3);
            TableLayoutPanel draftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2
            };
            draftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            draftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            draftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label previewTitle = new Label
            {
                Dock = DockStyle.Fill, Text = "문의 문안 미리보기 · 선택한 한 건만 복사할 수 있습니다",
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            draftPanel.Controls.Add(previewTitle, 0, 0);
            _draftBox = new TextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
                ForeColor = Color.FromArgb(48, 58, 74), Margin = Padding.Empty
            };
            draftPanel.Controls.Add(_draftBox, 0, 1);
            root.Controls.Add(draftPanel, 0, 4);
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                Margin = Padding.Empty, Padding = new Padding(0, 6, 0, 0)
            };
            Button closeButton = new Button { Text = "닫기", Size = new Size(96, 32), DialogResult = DialogResult.Cancel };
            Button copyButton = new Button { Text = "선택 문안 복사", Size = new Size(132, 32), BackColor = Color.FromArgb(49, 104, 205), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            copyButton.FlatAppearance.BorderSize = 0;
            Button saveExcludeButton = new Button { Text = "제외 단어 저장", Size = new Size(120, 32), BackColor = Color.FromArgb(45, 132, 111), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            saveExcludeButton.FlatAppearance.BorderSize = 0;
            Button removeButton = new Button { Text = "선택 삭제", Size = new Size(104, 32) };
            // With right-to-left flow, close appears at the right edge and remove at the left.
            buttons.Controls.Add(closeButton); buttons.Controls.Add(saveExcludeButton); buttons.Controls.Add(copyButton); buttons.Controls.Add(removeButton);
            root.Controls.Add(buttons, 0, 5);
            addButton.Click += delegate { AddEntry(); };
            // Only the first selected row is removed, even if several are selected. The preview is
            // then refreshed because the selection has changed.
            removeButton.Click += delegate { if (_entries.SelectedItems.Count > 0) { _entries.Items.Remove(_entries.SelectedItems[0]); UpdateDraft(); } };
            copyButton.Click += delegate { CopySelectedDraft(); };
            saveExcludeButton.Click += delegate { SaveExcludedWords(true); };
            _entries.SelectedIndexChanged += delegate { UpdateDraft(); };
            _excludedWordsBox.TextChanged += delegate { UpdateDraft(); };
            // Closing by any route saves the excluded words without a message. The silent mode
            // also swallows failures, so a failed save never blocks closing.
            FormClosing += delegate { SaveExcludedWords(false); };
            // Enter adds the typed number instead of closing the window. Escape closes it.
            AcceptButton = addButton; CancelButton = closeButton;
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); _transactionNumberBox.Focus(); };
        }
        /// <summary>
        /// Normalizes the words, saves them, then writes the normalized text back into the box.
        /// showConfirmation controls both the success and the error message, so a silent save
        /// reports nothing either way.
        /// </summary>
        private void SaveExcludedWords(bool showConfirmation)
        {
            try
            {
                string normalized = AccountOtherListingReviewExcludedWordsStore.NormalizeWords(_excludedWordsBox.Text);
                AccountOtherListingReviewExcludedWordsStore.SaveWords(_accountIndex, normalized);
                // The ordinal comparison writes back only when normalization changed something,
                // which avoids a needless TextChanged event and preview rebuild.
                if (!string.Equals(_excludedWordsBox.Text, normalized, StringComparison.Ordinal)) { _excludedWordsBox.Text = normalized; }
                if (showConfirmation)
                {
                    MessageBox.Show(this, "계정 " + (_accountIndex + 1).ToString() + "의 제외 단어를 저장했습니다.",
                        "제외 단어 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (showConfirmation)
                {
                    MessageBox.Show(this, "제외 단어를 저장하지 못했습니다.\r\n" + ex.Message,
                        "제외 단어 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        /// <summary>
        /// Shared bold, left-centred caption style for field labels.
        /// </summary>
        private static Label CreateFieldLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill, Text = text, Font = new Font("Malgun Gothic", 8.7F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        private static TextBox CreateEntryBox(int maximumLength)
        {
            return new TextBox
            {
                Dock = DockStyle.Fill, Margin = new Padding(0, 1, 4, 1), MaxLength = maximumLength
            };
        }
        /// <summary>
        /// Reduces the typed text to digits and validates it. It then either selects an existing
        /// matching row or appends a new one.
        /// </summary>
        private void AddEntry()
        {
            string transactionNumber = NonTransactionReviewDraft.NormalizeTransactionNumber(_transactionNumberBox.Text);
            // Fewer than six digits is rejected. E.g. "12-345" keeps 12345, five digits, so it
            // fails, while "no. 123456" becomes 123456 and passes.
            if (transactionNumber.Length < 6)
            {
                MessageBox.Show(this, "직접 확인한 거래번호를 숫자로 입력해 주세요.", "거래번호 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _transactionNumberBox.Focus(); return;
            }
            // Entries are compared as digit strings, so "123-456" and "123456" count as the same
            // entry. A match is selected and scrolled into view rather than added twice, and the
            // input box keeps its text.
            foreach (ListViewItem existing in _entries.Items)
            {
                if (string.Equals(existing.SubItems[0].Text, transactionNumber, StringComparison.Ordinal))
                {
                    existing.Selected = true; existing.Focused = true; _entries.EnsureVisible(existing.Index); UpdateDraft(); return;
                }
            }
            ListViewItem item = new ListViewItem(transactionNumber);
            _entries.Items.Add(item);
            // Selecting the new row raises SelectedIndexChanged, which updates the preview. The
            // box is then cleared and refocused for the next number.
            item.Selected = true; item.Focused = true; item.EnsureVisible();
            _transactionNumberBox.Clear(); _transactionNumberBox.Focus(); UpdateDraft();
        }
        private void UpdateDraft()
        {
            // ListView allows multi-select by default, so zero or several selected rows both show
            // the guidance text instead of a draft.
            if (_entries.SelectedItems.Count != 1) { _draftBox.Text = "검토 목록에서 거래번호 한 건을 선택하면 문의 문안을 확인할 수 있습니다."; return; }
            ListViewItem item = _entries.SelectedItems[0];
            // Seller and title are passed empty, so the draft holds only the number line and the
            // fixed request text.
            _draftBox.Text = NonTransactionReviewDraft.Build(item.SubItems[0].Text, "", "");
        }
        /// <summary>
        /// Copies the text already in the preview box rather than rebuilding it. That text always
        /// belongs to the single selected row.
        /// </summary>
        private void CopySelectedDraft()
        {
            if (_entries.SelectedItems.Count != 1)
            {
                MessageBox.Show(this, "복사할 거래번호 한 건을 먼저 선택해 주세요.",
                    "검토 선택", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Clipboard.SetText raises ExternalException when the clipboard cannot be opened.
                // That case is caught below and reported in a message box.
                Clipboard.SetText(_draftBox.Text ?? "");
                MessageBox.Show(this, "문의 문안을 복사했습니다. 내용을 다시 확인한 뒤 고객센터에 직접 접수해 주세요.", "문안 복사", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (ExternalException)
            {
                MessageBox.Show(this, "클립보드를 사용할 수 없습니다. 잠시 후 다시 시도해 주세요.", "문안 복사", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
