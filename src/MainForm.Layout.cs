/*
 * Keeps the product license session current and arranges the main window's header, top action bar,
 * account dashboards and settings drawer for the current width and theme.
 * ValidateProductLicenseAsync refreshes the session under a 20-second timeout, passes the new
 * session to the settings, log and notification coordinators, and sets the next due time in
 * _nextProductLicenseValidationUtc. A definitive license failure closes the form. Other failures
 * go through HandleTransientProductLicenseFailureAsync, which retries after one minute and closes
 * the form only after 30 minutes without a success. OnLoad fits the window to the screen and
 * forces ApplyResponsiveLayout, which switches between compact and wide metrics at a 1600-pixel
 * client width, while ToggleSettingsDrawer animates the drawer column and then re-runs that
 * layout.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        private async System.Threading.Tasks.Task ValidateProductLicenseAsync()
        {
            // Returns at once while a check is already running, the administrator page is open or
            // the form is closing, so overlapping triggers never run two refreshes together or
            // touch a disposed form.
            if (_productLicenseValidationInProgress || _administratorPageOpen || _closeInProgress || IsDisposed)
            {
                return;
            }

            _productLicenseValidationInProgress = true;
            // The next due time moves one minute ahead before any await. It becomes ten minutes on
            // success and is set back to one minute by the transient failure path.
            _nextProductLicenseValidationUtc = DateTime.UtcNow.AddMinutes(1);
            try
            {
                ProductAuthSession refreshed;
                // The token source cancels the refresh after 20 seconds. That cancellation arrives
                // as OperationCanceledException and is handled as a transient failure below. The
                // using block disposes the source once the await returns.
                using (System.Threading.CancellationTokenSource timeout
                    = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    refreshed = await _productAuthClient.RefreshAndValidateAsync(_productAuthSession, timeout.Token);
                }
                // The form may have begun closing during the await. Returning here keeps the old
                // session and skips every control update, and the finally block still clears the
                // in-progress flag.
                if (_closeInProgress || IsDisposed)
                {
                    return;
                }
                // The field is assigned before the access refresh calls and
                // BuildProductLicenseSummary, so they read the new license. Each coordinator then
                // receives the same refreshed session object.
                _productAuthSession = refreshed;
                RefreshThemeAccessForCurrentSession();
                _cloudSettingsCoordinator.UpdateSession(refreshed);
                _runtimeLogCoordinator.UpdateSession(refreshed);
                _cloudNotificationCoordinator.UpdateSession(refreshed);
                RefreshPremiumInspectionAccess();
                RefreshAccountAccess();
                // The session is written only when a stored session already exists, so this path
                // never creates one. A failed save is only logged and does not turn a successful
                // validation into a failure.
                if (ProductSessionStore.Exists())
                {
                    try
                    {
                        ProductSessionStore.Save(refreshed);
                    }
                    catch (Exception error)
                    {
                        AppendLog("프로그램 로그인 유지 정보 갱신 지연: " + error.Message);
                    }
                }
                // Recording the success time restarts the 30-minute grace window that
                // HandleTransientProductLicenseFailureAsync measures against.
                _lastProductLicenseValidationSuccessUtc = DateTime.UtcNow;
                _nextProductLicenseValidationUtc = DateTime.UtcNow.AddMinutes(10);
                _productLicenseLabel.ForeColor = Color.FromArgb(235, 242, 255);
                _productLicenseLabel.Text = BuildProductLicenseSummary();
                // The update check runs only after a successful validation. Any exception it
                // throws falls into the handlers below and is treated like a validation failure.
                await CheckForRuntimeProductUpdateAsync();
            }
            catch (ProductAuthException error)
            {
                if (_closeInProgress || IsDisposed)
                {
                    return;
                }
                // ClearStoredSession and Definitive are checked separately, so the stored session
                // can be deleted even when the failure is handled as transient. Errors while
                // deleting are ignored.
                if (error.ClearStoredSession)
                {
                    try { ProductSessionStore.Delete(); } catch { }
                }

                // A definitive failure stops the license timer so no further checks are scheduled.
                // Line breaks in the message become spaces so it fits the label's second line, and
                // the form closes after the user dismisses the message box.
                if (error.Definitive)
                {
                    _productLicenseTimer.Stop();
                    _productLicenseLabel.ForeColor = Color.FromArgb(255, 205, 205);
                    _productLicenseLabel.Text = "프로그램 이용권 확인 필요\r\n"
                        + error.Message.Replace("\r", " ").Replace("\n", " ");
                    MessageBox.Show(this, error.Message + "\r\n\r\n프로그램을 안전하게 종료합니다.",
                        "프로그램 이용권 확인", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Close();
                    return;
                }
                await HandleTransientProductLicenseFailureAsync(error.Message);
            }
            catch (OperationCanceledException)
            {
                // Reached when the 20-second token fires, and possibly for other cancellations
                // raised inside the refresh. It is treated as a temporary server problem.
                await HandleTransientProductLicenseFailureAsync("로그인 서버 응답 시간이 초과되었습니다.");
            }
            catch (Exception error)
            {
                await HandleTransientProductLicenseFailureAsync("로그인 서버 확인 오류: " + error.Message);
            }
            finally
            {
                // Runs on every path, including the early returns, so a later trigger can start a
                // new check.
                _productLicenseValidationInProgress = false;
            }
        }

        /// <summary>
        /// Shows a retry state, schedules the next check one minute out, and logs the message,
        /// using a default text when it is null. Example: if the last success was 20 minutes ago,
        /// the work keeps running and another check follows in a minute. If it was 31 minutes ago,
        /// the timer stops, a message box is shown and the form closes. The method finishes
        /// synchronously and returns a completed task.
        /// </summary>
        private System.Threading.Tasks.Task HandleTransientProductLicenseFailureAsync(string message)
        {
            if (_closeInProgress || IsDisposed)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }
            _productLicenseLabel.ForeColor = Color.FromArgb(255, 232, 168);
            _productLicenseLabel.Text = "이용권 서버 재확인 중\r\n기존 작업을 잠시 유지합니다.";
            _nextProductLicenseValidationUtc = DateTime.UtcNow.AddMinutes(1);
            AppendLog((message ?? "로그인 서버를 확인하지 못했습니다.") + " 1분 후 다시 확인합니다.");

            if (DateTime.UtcNow - _lastProductLicenseValidationSuccessUtc < TimeSpan.FromMinutes(30))
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            _productLicenseTimer.Stop();
            MessageBox.Show(this,
                "프로그램 이용권 서버를 30분 동안 확인하지 못했습니다.\r\n"
                + "인터넷 연결을 확인한 뒤 프로그램을 다시 실행해 주세요.",
                "프로그램 이용권 확인 지연", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            Close();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// The steps run in order: put the window back in the taskbar, show it, leave the minimized
        /// state, bring it to the front, and only then hide the tray icon.
        /// </summary>
        private void RestoreFromTray()
        {
            if (_closeInProgress || IsDisposed)
            {
                return;
            }
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            _trayIcon.Visible = false;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Chrome colors are applied whenever a native handle is created, so a recreated handle
            // gets the themed title bar again.
            ApplyWindowChromeTheme();
        }

        private void ApplyWindowChromeTheme()
        {
            // Reading Handle would force the window to be created, so the method does nothing
            // until a handle exists. OnHandleCreated applies the theme once one does.
            if (!IsHandleCreated)
            {
                return;
            }
            var palette = _darkTheme ? MainThemePalette.Dark : MainThemePalette.Light;
            WindowChromeTheme.Apply(
                Handle,
                _darkTheme,
                palette.Header,
                palette.HeaderText,
                palette.Border);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Bounds are fixed first so the forced responsive layout measures the final client
            // width. The three normalizers run after UiLayoutHelper.NormalizeButtons, so their
            // values for the same properties are the ones that stay.
            ApplyInitialScreenBounds();
            PerformLayout();
            ApplyResponsiveLayout(force: true);
            UiLayoutHelper.NormalizeButtons(this);
            NormalizeTopCommandButtons();
            NormalizeActivityTimelineHeader();
            NormalizeDashboardHeaderButtons();
        }

        /// <summary>
        /// Lays out the header from the right edge inward: logout, then renew and upgrade for
        /// non-administrator licenses, then the license label, then the status label. Start and
        /// stop sit after the title. Example: panel width 1400, logout 90 wide gives logout left
        /// 1282. Renew 100 wide goes at 1174 and upgrade 110 wide at 1056. With stop.Right 400,
        /// measured text 340 gives label width min(340, 1056−432)=340 at left 704. A status label
        /// 120 wide then lands at 570.
        /// </summary>
        private void LayoutAppHeaderControls()
        {
            if (_appHeaderPanel == null || _appHeaderTitle == null
                || _startButton == null || _stopButton == null
                || _overallStatusLabel == null || _productLicenseLabel == null
                || _productLogoutButton == null || _productRenewButton == null
                || _productAccountUpgradeButton == null)
            {
                // Returns while any header control is still null, which lets the method be called
                // before the header is fully built.
                return;
            }

            int panelWidth = _appHeaderPanel.ClientSize.Width;
            if (panelWidth <= 0)
            {
                return;
            }

            _startButton.Location = new Point(_appHeaderTitle.Right + 28, 16);
            _stopButton.Location = new Point(_startButton.Right + 8, 16);
            _productLogoutButton.Location = new Point(Math.Max(0, panelWidth - _productLogoutButton.Width - 28), 16);
            // Renew and upgrade show only when a license is loaded and it is not an administrator
            // license. With no license, all three text and status positions are measured from the
            // logout button.
            bool normalProductAccount = _productAuthSession?.License != null
                && !_productAuthSession.License.IsAdministrator;
            _productRenewButton.Visible = normalProductAccount;
            _productAccountUpgradeButton.Visible = normalProductAccount;
            int productActionButtonLeft = _productLogoutButton.Left;
            if (normalProductAccount)
            {
                _productRenewButton.Location = new Point(Math.Max(0, _productLogoutButton.Left - _productRenewButton.Width - 8), 16);
                _productAccountUpgradeButton.Location = new Point(Math.Max(0, _productRenewButton.Left - _productAccountUpgradeButton.Width - 8), 16);
                productActionButtonLeft = _productAccountUpgradeButton.Left;
            }

            // The starting width is 270 for administrators and 300 otherwise. It grows to the
            // widest measured line plus 12 and is capped at 520.
            int textContentWidth = _productAuthSession?.License?.IsAdministrator == true ? 270 : 300;
            // Splitting with a count of 2 gives at most two pieces. Any further line breaks stay
            // inside the second piece, which is still measured as one line.
            string[] licenseLines = (_productLicenseLabel.Text ?? "").Replace("\r\n", "\n").Split(new[] { '\n' }, 2);
            foreach (string line in licenseLines)
            {
                textContentWidth = Math.Max(
                    textContentWidth,
                    TextRenderer.MeasureText(
                        line ?? "",
                        _productLicenseLabel.Font,
                        Size.Empty,
                        TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + 12);
            }
            textContentWidth = Math.Min(520, textContentWidth);
            int availableLeft = _stopButton.Right + 32;
            // This is the space left between the stop button plus 32 and the leftmost action
            // button, clamped at zero. The label takes the smaller of this and its text width.
            int availableRight = Math.Max(0, productActionButtonLeft - availableLeft);
            _productLicenseLabel.Width = Math.Min(textContentWidth, availableRight);
            int licenseLeft = productActionButtonLeft - _productLicenseLabel.Width - 12;
            _productLicenseLabel.Location = new Point(Math.Max(0, licenseLeft), 12);
            _contentToolTip.SetToolTip(_productLicenseLabel, _productLicenseLabel.Text ?? "");
            int statusLeft = _productLicenseLabel.Left - _overallStatusLabel.Width - 14;
            _overallStatusLabel.Location = new Point(Math.Max(0, statusLeft), 19);
            // When the label would be narrower than 160 or would overlap the start/stop area, it
            // is hidden. The status label is hidden along with it and also whenever it alone would
            // overlap.
            bool licenseVisible = _productLicenseLabel.Width >= 160
                && _productLicenseLabel.Left >= _stopButton.Right + 20;
            _productLicenseLabel.Visible = licenseVisible;
            _overallStatusLabel.Visible = licenseVisible
                && _overallStatusLabel.Left >= _stopButton.Right + 20;
        }

        /// <summary>
        /// Sizes the window to the working area of the screen under the cursor, less a 16-pixel
        /// margin, and centres it there. Example: a 1280×720 working area gives 1264×704 usable.
        /// The minimum size becomes 1264×704 instead of 1340×760, and a larger current size is cut
        /// down to that.
        /// </summary>
        private void ApplyInitialScreenBounds()
        {
            var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            int margin = 16;
            int availableWidth = Math.Max(1, workingArea.Width - margin);
            int availableHeight = Math.Max(1, workingArea.Height - margin);
            MinimumSize = new Size(Math.Min(1340, availableWidth), Math.Min(760, availableHeight));
            Size = new Size(Math.Min(Width, availableWidth), Math.Min(Height, availableHeight));
            Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2));
        }

        private void ApplyResponsiveLayout(bool force = false)
        {
            if (_contentLayout == null || _dashboards == null)
            {
                return;
            }
            // Client widths of 1600 and below use compact metrics. Without force, the method only
            // does work when the client width crosses that boundary.
            bool compact = ClientSize.Width <= 1600;
            if (!force && compact == _compactLayout)
            {
                return;
            }
            _compactLayout = compact;
            bool includeChromeForDashboardWidth = ClientSize.Width < 1380;
            if (_workspaceLayout != null && _workspaceLayout.RowStyles.Count > 2)
            {
                // Timeline row height: 0 while the premium inspection view is active. Otherwise it
                // is 76 when collapsed, and when expanded it is 148 below a 1380-pixel client
                // width or 166 otherwise. Row 2 is always collapsed to zero.
                _workspaceLayout.RowStyles[1].Height = _premiumInspectionViewActive
                    ? 0f
                    : (_activityTimelineExpanded ? (includeChromeForDashboardWidth ? 148f : 166f) : 76f);
                _workspaceLayout.RowStyles[2].Height = 0f;
            }
            _contentLayout.Padding = compact
                ? new Padding(8, 0, 0, 0)
                : new Padding(8, 0, 0, 0);
            if (_topActionFlowLayout != null)
            {
                // Layout is suspended while the sizes, margins and fonts of the top bar change,
                // then resumed with an immediate layout. The finally block makes sure it is
                // resumed even if a step throws.
                _topActionFlowLayout.SuspendLayout();
                try
                {
                    _topActionFlowLayout.WrapContents = false;
                    _topActionFlowLayout.AutoScroll = false;
                    _topActionFlowLayout.Padding = compact
                        ? new Padding(17, 4, 6, 4)
                        : new Padding(17, 4, 8, 4);
                    ApplyTopActionControlLayout(compact);
                    // Runs after ApplyTopActionControlLayout, so buttons in both lists end with
                    // the shared 36-pixel height, tight margins and 8.5 font, and keep only the
                    // per-mode widths.
                    NormalizeTopCommandButtons();
                    NormalizeActivityTimelineHeader();
                }
                finally
                {
                    _topActionFlowLayout.ResumeLayout(true);
                }
            }
            for (int i = 0; i < _dashboards.Length; i++)
            {
                AccountDashboard dashboard = _dashboards[i];
                // The outer edges get no margin, and inner edges get 3 or 6 per side, so
                // neighbouring dashboards sit 6 or 12 pixels apart.
                dashboard.Root.Margin = new Padding(
                    i == 0 ? 0 : (compact ? 3 : 6),
                    0,
                    i == _dashboards.Length - 1 ? 0 : (compact ? 3 : 6),
                    0);
                if (dashboard.HeaderLayout != null)
                {
                    dashboard.HeaderLayout.ColumnStyles[1].Width = compact ? 74 : 82;
                    dashboard.HeaderLayout.ColumnStyles[2].Width = 0;
                    dashboard.HeaderLayout.ColumnStyles[3].Width = 0;
                }
                if (dashboard.HeaderTitle != null)
                {
                    dashboard.HeaderTitle.Padding = new Padding(compact ? 34 : 38, 0, 0, 0);
                    float titleFontSize = compact ? 12.2f : 13.5f;
                    // The title font is replaced only when the size differs by more than 0.05, so
                    // repeated passes do not allocate new fonts. The old font is disposed after
                    // the new one is assigned.
                    if (Math.Abs(dashboard.HeaderTitle.Font.Size - titleFontSize) > 0.05f)
                    {
                        Font previousFont = dashboard.HeaderTitle.Font;
                        dashboard.HeaderTitle.Font = new Font("Malgun Gothic", titleFontSize, FontStyle.Bold);
                        previousFont.Dispose();
                    }
                }
                if (dashboard.TitleButton != null)
                {
                    dashboard.TitleButton.Margin = new Padding(compact ? 1 : 2, 3, compact ? 1 : 2, 3);
                }
                if (dashboard.PremiumHistoryButton != null)
                {
                    dashboard.PremiumHistoryButton.Margin = new Padding(compact ? 1 : 2, 3, compact ? 1 : 2, 3);
                }
                if (dashboard.CredentialButton != null)
                {
                    dashboard.CredentialButton.Margin = new Padding(compact ? 1 : 2, 3, compact ? 1 : 2, 3);
                }
                // Columns are resized for every dashboard on every pass, because margin and font
                // changes alter the width left for the server list.
                ResizeServerColumns(dashboard.ServerList);
            }
        }

        private void ToggleActivityTimeline()
        {
            // The layout is forced after the flip because the timeline row height in
            // ApplyResponsiveLayout depends on this flag, not on a width change. Opening the
            // timeline also scrolls to the selected account's log.
            _activityTimelineExpanded = !_activityTimelineExpanded;
            if (_accountLogLayout != null)
            {
                _accountLogLayout.Visible = _activityTimelineExpanded;
            }
            if (_activityTimelineToggleButton != null)
            {
                _activityTimelineToggleButton.Text = _activityTimelineExpanded
                    ? "로그 접기" + "  "
                    + "▴" : "로그 열기" + "  " + "▾";
            }
            ApplyResponsiveLayout(force: true);
            if (_activityTimelineExpanded)
            {
                FollowSelectedAccountLog();
            }
        }

        /// <summary>
        /// Sets per-mode widths, margins and fonts for the top bar controls. The background-mode
        /// checkbox and account selector change size, and each button goes through a null-tolerant
        /// helper.
        /// </summary>
        private void ApplyTopActionControlLayout(bool compact)
        {
            _accountSelector.Size = new Size(compact ? 88 : 110, 30);
            _accountSelector.Margin = compact
                ? new Padding(0, 7, 8, 0)
                : new Padding(0, 7, 12, 0);

            _backgroundModeCheckBox.Size = new Size(compact ? 210 : 252, 38);
            _backgroundModeCheckBox.Margin = compact
                ? new Padding(0, 4, 8, 0)
                : new Padding(0, 4, 12, 0);
            ApplyTopActionFont(_backgroundModeCheckBox, compact ? 8.5f : 9f);

            ApplyTopActionButtonLayout(_openBrowserButton, compact ? 154 : 180, compact);
            ApplyTopActionButtonLayout(_openAllBrowsersButton, compact ? 154 : 180, compact);
            ApplySelectedAccountActionButtonLayout(_selectedAccountStartButton, compact ? 156 : 164);
            ApplySelectedAccountActionButtonLayout(_selectedAccountStopButton, compact ? 156 : 164);
            ApplyTopActionButtonLayout(_allLogButton, compact ? 84 : 110, compact);
            ApplyTopActionButtonLayout(_premiumStatisticsButton, compact ? 100 : 126, compact);
            ApplyTopActionButtonLayout(_administratorPageButton, compact ? 108 : 132, compact);
        }

        /// <summary>
        /// A null button is skipped. Otherwise the width is set, the margin is narrowed in compact
        /// mode, and the font is set to 8.7 (compact) or 9.5.
        /// </summary>
        private static void ApplyTopActionButtonLayout(Button button, int width, bool compact)
        {
            if (button == null)
            {
                return;
            }
            button.Width = width;
            button.Margin = compact
                ? new Padding(2, 3, 2, 3)
                : new Padding(3);
            ApplyTopActionFont(button, compact ? 8.7f : 9.5f);
        }

        /// <summary>
        /// Gives the selected-account start and stop buttons a fixed 36-pixel height. Ellipsis is
        /// turned off here, though NormalizeTopCommandButtons later turns it on again for both.
        /// </summary>
        private static void ApplySelectedAccountActionButtonLayout(Button button, int width)
        {
            if (button == null)
            {
                return;
            }

            button.Size = new Size(width, 36);
            button.Margin = new Padding(1, 2, 1, 2);
            button.Padding = Padding.Empty;
            button.AutoEllipsis = false;
            ApplyTopActionFont(button, 8.5f);
        }

        private void NormalizeTopCommandButtons()
        {
            // Null entries are skipped, so this can run before every navigation button exists.
            // Buttons that are RoundedActionButton also get an 8-pixel corner radius.
            Button[] buttons = new[]
            {
                _dashboardNavigationButton, _accountSettingsNavigationButton,
                _openBrowserButton,
                _selectedAccountStartButton, _selectedAccountStopButton,
                _recordNavigationButton, _premiumInspectionNavigationButton,
                _administratorNavigationButton, _optionsButton
            };
            foreach (Button button in buttons)
            {
                if (button == null)
                {
                    continue;
                }
                button.Height = 36;
                button.Margin = new Padding(1, 2, 1, 2);
                button.Padding = Padding.Empty;
                button.TextAlign = ContentAlignment.MiddleCenter;
                button.AutoEllipsis = true;
                button.UseCompatibleTextRendering = false;
                ApplyTopActionFont(button, 8.5f);
                RoundedActionButton roundedButton = button as RoundedActionButton;
                if (roundedButton != null)
                {
                    roundedButton.CornerRadius = 8;
                }
            }
        }

        private void NormalizeActivityTimelineHeader()
        {
            if (_activityTimelineToggleButton == null)
            {
                return;
            }
            _activityTimelineToggleButton.Margin = new Padding(4, 4, 0, 4);
            _activityTimelineToggleButton.Padding = Padding.Empty;
            _activityTimelineToggleButton.TextAlign = ContentAlignment.MiddleCenter;
            _activityTimelineToggleButton.AutoEllipsis = false;
            _activityTimelineToggleButton.UseCompatibleTextRendering = false;
            ApplyTopActionFont(_activityTimelineToggleButton, 8.5f);
            // When the toggle button sits in a table layout, that layout's first row is fixed at
            // 52 pixels so the enlarged button fits.
            if (_activityTimelineToggleButton.Parent is TableLayoutPanel headerLayout
                && headerLayout.RowStyles.Count > 0)
            {
                headerLayout.RowStyles[0].Height = 52f;
            }
            if (_activityTimelinePreviewLabel != null)
            {
                _activityTimelinePreviewLabel.Padding = new Padding(14, 6, 8, 6);
                _activityTimelinePreviewLabel.TextAlign = ContentAlignment.MiddleLeft;
                _activityTimelinePreviewLabel.Invalidate();
            }
        }

        /// <summary>
        /// Font sizes are floats, so a 0.05 tolerance avoids replacing a font that already matches.
        /// A replacement is always bold Malgun Gothic, whatever the previous family or style was.
        /// </summary>
        private static void ApplyTopActionFont(Control control, float desiredFontSize)
        {
            if (control == null || Math.Abs(control.Font.Size - desiredFontSize) <= 0.05f)
            {
                return;
            }
            Font previousFont = control.Font;
            control.Font = new Font("Malgun Gothic",
                desiredFontSize, FontStyle.Bold);
            previousFont.Dispose();
        }

        private void NormalizeDashboardHeaderButtons()
        {
            if (_dashboards == null)
            {
                return;
            }

            // Null dashboard entries are skipped. Each dashboard's three header buttons are
            // normalized the same way.
            for (int i = 0; i < _dashboards.Length; i++)
            {
                AccountDashboard dashboard = _dashboards[i];
                if (dashboard == null)
                {
                    continue;
                }

                NormalizeDashboardHeaderButton(dashboard.TitleButton);
                NormalizeDashboardHeaderButton(dashboard.PremiumHistoryButton);
                NormalizeDashboardHeaderButton(dashboard.CredentialButton);
            }
        }

        private static void NormalizeDashboardHeaderButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
            button.AutoEllipsis = false;
            button.UseCompatibleTextRendering = false;
        }

        private Button MakeButton(string text, int x, int y, int width)
        {
            // 버튼을 둥근 모서리로 그리고, 문구가 길 때는 버튼 밖으로 밀리지 않도록
            // 주요 버튼 전체에 일관되게 적용합니다.
            return new RoundedActionButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 40),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(3, 2, 3, 1),
                AutoEllipsis = true,
                Tag = "primary-action",
            };
        }

        /// <summary>
        /// The active flag changes only the Tag; size, margin and font match what
        /// NormalizeTopCommandButtons applies later. No click handler is attached here.
        /// </summary>
        private static Button MakeNavigationButton(string text, bool active)
        {
            return new RoundedActionButton
            {
                Text = text,
                Size = new Size(116, 36),
                Margin = new Padding(1, 2, 1, 2),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                Padding = Padding.Empty,
                UseCompatibleTextRendering = false,
                Cursor = Cursors.Hand,
                Tag = active ? "top-nav-active" : "top-nav-button",
                FlatAppearance = { BorderSize = 1 },
            };
        }

        /// <summary>
        /// Builds a hidden drawer with a top header (title and close button) and a filling content
        /// flow panel, and stores that panel in _settingsDrawerContent for
        /// ConfigureSettingsDrawerControls to fill. The close button always closes through
        /// ToggleSettingsDrawer with forceClosed.
        /// </summary>
        private Panel BuildSettingsDrawerPanel()
        {
            var drawer = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14, 12, 14, 14),
                Visible = false,
                Tag = "settings-drawer",
            };
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                ColumnCount = 3,
                RowCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.Absolute, 44f) },
                RowStyles = { new RowStyle(SizeType.Percent, 100f) },
            };
            var title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "설정",
                Font = new Font("Malgun Gothic", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "drawer-title",
            };
            var closeButton = new Button
            {
                Dock = DockStyle.Fill,
                Text = "×",
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 14f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = false,
                Margin = Padding.Empty,
                Cursor = Cursors.Hand,
                Tag = "drawer-close",
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (s, e) => ToggleSettingsDrawer(forceClosed: true);
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(closeButton, 1, 0);
            drawer.Controls.Add(header);

            _settingsDrawerContent = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(0, 12, 0, 0),
                Tag = "drawer-content",
            };
            // Child controls are stretched again whenever the content panel changes size, such as
            // during the drawer animation.
            _settingsDrawerContent.Resize += (s, e) => ResizeSettingsDrawerControls();
            drawer.Controls.Add(_settingsDrawerContent);
            // Docked controls are laid out in reverse z-order. Moving the Fill panel to index 0
            // makes it dock last, so it takes the space below the header rather than the space
            // behind it.
            drawer.Controls.SetChildIndex(_settingsDrawerContent, 0);
            return drawer;
        }

        /// <summary>
        /// Moves the existing background-mode checkbox, theme selector and both login buttons into
        /// the drawer under section labels, and changes the button texts. Adding a control to this
        /// panel removes it from its previous parent. The 212-pixel widths hold only until
        /// ResizeSettingsDrawerControls sees a positive width.
        /// </summary>
        private void ConfigureSettingsDrawerControls()
        {
            if (_settingsDrawerContent == null)
            {
                return;
            }
            _settingsDrawerContent.Controls.Add(CreateDrawerLabel("일반 설정"));
            _backgroundModeCheckBox.Size = new Size(212, 36);
            _backgroundModeCheckBox.Margin = new Padding(0, 2, 0, 8);
            _settingsDrawerContent.Controls.Add(_backgroundModeCheckBox);
            _settingsDrawerContent.Controls.Add(CreateDrawerLabel("테마"));
            _themeSelector.Size = new Size(212, 34);
            _themeSelector.Margin = new Padding(0, 2, 0, 16);
            _settingsDrawerContent.Controls.Add(_themeSelector);
            _settingsDrawerContent.Controls.Add(CreateDrawerLabel("계정 작업"));
            _openBrowserButton.Text = "선택 계정 로그인";
            _openBrowserButton.Size = new Size(212, 38);
            _openBrowserButton.Margin = new Padding(0, 2, 0, 6);
            _settingsDrawerContent.Controls.Add(_openBrowserButton);
            _openAllBrowsersButton.Text = "전체 계정 로그인";
            _openAllBrowsersButton.Size = new Size(212, 38);
            _openAllBrowsersButton.Margin = new Padding(0, 0, 0, 16);
            _settingsDrawerContent.Controls.Add(_openAllBrowsersButton);
            ResizeSettingsDrawerControls();
            // The theme selector rebuilds its native frame after being reparented and resized.
            _themeSelector.RebuildNativeFrame();
        }

        private void ResizeSettingsDrawerControls()
        {
            if (_settingsDrawerContent == null || _settingsDrawerContent.ClientSize.Width <= 0)
            {
                return;
            }
            // Example: a 230-pixel-wide content area with zero horizontal padding gives 228 for
            // every child. Widths never go below 120.
            int width = Math.Max(120, _settingsDrawerContent.ClientSize.Width
                - _settingsDrawerContent.Padding.Horizontal - 2);
            foreach (Control control in _settingsDrawerContent.Controls)
            {
                control.Width = width;
            }
        }

        private static Label CreateDrawerLabel(string text)
        {
            return new Label
            {
                AutoSize = false,
                Size = new Size(212, 28),
                Margin = new Padding(0, 0, 0, 2),
                Text = text,
                Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "drawer-section",
            };
        }

        private void ToggleSettingsDrawer(bool forceClosed = false)
        {
            if (_settingsDrawer == null || _workspaceLayout == null)
            {
                return;
            }
            // The drawer opens when it is hidden or its column is still under 122, which is half
            // of the 244 open width. A toggle during a closing animation that has passed halfway
            // therefore reopens it. forceClosed always closes.
            bool isOpen = !forceClosed && (!_settingsDrawer.Visible || _workspaceLayout.ColumnStyles[2].Width < 122f);
            // Any running animation is stopped and disposed first, so the new animation starts
            // from the column's current width.
            _settingsDrawerAnimationTimer?.Stop();
            _settingsDrawerAnimationTimer?.Dispose();
            _settingsDrawerAnimationTimer = null;
            float startWidth = Math.Max(0f, _workspaceLayout.ColumnStyles[2].Width);
            float targetWidth = isOpen ? 244f : 0f;
            if (isOpen)
            {
                _settingsDrawer.Visible = true;
                _settingsDrawer.BringToFront();
            }
            // When the column is already within half a pixel of the target, the final state is
            // applied at once without a timer.
            if (Math.Abs(targetWidth - startWidth) < 0.5f)
            {
                _workspaceLayout.ColumnStyles[2].Width = targetWidth;
                _settingsDrawer.Visible = isOpen;
                ApplyResponsiveLayout(force: true);
                if (isOpen)
                {
                    _themeSelector.RebuildNativeFrame();
                    _settingsDrawerContent.Invalidate(true);
                }
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The Windows Forms timer ticks on the UI thread about every 15 ms. Progress is
            // elapsed time over 180 ms, capped at 1, so at 90 ms progress is 0.5, and EaseOutCubic
            // maps that to the fraction of the width change applied.
            _settingsDrawerAnimationTimer = new Timer { Interval = 15 };
            _settingsDrawerAnimationTimer.Tick += delegate(object s, EventArgs e)
            {
                double progress = Math.Min(1.0, stopwatch.Elapsed.TotalMilliseconds / 180.0);
                double eased = EaseOutCubic(progress);
                _workspaceLayout.ColumnStyles[2].Width
                    = (float)(startWidth + (targetWidth - startWidth) * eased);
                _workspaceLayout.PerformLayout();
                if (progress < 1.0)
                {
                    return;
                }
                // On the last tick the timer is released, the exact target width is set, and
                // visibility follows the final state. A full layout pass then runs, and when
                // opening the theme selector frame is rebuilt and the drawer contents are redrawn.
                _settingsDrawerAnimationTimer.Stop();
                _settingsDrawerAnimationTimer.Dispose();
                _settingsDrawerAnimationTimer = null;
                _workspaceLayout.ColumnStyles[2].Width = targetWidth;
                _settingsDrawer.Visible = isOpen;
                ApplyResponsiveLayout(force: true);
                if (isOpen)
                {
                    _themeSelector.RebuildNativeFrame();
                    _settingsDrawerContent.Invalidate(true);
                }
            };
            _settingsDrawerAnimationTimer.Start();
        }
    }
}
