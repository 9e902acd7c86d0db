/*
 * Collects a replacement for the temporary password used at first login. The constructor builds
 * fixed-position controls. The OK button, or Enter through AcceptButton, runs CompleteChange,
 * which checks in order the length, the match with the confirmation and the difference from the
 * temporary password, and puts the first failure in the status label. On success the password is
 * held in _newPassword and the dialog closes with OK, so the caller should read it once through
 * TakeNewPassword. Closing the form by any path wipes the temporary password and both boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductInitialPasswordChangeDialog : Form
    {
        private string _currentPassword;
        private readonly TextBox _newPasswordBox;
        private readonly TextBox _confirmPasswordBox;
        private readonly Label _statusLabel;
        private string _newPassword = "";
        internal ProductInitialPasswordChangeDialog(string email, string currentPassword)
        {
            // A null temporary password becomes empty, and an empty one turns off the "must differ
            // from temporary" check in CompleteChange.
            _currentPassword = currentPassword ?? "";
            Text = "최초 로그인 · 새 비밀번호 설정"; UiLayoutHelper.ApplyApplicationIcon(this); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(520, 352); Font = new Font("Malgun Gothic", 10F); BackColor = Color.White;
            Label title = new Label { Location = new Point(28, 20), Size = new Size(464, 38), Text = "새 비밀번호를 설정해 주세요", Font = new Font("Malgun Gothic", 17F, FontStyle.Bold), ForeColor = Color.FromArgb(49,104,205), TextAlign = ContentAlignment.MiddleLeft }; Controls.Add(title);
            Label notice = new Label { Location = new Point(30,64), Size = new Size(460,50), Text = "임시 비밀번호는 최초 로그인에만 사용됩니다.\r\n새 비밀번호 설정을 완료해야 프로그램을 사용할 수 있습니다.", ForeColor = Color.FromArgb(70,78,92) }; Controls.Add(notice);
            // A null or whitespace-only email shows the placeholder text; otherwise the trimmed
            // address is shown.
            Label account = new Label { Location = new Point(30,116), Size=new Size(460,24), Text="로그인 계정: "+((email??"").Trim().Length>0?email.Trim():"(이메일 확인 중)"), ForeColor = Color.FromArgb(93,101,115), AutoEllipsis=true }; Controls.Add(account);
            Controls.Add(new Label { Location=new Point(30,151),Size=new Size(116,28),Text="새 비밀번호",Font=new Font("Malgun Gothic",9.5F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft });
            _newPasswordBox = new TextBox { Location=new Point(154,149),Size=new Size(336,30),MaxLength=128,UseSystemPasswordChar=true }; Controls.Add(_newPasswordBox);
            Controls.Add(new Label { Location=new Point(30,195),Size=new Size(116,28),Text="비밀번호 확인",Font=new Font("Malgun Gothic",9.5F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft });
            _confirmPasswordBox = new TextBox { Location=new Point(154,193),Size=new Size(336,30),MaxLength=128,UseSystemPasswordChar=true }; Controls.Add(_confirmPasswordBox);
            _statusLabel=new Label{Location=new Point(30,233),Size=new Size(460,42),Text="6자 이상 입력하고 같은 비밀번호를 한 번 더 입력해 주세요.",ForeColor=Color.FromArgb(65,74,88),TextAlign=ContentAlignment.MiddleLeft}; Controls.Add(_statusLabel);
            // The OK button has no DialogResult, so clicking it never closes the dialog by itself;
            // only a passing CompleteChange sets OK and closes.
            Button ok=new Button{Location=new Point(264,292),Size=new Size(116,38),Text="변경 완료",BackColor=Color.FromArgb(49,104,205),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; ok.FlatAppearance.BorderSize=0; ok.Click+=delegate{CompleteChange();}; Controls.Add(ok);
            // Cancel closes without validation, so _newPassword stays "" and TakeNewPassword
            // returns an empty string.
            Button cancel=new Button{Location=new Point(386,292),Size=new Size(104,38),Text="취소",DialogResult=DialogResult.Cancel}; Controls.Add(cancel);
            AcceptButton=ok; CancelButton=cancel;
            // Focus is set in Shown, after the form is visible, so the caret lands in the
            // new-password box.
            Shown+=delegate { UiLayoutHelper.NormalizeButtons(this); _newPasswordBox.Focus(); };
            // FormClosed runs for OK, Cancel and the title-bar close alike, so neither the
            // temporary password nor typed text outlives the dialog.
            FormClosed+=delegate { _currentPassword=""; _newPasswordBox.Clear(); _confirmPasswordBox.Clear(); };
        }
        /// <summary>
        /// Reading resets the stored value, so a second call returns "".
        /// </summary>
        internal string TakeNewPassword() { string value=_newPassword; _newPassword=""; return value; }
        private void CompleteChange()
        {
            string password=_newPasswordBox.Text; string confirm=_confirmPasswordBox.Text;
            // For example, a 5-character entry is rejected here before the confirmation is
            // compared.
            if (password.Length<6 || password.Length>128) { SetStatus("새 비밀번호는 6~128자로 입력해 주세요."); return; }
            // Ordinal comparison means entries that differ only in letter case count as a
            // mismatch.
            if (!string.Equals(password,confirm,StringComparison.Ordinal)) { SetStatus("새 비밀번호와 비밀번호 확인이 일치하지 않습니다."); return; }
            if (_currentPassword.Length>0 && string.Equals(password,_currentPassword,StringComparison.Ordinal)) { SetStatus("임시 비밀번호와 다른 새 비밀번호를 입력해 주세요."); return; }
            // _newPassword is set before Close, so the box clearing done here and in FormClosed
            // does not lose the result.
            _newPassword=password; _currentPassword=""; _newPasswordBox.Clear(); _confirmPasswordBox.Clear(); DialogResult=DialogResult.OK; Close();
        }
        /// <summary>
        /// Any message set here is shown in the error color, and that color stays for later
        /// messages.
        /// </summary>
        private void SetStatus(string message) { _statusLabel.Text=message??""; _statusLabel.ForeColor=Color.FromArgb(190,54,54); }
    }
}
