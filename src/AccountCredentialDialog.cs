/*
 * Defines the modal forms used to enter saved login details. One dialog edits a single account's
 * ID and password, another picks which of three inquiry-account slots to configure, and a small
 * holder class carries an ID and password pair. The credential dialog closes with OK both for save
 * and for delete, so the caller reads DeleteRequested to tell them apart before reading UserId and
 * Password. The slot dialog reads AccountCredentialStore only to label each slot as configured or
 * not, and reports the choice through SelectedProfileSlot.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Save and delete both close with DialogResult.OK, and DeleteRequested is the only thing that
    /// separates them. A caller that checks only the result would treat a delete as a save.
    /// </summary>
    internal sealed class AccountCredentialDialog : Form
    {
        private readonly TextBox _userIdBox;
        private readonly TextBox _passwordBox;
        internal bool DeleteRequested { get; private set; }
        /// <summary>
        /// The ID is trimmed on read, so surrounding spaces never reach the emptiness check or the
        /// returned value. The password is returned exactly as typed.
        /// </summary>
        internal string UserId { get { return _userIdBox.Text.Trim(); } }
        internal string Password { get { return _passwordBox.Text; } }

        /// <summary>
        /// current may be null when nothing is saved for the account. In that case both boxes start
        /// empty and the delete button stays disabled.
        /// </summary>
        internal AccountCredentialDialog(int accountIndex, AccountCredential current, string profileName = null)
        {
            // Without a profile name the title falls back to a one-based account label, e.g.
            // accountIndex 0 gives 계정 1.
            Text = (string.IsNullOrWhiteSpace(profileName) ? "계정 " + (accountIndex + 1).ToString() : profileName) + " 로그인 정보";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(560, 370); Font = new Font("Malgun Gothic", 10F, FontStyle.Regular);
            BackColor = Color.White;
            Label guideText = new Label { AutoSize = false, Location = new Point(22, 18), Size = new Size(496, 42),
                Text = "아이템매니아 자동 로그인에 사용할 정보를 입력하세요.\r\n로그인 실패 시 보안 확인 화면에서 직접 확인할 수 있습니다.",
                ForeColor = Color.FromArgb(65, 74, 88) };
            Controls.Add(guideText);
            Label idLabel = new Label { AutoSize = true, Location = new Point(22, 76), Text = "아이디", Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold) };
            Controls.Add(idLabel);
            _userIdBox = new TextBox();
            _userIdBox.Location = new Point(22, 100); _userIdBox.Size = new Size(496, 30);
            _userIdBox.MaxLength = 100;
            _userIdBox.Text = current == null ? "" : current.UserId;
            Controls.Add(_userIdBox);
            Label passwordLabel = new Label { AutoSize = true, Location = new Point(22, 144), Text = "비밀번호", Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold) };
            Controls.Add(passwordLabel);
            _passwordBox = new TextBox();
            _passwordBox.Location = new Point(22, 168); _passwordBox.Size = new Size(496, 30);
            _passwordBox.MaxLength = 200;
            _passwordBox.UseSystemPasswordChar = true;
            _passwordBox.Text = current == null ? "" : current.Password;
            Controls.Add(_passwordBox);
            CheckBox showPassword = new CheckBox();
            showPassword.AutoSize = true;
            showPassword.Location = new Point(22, 205);
            showPassword.Text = "비밀번호 표시";
            // Checking the box turns off the masking character so the password shows as plain
            // text, and unchecking masks it again.
            showPassword.CheckedChanged += delegate { _passwordBox.UseSystemPasswordChar = !showPassword.Checked; };
            Controls.Add(showPassword);
            Label securityNote = new Label { AutoSize = false, Location = new Point(22, 232), Size = new Size(496, 36),
                Text = "🔒 현재 PC의 현재 Windows 사용자만 복호화할 수 있게 저장됩니다.",
                ForeColor = Color.FromArgb(25, 116, 82), Font = new Font("Malgun Gothic", 9F, FontStyle.Bold) };
            Controls.Add(securityNote);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(12, 11, 12, 9), BackColor = Color.FromArgb(247, 249, 252) };
            Button deleteButton = new Button();
            deleteButton.Text = "저장 정보 삭제";
            deleteButton.Size = new Size(130, 40);
            deleteButton.Margin = new Padding(4, 0, 4, 0);
            // Deletion is offered only when an existing credential was passed in.
            deleteButton.Enabled = current != null;
            deleteButton.Click += delegate
            {
                // Only a Yes answer marks the deletion. No leaves the dialog open with
                // DeleteRequested still false.
                if (MessageBox.Show(this, "이 계정의 저장된 로그인 정보를 삭제할까요?", "로그인 정보 삭제",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                { DeleteRequested = true; DialogResult = DialogResult.OK; Close(); }
            };
            Button saveButton = new Button();
            saveButton.Text = "로그인 정보 저장";
            saveButton.Size = new Size(150, 40);
            saveButton.Margin = new Padding(4, 0, 4, 0);
            saveButton.BackColor = Color.FromArgb(49, 104, 205); saveButton.ForeColor = Color.White;
            saveButton.FlatStyle = FlatStyle.Flat; saveButton.FlatAppearance.BorderSize = 0;
            saveButton.Click += delegate
            {
                // Because UserId is trimmed, an ID made only of spaces fails this check. A failed
                // check returns early and keeps the dialog open.
                if (UserId.Length == 0 || Password.Length == 0)
                {
                    MessageBox.Show(this, "아이디와 비밀번호를 모두 입력해 주세요.", "로그인 정보 확인",
                        MessageBoxButtons.OK, MessageBoxIcon.Information); return;
                }
                DialogResult = DialogResult.OK; Close();
            };
            Button cancelButton = new Button { Text = "취소", Size = new Size(120, 40), Margin = new Padding(4, 0, 4, 0), DialogResult = DialogResult.Cancel };
            // With right-to-left flow the first control added sits at the right edge, so cancel
            // ends up rightmost and delete leftmost.
            buttons.Controls.Add(cancelButton); buttons.Controls.Add(saveButton); buttons.Controls.Add(deleteButton);
            Controls.Add(buttons); buttons.BringToFront();
            // Enter runs the save handler, including its validation. Escape closes with Cancel.
            AcceptButton = saveButton; CancelButton = cancelButton;
            // Buttons are normalized again once the form is shown. Focus then goes to the ID box
            // with its text selected, so typing replaces it.
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); _userIdBox.Focus(); _userIdBox.SelectAll(); };
            UiLayoutHelper.NormalizeButtons(this);
        }

        /// <summary>
        /// Blanks only the password box. It leaves the ID box and any AccountCredential object
        /// unchanged.
        /// </summary>
        internal void ClearSensitiveText()
        {
            _passwordBox.Text = "";
        }
    }

    internal sealed class PremiumInquiryAccountSelectionDialog : Form
    {
        private readonly ComboBox _accountBox;
        /// <summary>
        /// SelectedIndex is -1 when nothing is selected, and Math.Max turns that into slot 0, so
        /// the result is never negative.
        /// </summary>
        internal int SelectedProfileSlot { get { return Math.Max(0, _accountBox.SelectedIndex); } }
        internal PremiumInquiryAccountSelectionDialog(int activeProfileSlot)
        {
            Text = "검열·접수 계정 로그인 설정";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(500, 220); Font = new Font("Malgun Gothic", 10F, FontStyle.Regular);
            BackColor = Color.White;
            Label guide = new Label { Location = new Point(22, 18), Size = new Size(456, 56),
                Text = "접수 계정별 로그인 정보는 서로 분리해 저장됩니다.\r\n실행 중에는 선택된 프로필의 브라우저 1개만 사용합니다.", TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(65, 74, 88) };
            Controls.Add(guide);
            Label label = new Label { Location = new Point(22, 84), Size = new Size(120, 28), Text = "설정할 접수 계정", Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(label);
            _accountBox = new ComboBox { Location = new Point(150, 82), Size = new Size(328, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            // Three slots are listed in slot order, so the combo index can be used directly as the
            // slot number.
            for (int slot = 0; slot < 3; slot++)
            {
                // Each slot maps to its own credential index, which keeps login details for
                // different inquiry accounts apart.
                bool configured = AccountCredentialStore.Exists(AccountConfig.GetPremiumInquiryCredentialIndex(slot));
                _accountBox.Items.Add("접수 계정 " + (slot + 1).ToString() + (configured ? "  ·  로그인 설정됨" : "  ·  로그인 미설정"));
            }
            // The incoming slot passes through NormalizeSlot before it is used as an item index.
            _accountBox.SelectedIndex = PremiumInquiryProfileRotationStore.NormalizeSlot(activeProfileSlot);
            Controls.Add(_accountBox);
            Button ok = new Button { Text = "선택 계정 설정", Location = new Point(230, 154), Size = new Size(126, 42), BackColor = Color.FromArgb(49, 104, 205), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);
            Button cancel = new Button { Text = "취소", Location = new Point(364, 154), Size = new Size(114, 42), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            UiLayoutHelper.NormalizeButtons(this);
        }
    }

    /// <summary>
    /// Mutable holder for an ID and password. Both start as empty strings rather than null, and
    /// Clear returns them to that state.
    /// </summary>
    internal sealed class AccountCredential
    {
        internal string UserId = "";
        internal string Password = "";
        internal void Clear()
        {
            UserId = "";
            Password = "";
        }
    }
}
