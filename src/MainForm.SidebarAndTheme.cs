/*
 * Builds the main window's left sidebar and recolors the whole form for the light or dark palette.
 * The sidebar has a header row with the account usage count and an add button, followed by one
 * button per account slot. Switching accounts runs a fixed sequence: start a transition overlay,
 * show the dashboard or the inline settings, sync the selector and access, lay out again, then
 * follow that account's log. Sidebar refresh labels buttons from stored credentials and colors
 * status dots from engine state and warnings. It then reapplies the theme, whose static helpers
 * write colors directly onto controls.
 */
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Synthesis;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
   internal sealed partial class MainForm : Form {
     /// <summary>
     /// Returns the outer scrolling panel, stores the inner table in _sideAccountListLayout and
     /// fills _sideAccountButtons in place. Row 0 is the header at 54 px and each account slot gets
     /// a 58 px row, so RowCount is the button count plus one. For example, 5 slots give 6 rows and
     /// a height of 54 + 5 × 58 = 344 px. The content docks to the top and sizes itself, so the
     /// outer panel's AutoScroll takes over when the list is taller than the sidebar.
     /// </summary>
     Panel BuildWorkspaceNavigationPanel() {
       var navigation = new RoundedPanel {
         Dock = DockStyle.Fill,
         Padding = new Padding(10),
         Margin = new Padding(0, 0, 8, 0),
         Tag = "side-nav",
         CornerRadius = 16,
         BorderThickness = 1,
         AutoScroll = true
       };
       var content = new RoundedTableLayoutPanel {
         Dock = DockStyle.Top,
         AutoSize = true,
         AutoSizeMode = AutoSizeMode.GrowAndShrink,
         ColumnCount = 1,
         RowCount = _sideAccountButtons.Length + 1,
         Tag = "side-nav-content",
         CornerRadius = 10,
         BorderThickness = 0,
         ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) }
       };
       content.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
       for (int index = 0; index < _sideAccountButtons.Length; index++) {
         content.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
       }
       _sideAccountListLayout = content;
       navigation.Controls.Add(content);

       // The title column takes the remaining width, the usage label gets 50 px and the add button
       // gets 42 px. GrowStyle is FixedSize, so the header never gains extra cells.
       var listHeader = new TableLayoutPanel {
         Dock = DockStyle.Fill,
         Margin = Padding.Empty,
         ColumnCount = 3,
         RowCount = 1,
         GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
         Tag = "side-account-header"
       };
       listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
       listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50f));
       listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42f));
       var listHeaderLabel = new Label {
         Dock = DockStyle.Fill,
         Padding = new Padding(10, 0, 0, 0),
         Text = "계정 목록",
         Font = new Font("Malgun Gothic", 9.2f, FontStyle.Bold),
         TextAlign = ContentAlignment.MiddleLeft,
         Tag = "side-list-title"
       };
       // Starts as "-/-" and is kept current by RefreshAccountUsageLabel.
       _accountUsageLabel = new Label {
         Dock = DockStyle.Fill,
         Margin = Padding.Empty,
         Text = "-/-",
         Font = new Font("Malgun Gothic", 8.4f, FontStyle.Bold),
         TextAlign = ContentAlignment.MiddleCenter,
         Tag = "side-account-usage"
       };
       // Visibility depends on a licensed session existing when the panel is built. Enabled is
       // read once from IsAddAccountActionAvailable here and is not recomputed in this method.
       var addButton = new Button {
         Dock = DockStyle.Fill,
         Margin = new Padding(4, 8, 4, 8),
         Text = "+",
         FlatStyle = FlatStyle.Flat,
         Font = new Font("Malgun Gothic", 11f, FontStyle.Regular),
         Cursor = Cursors.Hand,
         Tag = "side-add-button",
         Visible = _productAuthSession != null && _productAuthSession.License != null,
         Enabled = IsAddAccountActionAvailable()
       };
       addButton.FlatAppearance.BorderSize = 0;
       addButton.AccessibleDescription = "계정을 추가하거나 추가 계정 이용권을 구매합니다.";
       _contentToolTip.SetToolTip(addButton, "계정을 추가합니다. 구매자는 이용권의 사용 가능 계정 수가 부족하면 결제창이 열립니다.");
       // The async lambda hands control back to the message loop while
       // HandleAddRegularAccountAsync awaits.
       addButton.Click += async (sender, e) => { await HandleAddRegularAccountAsync(); };
       _addAccountButton = addButton;
       listHeader.Controls.Add(listHeaderLabel, 0, 0);
       listHeader.Controls.Add(_accountUsageLabel, 1, 0);
       listHeader.Controls.Add(addButton, 2, 0);
       content.Controls.Add(listHeader, 0, 0);

       // Button i goes into row i + 1 because row 0 holds the header.
       for (int index = 0; index < _sideAccountButtons.Length; index++) {
         SidebarAccountButton button = CreateSidebarAccountButton(index);
         _sideAccountButtons[index] = button;
         content.Controls.Add(button, 0, index + 1);
       }
       return navigation;
     }

     /// <summary>
     /// The label is one-based ("Account 1" for index 0) and is later replaced by the stored user
     /// ID in RefreshSideAccountNavigation. The Tag marks the slot active only if it matches the
     /// dashboard visible at creation time.
     /// </summary>
     SidebarAccountButton CreateSidebarAccountButton(int accountIndex) {
       int selectedAccountIndex = accountIndex;
       var button = new SidebarAccountButton {
         Dock = DockStyle.Fill,
         Margin = new Padding(2, 3, 2, 3)
       };
       button.Text = "Account " + (accountIndex + 1);
       button.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Bold);
       button.Cursor = Cursors.Hand;
       button.Tag = accountIndex == _visibleAccountDashboardIndex ? "side-nav-active" : "side-nav-button";
       // The click passes the zero-based slot index, which SelectWorkspaceAccount checks against
       // the usable account limit.
       button.Click += (sender, e) => { SelectWorkspaceAccount(selectedAccountIndex); };
       return button;
     }

     /// <summary>
     /// Fixed 188×26 size with AutoSize off, so long text is clipped instead of resizing the label.
     /// </summary>
     static Label MakeSidebarSectionLabel(string text) {
       return new Label {
         AutoSize = false,
         Size = new Size(188, 26),
         Margin = new Padding(0, 0, 0, 4),
         Text = text,
         Font = new Font("Malgun Gothic", 7.6f, FontStyle.Bold),
         ForeColor = Color.FromArgb(125, 139, 163),
         TextAlign = ContentAlignment.MiddleLeft,
         Tag = "side-section"
       };
     }

     /// <summary>
     /// The caller supplies the click handler and the active flag. The flag only chooses the Tag
     /// value.
     /// </summary>
     static Button MakeSidebarButton(string text, EventHandler click, bool active) {
       var button = new Button {
         AutoSize = false,
         Size = new Size(194, 38),
         Margin = new Padding(0, 0, 0, 6),
         Text = text,
         FlatStyle = FlatStyle.Flat,
         FlatAppearance = { BorderSize = 0 },
         Font = new Font("Malgun Gothic", 8.8f, FontStyle.Bold),
         TextAlign = ContentAlignment.MiddleLeft,
         Padding = new Padding(12, 0, 4, 0),
         Cursor = Cursors.Hand
       };
       button.Tag = active ? "side-nav-active" : "side-nav-button";
       button.Click += click;
       return button;
     }

     /// <summary>
     /// An index outside 0 to MaximumUsableAccountCount − 1 is ignored without any transition. That
     /// limit can be smaller than the button array.
     /// </summary>
     void SelectWorkspaceAccount(int accountIndex) {
       int maximumAccounts = MaximumUsableAccountCount;
       if (accountIndex < 0 || accountIndex >= maximumAccounts) {
         return;
       }

       // Captured before the transition so the method knows which view to stay in. If account
       // settings were open, it reopens the inline settings for the new account. Otherwise it
       // switches to the dashboard.
       bool accountSettingsWasActive = _accountSettingsViewActive;
       FadeSnapshotOverlay transitionOverlay = BeginWorkspaceTransition();
       if (!accountSettingsWasActive) {
         ShowDashboardWorkspace(false);
       }
       // Must be set before the next three calls, because RefreshAccountSettingsNavigationButton
       // reads this field to build its label.
       _visibleAccountDashboardIndex = accountIndex;
       RefreshAccountSettingsNavigationButton();
       // The selector is only reassigned when it differs, so selecting the current account does
       // not set it again.
       if (_accountSelector.SelectedIndex != accountIndex) {
         _accountSelector.SelectedIndex = accountIndex;
       }
       RefreshAccountAccess();
       if (accountSettingsWasActive) {
         ShowInlineAccountSettings(accountIndex, false);
       }
       ApplyResponsiveLayout(true);
       CompleteWorkspaceTransition(transitionOverlay);
       // Runs after the layout pass and the transition, so scrolling acts on the final size of the
       // log box.
       FollowSelectedAccountLog();
     }

     /// <summary>
     /// The visible index is clamped into the log box array. For example, index 7 with 3 boxes uses
     /// box 2, and a negative index uses box 0. The preview line always refreshes, but scrolling
     /// only happens when auto-scroll is enabled.
     /// </summary>
     void FollowSelectedAccountLog() {
       int accountIndex = Math.Max(0, Math.Min(_accountLogBoxes.Length - 1, _visibleAccountDashboardIndex));
       TextBox logBox = _accountLogBoxes[accountIndex];
       RefreshActivityTimelinePreview(accountIndex, logBox);
       if (!_activityAutoScrollEnabled) {
         return;
       }
       LogTextBoxViewport.FollowLatest(logBox);
       if (!IsHandleCreated || IsDisposed) {
         return;
       }
       try {
         // Scrolls a second time from the message queue, after pending layout has run. The queued
         // call does nothing if the user has switched to another account in the meantime.
         BeginInvoke(new Action(delegate {
           if (!IsDisposed && accountIndex == _visibleAccountDashboardIndex) {
             LogTextBoxViewport.FollowLatest(logBox);
           }
         }));
       } catch (InvalidOperationException) {
       }
     }

     /// <summary>
     /// Does nothing if the preview label is missing or disposed. A null log box or null text is
     /// treated as empty.
     /// </summary>
     void RefreshActivityTimelinePreview(int accountIndex, TextBox logBox) {
       if (_activityTimelinePreviewLabel == null || _activityTimelinePreviewLabel.IsDisposed) {
         return;
       }
       string text = logBox == null ? "" : logBox.Text ?? "";
       // Trailing line breaks are removed first so a final newline does not yield an empty last
       // line. For example, "a\r\nb\r\n" becomes "a\r\nb", the last '\n' is at index 2, and the
       // preview shows "b".
       text = text.TrimEnd('\r', '\n');
       int lastBreakIndex = text.LastIndexOf('\n');
       string lastLine = lastBreakIndex >= 0
         ? text.Substring(lastBreakIndex + 1).TrimStart('\r')
         : text;
       // Prefixes the line with the one-based account number. When there is no text, it shows a
       // message that the account has no recent activity instead.
       _activityTimelinePreviewLabel.Text = lastLine.Length > 0
         ? "[계정 " + (accountIndex + 1) + "]  " + lastLine
         : "계정 " + (accountIndex + 1) + "의 최근 작업 기록이 없습니다.";
     }

     void RefreshAccountSettingsNavigationButton() {
       if (_accountSettingsNavigationButton == null) {
         return;
       }
       // Clamped against the dashboard count, so an out-of-range visible index still names an
       // existing account.
       int accountIndex = Math.Max(0, Math.Min(_dashboards.Length - 1, _visibleAccountDashboardIndex));
       _accountSettingsNavigationButton.Text = "계정" + (accountIndex + 1) + " 설정";
     }

     /// <summary>
     /// Slots at or above MaximumUsableAccountCount are hidden, not removed. The Tag is reassigned
     /// on every pass so that the ApplyMainTheme call at the end sees the current active slot.
     /// </summary>
     void RefreshSideAccountNavigation() {
       int maximumAccounts = MaximumUsableAccountCount;
       for (int index = 0; index < _sideAccountButtons.Length; index++) {
         Button button = _sideAccountButtons[index];
         if (button == null) continue;
         bool accountAllowed = index < maximumAccounts;
         button.Visible = accountAllowed;
         string labelName = "";
         // Any exception while loading credentials is swallowed, and the button falls back to
         // "Account N". The credential slot comes from AccountConfig.GetRegularCredentialIndex,
         // not from the slot index directly.
         try { labelName = (AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(index))?.UserId ?? "").Trim(); } catch { }
         button.Text = labelName.Length > 0 ? labelName : "Account " + (index + 1);
         string tag = index == _visibleAccountDashboardIndex ? "side-nav-active" : "side-nav-button";
         button.Tag = tag;
         // A slot with no entry in _statuses gets a null status.
         UpdateSidebarAccountStatus(index, index < _statuses.Length ? _statuses[index] : null);
       }
       RefreshAccountUsageLabel();
       ApplyMainTheme();
     }

     /// <summary>
     /// Without a license the label shows "-/-". Administrators see a fixed maximum of 100, and the
     /// used count is not capped. Other licenses clamp the maximum to 1–30 and cap the used count
     /// at it. For example, MaximumAccounts 0 with 2 configured accounts shows "1/1", and
     /// MaximumAccounts 50 shows at most 30.
     /// </summary>
     void RefreshAccountUsageLabel() {
       if (_accountUsageLabel == null) {
         return;
       }
       ProductLicenseInfo license = _productAuthSession == null ? null : _productAuthSession.License;
       if (license == null) {
         _accountUsageLabel.Text = "-/-";
         return;
       }
       int maximum = license.IsAdministrator ? 100 : Math.Max(1, Math.Min(30, license.MaximumAccounts));
       int used = license.IsAdministrator ? _configuredRegularAccountCount : Math.Min(_configuredRegularAccountCount, maximum);
       _accountUsageLabel.Text = used.ToString(CultureInfo.InvariantCulture) + "/" + maximum.ToString(CultureInfo.InvariantCulture);
       // The same sentence goes into both the accessible description and the tooltip.
       string description = "현재 계정 목록 " + used + "개 / 사용 가능 최대 " + maximum + "개";
       _accountUsageLabel.AccessibleDescription = description;
       _contentToolTip.SetToolTip(_accountUsageLabel, description);
     }

     /// <summary>
     /// Ignores out-of-range indexes and slots that are not SidebarAccountButton.
     /// </summary>
     void UpdateSidebarAccountStatus(int accountIndex, EngineStatus status) {
       if (accountIndex < 0 || accountIndex >= _sideAccountButtons.Length) return;
       SidebarAccountButton button = _sideAccountButtons[accountIndex] as SidebarAccountButton;
       if (button == null) return;
       RelistEngine engine = accountIndex < _engines.Length ? _engines[accountIndex] : null;
       bool warningVisible = AccountStatusIndicatorPolicy.HasWarning(status);
       // Colors are checked in this order: a warning gives orange, an engine ready for auto relist
       // gives green, a connected browser that is not yet ready gives orange, and anything else
       // gives grey. A null engine is grey unless there is a warning.
       button.DotColor = warningVisible
         ? Color.FromArgb(245, 166, 35)
         : engine != null && engine.IsReadyForAutoRelist ? Color.FromArgb(72, 198, 112)
         : engine != null && engine.HasConnectedBrowser ? Color.FromArgb(245, 166, 35)
         : Color.FromArgb(126, 143, 169);
       button.Invalidate();
     }

     /// <summary>
     /// Builds one input per engine, including slots outside the license, which are passed with
     /// Included false. OverallAccountStatusPolicy.Resolve decides how these count.
     /// </summary>
     void RefreshOverallAccountStatus() {
       if (_overallStatusLabel == null || _engines == null || _statuses == null) {
         return;
       }
       List<OverallAccountStatusInput> inputs = new List<OverallAccountStatusInput>();
       for (int index = 0; index < _engines.Length; index++) {
         RelistEngine engine = _engines[index];
         EngineStatus status = index < _statuses.Length ? _statuses[index] : null;
         inputs.Add(new OverallAccountStatusInput {
           Included = IsAccountAllowed(index),
           BrowserConnected = engine != null && engine.HasConnectedBrowser,
           Ready = engine != null && engine.IsReadyForAutoRelist,
           Running = engine != null && engine.IsRunning,
           HasWarning = AccountStatusIndicatorPolicy.HasWarning(status)
         });
       }
       OverallAccountIndicatorState state = OverallAccountStatusPolicy.Resolve(inputs);
       switch (state) {
         case OverallAccountIndicatorState.Healthy:
           SetControlText(_overallStatusLabel, "●  전체 상태  정상");
           _overallStatusLabel.ForeColor = Color.FromArgb(92, 220, 136);
           break;
         case OverallAccountIndicatorState.Warning:
           SetControlText(_overallStatusLabel, "●  전체 상태  확인 필요");
           _overallStatusLabel.ForeColor = Color.FromArgb(245, 176, 62);
           break;
         // Any state other than Healthy or Warning is shown as waiting in grey.
         default:
           SetControlText(_overallStatusLabel, "●  전체 상태  대기");
           _overallStatusLabel.ForeColor = Color.FromArgb(151, 164, 185);
           break;
       }
     }

     /// <summary>
     /// All changes run inside SuspendLayout. The finally block always resumes layout and repaints,
     /// even if a step throws partway through. The generic pass over child controls runs first, and
     /// the specific assignments after it override whatever it set.
     /// </summary>
     void ApplyMainTheme() {
       MainThemePalette palette = _darkTheme ? MainThemePalette.Dark : MainThemePalette.Light;
       ApplyWindowChromeTheme();
       SuspendLayout();
       try {
        BackColor = palette.Background;
        _contentLayout.BackColor = palette.Background;
        _topActionFlowLayout.BackColor = palette.CommandBar;
        ApplyThemeToChildren(this, palette);
        // Secondary windows are recolored only while they exist and are not disposed.
        if (_premiumListingStatisticsDialog != null && !_premiumListingStatisticsDialog.IsDisposed) {
          _premiumListingStatisticsDialog.BackColor = palette.Background;
          ApplyThemeToChildren(_premiumListingStatisticsDialog, palette);
        }
        if (_administratorPageDialog != null && !_administratorPageDialog.IsDisposed) {
          _administratorPageDialog.ApplyEmbeddedAppearance(_darkTheme);
        }
        ApplyLogWorkspaceTheme(palette);
        ApplyTopActionTheme(palette);
        for (int index = 0; index < _dashboards.Length; index++) {
          ApplyAccountDashboardTheme(_dashboards[index], index, palette);
        }
        for (int index = 0; index < _accountLogBoxes.Length; index++) {
          TextBox accountLogBox = _accountLogBoxes[index];
          if (accountLogBox != null) {
            accountLogBox.BackColor = palette.LogSurface;
            accountLogBox.ForeColor = palette.Text;
          }
        }
        _logBox.BackColor = palette.LogSurface;
        _logBox.ForeColor = palette.Text;
        _productLicenseLabel.ForeColor = palette.HeaderText;
        // Runs after the child pass so the status label's state color replaces the generic text
        // color.
        RefreshOverallAccountStatus();
        _productLogoutButton.BackColor = palette.HeaderButton;
        _productLogoutButton.ForeColor = Color.White;
        _productLogoutButton.FlatAppearance.BorderColor = palette.HeaderButtonBorder;
        _productRenewButton.BackColor = palette.HeaderButton;
        _productRenewButton.ForeColor = Color.White;
        _productRenewButton.FlatAppearance.BorderColor = palette.HeaderButtonBorder;
        _productAccountUpgradeButton.BackColor = palette.HeaderButton;
        _productAccountUpgradeButton.ForeColor = Color.White;
        _productAccountUpgradeButton.FlatAppearance.BorderColor = palette.HeaderButtonBorder;
        _themeSelector.BackColor = palette.Input;
        _themeSelector.ForeColor = palette.Text;
        _themeSelector.FlatStyle = FlatStyle.Flat;
        _themeSelector.RebuildNativeFrame();
       } finally {
         ResumeLayout(true);
         Invalidate(true);
       }
     }

     /// <summary>
     /// Stop buttons use the Stop color. Statistics and administrator buttons use the Premium and
     /// Success colors, and every other primary button uses Primary.
     /// </summary>
     void ApplyTopActionTheme(MainThemePalette palette) {
       ApplyPrimaryButtonTheme(_openBrowserButton, palette.Primary);
       ApplyPrimaryButtonTheme(_openAllBrowsersButton, palette.Primary);
       ApplyPrimaryButtonTheme(_selectedAccountStartButton, palette.Primary);
       ApplyPrimaryButtonTheme(_selectedAccountStopButton, palette.Stop);
       ApplyPrimaryButtonTheme(_startButton, palette.Primary);
       ApplyPrimaryButtonTheme(_stopButton, palette.Stop);
       ApplySecondaryButtonTheme(_allLogButton, palette);
       ApplyPrimaryButtonTheme(_premiumStatisticsButton, palette.Premium);
       ApplyPrimaryButtonTheme(_administratorPageButton, palette.Success);
        _backgroundModeCheckBox.ForeColor = palette.Text;
     }

     /// <summary>
     /// A null dashboard is skipped. Start and header buttons use the per-account accent. The
     /// palette counts as dark when its background red channel is below 40, and this one test picks
     /// both the badge backgrounds and the server list's dark mode.
     /// </summary>
     static void ApplyAccountDashboardTheme(AccountDashboard dashboard, int accountIndex, MainThemePalette palette) {
       if (dashboard == null) {
         return;
       }
       Color accent = GetAccountAccent(accountIndex);
       dashboard.Root.BackColor = palette.Background;
       dashboard.HeaderLayout.BackColor = palette.Card;
       dashboard.HeaderTitle.BackColor = palette.Card;
       // The title's container also gets the card color so it matches the title's background.
       if (dashboard.HeaderTitle.Parent != null) {
         dashboard.HeaderTitle.Parent.BackColor = palette.Card;
       }
       dashboard.HeaderTitle.ForeColor = palette.Text;
       if (dashboard.StatusBadge != null) {
         // The badge state is read from its exact text, compared ordinally against the warning
         // word and the healthy word. Any other text gets the neutral secondary colors on the
         // command bar background.
         bool warning = string.Equals(dashboard.StatusBadge.Text, "경고", StringComparison.Ordinal);
         bool healthy = string.Equals(dashboard.StatusBadge.Text, "정상", StringComparison.Ordinal);
         dashboard.StatusBadge.ForeColor = warning
           ? Color.FromArgb(245, 176, 62)
           : healthy
             ? Color.FromArgb(88, 211, 126)
             : palette.TextSecondary;
         dashboard.StatusBadge.BackColor = warning
           ? (palette.Background.R < 40 ? Color.FromArgb(55, 40, 18) : Color.FromArgb(255, 246, 220))
           : healthy
             ? (palette.Background.R < 40 ? Color.FromArgb(18, 48, 35) : Color.FromArgb(230, 249, 236))
             : palette.CommandBar;
       }
       ApplyRoundedSurfaceTheme(dashboard.MetricsCard, palette);
       ApplyRoundedSurfaceTheme(dashboard.ServerCard, palette);
       ApplyRoundedSurfaceTheme(dashboard.ProgressCard, palette);
       ApplyRoundedSurfaceTheme(dashboard.AlertCard, palette);
       if (dashboard.ProgressRing != null) {
         dashboard.ProgressRing.TrackColor = palette.Border;
         dashboard.ProgressRing.ValueColor = palette.Primary;
         dashboard.ProgressRing.ForeColor = palette.Text;
         dashboard.ProgressRing.SecondaryTextColor = palette.TextSecondary;
         dashboard.ProgressRing.Invalidate();
       }
       if (dashboard.AlertCenterValue != null) {
         dashboard.AlertCenterValue.ApplyColors(palette.Input, palette.Border, palette.Text, palette.TextSecondary);
       }
       ApplyHeaderButtonTheme(dashboard.TitleButton, palette, accent);
       ApplyHeaderButtonTheme(dashboard.PremiumHistoryButton, palette, palette.Premium);
       ApplyHeaderButtonTheme(dashboard.CredentialButton, palette, accent);
       if (dashboard.ServerList != null) {
         dashboard.ServerList.BackColor = palette.Input;
         dashboard.ServerList.ForeColor = palette.Text;
         BufferedListView bufferedList = dashboard.ServerList as BufferedListView;
         if (bufferedList != null) bufferedList.SetDarkMode(palette.Background.R < 40);
       }
       if (dashboard.ServerFooterValue != null) {
         dashboard.ServerFooterValue.ForeColor = palette.TextSecondary;
         dashboard.ServerFooterValue.Invalidate();
       }
       ApplyPrimaryButtonTheme(dashboard.StartButton, accent);
       ApplyPrimaryButtonTheme(dashboard.StopButton, palette.Stop);
       ApplySecondaryButtonTheme(dashboard.ImmediateRunButton, palette);
     }

     /// <summary>
     /// Every control gets the card background. Only RoundedPanel and RoundedTableLayoutPanel also
     /// get a border color and a repaint. A null control is skipped.
     /// </summary>
     static void ApplyRoundedSurfaceTheme(Control control, MainThemePalette palette) {
       if (control == null) {
         return;
       }
       control.BackColor = palette.Card;
       RoundedPanel panel = control as RoundedPanel;
       if (panel != null) {
         panel.BorderColor = palette.Border;
         panel.Invalidate();
         return;
       }
       RoundedTableLayoutPanel table = control as RoundedTableLayoutPanel;
       if (table != null) {
         table.BorderColor = palette.Border;
         table.Invalidate();
       }
     }

     /// <summary>
     /// Index 1 is teal and index 2 is purple. Every other index, including 0 and any index of 3 or
     /// more, is blue.
     /// </summary>
     static Color GetAccountAccent(int accountIndex) {
       switch (accountIndex) {
         case 1:
           return Color.FromArgb(45, 132, 111);
         case 2:
           return Color.FromArgb(111, 81, 176);
         default:
           return Color.FromArgb(59, 130, 246);
       }
     }

     /// <summary>
     /// The border color is set to the fill color and the text to white. A null button is skipped.
     /// </summary>
     static void ApplyPrimaryButtonTheme(Button button, Color background) {
       if (button == null) {
         return;
       }
       button.BackColor = background;
       button.ForeColor = Color.White;
       button.FlatAppearance.BorderColor = background;
     }

     /// <summary>
     /// Gives the button a muted surface, palette text and a 1 px border in the palette border
     /// color.
     /// </summary>
     static void ApplySecondaryButtonTheme(Button button, MainThemePalette palette) {
       if (button == null) {
         return;
       }
       button.BackColor = palette.MutedSurface;
       button.ForeColor = palette.Text;
       button.FlatAppearance.BorderColor = palette.Border;
       button.FlatAppearance.BorderSize = 1;
     }

     /// <summary>
     /// The text takes the accent color over the header button background, and the border size is
     /// set to 0.
     /// </summary>
     static void ApplyHeaderButtonTheme(Button button, MainThemePalette palette, Color accent) {
       if (button == null) {
         return;
       }
       button.BackColor = palette.HeaderButton;
       button.ForeColor = accent;
       button.FlatAppearance.BorderColor = palette.HeaderButtonBorder;
       button.FlatAppearance.BorderSize = 0;
     }
   }
}
