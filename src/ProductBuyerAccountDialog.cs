/*
 * Shows a modal form where an operator enters a buyer's login email, temporary password, display
 * name, plan, and device and account limits, and returns them as a validated
 * ProductBuyerAccountRequest. The constructor builds an eleven-row table and wires the plan list
 * to a live expiration preview. Pressing create or Enter runs CompleteRequest, which copies the
 * inputs into a request and validates it. On success it publishes the request, clears the password
 * box and closes with OK; on ProductAuthException it stays open and shows the error in red.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductBuyerAccountDialog : Form
    {
        private readonly TextBox _emailBox;
        private readonly TextBox _passwordBox;
        private readonly TextBox _displayNameBox;
        private readonly ComboBox _planBox;
        private readonly Label _expiresAtPreviewLabel;
        private readonly NumericUpDown _maximumDevicesBox;
        private readonly NumericUpDown _maximumAccountsBox;
        private readonly Label _statusLabel;

        /// <summary>
        /// Set only after Validate succeeds, so it stays null after cancel or a failed attempt;
        /// callers should read it only when the dialog returned OK.
        /// </summary>
        internal ProductBuyerAccountRequest Request { get; private set; }

        internal ProductBuyerAccountDialog()
        {
            Text = "구매자 프로그램 계정 생성";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(610, 562);
            Font = new Font("Malgun Gothic", 10F);
            BackColor = Color.White;

            // Row indices used below must match the styles added here: 0 title, 1 description, 2–8
            // fields, 9 status, 10 buttons.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26, 20, 26, 18), ColumnCount = 2, RowCount = 11 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            // Fixed rows total 46+52+7×42+60 = 452 px; the 562 px client height minus 38 px
            // vertical padding leaves 524, so the last, percent-sized button row gets about 72 px.
            for (int rowIndex = 2; rowIndex <= 8; rowIndex++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(layout);

            Label title = new Label { Dock = DockStyle.Fill, Text = "구매자 계정과 이용권 생성", Font = new Font("Malgun Gothic", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(49, 104, 205), TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(title, 0, 0);
            layout.SetColumnSpan(title, 2);

            Label description = new Label { Dock = DockStyle.Fill, Text = "Firebase Authentication 계정과 Firestore 이용권을 함께 생성합니다.\r\n임시 비밀번호는 6자 이상으로 입력해 구매자에게 전달하세요.", ForeColor = Color.FromArgb(70, 78, 92), TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(description, 0, 1);
            layout.SetColumnSpan(description, 2);

            _emailBox = AddTextField(layout, 2, "로그인 이메일");
            _emailBox.MaxLength = 254;
            _passwordBox = AddTextField(layout, 3, "임시 비밀번호");
            _passwordBox.MaxLength = 128;
            _passwordBox.UseSystemPasswordChar = true;
            _displayNameBox = AddTextField(layout, 4, "구매자 표시 이름");
            _displayNameBox.MaxLength = 100;

            AddFieldLabel(layout, 5, "이용권 종류");
            _planBox = new ComboBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(4, 6, 4, 4)
            };
            // Plan names come from the request type, so the list and the values Validate accepts
            // share one source.
            _planBox.Items.AddRange(ProductBuyerAccountRequest.GetAllowedPlanNames());
            // Index 3 requires at least four plan names, otherwise this throws. The handler is
            // attached only afterwards because the preview label does not exist yet, and an
            // earlier subscription would fire against a null field.
            _planBox.SelectedIndex = 3;
            _planBox.SelectedIndexChanged += delegate { UpdateExpirationPreview(); };
            layout.Controls.Add(_planBox, 1, 5);

            AddFieldLabel(layout, 6, "만료 예정");
            _expiresAtPreviewLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(49, 104, 205),
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 0, 4, 0)
            };
            layout.Controls.Add(_expiresAtPreviewLabel, 1, 6);
            // Called explicitly because setting the initial index raised no event for the preview.
            UpdateExpirationPreview();

            AddFieldLabel(layout, 7, "허용 PC 수");
            // DecimalPlaces stays at its default of zero, so the value is always a whole number
            // from 1 to 100 and decimal.ToInt32 converts it exactly.
            _maximumDevicesBox = new NumericUpDown
            {
                Anchor = AnchorStyles.Left,
                Minimum = 1,
                Maximum = 100,
                Value = 1,
                Width = 120,
                TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(4, 6, 4, 4)
            };
            layout.Controls.Add(_maximumDevicesBox, 1, 7);

            AddFieldLabel(layout, 8, "사용 가능 계정 수");
            _maximumAccountsBox = new NumericUpDown
            {
                Anchor = AnchorStyles.Left,
                Minimum = 1,
                Maximum = 30,
                Value = 1,
                Width = 120,
                TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(4, 6, 4, 4)
            };
            layout.Controls.Add(_maximumAccountsBox, 1, 8);

            _statusLabel = new Label { Dock = DockStyle.Fill, Text = "입력한 계정은 즉시 활성 상태로 생성되며, PC 등록 목록은 비어 있는 상태로 시작합니다.", ForeColor = Color.FromArgb(75, 84, 98), TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(_statusLabel, 0, 9);
            layout.SetColumnSpan(_statusLabel, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            // A button with a DialogResult closes the form by itself, so cancel needs no handler.
            Button cancel = new Button { Text = "취소", Size = new Size(108, 38), DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
            // Create has no DialogResult, so the form closes only when CompleteRequest passes
            // validation.
            Button create = new Button { Text = "계정 생성", Size = new Size(122, 38), BackColor = Color.FromArgb(49, 104, 205), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = Padding.Empty };
            create.FlatAppearance.BorderSize = 0;
            create.Click += delegate { CompleteRequest(); };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(create);
            layout.Controls.Add(buttons, 0, 10);
            layout.SetColumnSpan(buttons, 2);

            // Enter anywhere in the form clicks create and so goes through the same validation
            // path.
            AcceptButton = create;
            CancelButton = cancel;
            Shown += delegate
            {
                // Runs once the form is displayed, after the layout has sized its controls.
                UiLayoutHelper.NormalizeButtons(this);
                _emailBox.Focus();
            };
        }

        /// <summary>
        /// Adds the caption in column 0 and a stretching text box in column 1 of the given row, and
        /// returns the box so the caller can set its limits.
        /// </summary>
        private static TextBox AddTextField(TableLayoutPanel layout, int row, string labelText)
        {
            AddFieldLabel(layout, row, labelText);
            TextBox box = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(4, 6, 4, 4) };
            layout.Controls.Add(box, 1, row);
            return box;
        }

        private static void AddFieldLabel(TableLayoutPanel layout, int row, string text)
        {
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = text, Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(58, 66, 80), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 8, 0) }, 0, row);
        }

        private void UpdateExpirationPreview()
        {
            int durationDays;
            // Looks up the day count for the selected plan name; an unknown name shows a dash
            // instead of a date.
            if (ProductBuyerAccountRequest.TryGetPlanDurationDays(Convert.ToString(_planBox.SelectedItem, CultureInfo.InvariantCulture) ?? "", out durationDays))
                _expiresAtPreviewLabel.Text = DateTime.Now.AddDays(durationDays).ToString("yyyy-MM-dd HH:mm") + "까지";
            else
                _expiresAtPreviewLabel.Text = "-";
        }

        private void CompleteRequest()
        {
            // The request takes the raw box text; any trimming or format checks are left to
            // Validate.
            ProductBuyerAccountRequest request = new ProductBuyerAccountRequest
            {
                Email = _emailBox.Text,
                Password = _passwordBox.Text,
                DisplayName = _displayNameBox.Text,
                Plan = Convert.ToString(_planBox.SelectedItem, CultureInfo.InvariantCulture) ?? "",
                MaximumDevices = decimal.ToInt32(_maximumDevicesBox.Value),
                MaximumAccounts = decimal.ToInt32(_maximumAccountsBox.Value)
            };

            try
            {
                request.Validate();
                Request = request;
                // The password now lives only in Request, which the caller owns.
                _passwordBox.Clear();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ProductAuthException exception)
            {
                // The rejected request is cleared before it is discarded. The password box keeps
                // its text so the operator can correct the other fields without retyping it.
                request.ClearSensitive();
                // The status label reuses the row that shows the initial notice, so an error
                // replaces that text until the dialog closes.
                _statusLabel.Text = exception.Message;
                _statusLabel.ForeColor = Color.FromArgb(190, 54, 54);
            }
        }
    }
}
