/*
 * Builds a fixed-layout settings dialog where an administrator edits the automatic pass-selling
 * setup: bank account details, a discount code with its amount and validity window, a trial coupon
 * with its duration and validity window, and one single-account price per plan. When the dialog is
 * shown it loads the stored configuration through ProductPaymentApi. Saving reads every control
 * into a ProductPaymentConfiguration, validates it locally, asks for confirmation when selling is
 * enabled, then sends it. The pairing button requests a short-lived phone pairing code. Each
 * successful server call returns a refreshed administrator session that replaces the held one. The
 * _working flag blocks overlapping save or pairing requests.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPaymentSettingsDialog : Form
    {
        /// <summary>
        /// Passed unchanged to every ProductPaymentApi call; the constructor guarantees it is not
        /// null.
        /// </summary>
        private readonly FirebaseProductAuthClient _client;
        /// <summary>
        /// Not readonly because each successful load, save or pairing replaces it with the session
        /// the server returned, so the next call always uses the newest one.
        /// </summary>
        private ProductAuthSession _administratorSession;
        private readonly CheckBox _enabledBox;
        private readonly Button _pairingButton;
        private readonly TextBox _bankBox;
        private readonly TextBox _accountBox;
        private readonly TextBox _holderBox;
        private readonly TextBox _discountCodeBox;
        private readonly NumericUpDown _discountAmountBox;
        private readonly DateTimePicker _discountValidFromPicker;
        private readonly DateTimePicker _discountValidUntilPicker;
        private readonly TextBox _trialCouponCodeBox;
        private readonly NumericUpDown _trialCouponDurationHoursBox;
        private readonly DateTimePicker _trialCouponValidFromPicker;
        private readonly DateTimePicker _trialCouponValidUntilPicker;
        /// <summary>
        /// Maps a price key built by GetPriceKey with an account count of 1 to its input box.
        /// ReadConfiguration and ApplyConfiguration both iterate this map, so a price whose key is
        /// not here is neither shown nor sent. Ordinal comparison makes keys match exactly.
        /// </summary>
        private readonly Dictionary<string, NumericUpDown> _priceBoxes =
            new Dictionary<string, NumericUpDown>(StringComparer.Ordinal);
        private readonly Label _statusLabel;
        private readonly Label _guideLabel;
        private readonly Button _saveButton;
        /// <summary>
        /// Resolved once in the constructor from the stored appearance mode, so the palette stays
        /// fixed while the dialog is open.
        /// </summary>
        private readonly bool _darkTheme;
        /// <summary>
        /// True while a server call is in flight. SaveAsync and CreatePairingAsync return at once
        /// when it is set; it changes only through SetWorking.
        /// </summary>
        private bool _working;

        /// <summary>
        /// Exposes the latest session, which may differ from the one passed in after any successful
        /// server call.
        /// </summary>
        internal ProductAuthSession AdministratorSession
        {
            get { return _administratorSession; }
        }

        internal ProductPaymentSettingsDialog(
            FirebaseProductAuthClient client,
            ProductAuthSession administratorSession)
        {
            // Both arguments are required because every server call needs the client and a session
            // to refresh.
            _client = client ?? throw new ArgumentNullException("client");
            _administratorSession = administratorSession ?? throw new ArgumentNullException("administratorSession");
            _darkTheme = ApplicationAppearanceSettingsStore.ResolveDarkTheme(
                ApplicationAppearanceSettingsStore.GetMode());
            Text = "자동 이용권 판매 설정";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The self-test checks this exact size and the positions of many controls below, so
            // layout changes must be mirrored in VerifyDiscountSettingsLayoutForSelfTest.
            ClientSize = new Size(720, 848);
            Font = new Font("Malgun Gothic", 9.5F);
            BackColor = Color.White;

            Label title = new Label
            {
                Location = new Point(24, 18),
                Size = new Size(670, 38),
                Text = "자동 입금 확인 · 이용권 활성화 설정",
                Font = new Font("Malgun Gothic", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(49, 104, 205),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(title);

            // When checked at save time, SaveAsync shows a confirmation prompt before anything is
            // sent.
            _enabledBox = new CheckBox
            {
                Location = new Point(28, 68),
                Size = new Size(300, 28),
                Text = "구매자 자동 이용권 판매 활성화",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(_enabledBox);

            Controls.Add(ProductPurchaseDialog.MakeLabel("입금확인 서비스", 28, 110, 125));
            Label providerValue = new Label
            {
                Location = new Point(160, 108),
                Size = new Size(190, 30),
                Text = "휴대폰 문자",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(49, 104, 205),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(providerValue);
            Controls.Add(ProductPurchaseDialog.MakeLabel("휴대폰 연결", 370, 110, 120));
            // Starts CreatePairingAsync; it is disabled while any request runs.
            _pairingButton = new Button
            {
                Location = new Point(496, 106),
                Size = new Size(198, 34),
                Text = "휴대폰 연결 코드 생성",
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = true
            };
            _pairingButton.FlatAppearance.BorderSize = 0;
            Controls.Add(_pairingButton);

            Controls.Add(ProductPurchaseDialog.MakeLabel("은행명", 28, 152, 125));
            _bankBox = ProductPurchaseDialog.MakeTextBox(160, 150, 190);
            Controls.Add(_bankBox);
            Controls.Add(ProductPurchaseDialog.MakeLabel("계좌번호", 370, 152, 90));
            _accountBox = ProductPurchaseDialog.MakeTextBox(466, 150, 228);
            Controls.Add(_accountBox);
            Controls.Add(ProductPurchaseDialog.MakeLabel("예금주", 28, 194, 125));
            _holderBox = ProductPurchaseDialog.MakeTextBox(160, 192, 190);
            Controls.Add(_holderBox);
            // Its colour is reset by ApplyAppearance to the secondary text colour.
            _guideLabel = new Label
            {
                Location = new Point(370, 190),
                Size = new Size(324, 38),
                Text = "S24+ 전용 앱에서 새 입금 문자만 감지합니다. 먼저 설정을 저장한 뒤 연결 코드를 생성하세요.",
                ForeColor = Color.FromArgb(83, 92, 108),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_guideLabel);

            Controls.Add(ProductPurchaseDialog.MakeLabel("할인코드", 28, 236, 125));
            _discountCodeBox = ProductPurchaseDialog.MakeTextBox(160, 234, 260);
            // Codes are capped at 32 characters and forced to upper case as typed, so the text
            // read back in ReadConfiguration is already upper case.
            _discountCodeBox.MaxLength = 32;
            _discountCodeBox.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(_discountCodeBox);
            Controls.Add(ProductPurchaseDialog.MakeLabel("할인금액", 430, 236, 76));
            // The range is 100 to 99,999,999. ApplyConfiguration clamps stored amounts into it, so
            // a stored 0 is displayed as 100 and would be saved as 100.
            _discountAmountBox = new NumericUpDown
            {
                Location = new Point(510, 234),
                Size = new Size(184, 30),
                Minimum = 100,
                Maximum = 99999999,
                Value = 5000,
                Increment = 1000,
                ThousandsSeparator = true,
                TextAlign = HorizontalAlignment.Right
            };
            Controls.Add(_discountAmountBox);
            Controls.Add(ProductPurchaseDialog.MakeLabel("할인 사용기간", 28, 278, 128));
            Controls.Add(ProductPurchaseDialog.MakeLabel("시작", 160, 278, 38));
            // Validity pickers start unchecked. An unchecked picker means no bound, and
            // ReadConfiguration turns it into null.
            _discountValidFromPicker = MakeValidityPicker(198, 276, 214);
            Controls.Add(_discountValidFromPicker);
            Controls.Add(ProductPurchaseDialog.MakeLabel("종료", 422, 278, 38));
            _discountValidUntilPicker = MakeValidityPicker(460, 276, 234);
            Controls.Add(_discountValidUntilPicker);
            Controls.Add(ProductPurchaseDialog.MakeLabel("무료쿠폰", 28, 320, 125));
            _trialCouponCodeBox = ProductPurchaseDialog.MakeTextBox(160, 318, 260);
            _trialCouponCodeBox.MaxLength = 32;
            _trialCouponCodeBox.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(_trialCouponCodeBox);
            Controls.Add(ProductPurchaseDialog.MakeLabel("적용시간", 430, 320, 76));
            // Duration is in whole hours from 1 to 720, which is 30 days. Out-of-range stored
            // values are clamped on load.
            _trialCouponDurationHoursBox = new NumericUpDown
            {
                Location = new Point(510, 318),
                Size = new Size(120, 30),
                Minimum = 1,
                Maximum = 720,
                Value = 3,
                TextAlign = HorizontalAlignment.Right
            };
            Controls.Add(_trialCouponDurationHoursBox);
            Controls.Add(ProductPurchaseDialog.MakeLabel("시간", 636, 320, 58));
            Controls.Add(ProductPurchaseDialog.MakeLabel("쿠폰 사용기간", 28, 362, 128));
            Controls.Add(ProductPurchaseDialog.MakeLabel("시작", 160, 362, 38));
            _trialCouponValidFromPicker = MakeValidityPicker(198, 360, 214);
            Controls.Add(_trialCouponValidFromPicker);
            Controls.Add(ProductPurchaseDialog.MakeLabel("종료", 422, 362, 38));
            _trialCouponValidUntilPicker = MakeValidityPicker(460, 360, 234);
            Controls.Add(_trialCouponValidUntilPicker);

            // Five rows of 20% each hold one header row and one row per plan. The self-test
            // expects four price boxes, which matches four plan rows.
            TableLayoutPanel priceGrid = new TableLayoutPanel
            {
                Location = new Point(28, 414),
                Size = new Size(666, 246),
                ColumnCount = 3,
                RowCount = 5,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
            };
            priceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            priceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
            priceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int row = 0; row < 5; row++)
                priceGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            priceGrid.Controls.Add(MakeGridLabel("이용 기간"), 0, 0);
            priceGrid.Controls.Add(MakeGridLabel("1계정 기준 금액"), 1, 0);
            priceGrid.Controls.Add(MakeGridLabel("추가 계정 금액"), 2, 0);
            // Each plan gets a name label in column 0, an editable single-account amount in column
            // 1, and a fixed text label in column 2.
            string[] planCodes = ProductPaymentApi.PlanCodes;
            for (int planIndex = 0; planIndex < planCodes.Length; planIndex++)
            {
                string planCode = planCodes[planIndex];
                priceGrid.Controls.Add(MakeGridLabel(ProductPaymentApi.GetPlanDisplayName(planCode)), 0, planIndex + 1);
                // Accepts whole amounts from 0 up to Maximum. ApplyConfiguration clamps stored
                // prices into this range before display.
                NumericUpDown amount = new NumericUpDown
                {
                    Dock = DockStyle.Fill,
                    Minimum = 0,
                    Maximum = 99855000,
                    ThousandsSeparator = true,
                    Increment = 1000,
                    Margin = new Padding(8, 9, 8, 7),
                    TextAlign = HorizontalAlignment.Right
                };
                // Only the one-account price is editable. The charge per extra account appears
                // only as fixed text in column 2 and is never read.
                string key = ProductPaymentApi.GetPriceKey(planCode, 1);
                _priceBoxes[key] = amount;
                priceGrid.Controls.Add(amount, 1, planIndex + 1);
                // The additional-account column is a label only; nothing in it feeds
                // ReadConfiguration.
                priceGrid.Controls.Add(MakeGridLabel("2~30계정 · 1개당 +5,000원"), 2, planIndex + 1);
            }
            Controls.Add(priceGrid);

            _statusLabel = new Label
            {
                Location = new Point(28, 676),
                Size = new Size(666, 58),
                Text = "결제 설정을 불러오고 있습니다.",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(68, 76, 90)
            };
            Controls.Add(_statusLabel);

            _saveButton = new Button
            {
                Location = new Point(442, 786),
                Size = new Size(122, 40),
                Text = "설정 저장",
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _saveButton.FlatAppearance.BorderSize = 0;
            Controls.Add(_saveButton);

            Button closeButton = new Button
            {
                Location = new Point(572, 786),
                Size = new Size(122, 40),
                Text = "닫기",
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(closeButton);
            // Escape and the close button both end the dialog with Cancel. Nothing unsaved is
            // written back.
            CancelButton = closeButton;
            // Runs after every control has been added, so the recursive styling pass reaches all
            // of them, including the grid contents.
            ApplyAppearance(title, providerValue, priceGrid, closeButton);

            // These async lambdas become async void handlers. SaveAsync and CreatePairingAsync
            // catch their own server errors and show them in the status label.
            _pairingButton.Click += async (sender, e) => await CreatePairingAsync();
            _saveButton.Click += async (sender, e) => await SaveAsync();
            // Loading starts on Shown rather than in the constructor, so the window is visible and
            // its handle exists before the wait begins. The window theme is applied here and also
            // through HandleCreated.
            Shown += async (sender, e) =>
            {
                UiLayoutHelper.NormalizeButtons(this);
                ApplyWindowTheme();
                await LoadAsync();
            };
        }

        /// <summary>
        /// Disables the inputs, fetches the stored configuration with a 25-second cancellation,
        /// stores the returned session, and fills the controls. An empty Prices collection is
        /// treated as meaning nothing has been saved yet. Any exception is shown as a red status.
        /// The finally block re-enables the inputs without overwriting that message. There is no
        /// _working check here because only the Shown handler calls it.
        /// </summary>
        private async Task LoadAsync()
        {
            SetWorking(true, "결제 설정을 불러오고 있습니다.");
            try
            {
                // The token cancels the request 25 seconds after creation. The source is disposed
                // only after the awaited call finishes.
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                {
                    ProductPaymentConfigurationResult result = await ProductPaymentApi.GetConfigurationAsync(
                        _client, _administratorSession, timeout.Token);
                    // The session is replaced before the controls are filled, so a later exception
                    // in ApplyConfiguration still leaves the refreshed session in place.
                    _administratorSession = result.AdministratorSession;
                    ApplyConfiguration(result.Configuration);
                    SetStatus(result.Configuration.Prices.Count == 0
                        ? "아직 저장된 결제 설정이 없습니다. 실제 계좌와 모든 가격을 입력한 뒤 저장해 주세요."
                        : "저장된 결제 설정을 불러왔습니다.", false);
                }
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Ignores clicks while another request runs. It snapshots the controls, validates locally,
        /// and stops with a red status if validation throws, before any server call. An enabled
        /// configuration needs an explicit Yes. After saving, the configuration the server returns
        /// is applied back, so the controls show what was stored rather than what was typed.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_working) return;
            ProductPaymentConfiguration configuration = ReadConfiguration();
            try
            {
                ProductPaymentApi.ValidateConfiguration(configuration);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
                return;
            }
            if (configuration.Enabled)
            {
                // The prompt summarises what goes live. The discount line appears only when a code
                // is present, with the amount formatted as N0 in the current culture, for example
                // 5000 shown as 5,000. The trial coupon line appears only when a coupon code
                // exists. Each validity window is rendered by FormatValidityWindow.
                DialogResult confirm = MessageBox.Show(
                    this,
                    "저장 즉시 구매자 로그인 화면에서 자동 판매가 활성화됩니다.\r\n" +
                    "계좌번호, 예금주와 4개 1계정 기준 가격을 모두 확인했습니까?\r\n" +
                    "2~30계정은 계정이 1개 추가될 때마다 5,000원씩 자동 추가됩니다.\r\n" +
                    (configuration.DiscountCode.Length > 0
                        ? "할인코드가 활성화되며 30일 이용권에서 " +
                          configuration.DiscountAmount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) +
                          "원이 차감됩니다.\r\n"
                        : "할인코드는 비활성 상태입니다.\r\n") +
                    "할인 사용기간: " + FormatValidityWindow(
                        configuration.DiscountValidFromUtc, configuration.DiscountValidUntilUtc) + "\r\n" +
                    (configuration.TrialCouponCode.Length > 0
                        ? "무료쿠폰이 활성화되며 " + configuration.TrialCouponDurationHours.ToString() +
                          "시간 동안 계정당 한 번만 사용할 수 있습니다.\r\n"
                        : "무료쿠폰은 비활성 상태입니다.\r\n") +
                    "무료쿠폰 사용기간: " + FormatValidityWindow(
                        configuration.TrialCouponValidFromUtc, configuration.TrialCouponValidUntilUtc),
                    "자동 판매 활성화 확인",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                // Button2 (No) is the default, so pressing Enter cancels. Any answer other than
                // Yes returns without saving or changing the working state.
                if (confirm != DialogResult.Yes) return;
            }
            // Inputs are disabled only after confirmation, so a declined prompt leaves the form
            // editable.
            SetWorking(true, "결제 설정을 안전하게 저장하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                {
                    ProductPaymentConfigurationResult result = await ProductPaymentApi.SaveConfigurationAsync(
                        _client, _administratorSession, configuration, timeout.Token);
                    // The returned session and configuration both replace local state, just as in
                    // LoadAsync.
                    _administratorSession = result.AdministratorSession;
                    ApplyConfiguration(result.Configuration);
                    SetStatus("결제 설정을 서버에 저장했습니다.", false);
                }
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Requests a pairing code for the phone app under the same 25-second limit and _working
        /// guard as saving. It stores the refreshed session, tries to copy the code to the
        /// clipboard, and shows the code with its expiry in the status label.
        /// </summary>
        private async Task CreatePairingAsync()
        {
            if (_working) return;
            SetWorking(true, "15분 동안 사용할 수 있는 휴대폰 연결 코드를 만들고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                {
                    ProductSmsGatewayPairingResult pairing =
                        await ProductPaymentApi.CreateSmsGatewayPairingAsync(
                            _client, _administratorSession, timeout.Token);
                    _administratorSession = pairing.AdministratorSession;
                    // Clipboard access can throw, for example when another process holds the
                    // clipboard. The empty catch keeps such a failure from replacing the pairing
                    // result with an error.
                    try { Clipboard.SetText(pairing.PairingCode); }
                    catch { }
                    // DateTime.MinValue is treated as no expiry given, so the generic 15-minute
                    // text is shown. Otherwise the UTC expiry is shown as local clock time; for
                    // example, 05:30:00 UTC appears as 14:30:00 at UTC+9.
                    string expiresText = pairing.ExpiresAtUtc == DateTime.MinValue
                        ? "15분"
                        : pairing.ExpiresAtUtc.ToLocalTime().ToString(
                            "HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture) + "까지";
                    SetStatus(
                        "연결 코드 " + pairing.PairingCode + " · " + expiresText +
                        "\r\n휴대폰 앱에 입력하세요. 코드는 클립보드에도 복사했습니다.",
                        false);
                }
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Builds a new configuration purely from control state, with no validation. Each unchecked
        /// picker yields null. Each checked picker's local value is converted to UTC, so 10:00
        /// local at UTC+9 becomes 01:00 UTC.
        /// </summary>
        private ProductPaymentConfiguration ReadConfiguration()
        {
            ProductPaymentConfiguration result = new ProductPaymentConfiguration
            {
                Enabled = _enabledBox.Checked,
                BankCodeName = _bankBox.Text,
                BankAccountNo = _accountBox.Text,
                AccountHolder = _holderBox.Text,
                DiscountCode = _discountCodeBox.Text,
                DiscountAmount = Decimal.ToInt64(_discountAmountBox.Value),
                DiscountValidFromUtc = _discountValidFromPicker.Checked
                    ? (DateTime?)_discountValidFromPicker.Value.ToUniversalTime()
                    : null,
                DiscountValidUntilUtc = _discountValidUntilPicker.Checked
                    ? (DateTime?)_discountValidUntilPicker.Value.ToUniversalTime()
                    : null,
                TrialCouponCode = _trialCouponCodeBox.Text,
                TrialCouponDurationHours = Decimal.ToInt32(_trialCouponDurationHoursBox.Value),
                TrialCouponValidFromUtc = _trialCouponValidFromPicker.Checked
                    ? (DateTime?)_trialCouponValidFromPicker.Value.ToUniversalTime()
                    : null,
                TrialCouponValidUntilUtc = _trialCouponValidUntilPicker.Checked
                    ? (DateTime?)_trialCouponValidUntilPicker.Value.ToUniversalTime()
                    : null
            };
            // Only keys present in _priceBoxes are written, which means one single-account price
            // per plan.
            foreach (KeyValuePair<string, NumericUpDown> pair in _priceBoxes)
            {
                result.Prices[pair.Key] = Decimal.ToInt64(pair.Value.Value);
            }
            return result;
        }

        /// <summary>
        /// Copies a configuration into the controls. Numeric values are clamped first, because
        /// assigning a NumericUpDown Value outside Minimum and Maximum throws. For example, a
        /// stored duration of 1000 hours shows as 720, and 0 shows as 1.
        /// </summary>
        private void ApplyConfiguration(ProductPaymentConfiguration configuration)
        {
            _enabledBox.Checked = configuration.Enabled;
            _bankBox.Text = configuration.BankCodeName;
            _accountBox.Text = configuration.BankAccountNo;
            _holderBox.Text = configuration.AccountHolder;
            _discountCodeBox.Text = configuration.DiscountCode;
            _discountAmountBox.Value = Math.Max(
                _discountAmountBox.Minimum,
                Math.Min(_discountAmountBox.Maximum, (decimal)configuration.DiscountAmount));
            _trialCouponCodeBox.Text = configuration.TrialCouponCode;
            _trialCouponDurationHoursBox.Value = Math.Max(
                _trialCouponDurationHoursBox.Minimum,
                Math.Min(_trialCouponDurationHoursBox.Maximum, (decimal)configuration.TrialCouponDurationHours));
            // When no bound is stored, each picker shows a fallback time but stays unchecked: now
            // for both starts, now plus 30 days for the discount end, and now plus 7 days for the
            // coupon end. Saving then sends null for that bound unless the administrator ticks the
            // box.
            ApplyValidityPicker(
                _discountValidFromPicker,
                configuration.DiscountValidFromUtc,
                DateTime.Now);
            ApplyValidityPicker(
                _discountValidUntilPicker,
                configuration.DiscountValidUntilUtc,
                DateTime.Now.AddDays(30));
            ApplyValidityPicker(
                _trialCouponValidFromPicker,
                configuration.TrialCouponValidFromUtc,
                DateTime.Now);
            ApplyValidityPicker(
                _trialCouponValidUntilPicker,
                configuration.TrialCouponValidUntilUtc,
                DateTime.Now.AddDays(7));
            // A plan missing from the stored prices is reset to 0, the box minimum, so no value
            // from an earlier load lingers.
            foreach (KeyValuePair<string, NumericUpDown> pair in _priceBoxes)
            {
                long value;
                if (configuration.Prices.TryGetValue(pair.Key, out value))
                    pair.Value.Value = Math.Max(pair.Value.Minimum, Math.Min(pair.Value.Maximum, value));
                else pair.Value.Value = 0;
            }
        }

        /// <summary>
        /// Switches every editable control and both action buttons together. A null or blank text
        /// leaves the status label alone, which is why the finally blocks call this with null: the
        /// success or error message set just before stays visible.
        /// </summary>
        private void SetWorking(bool working, string text)
        {
            _working = working;
            _saveButton.Enabled = !working;
            _pairingButton.Enabled = !working;
            _discountCodeBox.Enabled = !working;
            _discountAmountBox.Enabled = !working;
            _discountValidFromPicker.Enabled = !working;
            _discountValidUntilPicker.Enabled = !working;
            _trialCouponCodeBox.Enabled = !working;
            _trialCouponDurationHoursBox.Enabled = !working;
            _trialCouponValidFromPicker.Enabled = !working;
            _trialCouponValidUntilPicker.Enabled = !working;
            _enabledBox.Enabled = !working;
            _bankBox.Enabled = !working;
            _accountBox.Enabled = !working;
            _holderBox.Enabled = !working;
            foreach (NumericUpDown amount in _priceBoxes.Values) amount.Enabled = !working;
            if (!String.IsNullOrWhiteSpace(text)) SetStatus(text, false);
        }

        /// <summary>
        /// Null text becomes empty. The colour depends on both the error flag and the theme, with a
        /// red tone for errors and a muted tone otherwise.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            _statusLabel.Text = text ?? "";
            _statusLabel.ForeColor = isError
                ? (_darkTheme ? Color.FromArgb(255, 132, 132) : Color.FromArgb(190, 54, 54))
                : (_darkTheme ? Color.FromArgb(159, 173, 194) : Color.FromArgb(68, 76, 90));
        }

        /// <summary>
        /// Chooses one palette from _darkTheme and restyles the whole form. It also registers a
        /// HandleCreated handler, so the window chrome theme is reapplied whenever a handle is
        /// created, in addition to the call in the Shown handler.
        /// </summary>
        private void ApplyAppearance(
            Label title,
            Label providerValue,
            TableLayoutPanel priceGrid,
            Button closeButton)
        {
            Color pageBg = _darkTheme ? Color.FromArgb(10, 15, 23) : Color.FromArgb(244, 247, 252);
            Color cardBg = _darkTheme ? Color.FromArgb(16, 23, 34) : Color.White;
            Color inputBg = _darkTheme ? Color.FromArgb(12, 19, 29) : Color.White;
            Color border = _darkTheme ? Color.FromArgb(42, 55, 75) : Color.FromArgb(202, 212, 226);
            Color text = _darkTheme ? Color.FromArgb(235, 241, 249) : Color.FromArgb(35, 44, 58);
            Color secondary = _darkTheme ? Color.FromArgb(151, 165, 186) : Color.FromArgb(83, 92, 108);
            Color value = _darkTheme ? Color.FromArgb(130, 167, 255) : Color.FromArgb(49, 104, 205);
            Color accent = Color.FromArgb(59, 112, 255);

            BackColor = pageBg;
            // The generic pass runs first. The specific overrides below then replace the plain
            // label colour it gives the title, provider value, guide and status labels.
            ApplyAppearanceToChildren(
                this, pageBg, cardBg, inputBg, border, text, secondary, priceGrid);
            title.ForeColor = text;
            title.BackColor = Color.Transparent;
            providerValue.ForeColor = value;
            providerValue.BackColor = Color.Transparent;
            _guideLabel.ForeColor = secondary;
            _statusLabel.ForeColor = secondary;
            // Both action buttons use the accent fill with no border. The close button gets a
            // neutral fill and a one-pixel border.
            StyleSettingsButton(_pairingButton, accent, Color.White, border, true);
            StyleSettingsButton(_saveButton, accent, Color.White, border, true);
            StyleSettingsButton(
                closeButton,
                _darkTheme ? Color.FromArgb(30, 41, 57) : Color.FromArgb(232, 237, 245),
                text,
                border,
                false);
            HandleCreated += delegate { ApplyWindowTheme(); };
        }

        /// <summary>
        /// Walks the control tree recursively and styles each control by type. TextBox is tested
        /// first, then NumericUpDown, DateTimePicker, CheckBox, Label and TableLayoutPanel. Buttons
        /// are skipped, so StyleSettingsButton alone decides their look. Any other control gets the
        /// page background and the secondary text colour.
        /// </summary>
        private static void ApplyAppearanceToChildren(
            Control parent,
            Color background,
            Color card,
            Color input,
            Color border,
            Color text,
            Color secondary,
            TableLayoutPanel priceGrid)
        {
            foreach (Control control in parent.Controls)
            {
                TextBox textBox = control as TextBox;
                if (textBox != null)
                {
                    textBox.BackColor = input;
                    textBox.ForeColor = text;
                    textBox.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (control is NumericUpDown)
                {
                    NumericUpDown numeric = (NumericUpDown)control;
                    numeric.BackColor = input;
                    numeric.ForeColor = text;
                }
                else if (control is DateTimePicker)
                {
                    DateTimePicker picker = (DateTimePicker)control;
                    picker.BackColor = input;
                    picker.ForeColor = text;
                    picker.CalendarMonthBackground = input;
                    picker.CalendarForeColor = text;
                }
                else if (control is CheckBox)
                {
                    CheckBox check = (CheckBox)control;
                    check.BackColor = Color.Transparent;
                    check.ForeColor = text;
                }
                else if (control is Label)
                {
                    Label label = (Label)control;
                    label.ForeColor = text;
                    // Only labels that are direct children of the price grid get the card colour.
                    // Labels elsewhere stay transparent over their parent.
                    label.BackColor = parent == priceGrid ? card : Color.Transparent;
                }
                else if (control is TableLayoutPanel)
                {
                    TableLayoutPanel table = (TableLayoutPanel)control;
                    // The price grid itself takes the border colour, while its labels take the
                    // card colour. Any other table takes the page background.
                    table.BackColor = table == priceGrid ? border : background;
                }
                else if (!(control is Button))
                {
                    control.BackColor = background;
                    control.ForeColor = secondary;
                }
                // Recursion reaches nested containers such as the price grid, so its labels and
                // price inputs are styled too. priceGrid is passed down unchanged so that grid
                // membership can still be recognised.
                if (control.HasChildren)
                {
                    ApplyAppearanceToChildren(
                        control, background, card, input, border, text, secondary, priceGrid);
                }
            }
        }

        /// <summary>
        /// Applies colours and a bold font, then clips the button to a rounded rectangle with
        /// radius 8. The shape is rebuilt on every Resize, so the clip follows the button size.
        /// </summary>
        private static void StyleSettingsButton(
            Button button,
            Color background,
            Color foreground,
            Color border,
            bool borderless)
        {
            button.BackColor = background;
            button.ForeColor = foreground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = borderless ? 0 : 1;
            button.Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold);
            Action updateShape = delegate
            {
                // A disposed or zero-sized button would produce an invalid path, so the shape
                // update is skipped until the button has a real size.
                if (button.IsDisposed || button.ClientSize.Width <= 0 || button.ClientSize.Height <= 0)
                    return;
                using (GraphicsPath path = RoundedControlGeometry.CreatePath(
                    new Rectangle(0, 0, button.ClientSize.Width, button.ClientSize.Height), 8))
                {
                    Region oldRegion = button.Region;
                    // The new region is assigned before the old one is disposed, so the button
                    // never points at a released region. Disposing the old one frees its graphics
                    // resources on each resize.
                    button.Region = new Region(path);
                    if (oldRegion != null) oldRegion.Dispose();
                }
            };
            button.Resize += delegate { updateShape(); };
            updateShape();
        }

        /// <summary>
        /// Needs a live window handle, so it returns early before the handle exists or after
        /// disposal. It colours the caption and border to match the palette.
        /// </summary>
        private void ApplyWindowTheme()
        {
            if (!IsHandleCreated || IsDisposed)
                return;
            Color caption = _darkTheme ? Color.FromArgb(13, 20, 30) : Color.FromArgb(244, 247, 252);
            Color text = _darkTheme ? Color.FromArgb(235, 241, 249) : Color.FromArgb(35, 44, 58);
            Color border = _darkTheme ? Color.FromArgb(42, 55, 75) : Color.FromArgb(202, 212, 226);
            WindowChromeTheme.Apply(Handle, _darkTheme, caption, text, border);
        }

        /// <summary>
        /// Shows minute precision. ShowCheckBox lets an unchecked picker mean no bound, and every
        /// picker starts unchecked.
        /// </summary>
        private static DateTimePicker MakeValidityPicker(int x, int y, int width)
        {
            return new DateTimePicker
            {
                Location = new Point(x, y),
                Size = new Size(width, 30),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd HH:mm",
                ShowCheckBox = true,
                Checked = false
            };
        }

        /// <summary>
        /// Shows a stored UTC bound in local time, or the fallback when none is stored. Seconds and
        /// smaller units are dropped to match the minute-only format, so 13:45:37.250 becomes
        /// 13:45:00. The check box reflects only whether a stored value exists.
        /// </summary>
        private static void ApplyValidityPicker(
            DateTimePicker picker,
            DateTime? utcValue,
            DateTime fallbackLocal)
        {
            DateTime local = utcValue.HasValue
                ? utcValue.Value.ToLocalTime()
                : fallbackLocal;
            local = new DateTime(
                local.Year,
                local.Month,
                local.Day,
                local.Hour,
                local.Minute,
                0,
                DateTimeKind.Local);
            picker.Value = local;
            picker.Checked = utcValue.HasValue;
        }

        /// <summary>
        /// Renders a validity window in local time for the confirmation prompt. Both bounds missing
        /// gives a no-limit phrase. Only an end gives that end plus an until suffix. Only a start
        /// gives that start plus a from suffix. Both give "start ~ end".
        /// </summary>
        private static string FormatValidityWindow(DateTime? validFromUtc, DateTime? validUntilUtc)
        {
            string start = validFromUtc.HasValue
                ? validFromUtc.Value.ToLocalTime().ToString(
                    "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.CurrentCulture)
                : "";
            string end = validUntilUtc.HasValue
                ? validUntilUtc.Value.ToLocalTime().ToString(
                    "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.CurrentCulture)
                : "";
            if (start.Length == 0 && end.Length == 0) return "제한 없음";
            if (start.Length == 0) return end + "까지";
            if (end.Length == 0) return start + "부터";
            return start + " ~ " + end;
        }

        /// <summary>
        /// Builds the dialog with a new client and an empty session, which satisfies the
        /// constructor's null checks. The dialog is never shown, so LoadAsync does not run. The
        /// method then checks the size, the positions and limits of the discount and coupon
        /// controls, four price boxes, and that the save button ends inside the client area (786 +
        /// 40 = 826 &lt; 848). The grid is found as the first direct child table with five rows.
        /// </summary>
        internal static bool VerifyDiscountSettingsLayoutForSelfTest()
        {
            using (ProductPaymentSettingsDialog dialog = new ProductPaymentSettingsDialog(
                new FirebaseProductAuthClient(),
                new ProductAuthSession()))
            {
                TableLayoutPanel grid = dialog.Controls.OfType<TableLayoutPanel>()
                    .FirstOrDefault(control => control.RowCount == 5);
                return dialog.ClientSize == new Size(720, 848)
                    && dialog._discountCodeBox != null
                    && dialog._discountCodeBox.Top == 234
                    && dialog._discountCodeBox.MaxLength == 32
                    && dialog._discountAmountBox != null
                    && dialog._discountAmountBox.Top == 234
                    && dialog._discountAmountBox.Minimum == 100
                    && dialog._discountAmountBox.Maximum == 99999999
                    && dialog._discountValidFromPicker != null
                    && dialog._discountValidFromPicker.Top == 276
                    && dialog._discountValidFromPicker.ShowCheckBox
                    && dialog._discountValidUntilPicker != null
                    && dialog._discountValidUntilPicker.Top == 276
                    && dialog._trialCouponCodeBox != null
                    && dialog._trialCouponCodeBox.Top == 318
                    && dialog._trialCouponCodeBox.MaxLength == 32
                    && dialog._trialCouponDurationHoursBox != null
                    && dialog._trialCouponDurationHoursBox.Top == 318
                    && dialog._trialCouponDurationHoursBox.Minimum == 1
                    && dialog._trialCouponDurationHoursBox.Maximum == 720
                    && dialog._trialCouponValidFromPicker != null
                    && dialog._trialCouponValidFromPicker.Top == 360
                    && dialog._trialCouponValidUntilPicker != null
                    && dialog._trialCouponValidUntilPicker.Top == 360
                    && grid != null
                    && grid.Top == 414
                    && grid.ColumnCount == 3
                    && dialog._priceBoxes.Count == 4
                    && dialog._statusLabel.Top == 676
                    && dialog._saveButton.Top == 786
                    && dialog._saveButton.FlatStyle == FlatStyle.Flat
                    && dialog._pairingButton.FlatStyle == FlatStyle.Flat
                    && dialog._saveButton.Bottom < dialog.ClientSize.Height;
            }
        }

        /// <summary>
        /// Fills its grid cell with no margin. The light background set here is replaced by the
        /// card colour when ApplyAppearanceToChildren styles the grid's direct child labels.
        /// </summary>
        private static Label MakeGridLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(246, 248, 252)
            };
        }
    }
}
