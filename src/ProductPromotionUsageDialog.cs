/*
 * Shows promotion activation totals and a per-activation table in a resizable window. The
 * constructor builds every control from one ProductPromotionUsageResult: two count cards from its
 * totals and one list row per entry, with FormatBenefit producing the benefit column text.
 * Controls use fixed pixel positions, and anchors let the list stretch while the note and close
 * button follow the bottom edge. VerifyLayoutForSelfTest constructs the dialog with sample data
 * and checks the resulting controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPromotionUsageDialog : Form
    {
        private readonly Label _discountCountLabel;
        private readonly Label _trialCountLabel;
        private readonly ListView _usageList;

        internal ProductPromotionUsageDialog(ProductPromotionUsageResult usage)
        {
            // A null result is rejected before any control is created.
            if (usage == null) throw new ArgumentNullException("usage");
            Text = "쿠폰 실제 활성화 현황";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(900, 540);
            ClientSize = new Size(1040, 610);
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Malgun Gothic", 9.5F);
            BackColor = Color.FromArgb(246, 248, 252);

            Label title = new Label { Location = new Point(24, 18), Size = new Size(992, 36), Text = "쿠폰 실제 활성화 현황", Font = new Font("Malgun Gothic", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(49, 104, 205), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(title);
            Label description = new Label { Location = new Point(26, 55), Size = new Size(990, 28), Text = "코드 입력이나 주문 생성이 아니라, 이용권 혜택이 실제로 활성화된 건만 집계합니다.", ForeColor = Color.FromArgb(83, 92, 108), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(description);

            // Cards sit side by side: each is 490 wide, so the first spans 24 to 514 and the
            // second starts at 526.
            _discountCountLabel = MakeCountCard("할인코드 실제 활성화", usage.DiscountActivatedCount, new Point(24, 92), Color.FromArgb(232, 241, 255), Color.FromArgb(36, 88, 174));
            _trialCountLabel = MakeCountCard("무료쿠폰 실제 활성화", usage.TrialActivatedCount, new Point(526, 92), Color.FromArgb(230, 247, 239), Color.FromArgb(24, 116, 82));
            Controls.Add(_discountCountLabel);
            Controls.Add(_trialCountLabel);

            // Anchored on all four sides, the list grows with the window while its top stays at
            // 166.
            _usageList = new ListView { Location = new Point(24, 166), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Size = new Size(992, 372), View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
            _usageList.Columns.Add("유형", 100, HorizontalAlignment.Center);
            _usageList.Columns.Add("구매자", 110, HorizontalAlignment.Left);
            _usageList.Columns.Add("로그인 이메일", 210, HorizontalAlignment.Left);
            _usageList.Columns.Add("활성화 시각", 145, HorizontalAlignment.Center);
            _usageList.Columns.Add("실제 적용 혜택", 285, HorizontalAlignment.Left);
            _usageList.Columns.Add("주문/사용자 식별값", 170, HorizontalAlignment.Left);
            foreach (ProductPromotionUsageEntry entry in usage.Entries)
            {
                // An unset time (default DateTime) shows a dash; otherwise the UTC value is
                // converted to the machine's local zone before formatting.
                string activatedText = entry.ActivatedAtUtc == default(DateTime) ? "-" : entry.ActivatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                ListViewItem item = new ListViewItem(entry.PromotionType);
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.BuyerName) ? "-" : entry.BuyerName);
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.Email) ? "-" : entry.Email);
                item.SubItems.Add(activatedText);
                item.SubItems.Add(FormatBenefit(entry));
                // The reference id is preferred; if it is blank the user id is shown as is, with
                // no dash fallback even when that is also empty.
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.ReferenceId) ? entry.UserId : entry.ReferenceId);
                _usageList.Items.Add(item);
            }
            Controls.Add(_usageList);
            Label note = new Label { Location = new Point(26, 544), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Size = new Size(830, 34), Text = "상단 횟수는 전체 실제 활성화 건수이며, 목록은 종류별 최근 100건까지 표시합니다.", ForeColor = Color.FromArgb(83, 92, 108), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(note);
            Button close = new Button { Location = new Point(894, 550), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Size = new Size(122, 40), Text = "닫기", DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(230, 234, 240), FlatStyle = FlatStyle.Flat };
            close.FlatAppearance.BorderColor = Color.FromArgb(190, 198, 210);
            Controls.Add(close);
            // Pressing Escape clicks close, and its Cancel DialogResult closes a form shown with
            // ShowDialog.
            CancelButton = close;
            // Button normalization runs in the Shown handler, after the constructor has finished
            // adding every control.
            Shown += (sender, e) => UiLayoutHelper.NormalizeButtons(this);
        }

        /// <summary>
        /// Builds a bordered card with the title and the count formatted with group separators,
        /// e.g. 1234 becomes 1,234 in cultures using commas, followed by the 회 suffix.
        /// </summary>
        private static Label MakeCountCard(string title, int count, Point location, Color backColor, Color foreColor)
        {
            Label label = new Label { Location = location, Size = new Size(490, 58), Text = title + "  " + count.ToString("N0") + "회", BackColor = backColor, ForeColor = foreColor, Font = new Font("Malgun Gothic", 12F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle };
            return label;
        }

        /// <summary>
        /// Only an ordinal match on the discount type string selects the price format; every other
        /// type, unknown ones included, falls through to the trial format. For the self-test entry
        /// the price line shows the plan name, 1 account, and 30,000 → 25,000 with -5,000, each
        /// amount followed by 원.
        /// </summary>
        private static string FormatBenefit(ProductPromotionUsageEntry entry)
        {
            if (string.Equals(entry.PromotionType, "30일 할인", StringComparison.Ordinal))
            {
                return (string.IsNullOrWhiteSpace(entry.PlanName) ? "30일 이용권" : entry.PlanName)
                    + " · 계정 " + entry.MaximumAccounts + "개 · " + entry.BaseAmount.ToString("N0") + "원 → " + entry.FinalAmount.ToString("N0") + "원 (-" + entry.DiscountAmount.ToString("N0") + "원)";
            }
            // A default expiry drops the expiry segment entirely rather than printing a dash.
            string expiry = entry.ExpiresAtUtc == default(DateTime) ? "" : " · 만료 " + entry.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            return entry.DurationHours + "시간 무료 · 계정 " + entry.MaximumAccounts + "개" + expiry;
        }

        /// <summary>
        /// Returns true only if the sample dialog has a 1040×610 client size, cards showing 2 and
        /// 1, one list row and six columns. The trial count is 1 with no trial entry, since totals
        /// and rows are filled independently. The dialog is disposed before returning.
        /// </summary>
        internal static bool VerifyLayoutForSelfTest()
        {
            ProductPromotionUsageResult result = new ProductPromotionUsageResult { DiscountActivatedCount = 2, TrialActivatedCount = 1 };
            result.Entries.Add(new ProductPromotionUsageEntry { PromotionType = "30일 할인", ReferenceId = "ORDER-1", BuyerName = "테스트", Email = "test@example.com", ActivatedAtUtc = DateTime.UtcNow, PlanName = "30일 이용권", MaximumAccounts = 1, BaseAmount = 30000L, FinalAmount = 25000L, DiscountAmount = 5000L });
            using (ProductPromotionUsageDialog dialog = new ProductPromotionUsageDialog(result))
            {
                return dialog.ClientSize == new Size(1040, 610)
                    && dialog._discountCountLabel.Text.Contains("2회")
                    && dialog._trialCountLabel.Text.Contains("1회")
                    && dialog._usageList.Items.Count == 1
                    && dialog._usageList.Columns.Count == 6;
            }
        }
    }
}
