/*
 * Builds the whole main window in one constructor: a three-row root grid holding the dark header,
 * a command toolbar and a workspace grid, plus per-account dashboards and log columns inside the
 * workspace. It then creates one relist engine per regular account and a premium inquiry engine,
 * and wires every button, toggle and selector to handlers that share in-progress flags
 * (`_selectedAccountLoginInProgress`, `_allAccountsStartInProgress`, `_allAccountsStopInProgress`,
 * `_closeInProgress`). Those flags make login, start-all and stop-all refuse to overlap. Three
 * Windows Forms timers drive countdowns, license revalidation and cloud coordinators on the UI
 * thread. Minimizing hides the window to the tray, and closing runs in two phases: a first
 * cancelled close that stops and disposes everything, then an approved second close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Mirrors the timeline auto-scroll toggle. Its CheckedChanged handler writes this field,
        /// and it starts true to match the toggle's initial `Checked = true`.
        /// </summary>
        private bool _activityAutoScrollEnabled = true;
        /// <summary>
        /// A semaphore with an initial and maximum count of 1, so at most one caller holds it at a
        /// time and others wait or fail their Wait call.
        /// </summary>
        private readonly SemaphoreSlim _premiumInquiryProfileSwitchLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Plain monitor object used with `lock`; it holds no data of its own.
        /// </summary>
        private readonly object _accountStartPreparationLock = new object();
        /// <summary>
        /// One credential client instance for the lifetime of the form. The Shown handler's load
        /// and sync calls run after the form is displayed.
        /// </summary>
        private readonly FirebaseProductMarketplaceCredentialClient _marketplaceCredentialClient = new FirebaseProductMarketplaceCredentialClient();
        /// <summary>
        /// Keyed by control, so each control maps to at most one tooltip text.
        /// </summary>
        private readonly Dictionary<Control, string> _toolTipTexts = new Dictionary<Control, string>();
        /// <summary>
        /// `List&lt;T&gt;` is not synchronized, so any access from more than one thread needs one
        /// of the lock objects declared below.
        /// </summary>
        private readonly List<LogLine> _deferredLogLines = new List<LogLine>();
        private readonly List<string> _premiumInquiryLogLines = new List<string>();
        private readonly object _premiumInquiryLogLock = new object();
        private readonly object _deferredUiLock = new object();
        /// <summary>
        /// Empty string rather than null lets version comparisons skip a null check. The
        /// constructor overwrites it from the session.
        /// </summary>
        private string _lastNotifiedProductUpdateVersion = "";
        /// <summary>
        /// -1 is below any real account count, so it marks that no maximum has been applied yet.
        /// </summary>
        private int _appliedMaximumAccounts = -1;
        /// <summary>
        /// MinValue would mean "due at once", but the constructor pushes the first validation ten
        /// minutes past startup.
        /// </summary>
        private DateTime _nextProductLicenseValidationUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at construction time rather than MinValue, so time since the last successful
        /// validation is measured from startup.
        /// </summary>
        private DateTime _lastProductLicenseValidationSuccessUtc = DateTime.UtcNow;
        /// <summary>
        /// MinValue means "never happened", so `UtcNow - MinValue` is enormous and any
        /// minimum-interval check against these timestamps passes the first time.
        /// </summary>
        private DateTime _lastPremiumInquiryMemoryRestartUtc = DateTime.MinValue;
        private DateTime _lastAnyProactiveMemoryRestartUtc = DateTime.MinValue;
        private DateTime _nextBrowserMemoryRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// Both arguments are required. The session drives the account count, appearance settings,
        /// license buttons and cloud coordinators built below.
        /// </summary>
        internal MainForm(FirebaseProductAuthClient productAuthClient, ProductAuthSession productAuthSession)
        {
            // Throws before any control or engine is created, so a null argument leaves nothing
            // half-built to dispose.
            _productAuthClient = productAuthClient ?? throw new ArgumentNullException("productAuthClient");
            _productAuthSession = productAuthSession ?? throw new ArgumentNullException("productAuthSession");
            // The account count is fixed here and sizes the selector items, the dashboard grid
            // columns and the log grid columns later in this constructor.
            _configuredRegularAccountCount = ResolveInitialRegularAccountCount(_productAuthSession);
            // Runs before any loop over `_dashboards`, `_accountLogBoxes`, `_engines` or
            // `_statuses` below, because those loops index the per-account arrays.
            InitializeAccountCollections(_configuredRegularAccountCount);
            // `?? ""` keeps the field non-null even when the session has no recorded version.
            _lastNotifiedProductUpdateVersion = _productAuthSession.LastNotifiedUpdateVersion ?? "";
            Text = ProgramDisplayTitle;
            // Configures the appearance store for this session before `GetMode` is read on the
            // next line and again for the theme selector.
            ApplicationAppearanceSettingsStore.ConfigureForSession(_productAuthSession);
            _darkTheme = ApplicationAppearanceSettingsStore.ResolveDarkTheme(ApplicationAppearanceSettingsStore.GetMode());
            _totalPhysicalMemoryBytes = SystemMemoryInfo.GetTotalPhysicalMemoryBytes();
            // `AllPaintingInWmPaint` plus `OptimizedDoubleBuffer` paints through an off-screen
            // buffer to cut flicker; `UpdateStyles` applies the new style bits to the existing
            // window.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            // The delays are in milliseconds: a tip appears after 450 ms, stays 12 s, and moving
            // between controls reshows after 100 ms. `ShowAlways` shows tips even when the form is
            // not active.
            _contentToolTip = new ToolTip
            {
                AutoPopDelay = 12000,
                InitialDelay = 450,
                ReshowDelay = 100,
                ShowAlways = true
            };

            // Any failure extracting the executable's icon is swallowed, and the form keeps its
            // default icon.
            try
            {
                Icon extractedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (extractedIcon != null)
                {
                    Icon = extractedIcon;
                }
            }
            catch
            {
            }

            // The tray icon stays hidden until the Resize handler below sees a minimize.
            _trayIcon = new NotifyIcon();
            // Falls back to the stock application icon when the form has no icon.
            _trayIcon.Icon = Icon ?? SystemIcons.Application;
            _trayIcon.Text = "obrimex 자동재등록";
            _trayIcon.Visible = false;
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            ToolStripMenuItem trayOpen = new ToolStripMenuItem("프로그램 열기");
            trayOpen.Click += delegate { RestoreFromTray(); };
            ToolStripMenuItem trayExit = new ToolStripMenuItem("프로그램 종료");
            // Exit calls Close, so it goes through the two-phase FormClosing handler below rather
            // than ending the process directly.
            trayExit.Click += delegate { Close(); };
            trayMenu.Items.Add(trayOpen);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(trayExit);
            _trayIcon.ContextMenuStrip = trayMenu;
            _trayIcon.DoubleClick += delegate { RestoreFromTray(); };
            // Manual start position means Windows does not choose a placement; the 1500×900 client
            // size is the initial size and 1180×720 the smallest the user can resize to.
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(1500, 900);
            MinimumSize = new Size(1180, 720);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            // DPI scaling scales the fixed pixel sizes and positions used throughout this
            // constructor on high-DPI displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Malgun Gothic", 10F, FontStyle.Regular);
            BackColor = Color.FromArgb(246, 248, 252);

            // Root grid rows: 70 px header, 64 px command toolbar, and the rest for the workspace.
            TableLayoutPanel banner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                RowStyles = { new RowStyle(SizeType.Absolute, 70F), new RowStyle(SizeType.Absolute, 64F), new RowStyle(SizeType.Percent, 100F) }
            };
            banner.Tag = "root";
            Controls.Add(banner);

            // Workspace grid: a 205 px navigation column, a fill content column and a 0 px drawer
            // column. Its rows are a fill main row, a 160 px timeline row and a 0 px row.
            _workspaceLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(20, 10, 20, 12),
                ColumnCount = 3,
                RowCount = 3,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 205F),
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.Absolute, 0F)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 100F),
                    new RowStyle(SizeType.Absolute, 160F),
                    new RowStyle(SizeType.Absolute, 0F)
                },
                Tag = "workspace"
            };
            banner.Controls.Add(_workspaceLayout, 0, 2);

            _workspaceNavigationPanel = BuildWorkspaceNavigationPanel();
            _workspaceLayout.Controls.Add(_workspaceNavigationPanel, 0, 0);
            _settingsDrawer = BuildSettingsDrawerPanel();
            // The settings drawer sits in the 0 px-wide third column and spans all three rows, so
            // it takes no width while that column stays at 0.
            _workspaceLayout.Controls.Add(_settingsDrawer, 2, 0);
            _workspaceLayout.SetRowSpan(_settingsDrawer, 3);

            // Kept in `_appHeaderPanel` so header layout and theming can reach it after the
            // constructor ends.
            Panel headerBanner = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.FromArgb(24, 32, 45), Tag = "app-header" };
            _appHeaderPanel = headerBanner;
            banner.Controls.Add(headerBanner, 0, 0);

            Label title = new Label { AutoSize = true, Text = ProgramDisplayTitle, Font = new Font("Malgun Gothic", 16.5F, FontStyle.Bold), ForeColor = Color.White, Location = new Point(28, 8) };
            _appHeaderTitle = title;
            headerBanner.Controls.Add(title);

            Label subtitle = new Label { AutoSize = true, Text = "자동재등록 운영 콘솔", Font = new Font("Malgun Gothic", 8.5F), ForeColor = Color.FromArgb(230, 238, 255), Location = new Point(32, 47) };
            headerBanner.Controls.Add(subtitle);

            // Anchored top-right, so when the header widens it keeps its distance from the right
            // edge instead of its fixed left position.
            Label uiStatus = new Label { AutoSize = false, Location = new Point(810, 19), Size = new Size(150, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = "●  전체 상태  대기", Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(151, 164, 185), TextAlign = ContentAlignment.MiddleCenter };
            _overallStatusLabel = uiStatus;
            headerBanner.Controls.Add(uiStatus);

            // Text comes from `BuildProductLicenseSummary` at construction time. `AutoEllipsis =
            // false` keeps the summary from being clipped with "...".
            _productLicenseLabel = new HeaderLicenseLabel
            {
                AutoSize = false,
                Location = new Point(1050, 12),
                Size = new Size(270, 46),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = BuildProductLicenseSummary(),
                Font = new Font("Malgun Gothic", 8.7F, FontStyle.Bold),
                ForeColor = Color.FromArgb(235, 242, 255),
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = false
            };
            headerBanner.Controls.Add(_productLicenseLabel);

            _productLogoutButton = new RoundedActionButton
            {
                Location = new Point(1386, 16),
                Size = new Size(86, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "로그아웃",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(36, 78, 164),
                ForeColor = Color.White,
                Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _productLogoutButton.FlatAppearance.BorderColor = Color.FromArgb(190, 211, 255);
            _productLogoutButton.FlatAppearance.BorderSize = 1;
            // Logout runs synchronously on the UI thread from the click.
            _productLogoutButton.Click += delegate
            {
                LogOutProductAccount();
            };
            headerBanner.Controls.Add(_productLogoutButton);

            // No Location is set on this button or the upgrade button. Visible uses `!= true`, so
            // a null session or license counts as non-administrator and shows the button. Only an
            // explicit `IsAdministrator == true` hides it.
            _productRenewButton = new RoundedActionButton
            {
                Size = new Size(104, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "이용권 연장",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(36, 78, 164),
                ForeColor = Color.White,
                Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Visible = _productAuthSession?.License?.IsAdministrator != true
            };
            _productRenewButton.FlatAppearance.BorderColor = Color.FromArgb(190, 211, 255);
            _productRenewButton.FlatAppearance.BorderSize = 1;
            // An async event handler: the click returns at the first await and the purchase flow
            // continues on the UI thread.
            _productRenewButton.Click += async delegate
            {
                await PurchaseLicenseRenewalAsync();
            };
            headerBanner.Controls.Add(_productRenewButton);

            _productAccountUpgradeButton = new RoundedActionButton
            {
                Size = new Size(126, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "추가 계정 구매",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(36, 78, 164),
                ForeColor = Color.White,
                Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Visible = _productAuthSession?.License?.IsAdministrator != true
            };
            _productAccountUpgradeButton.FlatAppearance.BorderColor = Color.FromArgb(190, 211, 255);
            _productAccountUpgradeButton.FlatAppearance.BorderSize = 1;
            _productAccountUpgradeButton.Click += async delegate
            {
                await PurchaseAdditionalBuyerAccountAsync();
            };
            headerBanner.Controls.Add(_productAccountUpgradeButton);

            // Single-cell content grid with an 8 px left pad. The dashboard grid and the settings
            // host are both placed in its cell (0,0) below, and one of them is shown at a time.
            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(8, 0, 0, 0),
                ColumnCount = 1,
                RowCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                RowStyles = { new RowStyle(SizeType.Percent, 100F) }
            };
            _contentLayout = content;
            content.Tag = "content";
            _workspaceLayout.Controls.Add(content, 1, 0);

            // Starts hidden. It is placed at cell (0,0) spanning two columns and three rows, so
            // when shown it covers the navigation, content and timeline area.
            _premiumInspectionHostPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Visible = false,
                Tag = "premium-inspection-host"
            };
            _workspaceLayout.Controls.Add(_premiumInspectionHostPanel, 0, 0);
            _workspaceLayout.SetColumnSpan(_premiumInspectionHostPanel, 2);
            _workspaceLayout.SetRowSpan(_premiumInspectionHostPanel, 3);

            Panel actionToolbar = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "command-bar"
            };
            banner.Controls.Add(actionToolbar, 0, 1);

            // Assigned to both `_topActionFlowLayout` and `_topNavigationFlowLayout`, so both
            // fields refer to the same panel. `WrapContents = false` keeps the buttons on one
            // line.
            FlowLayoutPanel navigationFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14, 4, 8, 4),
                WrapContents = false,
                AutoScroll = false
            };
            _topActionFlowLayout = navigationFlow;
            _topNavigationFlowLayout = navigationFlow;
            actionToolbar.Controls.Add(navigationFlow);

            // A fixed 470 px strip docked to the toolbar's right edge for the premium,
            // administrator and settings buttons. `AutoScroll = false` means overflow is clipped,
            // not scrolled.
            FlowLayoutPanel utilityFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 470,
                Padding = new Padding(4, 4, 20, 4),
                WrapContents = false,
                AutoScroll = false,
                FlowDirection = FlowDirection.LeftToRight,
                Tag = "top-utility-actions"
            };
            actionToolbar.Controls.Add(utilityFlow);
            _topUtilityFlowLayout = utilityFlow;

            _dashboardNavigationButton = MakeNavigationButton("⌂  대시보드", true);
            _accountSettingsNavigationButton = MakeNavigationButton("계정1 설정", false);
            _recordNavigationButton = MakeNavigationButton("◷  작업 기록", false);
            _premiumInspectionNavigationButton = MakeNavigationButton("▥  프리미엄 검열", false);
            // The premium and administrator buttons get a wider 146×36 size after creation than
            // the other navigation buttons.
            _premiumInspectionNavigationButton.Size = new Size(146, 36);
            _administratorNavigationButton = MakeNavigationButton("⚒  관리자 페이지", false);
            _administratorNavigationButton.Size = new Size(146, 36);
            navigationFlow.Controls.Add(_dashboardNavigationButton);
            navigationFlow.Controls.Add(_accountSettingsNavigationButton);
            navigationFlow.Controls.Add(_recordNavigationButton);
            utilityFlow.Controls.Add(_premiumInspectionNavigationButton);
            utilityFlow.Controls.Add(_administratorNavigationButton);

            // Hidden from view, but its `SelectedIndex` is still the account index the
            // selected-login handler reads.
            _accountSelector = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // With a count of 3 this adds "계정 1", "계정 2", "계정 3". Setting `SelectedIndex = 0`
            // right after requires at least one item; an empty ComboBox throws
            // ArgumentOutOfRangeException on that assignment.
            for (int accountMenuIndex = 0; accountMenuIndex < _configuredRegularAccountCount; accountMenuIndex++)
            {
                _accountSelector.Items.Add("계정 " + (accountMenuIndex + 1));
            }
            _accountSelector.SelectedIndex = 0;
            _accountSelector.Size = new Size(168, 34);
            _accountSelector.Location = new Point(1198, 17);
            _accountSelector.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _accountSelector.Visible = false;
            headerBanner.Controls.Add(_accountSelector);

            _backgroundModeCheckBox = new CheckBox();
            _backgroundModeCheckBox.Text = "백그라운드 실행";
            // Checked is set from the saved value before the CheckedChanged handler is attached
            // further down, so startup neither re-saves the setting nor writes the log line.
            _backgroundModeCheckBox.Checked = ApplicationSettingsStore.GetBackgroundMode();
            _backgroundModeCheckBox.AutoSize = false;
            _backgroundModeCheckBox.Size = new Size(252, 38);
            _backgroundModeCheckBox.Margin = new Padding(0, 4, 12, 0);
            _backgroundModeCheckBox.TextAlign = ContentAlignment.MiddleLeft;
            _backgroundModeCheckBox.Font = new Font("Malgun Gothic", 9F, FontStyle.Bold);
            _backgroundModeCheckBox.ForeColor = Color.FromArgb(48, 58, 74);

            _themeSelector = new StableComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(126, 34),
                Margin = new Padding(0, 6, 12, 0),
                Font = new Font("Malgun Gothic", 8.8F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            // Item order matters: index 1 is Dark, 2 is Light and 0 is System. Both the initial
            // selection below and the SelectedIndexChanged handler use this mapping.
            _themeSelector.Items.AddRange(new object[] { "시스템 설정 사용", "다크 테마", "화이트 테마" });
            ApplicationThemeMode savedThemeMode = ApplicationAppearanceSettingsStore.GetMode();
            // Maps the saved mode to an index, for example Light → 2; any mode other than Dark or
            // Light falls to 0. It is set before the handler is attached, so no save or log
            // happens at startup.
            _themeSelector.SelectedIndex = savedThemeMode == ApplicationThemeMode.Dark
                ? 1
                : savedThemeMode == ApplicationThemeMode.Light ? 2 : 0;
            // When the light theme is unavailable the selector is disabled, and the tooltip text
            // switches to the fixed-dark explanation.
            _themeSelector.Enabled = ApplicationAppearanceSettingsStore.IsLightThemeAvailable;
            _contentToolTip.SetToolTip(_themeSelector,
                _themeSelector.Enabled
                    ? "프로그램 화면 테마를 즉시 변경합니다. 선택값은 로그인 계정 설정에 저장됩니다."
                    : "구매자 계정은 화이트 테마 점검 중이므로 현재 다크 테마로 고정됩니다.");

            _openBrowserButton = MakeButton("선택 계정 로그인", 0, 0, 180);
            _openAllBrowsersButton = MakeButton("전체 계정 로그인", 0, 0, 180);
            // The all-accounts login button is shown only when at least two accounts are usable.
            _openAllBrowsersButton.Visible = MaximumUsableAccountCount >= 2;
            _startButton = MakeButton("모든 계정 재등록 시작", 0, 0, 220);
            _stopButton = MakeButton("모든 계정 재등록 중지", 0, 0, 220);
            _startButton.Text = "▶  모든 계정 재등록 시작";
            // Positioned relative to the title's right edge, which is known here because the
            // AutoSize label has already been added. The stop button then sits 8 px to the right
            // of the start button.
            _startButton.Location = new Point(title.Right + 28, 16);
            _startButton.Size = new Size(220, 34);
            _startButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _stopButton.Text = "■  모든 계정 재등록 중지";
            _stopButton.Location = new Point(_startButton.Right + 8, 16);
            _stopButton.Size = new Size(220, 34);
            _stopButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Stop starts disabled.
            _stopButton.Enabled = false;

            _selectedAccountStartButton = MakeButton("계정1 자동재등록 시작", 0, 0, 156);
            _selectedAccountStopButton = MakeButton("계정1 자동재등록 중지", 0, 0, 156);
            _selectedAccountStartButton.Size = new Size(156, 36);
            _selectedAccountStopButton.Size = new Size(156, 36);
            _selectedAccountStartButton.Margin = new Padding(1, 2, 1, 2);
            _selectedAccountStopButton.Margin = new Padding(1, 2, 1, 2);
            _selectedAccountStartButton.Padding = Padding.Empty;
            _selectedAccountStopButton.Padding = Padding.Empty;
            _selectedAccountStopButton.Enabled = false;
            // Each per-account button has 1 px side margins and no padding so the row of 36
            // px-tall buttons fits in the toolbar height.
            navigationFlow.Controls.Add(_selectedAccountStartButton);
            navigationFlow.Controls.Add(_selectedAccountStopButton);

            headerBanner.Controls.Add(_startButton);
            headerBanner.Controls.Add(_stopButton);
            // Header controls are re-laid out on every header resize, and once now so they have
            // positions before the first show.
            headerBanner.Resize += delegate { LayoutAppHeaderControls(); };
            LayoutAppHeaderControls();

            // Created with the "옵션 ▾" text, then immediately relabelled and resized to 118 px.
            _optionsButton = MakeNavigationButton("⚙  옵션  ▾", false);
            _optionsButton.Text = "⚙  설정";
            _optionsButton.Width = 118;
            utilityFlow.Controls.Add(_optionsButton);
            _allLogButton = MakeButton("전체 기록", 0, 0, 110);
            _allLogButton.BackColor = Color.FromArgb(239, 242, 247);
            _allLogButton.ForeColor = Color.FromArgb(55, 62, 75);
            _premiumStatisticsButton = MakeButton("프리미엄 검열", 0, 0, 126);
            _premiumStatisticsButton.BackColor = Color.FromArgb(112, 83, 172);
            _premiumStatisticsButton.ForeColor = Color.White;
            // The legacy premium and administrator buttons get their visibility from access
            // checks, while the navigation-bar versions above do not set it here.
            _premiumStatisticsButton.Visible = HasPremiumInspectionAccess;
            _administratorPageButton = MakeButton("관리자 페이지", 0, 0, 132);
            _administratorPageButton.BackColor = Color.FromArgb(28, 126, 96);
            _administratorPageButton.ForeColor = Color.White;
            _administratorPageButton.Visible = ProductFeatureAccessPolicy.CanCreateBuyerAccounts(_productAuthSession);

            ConfigureSettingsDrawerControls();

            _openBrowserButton.Text = "선택 계정 로그인";
            _openBrowserButton.Size = new Size(148, 36);
            _openBrowserButton.Margin = new Padding(1, 2, 1, 2);
            navigationFlow.Controls.Add(_openBrowserButton);
            // Child order after this call, traced: the flow held dashboard, account settings,
            // records, start and stop, and the login button was appended sixth. `SetChildIndex(…,
            // 2)` moves it to third, giving dashboard, account settings, login, records, start,
            // stop.
            navigationFlow.Controls.SetChildIndex(_openBrowserButton, 2);

            // Removes the drawer's fifth child only when there are more than four children and
            // that one is a Label. Any other control at that position is left alone.
            if (_settingsDrawerContent.Controls.Count > 4
                && _settingsDrawerContent.Controls[4] is Label)
            {
                _settingsDrawerContent.Controls.RemoveAt(4);
            }

            // One column per account, with the first at 100 % and the rest at 0 %. With 3 accounts
            // the widths are 100/0/0, so only account 1's dashboard is visible until something
            // changes the percentages.
            TableLayoutPanel accountDashboardLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = _configuredRegularAccountCount,
                RowCount = 1,
                RowStyles = { new RowStyle(SizeType.Percent, 100F) }
            };
            _accountDashboardLayout = accountDashboardLayout;
            content.Controls.Add(accountDashboardLayout, 0, 0);
            for (int columnIndex = 0; columnIndex < _configuredRegularAccountCount; columnIndex++)
            {
                accountDashboardLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, columnIndex == 0 ? 100F : 0F));
            }
            // Each dashboard is built, stored in `_dashboards`, and its Root added to the column
            // matching its index.
            for (int dashboardIndex = 0; dashboardIndex < _dashboards.Length; dashboardIndex++)
            {
                _dashboards[dashboardIndex] = BuildAccountDashboard(dashboardIndex);
                accountDashboardLayout.Controls.Add(_dashboards[dashboardIndex].Root, dashboardIndex, 0);
            }

            // Shares content cell (0,0) with the dashboard grid but starts hidden.
            _accountSettingsHostPanel = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(10),
                CornerRadius = 12,
                BorderThickness = 1,
                Visible = false,
                Tag = "account-settings-host"
            };
            content.Controls.Add(_accountSettingsHostPanel, 0, 0);

            // Placed in the 160 px workspace row and spanning the navigation and content columns.
            // Its own rows are a 46 px header and a fill area for the log grid.
            RoundedTableLayoutPanel timelineRoot = new RoundedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 8, 4),
                Padding = new Padding(10, 4, 10, 6),
                CornerRadius = 10,
                BorderThickness = 1,
                Tag = "summary-card",
                ColumnCount = 1,
                RowCount = 2,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                RowStyles = { new RowStyle(SizeType.Absolute, 46F), new RowStyle(SizeType.Percent, 100F) }
            };
            _activityTimelinePanel = timelineRoot;
            _workspaceLayout.Controls.Add(timelineRoot, 0, 1);
            _workspaceLayout.SetColumnSpan(timelineRoot, 2);

            // Header columns: a 126 px title, a fill preview text, a 144 px auto-scroll label and
            // switch, and a 110 px open/close button.
            TableLayoutPanel timelineHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                ColumnCount = 4,
                RowCount = 1
            };
            timelineHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
            timelineHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            timelineHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144F));
            timelineHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            timelineHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label timelineTitle = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "활동 타임라인",
                Font = new Font("Malgun Gothic", 9.6F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _activityTimelineToggleButton = new RoundedActionButton
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 4, 0, 4),
                Padding = Padding.Empty,
                Text = "로그 열기  ▾",
                Font = new Font("Malgun Gothic", 8.3F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = false,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Tag = "top-nav-button"
            };
            _activityTimelineToggleButton.FlatAppearance.BorderSize = 1;
            _activityTimelinePreviewLabel = new TimelinePreviewLabel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(14, 2, 8, 2),
                Text = "최근 작업 기록이 없습니다.",
                Font = new Font("Malgun Gothic", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = false
            };
            TableLayoutPanel timelineActions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            timelineActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The 52 px column holds the toggle switch; the label takes the rest and is
            // right-aligned so it sits next to the switch.
            timelineActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));
            timelineActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label autoScrollLabel = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "자동 스크롤",
                Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            };
            _activityAutoScrollToggle = new ToggleSwitchControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 9, 2, 9),
                Checked = true
            };
            // Turning auto-scroll back on jumps straight to the selected account's latest log.
            // Turning it off only clears the flag.
            _activityAutoScrollToggle.CheckedChanged += delegate
            {
                _activityAutoScrollEnabled = _activityAutoScrollToggle.Checked;
                if (_activityAutoScrollEnabled) FollowSelectedAccountLog();
            };
            timelineActions.Controls.Add(autoScrollLabel, 0, 0);
            timelineActions.Controls.Add(_activityAutoScrollToggle, 1, 0);
            _activityTimelineToggleButton.Click += delegate { ToggleActivityTimeline(); };
            timelineHeader.Controls.Add(timelineTitle, 0, 0);
            timelineHeader.Controls.Add(_activityTimelinePreviewLabel, 1, 0);
            timelineHeader.Controls.Add(timelineActions, 2, 0);
            timelineHeader.Controls.Add(_activityTimelineToggleButton, 3, 0);
            timelineRoot.Controls.Add(timelineHeader, 0, 0);

            // Same 100/0/0 column pattern as the dashboard grid, so only the first account's log
            // column takes width at first.
            TableLayoutPanel accountLogLayout = new TableLayoutPanel();
            _accountLogLayout = accountLogLayout;
            accountLogLayout.Dock = DockStyle.Fill;
            accountLogLayout.Margin = Padding.Empty;
            accountLogLayout.ColumnCount = _configuredRegularAccountCount;
            accountLogLayout.RowCount = 1;
            for (int logColumnIndex = 0; logColumnIndex < _configuredRegularAccountCount; logColumnIndex++)
            {
                accountLogLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, logColumnIndex == 0 ? 100F : 0F));
            }
            accountLogLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            for (int logBoxIndex = 0; logBoxIndex < _accountLogBoxes.Length; logBoxIndex++)
            {
                CreateAccountLogColumn(logBoxIndex);
            }

            // `_logBox` is created separately from the per-account log columns and is not added to
            // the timeline here.
            _logBox = CreateLogBox();
            timelineRoot.Controls.Add(accountLogLayout, 0, 1);
            // The timeline starts collapsed: the flag is false and the log grid hidden, leaving
            // only the 46 px header row with its preview label.
            _activityTimelineExpanded = false;
            accountLogLayout.Visible = false;

            // Every engine runtime starts from default account configs sized to the regular
            // account count. The loop indexes this array up to `_engines.Length`.
            AccountConfig[] savedAccounts = AccountConfig.CreateDefaults(_configuredRegularAccountCount);
            for (int accountIndex = 0; accountIndex < _engines.Length; accountIndex++)
            {
                InitializeRegularAccountRuntime(accountIndex, savedAccounts[accountIndex]);
            }
            // Wired only after the engines exist, because both handlers act on the visible
            // account's engine.
            _selectedAccountStartButton.Click += async delegate { await StartVisibleAccountAutoRelistAsync(); };
            _selectedAccountStopButton.Click += async delegate { await StopVisibleAccountAutoRelistAsync(); };
            // The stored slot is passed through `FindInitialPremiumInquiryProfileSlot`, and the
            // result is saved back so the store matches the slot the new engine actually uses.
            _activePremiumInquiryProfileSlot = FindInitialPremiumInquiryProfileSlot(PremiumInquiryProfileRotationStore.GetActiveSlot());
            PremiumInquiryProfileRotationStore.SaveActiveSlot(_activePremiumInquiryProfileSlot);
            _premiumInquiryEngine = CreatePremiumInquiryEngine(_activePremiumInquiryProfileSlot);
            // Access is refreshed after all engines exist, since account access decides which
            // buttons and accounts are enabled.
            RefreshPremiumInspectionAccess();
            RefreshAccountAccess();

            // Single-account login. It refuses while any login, start-all, stop-all or start
            // preparation is in progress. It then sets its own flag and disables both login
            // buttons so a second click cannot overlap.
            _openBrowserButton.Click += async delegate
            {
                if (_selectedAccountLoginInProgress || _allAccountsLoginInProgress || _allAccountsStartInProgress || _allAccountsStopInProgress || IsAnyAccountStartPreparationInProgress())
                {
                    return;
                }

                _selectedAccountLoginInProgress = true;
                _openBrowserButton.Enabled = false;
                _openAllBrowsersButton.Enabled = false;
                int accountIndex = _accountSelector.SelectedIndex;
                // This early return sits outside the try/finally. It restores the flag itself and
                // re-enables only the single login button after `RefreshAccountAccess`.
                if (!IsAccountAllowed(accountIndex))
                {
                    _selectedAccountLoginInProgress = false;
                    RefreshAccountAccess();
                    _openBrowserButton.Enabled = true;
                    return;
                }
                try
                {
                    RelistEngine selectedEngine = _engines[accountIndex];
                    // A running, image-replacing or title-checking engine keeps its browser: the
                    // handler logs and returns, and the finally block below still restores the
                    // buttons.
                    if (selectedEngine.IsRunning || selectedEngine.IsReplacingBodyImages || selectedEngine.IsCheckingTitles)
                    {
                        AppendAccountLog(accountIndex, "자동 작업 중에는 같은 브라우저를 다시 열거나 목록을 다시 읽지 않습니다.");
                        return;
                    }

                    try
                    {
                        // `OpenBrowserAsync` runs on a pool thread so the UI stays responsive. Its
                        // failure is logged to that account's log rather than escaping the async
                        // handler.
                        await Task.Run(() => selectedEngine.OpenBrowserAsync());
                    }
                    catch (Exception ex)
                    {
                        AppendAccountLog(accountIndex, "브라우저 열기 실패: " + ex.Message);
                    }
                }
                finally
                {
                    _selectedAccountLoginInProgress = false;
                    // Re-enables each login button only if no other operation is still in
                    // progress. The all-accounts button also needs at least two usable accounts,
                    // the same rule as its Visible setting.
                    _openBrowserButton.Enabled = !_allAccountsLoginInProgress && !_allAccountsStartInProgress && !_allAccountsStopInProgress && !IsAnyAccountStartPreparationInProgress();
                    _openAllBrowsersButton.Enabled = MaximumUsableAccountCount >= 2 && !_allAccountsLoginInProgress && !_allAccountsStartInProgress && !_allAccountsStopInProgress && !IsAnyAccountStartPreparationInProgress();
                    RefreshRunButtons();
                    NormalizeActivityTimelineHeader();
                    _activityTimelinePanel?.PerformLayout();
                    _activityTimelinePreviewLabel?.Invalidate();
                }
            };

            // Start-all in two passes. The first pass tries every allowed, ready, idle engine and
            // passes `deferredAccountIndexes` in to collect put-off accounts. The second pass
            // retries those one by one. Example: with accounts 0–2 and account 1 deferred, pass
            // one starts 0 and 2 (count 2) and pass two tries 1.
            _startButton.Click += async delegate
            {
                if (_allAccountsStartInProgress || _allAccountsStopInProgress || IsAnyAccountStartPreparationInProgress())
                {
                    return;
                }
                // With no startable account the handler logs, refreshes the buttons and returns
                // without ever setting the in-progress flag.
                if (!HasAnyStartableAccountForRelist())
                {
                    AppendLog("로그인 완료되어 시작 가능한 계정이 없습니다.");
                    RefreshRunButtons();
                    return;
                }

                _allAccountsStartInProgress = true;
                RefreshRunButtons();
                int startedAccountCount = 0;
                List<int> deferredAccountIndexes = new List<int>();
                bool startSequenceInterrupted = false;
                try
                {
                    for (int accountIndex = 0; accountIndex < _engines.Length; accountIndex++)
                    {
                        // `_allAccountsStartInProgress` is re-checked before each account and
                        // after each await. Anything that clears it during an await ends the
                        // sequence, and `startSequenceInterrupted` records that for the final log
                        // line.
                        if (!_allAccountsStartInProgress)
                        {
                            startSequenceInterrupted = true;
                            break;
                        }
                        if (IsAccountAllowed(accountIndex))
                        {
                            RelistEngine engine = _engines[accountIndex];
                            if (engine != null && engine.IsReadyForAutoRelist && !engine.IsRunning && !engine.IsReplacingBodyImages && !engine.IsCheckingTitles)
                            {
                                if (await TryStartAccountAutoRelistAsync(accountIndex, false, true, true, deferredAccountIndexes))
                                {
                                    startedAccountCount++;
                                }
                                if (!_allAccountsStartInProgress)
                                {
                                    startSequenceInterrupted = true;
                                    break;
                                }
                            }
                        }
                    }

                    // The second pass runs only when pass one finished uninterrupted, no stop
                    // began and something was deferred. Its log text calls the deferred accounts
                    // the ones that need user confirmation.
                    if (!startSequenceInterrupted && _allAccountsStartInProgress && !_allAccountsStopInProgress && deferredAccountIndexes.Count > 0)
                    {
                        AppendLog("사용자 확인 없이 시작 가능한 " + startedAccountCount.ToString() + "개 계정을 먼저 시작했습니다. 확인이 필요한 " + deferredAccountIndexes.Count.ToString() + "개 계정을 순서대로 처리합니다.");
                        for (int position = 0; position < deferredAccountIndexes.Count; position++)
                        {
                            if (!_allAccountsStartInProgress)
                            {
                                startSequenceInterrupted = true;
                                break;
                            }
                            int accountIndex = deferredAccountIndexes[position];
                            if (!IsAccountAllowed(accountIndex))
                            {
                                continue;
                            }
                            RelistEngine engine = _engines[accountIndex];
                            // Readiness and idleness are checked again because engine state may
                            // have changed during the earlier awaits.
                            if (engine == null || !engine.IsReadyForAutoRelist || engine.IsRunning || engine.IsReplacingBodyImages || engine.IsCheckingTitles)
                            {
                                continue;
                            }
                            if (await TryStartAccountAutoRelistAsync(accountIndex, false, true, false, null))
                            {
                                startedAccountCount++;
                            }
                        }
                    }

                    // Chooses the final message. The completion message needs an uninterrupted run
                    // with no stop; otherwise the abort message. During close neither is written.
                    if (!_closeInProgress && !startSequenceInterrupted && _allAccountsStartInProgress && !_allAccountsStopInProgress)
                    {
                        AppendLog("선택 절차를 마친 " + startedAccountCount.ToString() + "개 계정의 자동재등록을 시작했습니다. 취소했거나 로그인되지 않은 계정은 멈춘 상태로 유지됩니다.");
                    }
                    else if (!_closeInProgress)
                    {
                        AppendLog("전체 계정 시작 절차를 중단했습니다. 이미 시작된 계정은 실행 상태를 유지합니다.");
                    }
                }
                finally
                {
                    // Always clears the flag. The button refresh is skipped once the form is
                    // disposed or closing, when its controls may be gone.
                    _allAccountsStartInProgress = false;
                    if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
                }
            };

            _premiumStatisticsButton.Click += delegate
            {
                HideInlineAccountSettings();
                TogglePremiumInspectionView();
            };
            _administratorPageButton.Click += delegate
            {
                HideInlineAccountSettings();
                ShowAdministratorPage();
            };
            // Stop-all cancels pending start preparations before stopping, so no account can
            // finish starting mid-stop. It disables Stop until the finally block's
            // `RefreshRunButtons`.
            _stopButton.Click += async delegate
            {
                if (_allAccountsStopInProgress) return;
                _allAccountsStopInProgress = true;
                CancelAllAccountStartPreparations();
                _stopButton.Enabled = false;
                AppendLog("전체 계정 자동재등록과 브라우저를 중지하는 중입니다.");
                try
                {
                    // `StopAllAsync` runs on the pool. The handler's own await has no
                    // ConfigureAwait, so the log lines and finally block continue on the UI
                    // thread.
                    await Task.Run(async () => await StopAllAsync().ConfigureAwait(false));
                    AppendLog("전체 계정 자동재등록과 브라우저를 모두 중지했습니다.");
                }
                catch (Exception ex)
                {
                    // A stop failure is logged and swallowed, so the handler clears its flag and
                    // the application keeps running.
                    AppendLog("전체 중지 처리 중 오류가 발생했지만 프로그램은 계속 실행합니다: " + ex.Message);
                }
                finally
                {
                    _allAccountsStopInProgress = false;
                    if (!IsDisposed && !_closeInProgress) RefreshRunButtons();
                }
            };

            _openAllBrowsersButton.Click += async delegate
            {
                if (_allAccountsStartInProgress || _allAccountsStopInProgress || IsAnyAccountStartPreparationInProgress())
                {
                    return;
                }
                await LoginAllAllowedAccountsAsync();
            };
            _allLogButton.Click += delegate { ShowAllLogs(); };
            // Returns to the dashboard of whichever account is currently visible.
            _dashboardNavigationButton.Click += delegate
            {
                HideInlineAccountSettings();
                SelectWorkspaceAccount(_visibleAccountDashboardIndex);
            };
            // Opens inline settings only when no start/stop operation is running and the visible
            // index is a valid dashboard index.
            _accountSettingsNavigationButton.Click += delegate
            {
                if (!IsAnyAccountStartPreparationInProgress() && !_allAccountsStartInProgress && !_allAccountsStopInProgress
                    && _visibleAccountDashboardIndex >= 0 && _visibleAccountDashboardIndex < _dashboards.Length)
                {
                    ShowInlineAccountSettings(_visibleAccountDashboardIndex, true);
                }
            };
            _recordNavigationButton.Click += delegate
            {
                HideInlineAccountSettings();
                ToggleLogWorkspace();
            };
            _premiumInspectionNavigationButton.Click += delegate
            {
                HideInlineAccountSettings();
                TogglePremiumInspectionView();
            };
            _administratorNavigationButton.Click += delegate
            {
                HideInlineAccountSettings();
                ShowAdministratorPage();
            };
            _optionsButton.Click += delegate { ToggleSettingsDrawer(false); };
            // The choice is saved and pushed to every engine at once. The log text says it applies
            // from the next browser each account opens.
            _backgroundModeCheckBox.CheckedChanged += delegate
            {
                bool enabled = _backgroundModeCheckBox.Checked;
                ApplicationSettingsStore.SaveBackgroundMode(enabled);
                for (int accountIndex = 0; accountIndex < _engines.Length; accountIndex++)
                {
                    _engines[accountIndex].SetBackgroundMode(enabled);
                }
                AppendLog(enabled
                    ? "백그라운드 실행을 사용합니다. 다음에 여는 계정부터 일반 브라우저를 화면 밖에서 실행합니다."
                    : "보이는 브라우저 실행을 사용합니다. 다음에 여는 계정부터 적용됩니다.");
            };
            // When the light theme is unavailable, any selection is forced back to index 1. That
            // assignment raises this event again, and the re-entrant call sees index 1, skips the
            // assignment and ends, so the recursion stops after one level.
            _themeSelector.SelectedIndexChanged += delegate
            {
                if (!ApplicationAppearanceSettingsStore.IsLightThemeAvailable)
                {
                    if (_themeSelector.SelectedIndex != 1)
                    {
                        _themeSelector.SelectedIndex = 1;
                    }
                    // Forces the form dark and repaints if it was somehow light, then returns
                    // before anything is saved.
                    if (!_darkTheme)
                    {
                        _darkTheme = true;
                        ApplyMainTheme();
                    }
                    return;
                }

                // Maps index 1 → Dark, 2 → Light and everything else → System.
                ApplicationThemeMode nextMode = _themeSelector.SelectedIndex == 1
                    ? ApplicationThemeMode.Dark
                    : _themeSelector.SelectedIndex == 2 ? ApplicationThemeMode.Light : ApplicationThemeMode.System;
                bool nextDark = ApplicationAppearanceSettingsStore.ResolveDarkTheme(nextMode);
                // The mode is saved even when the effective theme does not change. For example,
                // switching from Dark to System on a dark system saves System but returns early
                // without repainting or logging.
                ApplicationAppearanceSettingsStore.SaveMode(nextMode);
                if (_darkTheme == nextDark) return;
                _darkTheme = nextDark;
                ApplyMainTheme();
                AppendLog(nextDark ? "다크 테마를 적용했습니다." : "화이트 테마를 적용했습니다.");
            };

            // A UI-thread timer, so `RefreshCountdowns` runs on the UI thread once a second with
            // no cross-thread invoke.
            _countdownTimer = new System.Windows.Forms.Timer();
            _countdownTimer.Interval = 1000;
            _countdownTimer.Tick += delegate { RefreshCountdowns(); };
            _countdownTimer.Start();

            // Ticks every 60 s but validates only once `UtcNow` has reached the due time. The
            // first validation is due 10 minutes after startup, and can start up to a minute after
            // that.
            _productLicenseTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _nextProductLicenseValidationUtc = DateTime.UtcNow.AddMinutes(10);
            _productLicenseTimer.Tick += async delegate
            {
                if (DateTime.UtcNow >= _nextProductLicenseValidationUtc)
                {
                    await ValidateProductLicenseAsync();
                }
            };
            _productLicenseTimer.Start();

            // `AppendLog` is passed as the log callback, so coordinator messages appear in this
            // form's log.
            _cloudSettingsCoordinator = new ProductCloudSettingsCoordinator(_productAuthSession, AppendLog);
            _runtimeLogCoordinator = new ProductRuntimeLogCoordinator(_productAuthSession);
            _cloudNotificationCoordinator = new ProductCloudNotificationCoordinator(
                _productAuthSession,
                _productAuthClient,
                HandleCloudNotificationSessionRefreshed,
                AppendLog);
            // One 1-second timer drives all three coordinators in order: settings, then runtime
            // logs, then notifications, each awaited before the next.
            _cloudSettingsTimer = new System.Windows.Forms.Timer();
            _cloudSettingsTimer.Interval = 1000;
            _cloudSettingsTimer.Tick += async delegate
            {
                await _cloudSettingsCoordinator.ProcessPendingAsync();
                await _runtimeLogCoordinator.ProcessPendingAsync();
                await _cloudNotificationCoordinator.ProcessPendingAsync();
            };
            _cloudSettingsTimer.Start();

            // The server credential load is awaited before the dashboards' credential buttons
            // refresh, and the sync back to the server runs only after that load.
            Shown += async delegate
            {
                await LoadMarketplaceCredentialsFromServerAsync();
                for (int dashboardIndex = 0; dashboardIndex < _dashboards.Length; dashboardIndex++) RefreshCredentialButton(dashboardIndex);
                await SyncMarketplaceCredentialsToServerAsync();
            };
            // `BeginInvoke` posts the layout pass to the message queue, so it runs after Shown
            // handling returns. `IsDisposed` is checked because the form can be closed before the
            // posted call runs.
            Shown += delegate
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (IsDisposed) return;
                    // Layout is suspended while access, responsive sizing and button normalization
                    // all change sizes, then resumed once with a full layout pass and a repaint of
                    // all children.
                    SuspendLayout();
                    try
                    {
                        RefreshAccountAccess();
                        ApplyResponsiveLayout(true);
                        PerformLayout();
                        UiLayoutHelper.NormalizeButtons(this);
                        NormalizeTopCommandButtons();
                        NormalizeActivityTimelineHeader();
                        NormalizeDashboardHeaderButtons();
                    }
                    finally
                    {
                        ResumeLayout(true);
                    }
                    Invalidate(true);
                }));
            };
            // Minimizing, unless closing, hides the form and its taskbar entry and shows the tray
            // icon. The balloon appears only on the first minimize per run, and failures to show
            // it are ignored. Any other resize re-runs the responsive layout.
            Resize += delegate
            {
                if (WindowState == FormWindowState.Minimized && !_closeInProgress)
                {
                    Hide();
                    ShowInTaskbar = false;
                    _trayIcon.Visible = true;
                    if (!_trayNoticeShown)
                    {
                        _trayNoticeShown = true;
                        try
                        {
                            _trayIcon.BalloonTipTitle = "obrimex 자동재등록";
                            _trayIcon.BalloonTipText = "프로그램이 종료된 것이 아니라 알림 영역에서 계속 실행 중입니다.";
                            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                            _trayIcon.ShowBalloonTip(2500);
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    ApplyResponsiveLayout(false);
                }
            };
            // Two-phase close. The first Close is always cancelled, the cleanup runs, and then
            // `_closeApproved` lets the handler's own second Close through. Further close attempts
            // during cleanup are cancelled and ignored because `_closeInProgress` is already set.
            FormClosing += async delegate(object sender, FormClosingEventArgs e)
            {
                if (!_closeApproved)
                {
                    // `e.Cancel` must be set before the first await: the async handler returns to
                    // Windows Forms at that await, and the form would close otherwise.
                    e.Cancel = true;
                    if (!_closeInProgress)
                    {
                        _closeInProgress = true;
                        // The form is disabled and all three timers stopped first, so no clicks or
                        // timer ticks run during shutdown.
                        Enabled = false;
                        _countdownTimer.Stop();
                        _productLicenseTimer.Stop();
                        _cloudSettingsTimer.Stop();
                        try
                        {
                            Task stopTask = Task.Run(async () => await StopAllAsync().ConfigureAwait(false));
                            // Waits at most 2500 ms for stop. On timeout it logs and goes on to
                            // dispose engines without waiting longer.
                            Task completed = await Task.WhenAny(stopTask, Task.Delay(2500));
                            if (completed == stopTask)
                            {
                                await stopTask;
                            }
                            else
                            {
                                AppendLog("종료 대기 시간이 초과되어 전용 브라우저를 즉시 정리하고 종료합니다.");
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog("종료 처리 중 오류: " + ex.Message);
                        }
                        finally
                        {
                            // Every account engine and the premium engine are disposed whether
                            // stop finished, timed out or threw.
                            foreach (RelistEngine engine in _engines)
                            {
                                engine.Dispose();
                            }
                            _premiumInquiryEngine?.Dispose();
                            _countdownTimer.Dispose();
                            _productLicenseTimer.Dispose();
                            _cloudSettingsTimer.Dispose();
                            _workspaceTransitionTimer?.Stop();
                            _workspaceTransitionTimer?.Dispose();
                            _workspaceTransitionOverlay?.Dispose();
                            _settingsDrawerAnimationTimer?.Stop();
                            _settingsDrawerAnimationTimer?.Dispose();
                            // Each flush's failure is swallowed so the coordinators, tray icon and
                            // tooltip are still disposed and the final Close still happens.
                            try
                            {
                                await _runtimeLogCoordinator.FlushLocalAsync();
                            }
                            catch
                            {
                            }
                            try
                            {
                                await _cloudNotificationCoordinator.FlushAsync();
                            }
                            catch
                            {
                            }
                            _cloudSettingsCoordinator.Dispose();
                            _runtimeLogCoordinator.Dispose();
                            _cloudNotificationCoordinator.Dispose();
                            _trayIcon.Visible = false;
                            _trayIcon.Dispose();
                            _contentToolTip.Dispose();
                            // Set before the second Close so that call skips the cancel branch and
                            // the form actually closes.
                            _closeApproved = true;
                            // Mono ignores Close on a disabled form, so input is enabled again
                            // for this last, approved close.
                            Enabled = true;
                            Close();
                        }
                    }
                }
            };

            // The theme is applied after every control exists so it reaches all of them. Button
            // normalization then runs once before the form is shown and again in the Shown
            // handler.
            ApplyMainTheme();
            UiLayoutHelper.NormalizeButtons(this);
            NormalizeTopCommandButtons();
            NormalizeActivityTimelineHeader();
            NormalizeDashboardHeaderButtons();
            AppendLog("프로그램을 실행했습니다.");
            AppendLog("현재 프로그램 로그인 계정의 전용 설정과 브라우저 프로필을 불러왔습니다.");
            // Session messages from the update check and the cloud settings bootstrap are logged
            // only when they have non-blank text.
            if (!string.IsNullOrWhiteSpace(_productAuthSession?.UpdateCheckMessage))
            {
                AppendLog(_productAuthSession.UpdateCheckMessage);
            }
            if (!string.IsNullOrWhiteSpace(_productAuthSession.CloudSettingsBootstrap?.Message))
            {
                AppendLog(_productAuthSession.CloudSettingsBootstrap.Message);
            }
            AppendLog("고속 처리 모드가 적용되었습니다. " + Environment.ProcessorCount + "개 CPU 코어를 모두 사용할 수 있으며 계정별 작업은 동시에 진행됩니다.");
            AppendLog("계정별 [로그인 설정]을 저장한 뒤 필요한 계정만 시작해 주세요.");

            // Each account's initial status is rendered, then the run buttons are refreshed, so
            // the first display matches the engines' starting state.
            for (int statusIndex = 0; statusIndex < _statuses.Length; statusIndex++)
            {
                RenderStatus(statusIndex, _statuses[statusIndex]);
            }
            RefreshRunButtons();
        }
    }
}
