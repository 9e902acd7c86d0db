using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// A small always-on-top window telling the user that a buyer applied to purchase. Each account
    /// has at most one open; a repeat alert calls UpdateAlert on it instead of opening another.
    /// </summary>
    internal sealed class PurchaseApplicationAlertDialog : Form
    {
        private readonly Label _messageLabel;
        private readonly Label _countLabel;
        private readonly Label _timeLabel;

        internal PurchaseApplicationAlertDialog(string accountName, int previousCount, int currentCount)
        {
            Text = "구매신청 알림";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            ClientSize = new Size(420, 220);
            Font = new Font("Malgun Gothic", 10F);
            BackColor = Color.White;

            _messageLabel = new Label
            {
                AutoSize = false,
                Location = new Point(22, 20),
                Size = new Size(376, 56),
                Font = new Font("Malgun Gothic", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(36, 88, 174),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_messageLabel);
            _countLabel = new Label
            {
                AutoSize = false,
                Location = new Point(22, 82),
                Size = new Size(376, 28),
                ForeColor = Color.FromArgb(32, 42, 58),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_countLabel);
            _timeLabel = new Label
            {
                AutoSize = false,
                Location = new Point(22, 112),
                Size = new Size(376, 24),
                ForeColor = Color.FromArgb(91, 105, 126),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_timeLabel);

            var closeButton = new RoundedActionButton
            {
                Text = "확인",
                Size = new Size(120, 38),
                Location = new Point(278, 162),
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                CornerRadius = 7
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);
            AcceptButton = closeButton;
            CancelButton = closeButton;

            UpdateAlert(accountName, previousCount, currentCount);
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); };
        }

        /// <summary>
        /// Replaces the text with the latest counts and time, for example "구매신청 2건 → 3건". Unknown
        /// counts (-1, as a detection by trade number reports them) leave the count line empty.
        /// </summary>
        internal void UpdateAlert(string accountName, int previousCount, int currentCount)
        {
            _messageLabel.Text = (string.IsNullOrWhiteSpace(accountName) ? "계정" : accountName.Trim()) + "에서\r\n구매신청이 들어왔습니다.";
            _countLabel.Text = previousCount < 0 || currentCount < 0
                ? ""
                : "구매신청 " + previousCount + "건 → " + currentCount + "건";
            _timeLabel.Text = "알림 시각 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
