/*
 * Runs a modal window for three purchase flows: buying a new license, adding accounts to a
 * signed-in license, and renewing one. Each constructor path ends in one private constructor,
 * which builds the controls, regroups them into themed rounded panels, adjusts them for the flow
 * and wires the events; the sales catalog is fetched only after the window is shown. The user
 * confirms an email, picks a plan and an account count, may preview a coupon, and then creates a
 * bank-transfer order that a timer polls until the order is paid. A shared _working flag stops the
 * async handlers from overlapping. A paid order or a redeemed trial coupon closes the window with
 * OK and leaves the purchased email (and, for buyers who were not signed in, the password) in
 * properties for the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Sealed dialog whose flow is fixed at construction by _purchaseMode and by whether a
    /// signed-in session was supplied; after construction only the selections, the email check, the
    /// coupon preview and the current order change.
    /// </summary>
    internal sealed class ProductPurchaseDialog : Form
    {
        private readonly TextBox _emailBox;
        private readonly TextBox _passwordBox;
        private readonly TextBox _buyerNameBox;
        private readonly TextBox _billingNameBox;
        private readonly TextBox _discountCodeBox;
        private readonly ComboBox _planBox;
        private readonly ComboBox _accountCountBox;
        private readonly Label _priceLabel;
        private readonly Label _orderLabel;
        private readonly Label _statusLabel;
        private readonly Button _orderButton;
        private readonly Button _trialCouponButton;
        private readonly Button _checkButton;
        /// <summary>
        /// Not readonly because ApplyModernLayout creates it, not the constructor body. Code that
        /// can run before that call, such as ResetEmailCheckStatus, has to tolerate null.
        /// </summary>
        private Button _emailCheckButton;
        /// <summary>
        /// Polls the payment status every 10 seconds once an order exists; it is stopped on
        /// payment, on a terminal order status, on trial redemption and when the form closes.
        /// </summary>
        private readonly Timer _pollTimer;
        /// <summary>
        /// Stays null until LoadCatalogAsync succeeds; every guard treats a null catalog as
        /// "nothing can be ordered or previewed yet".
        /// </summary>
        private ProductPaymentCatalog _catalog;
        /// <summary>
        /// Either copied from the signed-in session in the constructor or returned by
        /// CreateOrSignInAsync before each order or coupon request; its tokens are blanked when the
        /// form closes.
        /// </summary>
        private ProductPurchaseIdentity _identity;
        /// <summary>
        /// The bank-transfer order being tracked. It is replaced by each status poll and set to
        /// null after a trial coupon is redeemed, which keeps CheckPaymentAsync and the check
        /// button from acting on it.
        /// </summary>
        private ProductPurchaseOrder _order;
        /// <summary>
        /// Holds a server discount preview. It counts only while the plan code, account count and
        /// normalized coupon text still match it (see IsCurrentDiscountPreview), and any change of
        /// plan or count drops it.
        /// </summary>
        private ProductPromotionPreview _appliedPromotionPreview;
        private readonly bool _darkTheme;
        private readonly bool _authenticatedPurchaseMode;
        private readonly ProductPurchaseMode _purchaseMode;
        /// <summary>
        /// Lowest selectable account count, clamped to 1..30; in upgrade mode the price calculation
        /// treats one less than this as the current count.
        /// </summary>
        private readonly int _minimumPurchaseAccountCount;
        /// <summary>
        /// True while any server call is running; each async handler returns early when it is set,
        /// so timer ticks that land during another call are simply skipped.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Together with _confirmedEmail this records which address passed the duplicate check;
        /// order and coupon actions need both to be set and the address to still match the text
        /// box, ignoring case.
        /// </summary>
        private bool _emailCheckCompleted;
        private string _confirmedEmail = "";

        /// <summary>
        /// Filled only just before closing with OK, so callers should read these after ShowDialog
        /// returns OK.
        /// </summary>
        internal string PurchasedEmail { get; private set; } = "";
        /// <summary>
        /// Cleared by the FormClosed handler whenever the dialog closes without OK, so a typed
        /// password does not outlive a cancelled purchase.
        /// </summary>
        internal string PurchasedPassword { get; set; } = "";

        /// <summary>
        /// New-license flow: no session, so the buyer types an email and password and a minimum of
        /// one account is offered.
        /// </summary>
        internal ProductPurchaseDialog(string initialEmail)
            : this(initialEmail, null, 1, ProductPurchaseMode.NewLicense)
        {
        }

        /// <summary>
        /// Account-upgrade flow for a signed-in user; minimumAccountCount is the lowest target
        /// count listed, normally one above the current license limit.
        /// </summary>
        internal ProductPurchaseDialog(ProductAuthSession authenticatedSession, int minimumAccountCount)
            : this(authenticatedSession != null ? authenticatedSession.Email : null, authenticatedSession, minimumAccountCount, ProductPurchaseMode.AccountUpgrade)
        {
        }

        internal static ProductPurchaseDialog CreateRenewal(ProductAuthSession authenticatedSession)
        {
            // With no session or no license the count falls back to 1; e.g. MaximumAccounts 45
            // becomes 30 after the clamp on the next line.
            int currentAccounts = authenticatedSession?.License?.MaximumAccounts ?? 1;
            // Renewal keeps at least the current account count, so the count list starts at the
            // license's present limit rather than above it.
            int minimumAccountCount = Math.Max(1, Math.Min(30, currentAccounts));
            return new ProductPurchaseDialog(authenticatedSession != null ? authenticatedSession.Email : null,
                authenticatedSession, minimumAccountCount, ProductPurchaseMode.Renewal);
        }

        /// <summary>
        /// Order matters here: controls are created first, ApplyModernLayout then reparents them
        /// and creates _emailCheckButton, ConfigureAuthenticatedPurchaseMode relies on that button
        /// and on the panels, and the event handlers are attached last so the setup's own text and
        /// selection changes do not trigger them.
        /// </summary>
        private ProductPurchaseDialog(string initialEmail, ProductAuthSession authenticatedSession, int minimumAccountCount, ProductPurchaseMode purchaseMode)
        {
            _purchaseMode = purchaseMode;
            _authenticatedPurchaseMode = authenticatedSession != null;
            // Clamped to 1..30 to match the fixed upper bound of the account-count list; e.g. 0
            // becomes 1 and 40 becomes 30.
            _minimumPurchaseAccountCount = Math.Max(1, Math.Min(30, minimumAccountCount));
            if (_authenticatedPurchaseMode)
            {
                // A signed-in flow cannot work without a user id, email and id token, so a session
                // missing any of them is rejected before any control is built.
                if (string.IsNullOrWhiteSpace(authenticatedSession.UserId) || string.IsNullOrWhiteSpace(authenticatedSession.Email) ||
                    string.IsNullOrWhiteSpace(authenticatedSession.IdToken))
                    throw new ProductAuthException("현재 로그인 세션으로 추가 계정 이용권을 구매할 수 없습니다. 다시 로그인해 주세요.", true, false);
                // The tokens are copied into a separate identity object, and the close handler
                // blanks this copy rather than the caller's session.
                _identity = new ProductPurchaseIdentity
                {
                    UserId = authenticatedSession.UserId,
                    Email = authenticatedSession.Email,
                    IdToken = authenticatedSession.IdToken,
                    RefreshToken = authenticatedSession.RefreshToken
                };
            }
            // Theme is read once; the colours chosen in ApplyModernLayout and SetStatus are not
            // refreshed if the setting changes while the dialog is open.
            _darkTheme = ApplicationAppearanceSettingsStore.ResolveDarkTheme(
                ApplicationAppearanceSettingsStore.GetMode());
            Text = _purchaseMode == ProductPurchaseMode.AccountUpgrade ? "추가 계정 이용권 구매"
                : _purchaseMode == ProductPurchaseMode.Renewal ? "이용권 연장" : "이용권 구매 및 자동 활성화"; UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            // Initial size and positions are provisional; ApplyModernLayout resizes the client
            // area to 680x802 and moves most controls into panels.
            ClientSize = new Size(620, 650);
            Font = new Font("Malgun Gothic", 9.5f);
            BackColor = Color.White;
            var title = new Label { Location = new Point(28, 20), Size = new Size(564, 40),
                Text = _purchaseMode == ProductPurchaseMode.AccountUpgrade ? "추가 계정 이용권 구매"
                    : _purchaseMode == ProductPurchaseMode.Renewal ? "프로그램 이용권 연장" : "프로그램 이용권 구매",
                Font = new Font("Malgun Gothic", 17f, FontStyle.Bold), ForeColor = Color.FromArgb(49, 104, 205), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(title);
            // Pre-filling the email here happens before the TextChanged handler is attached, so it
            // does not reset the email check.
            Controls.Add(MakeLabel("로그인 이메일", 30, 82)); _emailBox = MakeTextBox(165, 80, 425); _emailBox.Text = initialEmail ?? ""; Controls.Add(_emailBox);
            Controls.Add(MakeLabel("비밀번호", 30, 124)); _passwordBox = MakeTextBox(165, 122, 425); _passwordBox.UseSystemPasswordChar = true; Controls.Add(_passwordBox);
            Controls.Add(MakeLabel("구매자 이름", 30, 166)); _buyerNameBox = MakeTextBox(165, 164, 425); Controls.Add(_buyerNameBox);
            Controls.Add(MakeLabel("입금자명", 30, 208)); _billingNameBox = MakeTextBox(165, 206, 425); Controls.Add(_billingNameBox);
            Controls.Add(MakeLabel("이용 기간", 30, 250));
            _planBox = new ComboBox { Location = new Point(165, 248), Size = new Size(200, 30), DropDownStyle = ComboBoxStyle.DropDownList }; Controls.Add(_planBox);
            Controls.Add(MakeLabel("사용 계정 수", 378, 250, 105));
            _accountCountBox = new ComboBox { Location = new Point(490, 248), Size = new Size(100, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            // Filled only as a placeholder; RefreshAvailableAccountCounts rebuilds the list from
            // the selected plan's price table once the catalog arrives.
            for (int i = _minimumPurchaseAccountCount; i <= 30; i++) _accountCountBox.Items.Add(i);
            _accountCountBox.SelectedIndex = 0; Controls.Add(_accountCountBox);
            Controls.Add(MakeLabel("할인·무료 쿠폰", 30, 292, 125));
            _discountCodeBox = MakeTextBox(165, 290, 425);
            _discountCodeBox.MaxLength = 32;
            _discountCodeBox.CharacterCasing = CharacterCasing.Upper;
            // Starts disabled and is re-enabled only by UpdatePrice or SetWorking once the catalog
            // shows a discount plan or trial coupon is available.
            _discountCodeBox.Enabled = false;
            Controls.Add(_discountCodeBox);
            // Overlaps the coupon box at these coordinates; the overlap goes away when
            // ApplyModernLayout moves this label into its own panel.
            _priceLabel = new Label { Location = new Point(30, 294), Size = new Size(560, 34), Text = "가격 정보를 불러오는 중입니다.",
                Font = new Font("Malgun Gothic", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(39, 92, 175), TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(239, 245, 255) };
            Controls.Add(_priceLabel);
            // Disabled until UpdateActionButtons sees a loaded, enabled catalog, a confirmed email
            // and a priced selection.
            _orderButton = new Button { Location = new Point(30, 344), Size = new Size(560, 42), Text = "계정 생성 및 입금 주문 만들기", Enabled = false,
                BackColor = Color.FromArgb(49, 104, 205), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; _orderButton.FlatAppearance.BorderSize = 0; Controls.Add(_orderButton);
            // Shared by both coupon kinds: ApplyCouponAsync asks the server what the code is and
            // then shows a discount or redeems a trial.
            _trialCouponButton = new Button { Location = new Point(410, 344), Size = new Size(180, 42), Text = "쿠폰 적용", Enabled = false,
                BackColor = Color.FromArgb(38, 151, 112), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _trialCouponButton.FlatAppearance.BorderSize = 0;
            Controls.Add(_trialCouponButton);
            _orderLabel = new Label { Location = new Point(30, 402), Size = new Size(560, 126), Text = "주문을 만들면 이곳에 입금 계좌와 금액이 표시됩니다.",
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 251, 253), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(_orderLabel);
            _statusLabel = new Label { Location = new Point(30, 536), Size = new Size(560, 42), Text = "판매 정보를 확인하고 있습니다.", ForeColor = Color.FromArgb(68, 76, 90), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(_statusLabel);
            // Manual payment check; it is enabled only while an order exists and nothing else is
            // running (see SetWorking).
            _checkButton = new Button { Location = new Point(356, 590), Size = new Size(112, 38), Text = "입금 확인", Enabled = false }; Controls.Add(_checkButton);
            var closeButton = new Button { Location = new Point(478, 590), Size = new Size(112, 38), Text = "닫기", DialogResult = DialogResult.Cancel }; Controls.Add(closeButton);
            // Makes Escape close the dialog with Cancel, which also clears PurchasedPassword in
            // the close handler.
            this.CancelButton = closeButton;
            ApplyModernLayout(title, closeButton);
            // Must come after ApplyModernLayout because it changes _emailCheckButton and looks up
            // labels by their new parents.
            ConfigureAuthenticatedPurchaseMode(authenticatedSession);
            _pollTimer = new Timer { Interval = 10000 };
            // Passes false so routine polls show a short waiting message, while the manual button
            // passes true for the longer hint.
            _pollTimer.Tick += async (sender, eventArgs) => await CheckPaymentAsync(false);
            // A new plan changes the price table, so the preview is dropped, the count list is
            // rebuilt for that plan and the price text recomputed.
            _planBox.SelectedIndexChanged += (sender, eventArgs) => { ClearAppliedPromotionPreview(); RefreshAvailableAccountCounts(); UpdatePrice(); };
            _accountCountBox.SelectedIndexChanged += (sender, eventArgs) => { ClearAppliedPromotionPreview(); UpdatePrice(); };
            _discountCodeBox.TextChanged += (sender, eventArgs) =>
            {
                // Only a real change of the normalized code drops the preview; retyping the same
                // code in different case or spacing keeps it, because the box uppercases input and
                // the comparison uses the normalized form.
                if (_appliedPromotionPreview != null &&
                    !string.Equals(_appliedPromotionPreview.Code,
                        ProductPaymentApi.NormalizeDiscountCode(_discountCodeBox.Text), StringComparison.Ordinal))
                    ClearAppliedPromotionPreview();
                UpdatePrice(); UpdateActionButtons();
            };
            // Any edit to the email invalidates the earlier duplicate check and disables ordering
            // until it is repeated (a no-op in signed-in mode).
            _emailBox.TextChanged += (sender, eventArgs) => ResetEmailCheckStatus();
            _emailCheckButton.Click += async (sender, eventArgs) => await CheckEmailAvailabilityAsync();
            _orderButton.Click += async (sender, eventArgs) => await CreateOrderAsync();
            _trialCouponButton.Click += async (sender, eventArgs) => await ApplyCouponAsync();
            _checkButton.Click += async (sender, eventArgs) => await CheckPaymentAsync(true);
            // The catalog load is started from Shown rather than the constructor, so creating the
            // dialog (as the self-tests do) makes no network call.
            Shown += async (sender, eventArgs) => { UiLayoutHelper.NormalizeButtons(this); await LoadCatalogAsync(); };
            FormClosed += (sender, eventArgs) =>
            {
                // Stopping the timer first keeps a pending tick from polling after the form is
                // gone.
                _pollTimer.Stop();
                // Blanks the copied tokens whatever the result; PurchasedPassword is kept only for
                // an OK close.
                if (_identity != null) { _identity.IdToken = ""; _identity.RefreshToken = ""; }
                if (DialogResult != DialogResult.OK) PurchasedPassword = "";
            };
        }

        /// <summary>
        /// Turns the new-license layout into the signed-in variants: the email and password become
        /// read-only, the email check is marked as already passed, and the upgrade flow also hides
        /// the plan and coupon rows and widens the order button.
        /// </summary>
        private void ConfigureAuthenticatedPurchaseMode(ProductAuthSession authenticatedSession)
        {
            // The mode flag and the session are tested together; only a non-null session sets the
            // flag, so this is a no-op for new-license purchases.
            if (!_authenticatedPurchaseMode || authenticatedSession == null) return;
            _emailBox.Text = (authenticatedSession.Email ?? "").Trim();
            _emailBox.ReadOnly = true;
            _emailBox.TabStop = false;
            // Turns off password masking so the placeholder text in the box reads as a notice
            // instead of dots; nothing typed here is sent in this mode.
            _passwordBox.UseSystemPasswordChar = false;
            _passwordBox.Text = "현재 로그인 세션 사용";
            _passwordBox.ReadOnly = true;
            _passwordBox.TabStop = false;
            _buyerNameBox.Text = (authenticatedSession.License?.DisplayName ?? "").Trim();
            // Pre-marks the email as confirmed so UpdateActionButtons, CreateOrderAsync and
            // ApplyCouponAsync do not ask for a duplicate check of the account already in use.
            _emailCheckCompleted = true;
            _confirmedEmail = _emailBox.Text;
            _emailCheckButton.Text = "로그인 확인됨";
            _emailCheckButton.Enabled = false;
            _emailCheckButton.Cursor = Cursors.Default;
            if (_purchaseMode == ProductPurchaseMode.AccountUpgrade)
            {
                // Controls are found by their exact text, so editing the captions in
                // ApplyModernLayout or MakeLabel calls means updating these lookups as well.
                var subtitle = Controls.OfType<Label>().FirstOrDefault(label =>
                    label.Text.StartsWith("이용 기간과 계정 수를 선택한 뒤", StringComparison.Ordinal));
                if (subtitle != null) subtitle.Text = "늘릴 계정 수를 선택한 뒤 추가 계정 금액만 정확히 입금해 주세요.";
                // Looked up through each box's Parent because ApplyModernLayout moved these labels
                // off the form into the input panel.
                var planLabel = _planBox.Parent?.Controls.OfType<Label>().FirstOrDefault(label => label.Text == "이용 기간");
                var accountLabel = _accountCountBox.Parent?.Controls.OfType<Label>().FirstOrDefault(label => label.Text == "사용 계정 수");
                var couponLabel = _discountCodeBox.Parent?.Controls.OfType<Label>().FirstOrDefault(label => label.Text == "할인·무료 쿠폰");
                if (planLabel != null) planLabel.Visible = false;
                _planBox.Visible = false;
                if (accountLabel != null)
                {
                    accountLabel.Text = "변경할 최대 계정 수";
                    accountLabel.Location = new Point(20, 194);
                    accountLabel.Size = new Size(180, 30);
                }
                // Takes over the row left empty by the hidden plan box; upgrades are priced per
                // added account, not per plan.
                _accountCountBox.Location = new Point(210, 194);
                _accountCountBox.Size = new Size(180, 30);
                if (couponLabel != null) couponLabel.Visible = false;
                _discountCodeBox.Visible = false;
                _trialCouponButton.Visible = false;
                _orderButton.Text = "추가 계정 주문 만들기";
                // Widened to the full panel width because the coupon button beside it is hidden in
                // this mode.
                _orderButton.Size = new Size(640, 46);
                _statusLabel.Text = "목표 계정 수를 선택해 주세요. 기존 만료일은 유지되며 24시간 이상 남은 이용권에서 사용할 수 있습니다.";
                // Returns so the renewal changes below never apply to an upgrade.
                return;
            }
            if (_purchaseMode == ProductPurchaseMode.Renewal)
            {
                var subtitle = Controls.OfType<Label>().FirstOrDefault(label =>
                    label.Text.StartsWith("이용 기간과 계정 수를 선택한 뒤", StringComparison.Ordinal));
                if (subtitle != null) subtitle.Text = "연장할 기간과 사용할 계정 수를 선택한 뒤 정확한 금액을 입금해 주세요.";
                _orderButton.Text = "이용권 연장 주문 만들기";
                _statusLabel.Text = "이용 기간과 현재 이상 사용할 계정 수를 선택해 주세요.";
            }
        }

        /// <summary>
        /// Asks the server whether the typed email is already registered, with a 15-second limit.
        /// The result applies only if the box still holds the same address when the call returns,
        /// so a slow reply cannot confirm an address the user has since changed.
        /// </summary>
        private async Task CheckEmailAvailabilityAsync()
        {
            // Signed-in flows never run this; their email is fixed and pre-confirmed.
            if (_working || _authenticatedPurchaseMode) return;
            string email = _emailBox.Text.Trim().ToLowerInvariant();
            SetWorking(true, "이메일 중복 여부를 확인하고 있습니다.");
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    bool registered = await ProductPaymentApi.CheckEmailRegisteredAsync(email, timeout.Token);
                    if (!string.Equals(email, _emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        ResetEmailCheckStatus();
                        SetStatus("이메일이 변경되었습니다. 중복 확인을 다시 진행해 주세요.", false);
                        return;
                    }
                    // A registered address still counts as checked, so ordering stays possible;
                    // CreateOrSignInAsync is then what handles the existing account when the order
                    // is placed.
                    _emailCheckCompleted = true;
                    _confirmedEmail = email;
                    if (registered)
                    {
                        _emailCheckButton.Text = "이미 사용 중";
                        _emailCheckButton.BackColor = Color.FromArgb(202, 135, 30);
                        SetStatus("이미 사용중입니다.", true);
                        return;
                    }
                    _emailCheckButton.Text = "사용 가능";
                    _emailCheckButton.BackColor = Color.FromArgb(38, 151, 112);
                    SetStatus("사용 가능한 이메일입니다.", false);
                }
            }
            catch (OperationCanceledException)
            {
                // A timeout and any other failure both clear the confirmation, so a failed check
                // never leaves the order button enabled.
                ResetEmailCheckStatus();
                SetStatus("이메일 중복 확인 응답이 늦습니다. 다시 시도해 주세요.", true);
            }
            catch (Exception ex)
            {
                ResetEmailCheckStatus();
                SetStatus(ex.Message, true);
            }
            finally { SetWorking(false); }
        }

        /// <summary>
        /// Undoes the email confirmation after an edit or a failed check. In signed-in mode it
        /// instead keeps the address confirmed, because there the box is read-only.
        /// </summary>
        private void ResetEmailCheckStatus()
        {
            // Keeps the signed-in address confirmed even if something rewrites the box.
            if (_authenticatedPurchaseMode)
            {
                _emailCheckCompleted = true;
                _confirmedEmail = _emailBox.Text.Trim();
                if (_emailCheckButton != null)
                {
                    _emailCheckButton.Text = "로그인 확인됨";
                    _emailCheckButton.Enabled = false;
                }
                return;
            }
            _emailCheckCompleted = false;
            _confirmedEmail = "";
            if (_emailCheckButton != null)
            {
                _emailCheckButton.Text = "중복 확인";
                _emailCheckButton.BackColor = Color.FromArgb(59, 112, 255);
                // Checking needs some text, and the button is left disabled while another call is
                // running.
                _emailCheckButton.Enabled = !_working && !string.IsNullOrWhiteSpace(_emailBox.Text);
            }
            // Null checks allow this to run during construction before these buttons exist;
            // turning both off at once forces a new check before ordering.
            if (_orderButton != null) _orderButton.Enabled = false;
            if (_trialCouponButton != null) _trialCouponButton.Enabled = false;
        }

        /// <summary>
        /// Rebuilds the window in the panel layout: it resizes the form, picks colours from
        /// _darkTheme, adds a subtitle, moves the input labels and boxes into a rounded input
        /// panel, and gives the price, order and status areas their own positions. It also creates
        /// _emailCheckButton.
        /// </summary>
        private void ApplyModernLayout(Label title, Button closeButton)
        {
            Color background = _darkTheme ? Color.FromArgb(10, 15, 23) : Color.FromArgb(244, 247, 252);
            Color panelBack = _darkTheme ? Color.FromArgb(16, 23, 34) : Color.White;
            Color inputBack = _darkTheme ? Color.FromArgb(15, 22, 33) : Color.White;
            Color border = _darkTheme ? Color.FromArgb(40, 52, 72) : Color.FromArgb(210, 219, 232);
            Color text = _darkTheme ? Color.FromArgb(238, 243, 250) : Color.FromArgb(34, 43, 57);
            Color mutedText = _darkTheme ? Color.FromArgb(142, 155, 176) : Color.FromArgb(90, 98, 112);
            Color accent = Color.FromArgb(59, 112, 255);
            // Replaces the earlier 620x650 size; the self-test checks this exact 680x802 value.
            ClientSize = new Size(680, 802);
            BackColor = background;
            title.Location = new Point(24, 18);
            title.Size = new Size(632, 40);
            title.Font = new Font("Malgun Gothic", 18f, FontStyle.Bold);
            title.ForeColor = text;
            // Later code finds this label by the start of its text, so the wording is part of how
            // the flow-specific subtitles get swapped in.
            var subtitle = new Label { Location = new Point(26, 62), Size = new Size(628, 34),
                Text = "이용 기간과 계정 수를 선택한 뒤 안내되는 계좌로 정확한 금액을 입금해 주세요.",
                ForeColor = mutedText, TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(subtitle);

            var inputPanel = new RoundedPanel { Location = new Point(20, 108), Size = new Size(640, 292), BackColor = panelBack,
                BorderColor = border, BorderThickness = 1, CornerRadius = 12 };
            // Adding a label to the panel removes it from the form's Controls, so each caption is
            // looked up before it is moved.
            var emailLabel = Controls.OfType<Label>().FirstOrDefault(label => label.Text == "로그인 이메일");
            if (emailLabel != null)
            {
                emailLabel.Location = new Point(20, 18);
                emailLabel.Size = new Size(120, 30);
                emailLabel.ForeColor = text;
                emailLabel.BackColor = Color.Transparent;
                inputPanel.Controls.Add(emailLabel);
            }
            _emailBox.Location = new Point(150, 18);
            _emailBox.Size = new Size(330, 30);
            _emailBox.BackColor = inputBack;
            _emailBox.ForeColor = text;
            _emailBox.BorderStyle = BorderStyle.FixedSingle;
            inputPanel.Controls.Add(_emailBox);
            // Created here so it sits inside the input panel next to the email box; the
            // constructor wires its Click after this call.
            _emailCheckButton = new RoundedActionButton { Text = "중복 확인", Cursor = Cursors.Hand };
            StyleModernPurchaseButton(_emailCheckButton, new Point(490, 16), new Size(126, 34), accent, Color.White, border, true);
            inputPanel.Controls.Add(_emailCheckButton);
            MovePurchaseField(inputPanel, "비밀번호", _passwordBox, 60, text, inputBack);
            MovePurchaseField(inputPanel, "구매자 이름", _buyerNameBox, 102, text, inputBack);
            MovePurchaseField(inputPanel, "입금자명", _billingNameBox, 144, text, inputBack);
            var planLabel = Controls.OfType<Label>().FirstOrDefault(label => label.Text == "이용 기간");
            var accountLabel = Controls.OfType<Label>().FirstOrDefault(label => label.Text == "사용 계정 수");
            if (planLabel != null)
            {
                planLabel.Location = new Point(20, 194);
                planLabel.Size = new Size(120, 30);
                planLabel.ForeColor = text;
                planLabel.BackColor = Color.Transparent;
                inputPanel.Controls.Add(planLabel);
            }
            // Plan and account boxes share one row at y=194, with the count box on the right; the
            // upgrade flow later hides the plan half.
            _planBox.Location = new Point(150, 194);
            _planBox.Size = new Size(200, 30);
            _planBox.BackColor = inputBack;
            _planBox.ForeColor = text;
            _planBox.FlatStyle = FlatStyle.Flat;
            inputPanel.Controls.Add(_planBox);
            if (accountLabel != null)
            {
                accountLabel.Location = new Point(370, 194);
                accountLabel.Size = new Size(116, 30);
                accountLabel.ForeColor = text;
                accountLabel.BackColor = Color.Transparent;
                inputPanel.Controls.Add(accountLabel);
            }
            _accountCountBox.Location = new Point(494, 194);
            _accountCountBox.Size = new Size(122, 30);
            _accountCountBox.BackColor = inputBack;
            _accountCountBox.ForeColor = text;
            _accountCountBox.FlatStyle = FlatStyle.Flat;
            inputPanel.Controls.Add(_accountCountBox);
            // Puts the coupon box at y=236 inside the panel, the position
            // VerifyDiscountLayoutForSelfTest expects.
            MovePurchaseField(inputPanel, "할인·무료 쿠폰", _discountCodeBox, 236, text, inputBack);
            Controls.Add(inputPanel);

            var pricePanel = new RoundedPanel { Location = new Point(20, 414), Size = new Size(640, 60),
                BackColor = _darkTheme ? Color.FromArgb(18, 31, 52) : Color.FromArgb(239, 245, 255),
                BorderColor = border, BorderThickness = 1, CornerRadius = 12 };
            _priceLabel.Location = new Point(14, 8);
            _priceLabel.Size = new Size(612, 44);
            _priceLabel.BackColor = Color.Transparent;
            _priceLabel.ForeColor = _darkTheme ? Color.FromArgb(126, 164, 255) : Color.FromArgb(39, 92, 175);
            pricePanel.Controls.Add(_priceLabel);
            Controls.Add(pricePanel);

            // Order and coupon buttons share the row at y=488, split 400/230 pixels; the upgrade
            // flow hides the coupon button and widens this one to 640.
            StyleModernPurchaseButton(_orderButton, new Point(20, 488), new Size(400, 46), accent, Color.White, border, true);
            StyleModernPurchaseButton(_trialCouponButton, new Point(430, 488), new Size(230, 46), Color.FromArgb(38, 151, 112), Color.White, border, true);

            var orderPanel = new RoundedPanel { Location = new Point(20, 548), Size = new Size(640, 126), BackColor = panelBack,
                BorderColor = border, BorderThickness = 1, CornerRadius = 12 };
            _orderLabel.Location = new Point(16, 10);
            _orderLabel.Size = new Size(608, 106);
            _orderLabel.BackColor = Color.Transparent;
            _orderLabel.ForeColor = text;
            _orderLabel.BorderStyle = BorderStyle.None;
            orderPanel.Controls.Add(_orderLabel);
            Controls.Add(orderPanel);

            // The status label stays directly on the form, unlike the labels moved into panels.
            _statusLabel.Location = new Point(24, 686);
            _statusLabel.Size = new Size(632, 38);
            _statusLabel.ForeColor = mutedText;
            _statusLabel.BackColor = Color.Transparent;
            StyleModernPurchaseButton(_checkButton, new Point(414, 738), new Size(116, 44), accent, Color.White, border, true);
            StyleModernPurchaseButton(closeButton, new Point(540, 738), new Size(120, 44),
                _darkTheme ? Color.FromArgb(32, 42, 58) : Color.FromArgb(232, 237, 245), text, border, false);
            // Brought to front so the title and subtitle are not covered by the panels added after
            // them.
            title.BringToFront();
            subtitle.BringToFront();
        }

        /// <summary>
        /// Moves one caption and its text box into the panel at row y, matching the caption by
        /// exact text on the form; the box spans x=150 to 616.
        /// </summary>
        private void MovePurchaseField(RoundedPanel target, string labelText, TextBox box, int y, Color text, Color input)
        {
            // If no caption matches, the box is still moved and styled, so a renamed caption fails
            // quietly and stays behind on the form.
            var label = Controls.OfType<Label>().FirstOrDefault(item => item.Text == labelText);
            if (label != null)
            {
                label.Location = new Point(20, y);
                label.Size = new Size(120, 30);
                label.ForeColor = text;
                label.BackColor = Color.Transparent;
                target.Controls.Add(label);
            }
            box.Location = new Point(150, y);
            box.Size = new Size(466, 30);
            box.BackColor = input;
            box.ForeColor = text;
            box.BorderStyle = BorderStyle.FixedSingle;
            target.Controls.Add(box);
        }

        /// <summary>
        /// Styles a button and clips it to a rounded rectangle with a radius of 8; the clip is
        /// rebuilt on every Resize so later size changes, such as the widened upgrade order button,
        /// keep rounded corners.
        /// </summary>
        private static void StyleModernPurchaseButton(Button button, Point location, Size size, Color background, Color foreground, Color border, bool borderless)
        {
            button.Location = location;
            button.Size = size;
            button.BackColor = background;
            button.ForeColor = foreground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = borderless ? 0 : 1;
            button.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            Action updateShape = () =>
            {
                // Skips disposed or zero-sized buttons, where a region of zero size would make no
                // sense.
                if (button.IsDisposed || button.ClientSize.Width <= 0 || button.ClientSize.Height <= 0) return;
                using (GraphicsPath path = RoundedControlGeometry.CreatePath(
                    new Rectangle(0, 0, button.ClientSize.Width, button.ClientSize.Height), 8))
                {
                    // The old region is disposed only after the new one is assigned, so the button
                    // never holds a disposed region.
                    Region previousRegion = button.Region;
                    button.Region = new Region(path);
                    previousRegion?.Dispose();
                }
            };
            button.Resize += (sender, eventArgs) => updateShape();
            updateShape();
        }

        /// <summary>
        /// Loads the catalog with a 20-second limit, fills the plan list, then shows a status
        /// message for the flow. A failure leaves _catalog null and puts the error message in the
        /// status line.
        /// </summary>
        private async Task LoadCatalogAsync()
        {
            SetWorking(true, "판매 정보를 불러오고 있습니다.");
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    _catalog = await ProductPaymentApi.GetCatalogAsync(timeout.Token);
                    _planBox.Items.Clear();
                    foreach (var plan in _catalog.Plans) _planBox.Items.Add(plan);
                    // Selecting the first plan raises the plan SelectedIndexChanged handler, which
                    // already rebuilds the counts and the price.
                    if (_planBox.Items.Count > 0) _planBox.SelectedIndex = 0;
                    // Called again explicitly so the count list is rebuilt even if the plan list
                    // is empty and no selection event fires.
                    RefreshAvailableAccountCounts();
                    // Signed-in flows cannot use trial coupons, so a disabled catalog ends them
                    // here; new-license buyers may still have the trial coupon, checked next.
                    if (_authenticatedPurchaseMode && !_catalog.Enabled)
                    {
                        SetStatus("현재 이용권 판매가 중지되어 있습니다.", true);
                        return;
                    }
                    if (!_catalog.Enabled && !_catalog.TrialCouponAvailable)
                    {
                        SetStatus("현재 자동 이용권 판매와 무료 쿠폰 사용이 중지되어 있습니다.", true);
                        return;
                    }
                    if (_purchaseMode == ProductPurchaseMode.AccountUpgrade)
                        SetStatus("변경할 최대 계정 수를 선택해 주세요. 계정당 " +
                            _catalog.AdditionalAccountPriceIncrement.ToString("N0", CultureInfo.CurrentCulture) +
                            "원이며 기존 만료일은 유지됩니다. 만료까지 24시간 이상 남아 있어야 합니다.", false);
                    else if (_purchaseMode == ProductPurchaseMode.Renewal)
                        SetStatus("연장할 기간과 계정 수를 선택해 주세요. 계정 수는 현재 " + _minimumPurchaseAccountCount +
                            "개 이상부터 선택할 수 있습니다.", false);
                    else
                        SetStatus(_catalog.Enabled
                            ? _catalog.TrialCouponAvailable
                                ? "이용권을 선택하거나 " + _catalog.TrialCouponDurationHours + "시간 무료쿠폰을 사용할 수 있습니다."
                                : "이용 기간과 사용할 계정 수를 선택해 주세요."
                            : "자동 판매는 중지되어 있지만 " + _catalog.TrialCouponDurationHours +
                              "시간 무료쿠폰은 사용할 수 있습니다.", false);
                    // Reached only when something can be bought or redeemed; the early returns
                    // above leave the price text as last set.
                    UpdatePrice();
                }
            }
            catch (Exception ex) { SetStatus(ex.Message, true); }
            finally { SetWorking(false); }
        }

        /// <summary>
        /// Creates a bank-transfer order. Unless already signed in, it first signs up or signs in
        /// with the typed credentials, then shows the transfer details and starts polling. All
        /// checks happen before _working is set, so failed validation only changes the status text.
        /// </summary>
        private async Task CreateOrderAsync()
        {
            if (_working || _catalog == null || !_catalog.Enabled) return;
            // Re-checks the confirmed email here because the button state could be stale if the
            // text changed after the last refresh.
            if (!_emailCheckCompleted || !string.Equals(_confirmedEmail, _emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("로그인 이메일의 중복 확인을 먼저 진행해 주세요.", true);
                return;
            }
            var plan = _planBox.SelectedItem as ProductPaymentPlan;
            // An empty count list (the plan has no priced count at or above the minimum) leaves no
            // selection and stops here.
            if (!(_accountCountBox.SelectedItem is int)) { SetStatus("선택한 기간에는 구매 가능한 계정 수가 없습니다.", true); return; }
            int accountCount = (int)_accountCountBox.SelectedItem;
            if (_purchaseMode != ProductPurchaseMode.AccountUpgrade && plan == null) { SetStatus("이용 기간을 선택해 주세요.", true); return; }
            // Upgrades never send a coupon, since their coupon row is hidden.
            string discountCode = _purchaseMode == ProductPurchaseMode.AccountUpgrade ? "" : ProductPaymentApi.NormalizeDiscountCode(_discountCodeBox.Text);
            // A typed code must have been previewed for this exact plan, count and code; otherwise
            // the server could apply a discount the user never saw.
            if (!string.IsNullOrWhiteSpace(discountCode) && !IsCurrentDiscountPreview(plan, accountCount, discountCode))
            {
                SetStatus("쿠폰 적용 버튼을 먼저 눌러 할인 금액을 확인해 주세요.", true);
                return;
            }
            // Turns a code of only whitespace into an empty string for the request.
            string purchaseDiscountCode = string.IsNullOrWhiteSpace(discountCode) ? "" : discountCode;
            SetWorking(true, "구매 계정을 확인하고 주문을 만들고 있습니다.");
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    if (!_authenticatedPurchaseMode)
                        _identity = await ProductPaymentApi.CreateOrSignInAsync(_emailBox.Text, _passwordBox.Text, timeout.Token);
                    _order = await ProductPaymentApi.CreateOrderAsync(
                        _identity, plan?.Code ?? "", accountCount, _buyerNameBox.Text, _billingNameBox.Text, purchaseDiscountCode,
                        _purchaseMode == ProductPurchaseMode.AccountUpgrade, timeout.Token);
                    DisplayOrder();
                    // SetWorking(false) in the finally block sets this again from _order, so the
                    // button stays enabled after the call.
                    _checkButton.Enabled = true;
                    _pollTimer.Start();
                    SetStatus("입금 확인을 자동으로 진행합니다. 입금자명과 금액을 정확히 맞춰 주세요.", false);
                }
            }
            catch (Exception ex) { SetStatus(ex.Message, true); }
            finally { SetWorking(false); }
        }

        /// <summary>
        /// Sends the typed code to the server to learn its kind. A discount is stored as the active
        /// preview and shown in the price line; any other kind is treated as a free trial and
        /// redeemed at once, which new-license buyers only can do.
        /// </summary>
        private async Task ApplyCouponAsync()
        {
            if (_working || _catalog == null) return;
            if (!_emailCheckCompleted || !string.Equals(_confirmedEmail, _emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("로그인 이메일의 중복 확인을 먼저 진행해 주세요.", true);
                return;
            }
            var plan = _planBox.SelectedItem as ProductPaymentPlan;
            // A missing selection becomes 0 so the next check treats it as "nothing selected".
            int accountCount = _accountCountBox.SelectedItem is int ? (int)_accountCountBox.SelectedItem : 0;
            if (plan == null || accountCount < 1) { SetStatus("이용 기간과 사용할 계정 수를 먼저 선택해 주세요.", true); return; }
            string couponCode = ProductPaymentApi.NormalizeDiscountCode(_discountCodeBox.Text);
            if (!ProductPaymentApi.IsValidDiscountCode(couponCode)) { SetStatus("쿠폰 코드를 정확히 입력해 주세요.", true); return; }
            // Cleared before the request so a failed or rejected lookup cannot leave an earlier
            // preview active.
            ClearAppliedPromotionPreview();
            SetWorking(true, "쿠폰 종류와 적용 혜택을 서버에서 확인하고 있습니다.");
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    if (!_authenticatedPurchaseMode)
                        _identity = await ProductPaymentApi.CreateOrSignInAsync(_emailBox.Text, _passwordBox.Text, timeout.Token);
                    var preview = await ProductPaymentApi.GetPromotionPreviewAsync(
                        _identity, plan.Code, accountCount, couponCode, timeout.Token);
                    // Only the exact lower-case kind "discount" is treated as a discount; every
                    // other value falls through to trial handling.
                    if (string.Equals(preview.Kind, "discount", StringComparison.Ordinal))
                    {
                        _appliedPromotionPreview = preview;
                        UpdatePrice();
                        SetStatus("할인쿠폰이 적용되었습니다. 표시된 할인 금액으로 주문을 만들어 주세요.", false);
                        return;
                    }
                    // Signed-in flows stop here with a message, because IsTrialCouponAvailable
                    // also excludes them.
                    if (_authenticatedPurchaseMode)
                    {
                        SetStatus("무료쿠폰은 신규 구매자 계정 활성화 창에서 사용할 수 있습니다.", true);
                        return;
                    }
                    // Uses the same token, so sign-in, preview and redemption together share the
                    // single 30-second limit.
                    await RedeemTrialCouponAsync(couponCode, timeout.Token);
                }
            }
            catch (Exception ex) { SetStatus(ex.Message, true); }
            finally { SetWorking(false); }
        }

        /// <summary>
        /// Activates a free trial on the buyer account, shows its accounts and local expiry time,
        /// stores the credentials for the caller and closes with OK after a half-second pause. Any
        /// pending order is dropped first so polling cannot reopen it.
        /// </summary>
        private async Task RedeemTrialCouponAsync(string couponCode, CancellationToken token)
        {
            var redemption = await ProductPaymentApi.RedeemTrialCouponAsync(
                _identity, _buyerNameBox.Text, couponCode, token);
            _pollTimer.Stop();
            _order = null;
            _checkButton.Enabled = false;
            PurchasedEmail = _emailBox.Text.Trim();
            PurchasedPassword = _passwordBox.Text;
            // The expiry arrives in UTC and is shown in local time, so the shown clock time
            // depends on the machine's time zone.
            string expiryLabel = redemption.ExpiresAtUtc.ToLocalTime().ToString(
                "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
            _priceLabel.Text = redemption.DurationHours + "시간 무료쿠폰 · 계정 " + redemption.MaximumAccounts + "개 · 결제 금액 0원";
            _orderLabel.Text = redemption.DurationHours + "시간 무료 이용권이 활성화되었습니다.\r\n" +
                "사용 가능 계정: " + redemption.MaximumAccounts + "개\r\n" +
                "만료 시각: " + expiryLabel + "\r\n" +
                "이 쿠폰은 구매자 계정당 한 번만 사용할 수 있습니다.";
            SetStatus("무료 이용권 활성화가 완료되었습니다. 자동으로 로그인합니다.", false);
            // Short pause so the success text is readable before the dialog closes.
            await Task.Delay(500);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Fetches the order status. "paid" closes the dialog with OK, "pending" keeps polling, and
        /// any other status stops the timer and asks for a new order. Status matching ignores case,
        /// and a failed request leaves the timer running so the next tick retries.
        /// </summary>
        private async Task CheckPaymentAsync(bool showPendingMessage)
        {
            // Without an identity and an order there is nothing to poll; ticks that arrive while
            // another call is running are dropped rather than queued.
            if (_working || _identity == null || _order == null) return;
            SetWorking(true, "입금 처리 상태를 확인하고 있습니다.");
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    // The returned order replaces the old one, so the shown amount, account and
                    // expiry always reflect the server's latest view.
                    _order = await ProductPaymentApi.GetOrderStatusAsync(_identity, _order.OrderId, timeout.Token);
                    DisplayOrder();
                    if (string.Equals(_order.Status, "paid", StringComparison.OrdinalIgnoreCase))
                    {
                        _pollTimer.Stop();
                        PurchasedEmail = _emailBox.Text.Trim();
                        // Signed-in purchases report an empty password, because the password box
                        // only held a placeholder.
                        PurchasedPassword = _authenticatedPurchaseMode ? "" : _passwordBox.Text;
                        SetStatus("입금 확인과 이용권 활성화가 완료되었습니다. 자동으로 로그인합니다.", false);
                        await Task.Delay(500);
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else if (string.Equals(_order.Status, "pending", StringComparison.OrdinalIgnoreCase))
                        SetStatus(showPendingMessage ? "아직 입금 확인 전입니다. 잠시 후 다시 자동 확인합니다." : "입금 확인 대기 중입니다.", false);
                    else
                    {
                        // Any status other than paid or pending ends polling, since retrying would
                        // not change such an order.
                        _pollTimer.Stop();
                        SetStatus("주문 상태: " + _order.Status + " — 새 주문을 만들어 주세요.", true);
                    }
                }
            }
            catch (Exception ex) { SetStatus(ex.Message + " 자동 확인은 계속 진행합니다.", true); }
            finally { SetWorking(false); }
        }

        /// <summary>
        /// Writes the transfer instructions into the order panel, and on discounted orders also
        /// rewrites the price line to show the base amount against the amount due.
        /// </summary>
        private void DisplayOrder()
        {
            if (_order == null) return;
            _orderLabel.Text = "은행: " + _order.BankCodeName +
                "\r\n계좌번호: " + _order.BankAccountNo + "  /  예금주: " + _order.AccountHolder +
                "\r\n입금 금액: " + _order.Amount.ToString("N0", CultureInfo.InvariantCulture) + "원" +
                (_order.DiscountApplied ? "  (할인 -" + _order.DiscountAmount.ToString("N0", CultureInfo.InvariantCulture) + "원)" : "") +
                "  /  입금자명: " + _order.BillingName +
                "\r\n주문번호: " + _order.OrderId +
                (_order.ExpiresAtUtc == default(DateTime)
                    ? ""
                    : "\r\n주문 유효: " + _order.ExpiresAtUtc.ToLocalTime().ToString(
                        "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture) + "까지");
            // Without a discount the price line keeps whatever UpdatePrice last wrote.
            if (_order.DiscountApplied)
                _priceLabel.Text = _order.PlanName + " · 계정 " + _order.MaximumAccounts + "개: " +
                    _order.BaseAmount.ToString("N0", CultureInfo.InvariantCulture) + "원 → " +
                    _order.Amount.ToString("N0", CultureInfo.InvariantCulture) + "원";
        }

        /// <summary>
        /// Recomputes the price line and the coupon box state from the current selections, then
        /// refreshes the action buttons. Upgrades are priced locally from the per-account
        /// increment; other flows read the plan's price table and, if present, the active discount
        /// preview.
        /// </summary>
        private void UpdatePrice()
        {
            var plan = _planBox.SelectedItem as ProductPaymentPlan;
            int accountCount = _accountCountBox.SelectedItem is int ? (int)_accountCountBox.SelectedItem : 0;
            if (_purchaseMode == ProductPurchaseMode.AccountUpgrade)
            {
                _discountCodeBox.Enabled = false;
                // For example, a minimum of 3 means a current limit of 2; choosing 5 adds 3
                // accounts, which at the 5,000 fallback used while no catalog is loaded costs
                // 15,000.
                int currentAccounts = _minimumPurchaseAccountCount - 1;
                // Clamped at 0 so a count at or below the current limit prices as zero and prompts
                // for a larger count.
                int addedAccounts = Math.Max(0, accountCount - currentAccounts);
                long pricePerAccount = _catalog?.AdditionalAccountPriceIncrement ?? 5000L;
                long upgradeAmount = addedAccounts * pricePerAccount;
                _priceLabel.Text = addedAccounts > 0
                    ? "계정 " + currentAccounts + "개 → " + accountCount + "개 · 추가 " + addedAccounts + "개: " +
                        upgradeAmount.ToString("N0", CultureInfo.InvariantCulture) + "원"
                    : "추가할 계정 수를 선택해 주세요.";
                UpdateActionButtons();
                return;
            }
            bool discountPlanSelected = IsDiscountPlanSelected();
            bool trialCouponAvailable = IsTrialCouponAvailable();
            // Typing a code is only possible when one of the coupon kinds could apply to this
            // selection and no call is running.
            _discountCodeBox.Enabled = !_working && (discountPlanSelected || trialCouponAvailable);
            long amount;
            // Counts without a price entry, or with a price of zero or less, are treated as not
            // for sale.
            if (plan != null && plan.Prices.TryGetValue(accountCount, out amount) && amount > 0)
            {
                string currentDiscountCode = ProductPaymentApi.NormalizeDiscountCode(_discountCodeBox.Text);
                if (IsCurrentDiscountPreview(plan, accountCount, currentDiscountCode))
                    _priceLabel.Text = plan.Name + " · 계정 " + accountCount + "개: " +
                        _appliedPromotionPreview.BaseAmount.ToString("N0", CultureInfo.InvariantCulture) + "원 → " +
                        _appliedPromotionPreview.Amount.ToString("N0", CultureInfo.InvariantCulture) + "원" +
                        "  (할인 -" + _appliedPromotionPreview.DiscountAmount.ToString("N0", CultureInfo.InvariantCulture) + "원)";
                else
                {
                    string hint = "";
                    // Typed but unpreviewed text takes priority over the general hints, pointing
                    // the user at the coupon button.
                    if (!string.IsNullOrWhiteSpace(_discountCodeBox.Text)) hint = "\r\n쿠폰 적용 버튼을 눌러 혜택을 확인해 주세요.";
                    else if (discountPlanSelected && trialCouponAvailable) hint = "\r\n30일 " + _catalog.DiscountAmount.ToString("N0", CultureInfo.CurrentCulture) + "원 할인 또는 " + _catalog.TrialCouponDurationHours + "시간 무료쿠폰을 사용할 수 있습니다.";
                    else if (discountPlanSelected) hint = "\r\n30일 전용 할인코드 입력 시 " + _catalog.DiscountAmount.ToString("N0", CultureInfo.CurrentCulture) + "원 할인";
                    else if (trialCouponAvailable) hint = "\r\n" + _catalog.TrialCouponDurationHours + "시간 무료쿠폰을 사용할 수 있습니다.";
                    _priceLabel.Text = plan.Name + " · 계정 " + accountCount + "개: " + amount.ToString("N0", CultureInfo.InvariantCulture) + "원" + hint;
                }
            }
            else if (plan != null) _priceLabel.Text = "선택한 기간에는 구매 가능한 계정 수가 없습니다.";
            UpdateActionButtons();
        }

        /// <summary>
        /// Dropping the preview is enough to invalidate a discount; the price line and button state
        /// change on the next UpdatePrice.
        /// </summary>
        private void ClearAppliedPromotionPreview()
        {
            _appliedPromotionPreview = null;
        }

        /// <summary>
        /// True only for a stored discount preview that still matches the plan code, account count
        /// and normalized code exactly, compared ordinally; this single test both decides what the
        /// price line shows and lets CreateOrderAsync send the code.
        /// </summary>
        private bool IsCurrentDiscountPreview(ProductPaymentPlan plan, int accountCount, string couponCode)
        {
            return _appliedPromotionPreview != null &&
                string.Equals(_appliedPromotionPreview.Kind, "discount", StringComparison.Ordinal) &&
                plan != null &&
                string.Equals(_appliedPromotionPreview.PlanCode, plan.Code, StringComparison.Ordinal) &&
                _appliedPromotionPreview.MaximumAccounts == accountCount &&
                string.Equals(_appliedPromotionPreview.Code, couponCode, StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebuilds the count list for the current flow and plan and keeps the previous choice when
        /// it is still offered, otherwise the first entry. For instance, with a minimum of 1 and
        /// prices only for 1, 2 and 5, a previous choice of 3 falls back to 1.
        /// </summary>
        private void RefreshAvailableAccountCounts()
        {
            // Reads the old choice before the list is cleared; with no choice it aims for the
            // minimum.
            int selectedAccountCount = _accountCountBox.SelectedItem is int ? (int)_accountCountBox.SelectedItem : _minimumPurchaseAccountCount;
            var selectedPlan = _planBox.SelectedItem as ProductPaymentPlan;
            // BeginUpdate and EndUpdate hold back redrawing while the list is cleared and
            // refilled; the finally makes sure redrawing resumes.
            _accountCountBox.BeginUpdate();
            try
            {
                _accountCountBox.Items.Clear();
                if (_purchaseMode == ProductPurchaseMode.AccountUpgrade)
                {
                    // Upgrade counts do not depend on a plan, so every count from the minimum to
                    // 30 is listed.
                    for (int accountCount = _minimumPurchaseAccountCount; accountCount <= 30; accountCount++)
                        _accountCountBox.Items.Add(accountCount);
                }
                else if (selectedPlan != null)
                {
                    // Lists only counts the plan prices above zero, in ascending order, starting
                    // at the minimum, so a renewal cannot go below the current limit.
                    for (int accountCount = _minimumPurchaseAccountCount; accountCount <= 30; accountCount++)
                    {
                        long amount;
                        if (selectedPlan.Prices.TryGetValue(accountCount, out amount) && amount > 0)
                            _accountCountBox.Items.Add(accountCount);
                    }
                }

                // If nothing was added, no selection is made; CreateOrderAsync then reports that
                // no count can be bought.
                if (_accountCountBox.Items.Contains(selectedAccountCount))
                    _accountCountBox.SelectedItem = selectedAccountCount;
                else if (_accountCountBox.Items.Count > 0)
                    _accountCountBox.SelectedIndex = 0;
            }
            finally { _accountCountBox.EndUpdate(); }
        }

        /// <summary>
        /// The discount applies only to the plan coded "30d", and only when the catalog enables it
        /// with an amount from 100 to 99,999,999.
        /// </summary>
        private bool IsDiscountPlanSelected()
        {
            var selectedPlan = _planBox.SelectedItem as ProductPaymentPlan;
            return _catalog != null && _catalog.DiscountAvailable &&
                _catalog.DiscountAmount >= 100 && _catalog.DiscountAmount <= 99999999L &&
                selectedPlan != null && string.Equals(selectedPlan.Code, "30d", StringComparison.Ordinal);
        }

        /// <summary>
        /// Trial coupons are offered only to buyers who are not signed in, with a duration of 1 to
        /// 720 hours and a catalog that limits the trial to exactly one account.
        /// </summary>
        private bool IsTrialCouponAvailable()
        {
            return !_authenticatedPurchaseMode &&
                _catalog != null &&
                _catalog.TrialCouponAvailable &&
                _catalog.TrialCouponDurationHours >= 1 &&
                _catalog.TrialCouponDurationHours <= 720 &&
                _catalog.TrialCouponMaximumAccounts == 1;
        }

        /// <summary>
        /// Derives both action buttons from the current state instead of tracking them step by
        /// step, which is why most handlers end by calling this.
        /// </summary>
        private void UpdateActionButtons()
        {
            bool emailConfirmed = _emailCheckCompleted &&
                string.Equals(_confirmedEmail, _emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase);
            var plan = _planBox.SelectedItem as ProductPaymentPlan;
            int accountCount = _accountCountBox.SelectedItem is int ? (int)_accountCountBox.SelectedItem : 0;
            bool selectionUsable;
            // Upgrade counts need no plan, only a value between the minimum and 30.
            if (_purchaseMode == ProductPurchaseMode.AccountUpgrade)
                selectionUsable = accountCount >= _minimumPurchaseAccountCount && accountCount <= 30;
            else
            {
                long amount;
                selectionUsable = plan != null && plan.Prices.TryGetValue(accountCount, out amount) && amount > 0;
            }
            // Ordering needs an enabled catalog, so when only the trial coupon is on sale the
            // order button stays off while the coupon button can still work.
            _orderButton.Enabled = !_working && _catalog != null && _catalog.Enabled && emailConfirmed && selectionUsable;
            // The coupon button is hidden in upgrade mode and also kept disabled there, so it
            // cannot be triggered by keyboard either.
            _trialCouponButton.Enabled = _purchaseMode != ProductPurchaseMode.AccountUpgrade && !_working &&
                (IsDiscountPlanSelected() || IsTrialCouponAvailable()) && emailConfirmed &&
                !string.IsNullOrWhiteSpace(_discountCodeBox.Text);
        }

        /// <summary>
        /// Marks a server call as started or finished and recomputes every control that depends on
        /// it; a null or blank text leaves the status line alone, so the error a catch block set
        /// survives the SetWorking(false) in finally.
        /// </summary>
        private void SetWorking(bool working, string text = null)
        {
            _working = working;
            _checkButton.Enabled = !working && _order != null;
            if (_emailCheckButton != null)
                _emailCheckButton.Enabled = !_authenticatedPurchaseMode && !working && !string.IsNullOrWhiteSpace(_emailBox.Text);
            // Same rule as in UpdatePrice, plus the upgrade exclusion, so the coupon box also
            // stays off in upgrade mode.
            _discountCodeBox.Enabled = _purchaseMode != ProductPurchaseMode.AccountUpgrade && !working &&
                (IsDiscountPlanSelected() || IsTrialCouponAvailable());
            UpdateActionButtons();
            if (!string.IsNullOrWhiteSpace(text)) SetStatus(text, false);
        }

        /// <summary>
        /// Status colour shows errors in red and the rest in muted text, with separate shades per
        /// theme; a null message shows an empty line.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            _statusLabel.Text = text ?? ""; _statusLabel.ForeColor = isError
                ? (_darkTheme ? Color.FromArgb(255, 107, 107) : Color.FromArgb(190, 54, 54))
                : (_darkTheme ? Color.FromArgb(142, 155, 176) : Color.FromArgb(68, 76, 90));
        }

        /// <summary>
        /// Builds an unshown new-license dialog and checks the panel layout: the form size, coupon
        /// box position and limits, the price and order panels, and the button row. No catalog is
        /// loaded, so both coupon controls must still be disabled.
        /// </summary>
        internal static bool VerifyDiscountLayoutForSelfTest()
        {
            using (var dialog = new ProductPurchaseDialog(""))
            {
                // Parents are checked against the dialog to prove each control was moved into a
                // panel, and the panel tops to prove the layout offsets.
                return dialog.ClientSize == new Size(680, 802) &&
                    dialog._discountCodeBox != null &&
                    dialog._discountCodeBox.MaxLength == 32 &&
                    !dialog._discountCodeBox.Enabled &&
                    !ReferenceEquals(dialog._discountCodeBox.Parent, dialog) &&
                    dialog._discountCodeBox.Top == 236 &&
                    !ReferenceEquals(dialog._priceLabel.Parent, dialog) &&
                    dialog._priceLabel.Parent.Top == 414 &&
                    dialog._orderButton.Top == 488 &&
                    dialog._orderButton.Width == 400 &&
                    dialog._trialCouponButton != null &&
                    !dialog._trialCouponButton.Enabled &&
                    dialog._trialCouponButton.Left == 430 &&
                    dialog._trialCouponButton.Top == 488 &&
                    !ReferenceEquals(dialog._orderLabel.Parent, dialog) &&
                    dialog._orderLabel.Parent.Top == 548 &&
                    dialog._statusLabel.Bottom < dialog.ClientSize.Height;
            }
        }

        /// <summary>
        /// Builds an upgrade and a renewal dialog from a made-up signed-in session and checks the
        /// flow-specific setup: titles, read-only credentials, pre-confirmed email, identity copy,
        /// subtitles and count lists. No network call is made because the catalog loads only on
        /// Shown.
        /// </summary>
        internal static bool VerifyAccountUpgradeLayoutForSelfTest()
        {
            var session = new ProductAuthSession
            {
                UserId = "buyer-user-id",
                Email = "buyer@example.com",
                IdToken = "test-id-token",
                RefreshToken = "test-refresh-token",
                License = new ProductLicenseInfo { Role = "buyer", DisplayName = "테스트 구매자", MaximumAccounts = 1 }
            };
            // With a minimum of 2 the upgrade list runs 2..30, 29 items; the renewal takes
            // MaximumAccounts 1 as its minimum and lists 1..30, 30 items.
            using (var upgrade = new ProductPurchaseDialog(session, 2))
            using (var renewal = CreateRenewal(session))
            {
                var upgradeSubtitle = upgrade.Controls.OfType<Label>().FirstOrDefault(label =>
                    label.Text.StartsWith("늘릴 계정 수를 선택한 뒤", StringComparison.Ordinal));
                var renewalSubtitle = renewal.Controls.OfType<Label>().FirstOrDefault(label =>
                    label.Text.StartsWith("연장할 기간과 사용할 계정 수를", StringComparison.Ordinal));
                // Both lists come from the constructors alone, since with no catalog loaded
                // RefreshAvailableAccountCounts has not yet been run.
                return upgrade._authenticatedPurchaseMode &&
                    upgrade._purchaseMode == ProductPurchaseMode.AccountUpgrade &&
                    upgrade.Text == "추가 계정 이용권 구매" &&
                    upgrade._accountCountBox.Items.Count == 29 &&
                    (int)upgrade._accountCountBox.Items[0] == 2 &&
                    (int)upgrade._accountCountBox.Items[28] == 30 &&
                    (int)upgrade._accountCountBox.SelectedItem == 2 &&
                    upgrade._emailBox.ReadOnly &&
                    upgrade._emailBox.Text == "buyer@example.com" &&
                    upgrade._passwordBox.ReadOnly &&
                    upgrade._buyerNameBox.Text == "테스트 구매자" &&
                    upgrade._emailCheckCompleted &&
                    upgrade._confirmedEmail == "buyer@example.com" &&
                    !upgrade._emailCheckButton.Enabled &&
                    upgrade._trialCouponButton.Text == "쿠폰 적용" &&
                    upgrade._orderButton.Width == 640 &&
                    upgradeSubtitle != null &&
                    upgrade._identity != null &&
                    upgrade._identity.UserId == "buyer-user-id" &&
                    renewal._purchaseMode == ProductPurchaseMode.Renewal &&
                    renewal.Text == "이용권 연장" &&
                    renewal._accountCountBox.Items.Count == 30 &&
                    (int)renewal._accountCountBox.Items[0] == 1 &&
                    (int)renewal._accountCountBox.Items[29] == 30 &&
                    renewal._orderButton.Width == 400 &&
                    renewalSubtitle != null &&
                    renewal._trialCouponButton.Text == "쿠폰 적용";
            }
        }

        /// <summary>
        /// Caption helper used for every field caption; the text it receives is also the key the
        /// layout code later looks the label up by.
        /// </summary>
        internal static Label MakeLabel(string text, int x, int y, int width = 125)
        {
            return new Label { Location = new Point(x, y), Size = new Size(width, 28), Text = text,
                Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Text boxes are 30 pixels tall to line up with the 28-pixel captions; ApplyModernLayout
        /// later sets their final size and position.
        /// </summary>
        internal static TextBox MakeTextBox(int x, int y, int width)
        {
            return new TextBox { Location = new Point(x, y), Size = new Size(width, 30) };
        }
    }
}
