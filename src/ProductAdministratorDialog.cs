/*
 * Runs the administrator window for buyer accounts and their licences. It loads every buyer record
 * from the auth client and merges in the latest runtime-log time for each user. Each buyer is
 * shown as a ListView row whose Tag holds its record. Selecting a row fills the editor below
 * through LoadSelectedBuyer. Save, PC reset and delete send the editor state or the selected id to
 * the client, then patch the local _buyers list and redraw it with RebuildBuyerList instead of
 * fetching the whole list again. Each async button handler follows the same order: a _working
 * guard, SetWorking(true), a call with its own timeout, storing the AdministratorSession the call
 * hands back, then SetWorking(false) in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductAdministratorDialog : Form
    {
        private readonly FirebaseProductAuthClient _client;
        /// <summary>
        /// Replaced after each successful server call with the session that call returns, so later
        /// calls and the AdministratorSession property use the newest one; this is why it is not
        /// readonly.
        /// </summary>
        private ProductAuthSession _administratorSession;
        private readonly ListView _buyerList;
        private readonly Label _summaryLabel;
        private readonly Label _statusLabel;
        private readonly Button _createButton;
        private readonly Button _refreshButton;
        private readonly Button _releaseButton;
        private readonly Button _runtimeLogsButton;
        private readonly Button _paymentButton;
        private readonly Button _promotionUsageButton;
        private readonly Button _saveButton;
        private readonly Button _resetDevicesButton;
        private readonly Button _deleteBuyerButton;
        private readonly Button _closeButton;
        private readonly TextBox _displayNameBox;
        private readonly TextBox _emailBox;
        private readonly ComboBox _statusBox;
        private readonly ComboBox _planBox;
        private readonly DateTimePicker _expiresAtPicker;
        private readonly NumericUpDown _maximumDevicesBox;
        private readonly NumericUpDown _maximumAccountsBox;
        private readonly Label _registeredDevicesLabel;
        /// <summary>
        /// Filled by AddQuickPeriodButton so that SetEditorEnabled can enable or disable the expiry
        /// shortcut buttons together with the other editor fields.
        /// </summary>
        private readonly List<Button> _quickPeriodButtons = new List<Button>();
        /// <summary>
        /// Local copy of the last buyer list from the server. RebuildBuyerList draws rows from it,
        /// and save, reset and delete patch it in place instead of fetching the list again.
        /// </summary>
        private List<ProductBuyerLicenseRecord> _buyers = new List<ProductBuyerLicenseRecord>();
        /// <summary>
        /// Latest runtime-log time per user id, compared ordinally. It is emptied when the log
        /// fetch fails, so _runtimeActivityAvailable is what tells "no record" apart from "could
        /// not check".
        /// </summary>
        private Dictionary<string, DateTime> _latestRuntimeActivityUtcByUserId = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// False after a failed log fetch, so rows show the cannot-check text instead of treating
        /// every buyer as having no record.
        /// </summary>
        private bool _runtimeActivityAvailable;
        /// <summary>
        /// Busy flag set by SetWorking. The action handlers return early while it is true, and
        /// FormClosing cancels a close so the pending call can finish and report back to an open
        /// form.
        /// </summary>
        private bool _working;
        /// <summary>
        /// True while the editor controls are being filled or cleared in code, so a nested
        /// LoadSelectedBuyer and the quick-period buttons ignore that moment.
        /// </summary>
        private bool _loadingSelection;

        /// <summary>
        /// Builds the whole form in code: a five-row root table holding the header, toolbar, buyer
        /// list, editor group and status line, then wires the events. The buyer list is only
        /// fetched once the form is shown.
        /// </summary>
        internal ProductAdministratorDialog(FirebaseProductAuthClient client, ProductAuthSession administratorSession)
        {
            _client = client ?? throw new ArgumentNullException("client");
            _administratorSession = administratorSession ?? throw new ArgumentNullException("administratorSession");

            Text = "obrimex 자동재등록 · 관리자 페이지";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(1180, 760);
            MinimumSize = new Size(980, 680);
            Font = new Font("Malgun Gothic", 9.5f);
            BackColor = Color.FromArgb(246, 248, 252);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(16);
            root.ColumnCount = 1;
            // Rows are a 58 px header, a 48 px toolbar, the buyer list taking all spare height, a
            // 210 px editor and a 36 px status line, so resizing the window only grows the list.
            root.RowCount = 5;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 210F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            Controls.Add(root);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.Margin = Padding.Empty;
            header.ColumnCount = 2;
            header.RowCount = 1;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Fixed 460 px right column for the summary counts; longer text is ellipsed by
            // AutoEllipsis rather than wrapped.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 460F));
            Label title = new Label();
            title.Dock = DockStyle.Fill;
            title.Text = "구매자 계정 · 이용권 관리";
            title.Font = new Font("Malgun Gothic", 18f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(36, 88, 174);
            title.TextAlign = ContentAlignment.MiddleLeft;
            _summaryLabel = new Label();
            _summaryLabel.Dock = DockStyle.Fill;
            _summaryLabel.Text = "구매자 목록을 불러오는 중입니다.";
            _summaryLabel.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            _summaryLabel.ForeColor = Color.FromArgb(67, 76, 92);
            _summaryLabel.TextAlign = ContentAlignment.MiddleRight;
            _summaryLabel.AutoEllipsis = true;
            _summaryLabel.UseCompatibleTextRendering = false;
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(_summaryLabel, 1, 0);
            root.Controls.Add(header, 0, 0);

            FlowLayoutPanel toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.Margin = Padding.Empty;
            toolbar.FlowDirection = FlowDirection.LeftToRight;
            // Without wrapping, the seven toolbar buttons stay on one row, and at narrow widths
            // the later ones are clipped instead of moving to a second line.
            toolbar.WrapContents = false;
            toolbar.Padding = new Padding(0, 4, 0, 4);
            _createButton = MakeAdminButton("새 구매자 생성", 146, Color.FromArgb(28, 126, 96), Color.White);
            _refreshButton = MakeAdminButton("목록 새로고침", 132, Color.FromArgb(49, 104, 205), Color.White);
            _releaseButton = MakeAdminButton("배포 버전 설정", 142, Color.FromArgb(116, 81, 171), Color.White);
            _runtimeLogsButton = MakeAdminButton("서버 로그 확인", 132, Color.FromArgb(45, 126, 151), Color.White);
            _paymentButton = MakeAdminButton("결제 설정", 116, Color.FromArgb(28, 126, 96), Color.White);
            _promotionUsageButton = MakeAdminButton("쿠폰 사용 현황", 132, Color.FromArgb(173, 99, 32), Color.White);
            _closeButton = MakeAdminButton("창 닫기", 100, Color.FromArgb(230, 234, 240), Color.FromArgb(55, 62, 75));
            toolbar.Controls.Add(_createButton);
            toolbar.Controls.Add(_refreshButton);
            toolbar.Controls.Add(_releaseButton);
            toolbar.Controls.Add(_runtimeLogsButton);
            toolbar.Controls.Add(_paymentButton);
            toolbar.Controls.Add(_promotionUsageButton);
            toolbar.Controls.Add(_closeButton);
            root.Controls.Add(toolbar, 0, 1);

            Panel listPanel = new Panel();
            listPanel.Dock = DockStyle.Fill;
            listPanel.Margin = new Padding(0, 4, 0, 10);
            listPanel.BackColor = Color.White;
            listPanel.BorderStyle = BorderStyle.FixedSingle;
            _buyerList = new ListView();
            _buyerList.Dock = DockStyle.Fill;
            _buyerList.View = View.Details;
            _buyerList.FullRowSelect = true;
            _buyerList.GridLines = true;
            // Keeps the selected buyer highlighted while focus is in the editor fields below.
            _buyerList.HideSelection = false;
            // Single selection matches GetSelectedBuyer, which returns null unless exactly one row
            // is selected.
            _buyerList.MultiSelect = false;
            _buyerList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _buyerList.BorderStyle = BorderStyle.None;
            // These twelve columns are filled by position, so their order must match the order of
            // the SubItems.Add calls in RebuildBuyerList.
            _buyerList.Columns.Add("표시 이름", 150, HorizontalAlignment.Left);
            _buyerList.Columns.Add("로그인 이메일", 210, HorizontalAlignment.Left);
            _buyerList.Columns.Add("이용권", 110, HorizontalAlignment.Center);
            _buyerList.Columns.Add("상태", 72, HorizontalAlignment.Center);
            _buyerList.Columns.Add("프로그램", 88, HorizontalAlignment.Center);
            _buyerList.Columns.Add("최근 사용", 132, HorizontalAlignment.Center);
            _buyerList.Columns.Add("만료일", 145, HorizontalAlignment.Center);
            _buyerList.Columns.Add("허용 PC", 70, HorizontalAlignment.Center);
            _buyerList.Columns.Add("사용 계정", 76, HorizontalAlignment.Center);
            _buyerList.Columns.Add("등록 PC", 70, HorizontalAlignment.Center);
            _buyerList.Columns.Add("비밀번호", 92, HorizontalAlignment.Center);
            _buyerList.Columns.Add("Firebase UID", 210, HorizontalAlignment.Left);
            listPanel.Controls.Add(_buyerList);
            root.Controls.Add(listPanel, 0, 2);

            GroupBox editor = new GroupBox();
            editor.Dock = DockStyle.Fill;
            editor.Margin = Padding.Empty;
            editor.Text = "선택한 구매자 이용권 수정";
            editor.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            editor.ForeColor = Color.FromArgb(50, 58, 72);
            editor.BackColor = Color.White;
            editor.Padding = new Padding(10);
            TableLayoutPanel editorLayout = new TableLayoutPanel();
            editorLayout.Dock = DockStyle.Fill;
            editorLayout.Margin = Padding.Empty;
            // Eight columns form four label and field pairs.
            editorLayout.ColumnCount = 8;
            editorLayout.RowCount = 4;
            for (int i = 0; i < 4; i++)
            {
                // Label columns are 82 px except the fourth (i == 3), which is 92 px; each field
                // column takes a quarter of the remaining width.
                editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, i == 3 ? 92F : 82F));
                editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            editor.Controls.Add(editorLayout);
            root.Controls.Add(editor, 0, 3);

            AddEditorLabel(editorLayout, 0, 0, "표시 이름");
            _displayNameBox = MakeEditorTextBox();
            _displayNameBox.MaxLength = 100;
            editorLayout.Controls.Add(_displayNameBox, 1, 0);
            AddEditorLabel(editorLayout, 2, 0, "로그인 이메일");
            _emailBox = MakeEditorTextBox();
            _emailBox.MaxLength = 254;
            editorLayout.Controls.Add(_emailBox, 3, 0);
            AddEditorLabel(editorLayout, 4, 0, "이용 상태");
            // DropDownList restricts status to these two entries. Index 0 means active and index 1
            // means suspended, which LoadSelectedBuyer and SaveSelectedBuyerAsync rely on.
            _statusBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 6, 8, 5) };
            _statusBox.Items.AddRange(new object[] { "활성", "중지" });
            editorLayout.Controls.Add(_statusBox, 5, 0);
            AddEditorLabel(editorLayout, 6, 0, "이용권");
            // Plain DropDown lets a plan be typed freely up to 100 characters; the list only
            // offers suggestions, and LoadSelectedBuyer adds any stored plan that is missing from
            // it.
            _planBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 100, Margin = new Padding(2, 6, 8, 5) };
            _planBox.Items.AddRange(ProductBuyerAccountRequest.GetAllowedPlanNames());
            editorLayout.Controls.Add(_planBox, 7, 0);

            AddEditorLabel(editorLayout, 0, 1, "만료일");
            _expiresAtPicker = new DateTimePicker();
            _expiresAtPicker.Dock = DockStyle.Fill;
            _expiresAtPicker.Format = DateTimePickerFormat.Custom;
            // Minutes are shown because expiry is kept with a time of day. The picker holds local
            // time, which is converted to UTC on save.
            _expiresAtPicker.CustomFormat = "yyyy-MM-dd HH:mm";
            _expiresAtPicker.Margin = new Padding(2, 6, 8, 5);
            editorLayout.Controls.Add(_expiresAtPicker, 1, 1);
            AddEditorLabel(editorLayout, 2, 1, "허용 PC");
            // Allowed PCs range from 1 to 100 and accounts from 1 to 30. LoadSelectedBuyer clamps
            // stored values into these ranges before assigning them.
            _maximumDevicesBox = MakeEditorNumber(1, 100);
            editorLayout.Controls.Add(_maximumDevicesBox, 3, 1);
            AddEditorLabel(editorLayout, 4, 1, "사용 계정");
            _maximumAccountsBox = MakeEditorNumber(1, 30);
            editorLayout.Controls.Add(_maximumAccountsBox, 5, 1);
            AddEditorLabel(editorLayout, 6, 1, "등록 PC");
            // Read-only count of registered device ids; it is not edited through this editor.
            _registeredDevicesLabel = new Label();
            _registeredDevicesLabel.Dock = DockStyle.Fill;
            _registeredDevicesLabel.Text = "-";
            _registeredDevicesLabel.TextAlign = ContentAlignment.MiddleLeft;
            _registeredDevicesLabel.Margin = new Padding(4, 0, 8, 0);
            _registeredDevicesLabel.ForeColor = Color.FromArgb(48, 86, 145);
            editorLayout.Controls.Add(_registeredDevicesLabel, 7, 1);

            AddEditorLabel(editorLayout, 0, 2, "빠른 기간");
            FlowLayoutPanel quickPeriodPanel = new FlowLayoutPanel();
            quickPeriodPanel.Dock = DockStyle.Fill;
            quickPeriodPanel.Margin = Padding.Empty;
            quickPeriodPanel.FlowDirection = FlowDirection.LeftToRight;
            quickPeriodPanel.WrapContents = false;
            quickPeriodPanel.Padding = new Padding(2, 4, 0, 2);
            // Each shortcut adds its day count to the expiry currently in the picker, not to
            // today's date.
            AddQuickPeriodButton(quickPeriodPanel, 1);
            AddQuickPeriodButton(quickPeriodPanel, 3);
            AddQuickPeriodButton(quickPeriodPanel, 7);
            AddQuickPeriodButton(quickPeriodPanel, 30);
            Label quickPeriodHint = new Label();
            quickPeriodHint.AutoSize = true;
            quickPeriodHint.Text = "현재 등록된 만료일에 선택한 기간을 더합니다.";
            quickPeriodHint.ForeColor = Color.FromArgb(83, 92, 108);
            quickPeriodHint.Margin = new Padding(10, 8, 0, 0);
            quickPeriodPanel.Controls.Add(quickPeriodHint);
            editorLayout.Controls.Add(quickPeriodPanel, 1, 2);
            // Spans the seven columns to the right of its label.
            editorLayout.SetColumnSpan(quickPeriodPanel, 7);

            FlowLayoutPanel actionRow = new FlowLayoutPanel();
            actionRow.Dock = DockStyle.Fill;
            actionRow.Margin = Padding.Empty;
            // Right-to-left flow puts the save button at the far right, with reset and then delete
            // to its left, in the order they are added.
            actionRow.FlowDirection = FlowDirection.RightToLeft;
            actionRow.WrapContents = false;
            actionRow.Padding = new Padding(0, 4, 0, 0);
            _saveButton = MakeAdminButton("이용권 저장", 130, Color.FromArgb(49, 104, 205), Color.White);
            _resetDevicesButton = MakeAdminButton("PC 등록 초기화", 142, Color.FromArgb(204, 119, 36), Color.White);
            _deleteBuyerButton = MakeAdminButton("구매자 삭제", 126, Color.FromArgb(190, 54, 54), Color.White);
            actionRow.Controls.Add(_saveButton);
            actionRow.Controls.Add(_resetDevicesButton);
            actionRow.Controls.Add(_deleteBuyerButton);
            editorLayout.Controls.Add(actionRow, 0, 3);
            editorLayout.SetColumnSpan(actionRow, 8);

            _statusLabel = new Label();
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.Margin = new Padding(2, 4, 2, 0);
            _statusLabel.Text = "관리자 페이지를 준비하고 있습니다.";
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.AutoEllipsis = true;
            _statusLabel.ForeColor = Color.FromArgb(67, 76, 92);
            root.Controls.Add(_statusLabel, 0, 4);

            // Fires for selection set from code in RebuildBuyerList as well as for clicks, so the
            // editor always follows the highlighted row.
            _buyerList.SelectedIndexChanged += delegate { LoadSelectedBuyer(); };
            // The async handlers resume on the UI thread after each await, so the methods they
            // call can update controls directly.
            _refreshButton.Click += async delegate { await ReloadBuyersAsync(); };
            _createButton.Click += async delegate { await CreateBuyerAsync(); };
            _releaseButton.Click += async delegate { await ManageProductReleaseAsync(); };
            _runtimeLogsButton.Click += async delegate { await ShowRuntimeLogsAsync(); };
            _paymentButton.Click += delegate { ShowPaymentSettings(); };
            _promotionUsageButton.Click += async delegate { await ShowPromotionUsageAsync(); };
            _saveButton.Click += async delegate { await SaveSelectedBuyerAsync(); };
            _resetDevicesButton.Click += async delegate { await ResetSelectedBuyerDevicesAsync(); };
            _deleteBuyerButton.Click += async delegate { await DeleteSelectedBuyerAsync(); };
            _closeButton.Click += delegate { Close(); };
            // A close attempt during a server call is cancelled and explained in the status line
            // instead.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (_working)
                {
                    e.Cancel = true;
                    SetStatus("진행 중인 관리자 작업이 끝난 뒤 창을 닫아 주세요.", false);
                }
            };
            // The first load starts only once the window is visible, so the loading status and
            // wait cursor are seen.
            Shown += async delegate
            {
                UiLayoutHelper.NormalizeButtons(this);
                await ReloadBuyersAsync();
            };

            // The editor starts disabled until a buyer row is selected.
            SetEditorEnabled(false);
            UiLayoutHelper.ApplyRoundedButtonCards(this, 8);
        }

        /// <summary>
        /// Exposes the newest session, because server calls made from this dialog replace the one
        /// passed to the constructor.
        /// </summary>
        internal ProductAuthSession AdministratorSession
        {
            get { return _administratorSession; }
        }

        /// <summary>
        /// Recolours the dialog for a dark or light host: it picks a palette from darkTheme and
        /// then walks every child control.
        /// </summary>
        internal void ApplyEmbeddedAppearance(bool darkTheme)
        {
            Color background = darkTheme ? Color.FromArgb(15, 23, 38) : Color.FromArgb(246, 248, 252);
            Color surface = darkTheme ? Color.FromArgb(25, 35, 52) : Color.White;
            Color input = darkTheme ? Color.FromArgb(17, 26, 39) : Color.White;
            Color text = darkTheme ? Color.FromArgb(231, 237, 246) : Color.FromArgb(50, 58, 72);
            Color muted = darkTheme ? Color.FromArgb(162, 177, 200) : Color.FromArgb(67, 76, 92);
            Color neutralButton = darkTheme ? Color.FromArgb(51, 65, 85) : Color.FromArgb(236, 241, 248);
            Color neutralButtonHover = darkTheme ? Color.FromArgb(65, 81, 104) : Color.FromArgb(224, 232, 243);
            Color buttonBorder = darkTheme ? Color.FromArgb(71, 85, 105) : Color.FromArgb(190, 201, 216);

            BackColor = background;
            ApplyEmbeddedAppearanceToChildren(this, background, surface, input, text, muted, neutralButton, neutralButtonHover, buttonBorder);
        }

        /// <summary>
        /// Recursive pass over the control tree. The first matching type check decides a control's
        /// colours, and then its own children are visited.
        /// </summary>
        private static void ApplyEmbeddedAppearanceToChildren(Control parent, Color background, Color surface, Color input, Color text, Color muted,
            Color neutralButton, Color neutralButtonHover, Color buttonBorder)
        {
            foreach (Control control in parent.Controls)
            {
                ListView list = control as ListView;
                if (list != null)
                {
                    list.BackColor = input;
                    list.ForeColor = text;
                }
                else if (control is TextBox || control is ComboBox || control is DateTimePicker || control is NumericUpDown)
                {
                    control.BackColor = input;
                    control.ForeColor = text;
                }
                else if (control is Button)
                {
                    Button button = (Button)control;
                    // A button counts as neutral when all its RGB channels exceed 180. The close
                    // button (230, 234, 240) and the quick-period buttons (232, 238, 248) qualify,
                    // while coloured buttons such as (28, 126, 96) do not and keep their colour.
                    bool neutral = button.BackColor.R > 180 && button.BackColor.G > 180 && button.BackColor.B > 180;
                    if (neutral)
                    {
                        button.BackColor = neutralButton;
                        button.ForeColor = text;
                        button.FlatAppearance.BorderColor = buttonBorder;
                    }
                    // Coloured buttons hover and press with a slightly lightened shade of their
                    // own background, from ControlPaint.Light with 0.08.
                    Color hover = neutral ? neutralButtonHover : ControlPaint.Light(button.BackColor, .08F);
                    button.FlatAppearance.MouseOverBackColor = hover;
                    button.FlatAppearance.MouseDownBackColor = hover;
                }
                else if (control is GroupBox || control is Panel)
                {
                    control.BackColor = surface;
                    control.ForeColor = text;
                }
                else if (control is Label)
                {
                    Label label = (Label)control;
                    // Transparent labels show the colour of whichever container they sit on.
                    label.BackColor = Color.Transparent;
                    label.ForeColor = text;
                }
                else if (control is TableLayoutPanel || control is FlowLayoutPanel)
                {
                    control.BackColor = background;
                }

                // Children are visited whichever branch matched, so nested layouts are recoloured
                // too.
                ApplyEmbeddedAppearanceToChildren(control, background, surface, input, text, muted, neutralButton, neutralButtonHover, buttonBorder);
            }
        }

        /// <summary>
        /// Payment settings are edited in their own modal dialog that receives the current session.
        /// If the dialog ends holding a session, that session replaces this dialog's session.
        /// </summary>
        private void ShowPaymentSettings()
        {
            if (_working)
            {
                return;
            }
            using (ProductPaymentSettingsDialog dialog = new ProductPaymentSettingsDialog(_client, _administratorSession))
            {
                dialog.ShowDialog(this);
                if (dialog.AdministratorSession != null)
                {
                    _administratorSession = dialog.AdministratorSession;
                }
            }
        }

        private async Task ShowPromotionUsageAsync()
        {
            if (_working)
            {
                return;
            }
            // Declared outside the try so the usage dialog can open after the finally has cleared
            // the busy state. It stays null on any failure, which is already reported in the
            // status line.
            ProductPromotionUsageResult result = null;
            SetWorking(true, "쿠폰 실제 활성화 현황을 불러오고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    result = await ProductPaymentApi.GetPromotionUsageStatsAsync(_client, _administratorSession, timeout.Token);
                    _administratorSession = result.AdministratorSession;
                    // N0 formats counts with group separators in the current culture; for example,
                    // 1234 becomes 1,234 under an English culture.
                    SetStatus("할인코드 " + result.DiscountActivatedCount.ToString("N0", CultureInfo.CurrentCulture)
                        + "회 · 무료쿠폰 " + result.TrialActivatedCount.ToString("N0", CultureInfo.CurrentCulture) + "회가 실제 활성화되었습니다.", false);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (Exception exception)
            {
                // Timeouts also land here and are shown with the exception's own message.
                SetStatus("쿠폰 실제 활성화 현황을 불러오지 못했습니다. " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
            if (result == null)
            {
                return;
            }
            using (ProductPromotionUsageDialog dialog = new ProductPromotionUsageDialog(result))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shared factory for flat action buttons, 36 px tall with an 8 px gap on the right.
        /// </summary>
        private static Button MakeAdminButton(string text, int width, Color backColor, Color foreColor)
        {
            Button button = new Button();
            button.Text = text;
            button.Size = new Size(width, 36);
            button.Margin = new Padding(0, 0, 8, 0);
            button.BackColor = backColor;
            button.ForeColor = foreColor;
            button.FlatStyle = FlatStyle.Flat;
            button.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            button.TextAlign = ContentAlignment.MiddleCenter;
            // Only buttons created with the exact close-button grey (230, 234, 240) get a 1 px
            // border; all others, including the pale quick-period buttons, are borderless.
            button.FlatAppearance.BorderSize = backColor == Color.FromArgb(230, 234, 240) ? 1 : 0;
            button.FlatAppearance.BorderColor = Color.FromArgb(190, 198, 210);
            return button;
        }

        private static void AddEditorLabel(TableLayoutPanel layout, int column, int row, string text)
        {
            Label label = new Label();
            label.Dock = DockStyle.Fill;
            label.Text = text;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(2, 0, 4, 0);
            label.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(58, 66, 80);
            layout.Controls.Add(label, column, row);
        }

        private static TextBox MakeEditorTextBox()
        {
            TextBox textBox = new TextBox();
            textBox.Dock = DockStyle.Fill;
            textBox.Margin = new Padding(2, 7, 8, 5);
            return textBox;
        }

        private static NumericUpDown MakeEditorNumber(int minimum, int maximum)
        {
            NumericUpDown number = new NumericUpDown();
            number.Dock = DockStyle.Fill;
            number.Minimum = minimum;
            number.Maximum = maximum;
            // Starts at the minimum so the control holds a valid value before any buyer is loaded.
            number.Value = minimum;
            number.TextAlign = HorizontalAlignment.Center;
            number.Margin = new Padding(2, 6, 8, 5);
            return number;
        }

        /// <summary>
        /// Adds one expiry shortcut button. Its day count is captured by the click handler and also
        /// kept in Tag.
        /// </summary>
        private void AddQuickPeriodButton(FlowLayoutPanel panel, int days)
        {
            Button button = MakeAdminButton("만료일 +" + days.ToString() + "일", 108, Color.FromArgb(232, 238, 248), Color.FromArgb(49, 79, 130));
            button.Height = 32;
            button.Tag = days;
            button.Click += delegate
            {
                // Ignored while a server call runs or while the editor is being filled.
                if (_working || _loadingSelection)
                {
                    return;
                }
                DateTime current = _expiresAtPicker.Value;
                // Assigning a Value past the picker's MaxDate throws, so when adding the days
                // would pass MaxDate, MaxDate is used instead. For example, with days 30 and the
                // current value only 10 days before MaxDate, current is later than maximumBase and
                // the new value becomes MaxDate.
                DateTime maximumBase = _expiresAtPicker.MaxDate.AddDays(-days);
                DateTime next = current > maximumBase ? _expiresAtPicker.MaxDate : current.AddDays(days);
                _expiresAtPicker.Value = next;
                // Only the picker changes here; nothing reaches the server until the save button
                // runs SaveSelectedBuyerAsync.
                SetStatus("만료일을 " + next.ToString("yyyy-MM-dd HH:mm") + "까지 연장했습니다. [이용권 저장]을 누르면 서버에 반영됩니다.", false);
            };
            _quickPeriodButtons.Add(button);
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Fetches all buyers and then the runtime logs, and rebuilds the list. It keeps a buyer
        /// selected: preferredUserId if given, otherwise the row selected now, otherwise the first
        /// row.
        /// </summary>
        private async Task ReloadBuyersAsync(string preferredUserId = null)
        {
            if (_working)
            {
                return;
            }
            string selectedUserId = preferredUserId;
            // The current selection has to be read before RebuildBuyerList clears and refills the
            // list.
            if (string.IsNullOrWhiteSpace(selectedUserId) && GetSelectedBuyer() != null)
            {
                selectedUserId = GetSelectedBuyer().UserId;
            }
            SetWorking(true, "구매자 계정과 이용권 목록을 불러오고 있습니다.");
            try
            {
                // This 30-second token only covers the buyer-list request; the log fetch below has
                // its own 45-second token.
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    ProductBuyerLicenseListResult result = await _client.ListBuyerAccountsAsync(_administratorSession, timeout.Token);
                    // The session returned with the list replaces the old one before the log fetch
                    // uses it.
                    _administratorSession = result.AdministratorSession;
                    // A null buyer list from the server is treated as empty.
                    _buyers = result.Buyers ?? new List<ProductBuyerLicenseRecord>();
                    string activityWarning = string.Empty;
                    // Log fetch failures, timeouts included, are caught here so the buyer list
                    // still shows. Only the usage columns fall back to the cannot-check state, and
                    // a warning is appended to the status message.
                    try
                    {
                        using (CancellationTokenSource activityTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                        {
                            List<ProductRuntimeLogDocument> logs = await new FirebaseProductRuntimeLogClient().ListAllAsync(_administratorSession, activityTimeout.Token);
                            // Reduces the logs to the newest time per owner id, which feeds the
                            // in-use and last-used columns.
                            _latestRuntimeActivityUtcByUserId = FirebaseProductRuntimeLogClient.BuildLatestActivityByOwner(logs);
                            _runtimeActivityAvailable = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        _latestRuntimeActivityUtcByUserId.Clear();
                        _runtimeActivityAvailable = false;
                        activityWarning = " 프로그램 사용 상태는 확인하지 못했습니다: " + exception.Message;
                    }
                    RebuildBuyerList(selectedUserId);
                    // Counts buyers with no stored email, including records without a licence; the
                    // message asks for an email to be entered and saved for each of them.
                    int accountlessCount = _buyers.Count(buyer => string.IsNullOrWhiteSpace(buyer.License == null ? "" : buyer.License.Email));
                    string message = "구매자 " + _buyers.Count.ToString() + "개 계정의 이용권을 불러왔습니다.";
                    if (accountlessCount > 0)
                    {
                        message += " 이메일 미저장 " + accountlessCount.ToString() + "개는 계정을 선택해 로그인 이메일을 입력한 뒤 [이용권 저장]을 눌러 주세요.";
                    }
                    message += activityWarning;
                    SetStatus(message, false);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                SetStatus("구매자 목록 응답 시간이 초과되었습니다. [목록 새로고침]을 눌러 다시 시도해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("구매자 목록을 불러오지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Redraws every row from _buyers and recomputes the header counts. A licence whose Status
        /// is active (in any letter case) reads as active until ExpiresAtUtc and as expired after
        /// it; any other status reads as suspended.
        /// </summary>
        private void RebuildBuyerList(string preferredUserId)
        {
            _buyerList.BeginUpdate();
            try
            {
                _buyerList.Items.Clear();
                ListViewItem selectedItem = null;
                DateTime now = DateTime.UtcNow;
                foreach (ProductBuyerLicenseRecord buyer in _buyers)
                {
                    // A missing licence is drawn from an empty ProductLicenseInfo, so the row
                    // still appears.
                    ProductLicenseInfo license = buyer.License ?? new ProductLicenseInfo();
                    // Expiry is checked only for active licences, so a suspended licence past its
                    // date still reads as suspended.
                    bool expired = string.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase) && license.ExpiresAtUtc <= now;
                    string statusText = string.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase) ? (expired ? "만료" : "활성") : "중지";
                    ListViewItem item = new ListViewItem(string.IsNullOrWhiteSpace(license.DisplayName) ? "(이름 없음)" : license.DisplayName);
                    // Needed for the per-cell colours set below; without it, every cell would
                    // follow the item's own colours.
                    item.UseItemStyleForSubItems = false;
                    item.SubItems.Add(string.IsNullOrWhiteSpace(license.Email) ? "-" : license.Email);
                    item.SubItems.Add(string.IsNullOrWhiteSpace(license.Plan) ? "-" : license.Plan);
                    item.SubItems.Add(statusText);
                    // MinValue stands for "no log entry", and TryGetValue also sets it to MinValue
                    // when the id is missing.
                    DateTime lastUsedUtc = DateTime.MinValue;
                    if (_runtimeActivityAvailable)
                    {
                        // A null user id is looked up as an empty string, because Dictionary keys
                        // can't be null.
                        _latestRuntimeActivityUtcByUserId.TryGetValue(buyer.UserId == null ? "" : buyer.UserId, out lastUsedUtc);
                    }
                    // In use means the last log is at most 12 minutes old. A log from 5 minutes
                    // ago shows 사용 중 and one from 20 minutes ago shows 오프라인. No entry shows 기록 없음,
                    // and a failed log fetch shows 확인 불가 on every row.
                    string runtimeStatus = _runtimeActivityAvailable
                        ? (lastUsedUtc == DateTime.MinValue ? "기록 없음" : (now - lastUsedUtc <= TimeSpan.FromMinutes(12) ? "사용 중" : "오프라인"))
                        : "확인 불가";
                    ListViewItem.ListViewSubItem runtimeSubItem = item.SubItems.Add(runtimeStatus);
                    if (runtimeStatus == "사용 중")
                    {
                        runtimeSubItem.ForeColor = Color.FromArgb(28, 126, 96);
                    }
                    // The last-used time is shown in local time without the year.
                    item.SubItems.Add(lastUsedUtc == DateTime.MinValue ? "-" : lastUsedUtc.ToLocalTime().ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    item.SubItems.Add(license.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    item.SubItems.Add(license.MaximumDevices.ToString(CultureInfo.InvariantCulture));
                    item.SubItems.Add(license.MaximumAccounts.ToString(CultureInfo.InvariantCulture));
                    item.SubItems.Add((license.DeviceIds == null ? 0 : license.DeviceIds.Count).ToString(CultureInfo.InvariantCulture));
                    item.SubItems.Add(license.PasswordChangeRequired ? "변경 필요" : "변경 완료");
                    item.SubItems.Add(buyer.UserId);
                    item.Tag = buyer;
                    // Suspended rows are drawn red and expired rows orange across all cells, which
                    // overrides the green in-use cell.
                    if (statusText == "중지")
                    {
                        foreach (ListViewItem.ListViewSubItem subItem in item.SubItems)
                        {
                            subItem.ForeColor = Color.FromArgb(175, 55, 55);
                        }
                    }
                    else if (statusText == "만료")
                    {
                        foreach (ListViewItem.ListViewSubItem subItem in item.SubItems)
                        {
                            subItem.ForeColor = Color.FromArgb(177, 101, 30);
                        }
                    }
                    _buyerList.Items.Add(item);
                    // Remembers the preferred buyer's row by exact ordinal id match.
                    if (!string.IsNullOrWhiteSpace(preferredUserId) && string.Equals(buyer.UserId, preferredUserId, StringComparison.Ordinal))
                    {
                        selectedItem = item;
                    }
                }
                // Falls back to the first row when the preferred buyer is absent, for example
                // after a delete.
                if (selectedItem == null && _buyerList.Items.Count > 0)
                {
                    selectedItem = _buyerList.Items[0];
                }
                if (selectedItem != null)
                {
                    // Setting Selected raises SelectedIndexChanged, which fills the editor through
                    // LoadSelectedBuyer.
                    selectedItem.Selected = true;
                    selectedItem.Focused = true;
                    selectedItem.EnsureVisible();
                }
            }
            finally
            {
                // Called in finally so the list repaints even if building a row throws.
                _buyerList.EndUpdate();
            }
            // Usable licences are active and not yet expired at this moment; everything else
            // counts as suspended or expired. For 10 buyers with 6 usable, the header reads 6
            // usable and 4 suspended or expired.
            int activeCount = _buyers.Count(buyer => string.Equals(buyer.License == null ? "" : buyer.License.Status, "active", StringComparison.OrdinalIgnoreCase)
                && buyer.License.ExpiresAtUtc > DateTime.UtcNow);
            int inactiveCount = Math.Max(0, _buyers.Count - activeCount);
            // Uses the same 12-minute rule as the per-row status, and is zero when the logs could
            // not be read.
            int runtimeActiveCount = _runtimeActivityAvailable
                ? _buyers.Count(buyer => { DateTime lastUsedUtc; return _latestRuntimeActivityUtcByUserId.TryGetValue(buyer.UserId == null ? "" : buyer.UserId, out lastUsedUtc) && lastUsedUtc != DateTime.MinValue && DateTime.UtcNow - lastUsedUtc <= TimeSpan.FromMinutes(12); })
                : 0;
            _summaryLabel.Text = "전체 " + _buyers.Count.ToString() + "개 · 사용 중 " + runtimeActiveCount.ToString() + "개 · 사용 가능 " + activeCount.ToString() + "개 · 중지/만료 " + inactiveCount.ToString() + "개";
            // With no rows, nothing gets selected and no selection event fills the editor, so it
            // is cleared and disabled here.
            if (_buyerList.Items.Count == 0)
            {
                ClearEditor();
            }
        }

        /// <summary>
        /// Null unless exactly one row is selected; the row's Tag holds the record it was drawn
        /// from.
        /// </summary>
        private ProductBuyerLicenseRecord GetSelectedBuyer()
        {
            if (_buyerList.SelectedItems.Count != 1)
            {
                return null;
            }
            return _buyerList.SelectedItems[0].Tag as ProductBuyerLicenseRecord;
        }

        /// <summary>
        /// Copies the selected buyer's licence into the editor. Values are clamped to what each
        /// control accepts, because out-of-range assignments to DateTimePicker.Value and
        /// NumericUpDown.Value throw.
        /// </summary>
        private void LoadSelectedBuyer()
        {
            // Skips calls made while the editor is already being filled or cleared.
            if (_loadingSelection)
            {
                return;
            }
            ProductBuyerLicenseRecord buyer = GetSelectedBuyer();
            // A row without a licence leaves the editor cleared and disabled.
            if (buyer == null || buyer.License == null)
            {
                ClearEditor();
                return;
            }
            _loadingSelection = true;
            try
            {
                ProductLicenseInfo license = buyer.License;
                _displayNameBox.Text = license.DisplayName ?? "";
                _emailBox.Text = license.Email ?? "";
                // "active" in any letter case maps to index 0; every other status, blank included,
                // maps to suspended.
                _statusBox.SelectedIndex = string.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                // A blank plan is shown as the 30-day plan name. A stored plan that is not among
                // the suggestions is added so the combo box can display it.
                string plan = string.IsNullOrWhiteSpace(license.Plan) ? "30일 이용권" : license.Plan;
                if (!_planBox.Items.Contains(plan))
                {
                    _planBox.Items.Add(plan);
                }
                _planBox.Text = plan;
                // UTC values are converted to local time for the picker; values of any other kind
                // are used as they are.
                DateTime expiryLocal = license.ExpiresAtUtc.Kind == DateTimeKind.Utc ? license.ExpiresAtUtc.ToLocalTime() : license.ExpiresAtUtc;
                if (expiryLocal < _expiresAtPicker.MinDate)
                {
                    expiryLocal = _expiresAtPicker.MinDate;
                }
                if (expiryLocal > _expiresAtPicker.MaxDate)
                {
                    expiryLocal = _expiresAtPicker.MaxDate;
                }
                _expiresAtPicker.Value = expiryLocal;
                // For example, a stored limit of 0 PCs shows as 1 and a limit of 150 shows as 100;
                // saving then writes the clamped value.
                _maximumDevicesBox.Value = Math.Max(_maximumDevicesBox.Minimum, Math.Min(_maximumDevicesBox.Maximum, license.MaximumDevices));
                _maximumAccountsBox.Value = Math.Max(_maximumAccountsBox.Minimum, Math.Min(_maximumAccountsBox.Maximum, license.MaximumAccounts));
                _registeredDevicesLabel.Text = (license.DeviceIds == null ? 0 : license.DeviceIds.Count).ToString() + "대 등록됨";
            }
            finally
            {
                _loadingSelection = false;
            }
            // The editor is enabled only when no server call is running. During the rebuild after
            // a save or reset it stays disabled until SetWorking(false) re-enables it.
            SetEditorEnabled(!_working);
            // A blank email marks a record that still needs its login email linked, so the status
            // line asks for it.
            if (string.IsNullOrWhiteSpace(buyer.License.Email) && !_working)
            {
                SetStatus("이전 버전에서 만든 계정입니다. Firebase Authentication에 등록된 로그인 이메일을 입력하고 [이용권 저장]을 눌러 목록에 연결해 주세요.", false);
            }
        }

        /// <summary>
        /// Empties and disables the editor, raising _loadingSelection around the resets just as
        /// LoadSelectedBuyer does.
        /// </summary>
        private void ClearEditor()
        {
            _loadingSelection = true;
            try
            {
                _displayNameBox.Clear();
                _emailBox.Clear();
                // An index of -1 leaves no status selected.
                _statusBox.SelectedIndex = -1;
                _planBox.Text = "";
                _maximumDevicesBox.Value = 1;
                _maximumAccountsBox.Value = 1;
                _registeredDevicesLabel.Text = "-";
            }
            finally
            {
                _loadingSelection = false;
            }
            SetEditorEnabled(false);
        }

        /// <summary>
        /// Collects the new buyer's details from a modal dialog and sends them. It then shows a
        /// summary and reloads the list with the new buyer selected.
        /// </summary>
        private async Task CreateBuyerAsync()
        {
            if (_working)
            {
                return;
            }
            ProductBuyerAccountRequest request;
            using (ProductBuyerAccountDialog dialog = new ProductBuyerAccountDialog())
            {
                // Cancelling, or a dialog that yields no request, ends here before anything is
                // marked busy.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Request == null)
                {
                    return;
                }
                request = dialog.Request;
            }
            // From here on, the request's sensitive fields are cleared in finally whatever the
            // outcome.
            SetWorking(true, "새 구매자 프로그램 계정과 이용권을 생성하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                {
                    ProductBuyerAccountCreationResult result = await _client.CreateBuyerAccountAsync(_administratorSession, request, timeout.Token);
                    _administratorSession = result.AdministratorSession;
                    SetStatus("구매자 계정 생성 완료: " + result.Email, false);
                    MessageBox.Show(this,
                        "구매자 계정과 이용권을 생성했습니다.\r\n\r\n"
                        + "이메일: " + result.Email + "\r\n"
                        + "표시 이름: " + result.License.DisplayName + "\r\n"
                        + "이용권: " + result.License.Plan + "\r\n"
                        + "만료일: " + result.License.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "\r\n"
                        + "허용 PC: " + result.License.MaximumDevices.ToString() + "대\r\n"
                        + "사용 가능 계정: " + result.License.MaximumAccounts.ToString() + "개\r\n\r\n"
                        + "입력한 임시 비밀번호와 이메일을 구매자에게 전달해 주세요.\r\n구매자는 최초 로그인 직후 새 비밀번호를 설정해야 합니다.",
                        "구매자 계정 생성 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The busy state must be dropped before reloading, because ReloadBuyersAsync
                    // returns at once while _working is true. The finally then calls
                    // SetWorking(false) again, which leaves the same state.
                    SetWorking(false, null);
                    // Passing the new user id makes RebuildBuyerList select the created buyer.
                    await ReloadBuyersAsync(result.UserId);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                // A timeout doesn't say whether the account was created, so the message sends the
                // administrator to check the server.
                SetStatus("구매자 계정 생성 응답 시간이 초과되었습니다. Firebase Authentication과 Firestore에서 계정 생성 여부를 확인해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("구매자 계정을 생성하지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                request.ClearSensitive();
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Works in two phases. First it reads the current release with a refreshed session; then,
        /// while idle, it shows the settings dialog; finally it saves the edited release in a
        /// second busy phase.
        /// </summary>
        private async Task ManageProductReleaseAsync()
        {
            if (_working)
            {
                return;
            }
            SetWorking(true, "서버에 저장된 최신 배포 버전을 확인하고 있습니다.");
            ProductReleaseInfo currentRelease;
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // Both calls share one 30-second token, so the refresh and the read together
                    // must finish within it.
                    _administratorSession = await _client.RefreshAndValidateAsync(_administratorSession, timeout.Token);
                    currentRelease = await _client.GetProductReleaseAsync(_administratorSession, timeout.Token);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
                return;
            }
            catch (OperationCanceledException)
            {
                SetStatus("배포 버전 정보를 불러오는 시간이 초과되었습니다. 잠시 후 다시 시도해 주세요.", true);
                return;
            }
            catch (Exception exception)
            {
                SetStatus("배포 버전 정보를 불러오지 못했습니다: " + exception.Message, true);
                return;
            }
            finally
            {
                // Runs on the early returns as well, so a failed read does not leave the dialog
                // busy.
                SetWorking(false, null);
            }

            ProductReleaseInfo nextRelease;
            // The dialog opens only after a successful read; every catch returns, so
            // currentRelease is assigned by this point.
            using (ProductReleaseSettingsDialog dialog = new ProductReleaseSettingsDialog(currentRelease))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Release == null)
                {
                    return;
                }
                nextRelease = dialog.Release;
            }

            SetWorking(true, "최신 배포 버전을 서버에 저장하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    ProductReleaseSaveResult result = await _client.SaveProductReleaseAsync(_administratorSession, nextRelease, timeout.Token);
                    _administratorSession = result.AdministratorSession;
                    // The version shown comes from the release the server returned, not from the
                    // edited copy.
                    SetStatus("배포 버전 저장 완료: v" + result.Release.LatestVersion + " · 사용자는 로그인 때 또는 실행 중 최대 10분 이내에 확인합니다.", false);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                SetStatus("배포 버전 저장 응답 시간이 초과되었습니다. 다시 열어 저장 결과를 확인해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("배포 버전을 저장하지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Refreshes the session, downloads all runtime logs and shows them in a viewer. The viewer
        /// opens inside the busy phase, so the main controls stay disabled until it closes.
        /// </summary>
        private async Task ShowRuntimeLogsAsync()
        {
            if (_working)
            {
                return;
            }
            SetWorking(true, "로그인 계정별 최근 실행 로그를 불러오고 있습니다.");
            try
            {
                // Separate tokens give the session refresh 20 seconds and the log download 60
                // seconds.
                using (CancellationTokenSource refreshTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    _administratorSession = await _client.RefreshAndValidateAsync(_administratorSession, refreshTimeout.Token);
                }
                FirebaseProductRuntimeLogClient logClient = new FirebaseProductRuntimeLogClient();
                List<ProductRuntimeLogDocument> logs;
                using (CancellationTokenSource logTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    logs = await logClient.ListAllAsync(_administratorSession, logTimeout.Token);
                }
                // Each log document counts as one PC record in the message.
                SetStatus("서버 로그 " + logs.Count.ToString(CultureInfo.InvariantCulture) + "개 PC 기록을 불러왔습니다.", false);
                using (ProductRuntimeLogViewerDialog dialog = new ProductRuntimeLogViewerDialog(logs))
                {
                    dialog.ShowDialog(this);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                SetStatus("서버 로그 응답 시간이 초과되었습니다. 잠시 후 다시 시도해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("서버 로그를 불러오지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Builds an update request from the editor fields, checks it locally and sends it. It then
        /// patches the local list with the record the server returns.
        /// </summary>
        private async Task SaveSelectedBuyerAsync()
        {
            if (_working)
            {
                return;
            }
            ProductBuyerLicenseRecord selected = GetSelectedBuyer();
            if (selected == null)
            {
                SetStatus("수정할 구매자 계정을 목록에서 선택해 주세요.", true);
                return;
            }
            ProductBuyerLicenseUpdateRequest request = new ProductBuyerLicenseUpdateRequest();
            request.UserId = selected.UserId;
            request.Email = _emailBox.Text;
            request.DisplayName = _displayNameBox.Text;
            request.Plan = _planBox.Text;
            // Index 1 saves as suspended; any other index, including no selection, saves as
            // active.
            request.Status = _statusBox.SelectedIndex == 1 ? "suspended" : "active";
            // The picker value is treated as local time and converted to UTC for the server.
            request.ExpiresAtUtc = _expiresAtPicker.Value.ToUniversalTime();
            // decimal.ToInt32 drops any fractional part toward zero.
            request.MaximumDevices = decimal.ToInt32(_maximumDevicesBox.Value);
            request.MaximumAccounts = decimal.ToInt32(_maximumAccountsBox.Value);
            try
            {
                // Validation runs before the busy state, so rejected input only shows its message
                // and leaves the editor usable.
                request.Validate();
            }
            catch (ProductAuthException exception)
            {
                SetStatus(exception.Message, true);
                return;
            }
            SetWorking(true, "선택한 구매자 이용권을 저장하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    ProductBuyerLicenseOperationResult result = await _client.UpdateBuyerLicenseAsync(_administratorSession, request, timeout.Token);
                    _administratorSession = result.AdministratorSession;
                    // Replaces the buyer locally and redraws, re-selecting the same user, instead
                    // of fetching the whole list again.
                    ReplaceBuyer(result.Buyer);
                    RebuildBuyerList(result.Buyer.UserId);
                    SetStatus("이용권 저장 완료: " + result.Buyer.License.DisplayName, false);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                SetStatus("이용권 저장 응답 시간이 초과되었습니다. 목록을 새로고침해 결과를 확인해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("이용권을 저장하지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Clears the selected buyer's registered PCs after a confirmation that defaults to No,
        /// then redraws from the returned record.
        /// </summary>
        private async Task ResetSelectedBuyerDevicesAsync()
        {
            if (_working)
            {
                return;
            }
            ProductBuyerLicenseRecord selected = GetSelectedBuyer();
            if (selected == null)
            {
                SetStatus("PC 등록을 초기화할 구매자 계정을 선택해 주세요.", true);
                return;
            }
            // A missing licence or device list counts as zero devices, and zero ends here with an
            // informational message.
            int deviceCount = selected.License == null || selected.License.DeviceIds == null ? 0 : selected.License.DeviceIds.Count;
            if (deviceCount == 0)
            {
                SetStatus("선택한 구매자 계정에는 등록된 PC가 없습니다.", false);
                return;
            }
            // The prompt names the buyer by display name, falling back to the user id when the
            // name is null.
            if (MessageBox.Show(this,
                (selected.License == null || selected.License.DisplayName == null ? selected.UserId : selected.License.DisplayName) + " 계정의 등록 PC " + deviceCount.ToString() + "대를 모두 초기화할까요?\r\n"
                + "다음 로그인 PC가 새로 등록됩니다.",
                "PC 등록 초기화", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            SetWorking(true, "선택한 구매자의 PC 등록 목록을 초기화하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // The server returns the updated record, which replaces the local one just as
                    // a save does.
                    ProductBuyerLicenseOperationResult result = await _client.ResetBuyerDevicesAsync(_administratorSession, selected.UserId, timeout.Token);
                    _administratorSession = result.AdministratorSession;
                    ReplaceBuyer(result.Buyer);
                    RebuildBuyerList(result.Buyer.UserId);
                    SetStatus("PC 등록 초기화 완료: " + result.Buyer.License.DisplayName, false);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                SetStatus("PC 등록 초기화 응답 시간이 초과되었습니다. 목록을 새로고침해 결과를 확인해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("PC 등록 목록을 초기화하지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Deletes the buyer on the server after a confirmation that defaults to No, then drops
        /// that buyer from the local list without a reload.
        /// </summary>
        private async Task DeleteSelectedBuyerAsync()
        {
            if (_working)
            {
                return;
            }
            ProductBuyerLicenseRecord selected = GetSelectedBuyer();
            // A row without a licence is refused here along with having no selection.
            if (selected == null || selected.License == null)
            {
                SetStatus("삭제할 구매자 계정을 목록에서 선택해 주세요.", true);
                return;
            }
            string displayName = string.IsNullOrWhiteSpace(selected.License.DisplayName) ? selected.UserId : selected.License.DisplayName;
            string email = string.IsNullOrWhiteSpace(selected.License.Email) ? "-" : selected.License.Email;
            if (MessageBox.Show(this,
                "다음 구매자를 삭제할까요?\r\n\r\n"
                + "표시 이름: " + displayName + "\r\n"
                + "로그인 이메일: " + email + "\r\n"
                + "Firebase UID: " + selected.UserId + "\r\n\r\n"
                + "로그인 계정, 이용권, 설정·사진, 로그, 주문·결제·쿠폰 기록을 모두 삭제합니다.\r\n"
                + "이 작업은 되돌릴 수 없습니다.",
                "구매자 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            SetWorking(true, "선택한 구매자의 모든 관련 정보를 삭제하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                {
                    ProductBuyerDeletionResult result = await _client.DeleteBuyerAsync(_administratorSession, selected.UserId, timeout.Token);
                    _administratorSession = result.AdministratorSession;
                    // Removes every local record with that exact user id.
                    _buyers.RemoveAll(buyer => string.Equals(buyer.UserId, selected.UserId, StringComparison.Ordinal));
                    // A null preference selects the first remaining row, or clears the editor when
                    // none is left.
                    RebuildBuyerList(null);
                    SetStatus("구매자 삭제 완료: " + displayName, false);
                    MessageBox.Show(this,
                        "구매자의 로그인 계정과 모든 관련 서버 정보를 삭제했습니다.\r\n"
                        + "이용권, 설정·사진, 실행 로그, 주문·결제·쿠폰 기록도 함께 삭제되었습니다.\r\n"
                        + "같은 이메일은 새 구매자 계정을 만들 때 다시 사용할 수 있습니다.",
                        "구매자 삭제 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (ProductAuthException exception)
            {
                HandleAdministratorError(exception);
            }
            catch (OperationCanceledException)
            {
                SetStatus("구매자 삭제 응답 시간이 초과되었습니다. 목록을 새로고침해 결과를 확인해 주세요.", true);
            }
            catch (Exception exception)
            {
                SetStatus("구매자를 삭제하지 못했습니다: " + exception.Message, true);
            }
            finally
            {
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Merges one record returned by the server into _buyers: it replaces the entry with the
        /// same user id or appends the record, then re-sorts.
        /// </summary>
        private void ReplaceBuyer(ProductBuyerLicenseRecord updated)
        {
            // Records without a user id are ignored.
            if (updated == null || string.IsNullOrWhiteSpace(updated.UserId))
            {
                return;
            }
            int index = _buyers.FindIndex(buyer => string.Equals(buyer.UserId, updated.UserId, StringComparison.Ordinal));
            if (index >= 0)
            {
                // When the returned licence has a blank email, the email already held for that
                // buyer is copied in, so the row keeps showing its login email.
                if (updated.License == null || string.IsNullOrWhiteSpace(updated.License.Email))
                {
                    updated.License.Email = _buyers[index].License == null ? "" : _buyers[index].License.Email ?? "";
                }
                _buyers[index] = updated;
            }
            else
            {
                _buyers.Add(updated);
            }
            // Sorts by display name ignoring case in the current culture, with missing names
            // treated as empty, then by user id ordinally to break ties. For example, "alpha"
            // sorts before "Beta", and two buyers both named "Shop" follow the order of their ids.
            _buyers = _buyers
                .OrderBy(buyer => buyer.License == null ? "" : buyer.License.DisplayName ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(buyer => buyer.UserId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Shows the auth error. When the exception asks for it, the stored session is deleted
        /// first, and any failure there is ignored so the message still appears.
        /// </summary>
        private void HandleAdministratorError(ProductAuthException exception)
        {
            if (exception.ClearStoredSession)
            {
                try
                {
                    ProductSessionStore.Delete();
                }
                catch
                {
                }
            }
            SetStatus(exception.Message, true);
        }

        /// <summary>
        /// Switches the busy state. It disables or enables the toolbar, buyer list and close
        /// button, enables the editor only when idle with a buyer selected, and shows the wait
        /// cursor while busy. A null or blank message leaves the current status text.
        /// </summary>
        private void SetWorking(bool working, string message)
        {
            _working = working;
            _createButton.Enabled = !working;
            _refreshButton.Enabled = !working;
            _releaseButton.Enabled = !working;
            _runtimeLogsButton.Enabled = !working;
            _paymentButton.Enabled = !working;
            _promotionUsageButton.Enabled = !working;
            _closeButton.Enabled = !working;
            _buyerList.Enabled = !working;
            SetEditorEnabled(!working && GetSelectedBuyer() != null);
            UseWaitCursor = working;
            if (!string.IsNullOrWhiteSpace(message))
            {
                SetStatus(message, false);
            }
        }

        /// <summary>
        /// Enables the editor fields, save and quick-period buttons together. PC reset also needs
        /// at least one registered device, and delete also needs a selection.
        /// </summary>
        private void SetEditorEnabled(bool enabled)
        {
            _displayNameBox.Enabled = enabled;
            _emailBox.Enabled = enabled;
            _statusBox.Enabled = enabled;
            _planBox.Enabled = enabled;
            _expiresAtPicker.Enabled = enabled;
            _maximumDevicesBox.Enabled = enabled;
            _maximumAccountsBox.Enabled = enabled;
            _saveButton.Enabled = enabled;
            _resetDevicesButton.Enabled = enabled && GetSelectedBuyer() != null
                && GetSelectedBuyer().License != null
                && GetSelectedBuyer().License.DeviceIds != null
                && GetSelectedBuyer().License.DeviceIds.Count > 0;
            _deleteBuyerButton.Enabled = enabled && GetSelectedBuyer() != null;
            foreach (Button button in _quickPeriodButtons)
            {
                button.Enabled = enabled;
            }
        }

        private void SetStatus(string message, bool isError)
        {
            // Errors are shown in red and other messages in blue; a null message becomes empty
            // text.
            _statusLabel.Text = message == null ? "" : message;
            _statusLabel.ForeColor = isError ? Color.FromArgb(190, 54, 54) : Color.FromArgb(49, 104, 205);
        }
    }
}
