/*
 * Builds a modal dialog from a start preflight result and records the user's choice in three
 * properties. The constructor does all the work: it copies the missing servers, adds one checklist
 * row per server in the same order, and fills a combo box with the preflight's listings followed
 * by a no-template entry. The two action buttons set SelectionAction, set DialogResult to OK and
 * close the dialog. The cancel path leaves every property at its initial value. Because the
 * checklist rows match _missingServers index for index, the register handler turns checked indices
 * straight back into server objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Cancel is the initial value of SelectionAction. It stays in place when the dialog closes
    /// through the cancel button, Escape or the window's close box.
    /// </summary>
    internal enum MissingServerSelectionAction
    {
        Cancel,
        StartExistingOnly,
        RegisterSelected
    }

    /// <summary>
    /// Shown before a start when official servers have no listing. The user picks the servers to
    /// register and the listing to copy, starts only the existing listings, or cancels. The caller
    /// reads SelectionAction, SelectedServers and SelectedReference after an OK result.
    /// </summary>
    internal sealed class MissingServerSelectionDialog : Form
    {
        /// <summary>
        /// This string is the last combo item. Because it is a string and not a
        /// MarketplaceListingReference, the register handler's "as" cast turns it into a null
        /// SelectedReference.
        /// </summary>
        private const string NoReferenceText = "기준 글 없이 저장된 판매 조건으로 작성";
        private readonly CheckedListBox _serverList;
        private readonly ComboBox _referenceBox;
        /// <summary>
        /// Row i of _serverList shows _missingServers[i]. The register handler relies on this match
        /// to read checked indices.
        /// </summary>
        private readonly List<MarketplaceServerOption> _missingServers;

        internal MissingServerSelectionAction SelectionAction { get; private set; } = MissingServerSelectionAction.Cancel;
        /// <summary>
        /// The checked servers in list order. Empty unless the user chose to register.
        /// </summary>
        internal List<MarketplaceServerOption> SelectedServers { get; private set; } = new List<MarketplaceServerOption>();
        /// <summary>
        /// Null when no listing was chosen as the template, so the saved sale terms are used.
        /// </summary>
        internal MarketplaceListingReference SelectedReference { get; private set; }

        /// <summary>
        /// accountIndex is zero-based and appears only in the title, plus one. catalogServerCount
        /// is used only in the summary text. darkTheme chooses the local colours below and does not
        /// read MainThemePalette.
        /// </summary>
        internal MissingServerSelectionDialog(
            int accountIndex,
            AccountMarketplaceScope scope,
            int catalogServerCount,
            MarketplaceStartPreflightResult preflight,
            bool darkTheme)
        {
            // A null preflight is replaced by a default-constructed result, so the code below
            // never dereferences a null preflight.
            preflight = preflight ?? new MarketplaceStartPreflightResult();
            AccountMarketplaceScope normalizedScope = AccountMarketplaceScopeStore.Normalize(scope);
            // Copying into a new list fixes the order and count the checklist is built from, so
            // later changes to the preflight's own collection cannot shift the indices.
            _missingServers = new List<MarketplaceServerOption>(preflight.MissingServers);

            Text = "계정 " + (accountIndex + 1) + " 미등록 서버 선택";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 560);
            Font = new Font("Malgun Gothic", 9.5F);

            Color backgroundColor = darkTheme ? Color.FromArgb(15, 24, 38) : Color.White;
            Color inputColor = darkTheme ? Color.FromArgb(10, 18, 30) : Color.FromArgb(248, 250, 253);
            Color borderColor = darkTheme ? Color.FromArgb(40, 54, 76) : Color.FromArgb(210, 219, 232);
            Color titleColor = darkTheme ? Color.FromArgb(235, 241, 251) : Color.FromArgb(32, 42, 58);
            Color mutedColor = darkTheme ? Color.FromArgb(150, 164, 186) : Color.FromArgb(91, 105, 126);
            BackColor = backgroundColor;
            ForeColor = titleColor;

            // Six of the seven rows have fixed heights that add up to 260 pixels, and only the
            // server list row is a percent row. With 560 pixels of client height minus 28 of
            // vertical padding, the list gets about 272 pixels.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 16, 20, 12),
                ColumnCount = 1,
                RowCount = 7
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            Controls.Add(layout);

            layout.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "공식 서버 목록에 판매 글이 없는 서버가 있습니다",
                Font = new Font("Malgun Gothic", 12F, FontStyle.Bold),
                ForeColor = titleColor,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);

            // For example: "아이온2 · 기타 · 공식 서버 40개 중 현재 글 35개, 복구 가능 2개, 미등록 3개".
            layout.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = normalizedScope.GameName + " · " + MarketplaceTradeCategory.DisplayName(normalizedScope.TradeCategory)
                    + "\r\n공식 서버 " + catalogServerCount + "개 중 현재 글 " + preflight.CurrentServerCount
                    + "개, 복구 가능 " + preflight.RecoverableServerCount + "개, 미등록 " + _missingServers.Count + "개"
                    + "\r\n새로 등록할 서버를 선택하거나 기존 글만 자동재등록할 수 있습니다.",
                ForeColor = mutedColor,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 1);

            _serverList = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = inputColor,
                ForeColor = titleColor
            };
            // A null server still gets an empty row. This keeps row indices matched to
            // _missingServers, and the register handler skips such rows.
            foreach (MarketplaceServerOption server in _missingServers)
                _serverList.Items.Add(server == null ? "" : server.DisplayName);
            layout.Controls.Add(_serverList, 0, 2);

            var selectionRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 4, 0, 0)
            };
            Button selectAllButton = MakeButton("모두 선택", 110, inputColor, borderColor, titleColor);
            selectAllButton.Click += delegate { SetAllChecked(true); };
            Button clearAllButton = MakeButton("모두 해제", 110, inputColor, borderColor, titleColor);
            clearAllButton.Click += delegate { SetAllChecked(false); };
            selectionRow.Controls.Add(selectAllButton);
            selectionRow.Controls.Add(clearAllButton);
            layout.Controls.Add(selectionRow, 0, 3);

            layout.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "신규 등록에 복사할 기준 글",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                ForeColor = titleColor,
                TextAlign = ContentAlignment.BottomLeft
            }, 0, 4);

            _referenceBox = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = inputColor,
                ForeColor = titleColor,
                Margin = new Padding(0, 6, 0, 6)
            };
            foreach (MarketplaceListingReference reference in preflight.References)
                if (reference != null) _referenceBox.Items.Add(reference);
            // The no-template entry is always added last. With zero references it is item 0, so
            // setting SelectedIndex to 0 is valid in every case.
            _referenceBox.Items.Add(NoReferenceText);
            // The first listing is the default template; with none, the saved sale terms are.
            _referenceBox.SelectedIndex = 0;
            layout.Controls.Add(_referenceBox, 0, 5);

            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 10, 0, 0)
            };
            Button cancelButton = MakeButton("취소", 96, inputColor, borderColor, titleColor);
            // A button with DialogResult set closes the modal form by itself. No handler runs, so
            // SelectionAction stays Cancel and SelectedServers stays empty.
            cancelButton.DialogResult = DialogResult.Cancel;
            Button existingOnlyButton = MakeButton("기존 글만 시작", 136, inputColor, borderColor, titleColor);
            // Starting existing listings only leaves SelectedServers empty and SelectedReference
            // null, so the caller should read just SelectionAction on this path.
            existingOnlyButton.Click += delegate
            {
                SelectionAction = MissingServerSelectionAction.StartExistingOnly;
                DialogResult = DialogResult.OK;
                Close();
            };
            // The register button uses a fixed blue with white text in both themes. It does not
            // take the theme's input and border colours.
            Button registerButton = MakeButton("선택 서버 등록", 146, Color.FromArgb(59, 112, 255), Color.FromArgb(59, 112, 255), Color.White);
            registerButton.Click += delegate
            {
                var selected = new List<MarketplaceServerOption>();
                // CheckedIndices lists checked rows in ascending order, so SelectedServers follows
                // list order. If the only checked rows are empty ones for null servers, the result
                // is empty and the message below is shown.
                foreach (int index in _serverList.CheckedIndices)
                    if (_missingServers[index] != null) selected.Add(_missingServers[index]);
                // Nothing checked keeps the dialog open.
                if (selected.Count == 0)
                {
                    MessageBox.Show(this, "새로 등록할 서버를 하나 이상 선택해 주세요.", "서버 선택", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                SelectedServers = selected;
                // SelectedItem is either a listing reference or the NoReferenceText string. The
                // "as" cast gives null for the string.
                SelectedReference = _referenceBox.SelectedItem as MarketplaceListingReference;
                SelectionAction = MissingServerSelectionAction.RegisterSelected;
                DialogResult = DialogResult.OK;
                Close();
            };
            // With RightToLeft flow, the first control added sits at the right edge. Cancel
            // therefore ends up rightmost and the register button leftmost.
            buttonRow.Controls.Add(cancelButton);
            buttonRow.Controls.Add(existingOnlyButton);
            buttonRow.Controls.Add(registerButton);
            layout.Controls.Add(buttonRow, 0, 6);

            // Setting CancelButton makes the Escape key press the cancel button.
            CancelButton = cancelButton;
            // NormalizeButtons runs only once the form is first shown, after every button has been
            // added to the layout.
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); };
        }

        /// <summary>
        /// Checks or clears every row, including empty rows for null servers. Those rows are later
        /// ignored by the register handler.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            for (int index = 0; index < _serverList.Items.Count; index++)
                _serverList.SetItemChecked(index, value);
        }

        /// <summary>
        /// Every dialog button shares a height of 34, a left margin of 6 that spaces them in their
        /// row, and a corner radius of 7. Only the width and the three colours vary.
        /// </summary>
        private static Button MakeButton(string text, int width, Color background, Color border, Color foreground)
        {
            return new RoundedActionButton
            {
                Size = new Size(width, 34),
                Margin = new Padding(6, 0, 0, 0),
                Text = text,
                BackColor = background,
                ForeColor = foreground,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                CornerRadius = 7,
                FlatAppearance = { BorderColor = border, BorderSize = 1 }
            };
        }
    }
}
