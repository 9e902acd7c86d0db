using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Takes a picture of the workspace as it is now and lays it over the workspace, so the
        /// view can change underneath unseen. Returns null when no picture can be taken (no handle
        /// yet, minimised, zero size); CompleteWorkspaceTransition accepts null and then does
        /// nothing. A transition still running is finished first.
        /// </summary>
        private FadeSnapshotOverlay BeginWorkspaceTransition()
        {
            // Only one transition runs at a time. A fade still running stops at once, and its
            // overlay is removed before the new picture is taken.
            FinishWorkspaceTransition();
            // Without a handle, or while hidden or minimised, there is nothing to capture, so the
            // view changes without a fade.
            if (_workspaceLayout == null || !IsHandleCreated || !Visible || WindowState == FormWindowState.Minimized)
            {
                return null;
            }
            Bitmap previousFrame = CaptureWorkspaceFrame();
            if (previousFrame == null)
            {
                return null;
            }
            // The workspace may be nested, while the overlay is a direct child of the form. The
            // workspace's client rectangle is turned into screen coordinates and then into the
            // form's, so the picture sits exactly over it.
            FadeSnapshotOverlay overlay = new FadeSnapshotOverlay(previousFrame)
            {
                Bounds = RectangleToClient(_workspaceLayout.RectangleToScreen(_workspaceLayout.ClientRectangle))
            };
            Controls.Add(overlay);
            // Placed above every other child of the form, including the workspace.
            overlay.BringToFront();
            _workspaceTransitionOverlay = overlay;
            return overlay;
        }

        /// <summary>
        /// Lays out the new view, hands its picture to the overlay and fades the old picture out
        /// over 180 ms. The overlay is removed and disposed when the fade ends.
        /// </summary>
        private void CompleteWorkspaceTransition(FadeSnapshotOverlay overlay)
        {
            // An overlay that is no longer the current one was already removed by a newer
            // BeginWorkspaceTransition or by FinishWorkspaceTransition, so it is left alone. A
            // null overlay from an unanimated call also ends here.
            if (overlay == null || overlay.IsDisposed || !ReferenceEquals(overlay, _workspaceTransitionOverlay))
            {
                return;
            }
            // Layout is forced so the second picture shows the visibility changes just made, not
            // the old arrangement.
            _workspaceLayout.PerformLayout();
            Bitmap currentFrame = CaptureWorkspaceFrame();
            if (currentFrame == null)
            {
                // Without a second picture, the overlay is removed at once and the new view shows
                // without a fade.
                FinishWorkspaceTransition();
                return;
            }
            overlay.SetCurrentFrame(currentFrame);
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Progress comes from the stopwatch, not from counting ticks, so a late or skipped
            // tick does not lengthen the fade. At 15 ms, the 180 ms fade takes about 12 ticks.
            _workspaceTransitionTimer = new WinFormsTimer { Interval = 15 };
            _workspaceTransitionTimer.Tick += delegate
            {
                // Capped at 1 so the last tick draws the finished state. For example, 90 ms
                // elapsed gives progress 0.5 before easing.
                double progress = Math.Min(1.0, stopwatch.Elapsed.TotalMilliseconds / 180.0);
                overlay.Progress = (float)EaseOutCubic(progress);
                if (progress >= 1.0)
                {
                    // Stops and disposes this timer from inside its own Tick, and removes the
                    // overlay.
                    FinishWorkspaceTransition();
                }
            };
            _workspaceTransitionTimer.Start();
        }

        /// <summary>
        /// Can be called when nothing is running, because both steps check for null first.
        /// </summary>
        private void FinishWorkspaceTransition()
        {
            _workspaceTransitionTimer?.Stop();
            _workspaceTransitionTimer?.Dispose();
            _workspaceTransitionTimer = null;
            FadeSnapshotOverlay overlay = _workspaceTransitionOverlay;
            // The field is cleared before disposal, so a CompleteWorkspaceTransition still holding
            // this overlay sees a mismatch and returns.
            _workspaceTransitionOverlay = null;
            if (overlay != null)
            {
                Controls.Remove(overlay);
                overlay.Dispose();
            }
        }

        private Bitmap CaptureWorkspaceFrame()
        {
            int width = _workspaceLayout.Width;
            int height = _workspaceLayout.Height;
            // A Bitmap cannot be created with a zero or negative size, because the constructor
            // throws. These sizes return null first.
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            // On success the caller owns the bitmap. On failure it is disposed here.
            Bitmap frame = new Bitmap(width, height);
            try
            {
                _workspaceLayout.DrawToBitmap(frame, new Rectangle(0, 0, width, height));
                return frame;
            }
            catch (Exception)
            {
                // A view that cannot be drawn off screen simply switches without the fade.
                frame.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Marks one top navigation button as the current view and restyles the row. Choosing any
        /// view other than the record view closes the record workspace.
        /// </summary>
        private void SetWorkspaceNavigationSelection(Button activeButton)
        {
            if (!ReferenceEquals(activeButton, _recordNavigationButton))
            {
                HideLogWorkspace();
            }
            Button[] navigationButtons =
            {
                _dashboardNavigationButton, _accountSettingsNavigationButton, _recordNavigationButton,
                _premiumInspectionNavigationButton, _administratorNavigationButton
            };
            foreach (Button button in navigationButtons)
            {
                // Navigation buttons that do not exist are skipped.
                if (button == null) continue;
                // These exact tag strings select the top-nav branch of ApplyThemeToChildren.
                button.Tag = ReferenceEquals(button, activeButton) ? "top-nav-active" : "top-nav-button";
            }
            MainThemePalette palette = _darkTheme ? MainThemePalette.Dark : MainThemePalette.Light;
            // Only the two top rows are restyled, not the whole form.
            if (_topNavigationFlowLayout != null) ApplyThemeToChildren(_topNavigationFlowLayout, palette);
            if (_topUtilityFlowLayout != null) ApplyThemeToChildren(_topUtilityFlowLayout, palette);
        }

        /// <summary>
        /// Returns from the premium inspection, administrator or record view to the account
        /// workspace. The inline settings stay open when they were open before.
        /// </summary>
        private void ShowDashboardWorkspace(bool animate)
        {
            // Callers already inside a transition pass false. Starting a second one would call
            // FinishWorkspaceTransition, remove the outer overlay, and make the outer
            // CompleteWorkspaceTransition return without fading.
            FadeSnapshotOverlay transition = animate ? BeginWorkspaceTransition() : null;
            if (_premiumListingStatisticsDialog != null && !_premiumListingStatisticsDialog.IsDisposed)
            {
                // Hidden, not closed, so the page and its state are kept for the next visit.
                _premiumListingStatisticsDialog.Hide();
            }
            if (_administratorPageDialog != null && !_administratorPageDialog.IsDisposed)
            {
                _administratorPageDialog.Hide();
            }
            _administratorPageOpen = false;
            _premiumInspectionViewActive = false;
            if (_premiumInspectionHostPanel != null)
            {
                _premiumInspectionHostPanel.Visible = false;
            }
            if (_workspaceNavigationPanel != null)
            {
                _workspaceNavigationPanel.Visible = true;
            }
            _contentLayout.Visible = true;
            if (_activityTimelinePanel != null)
            {
                _activityTimelinePanel.Visible = true;
            }
            SetWorkspaceNavigationSelection(_accountSettingsViewActive ? _accountSettingsNavigationButton : _dashboardNavigationButton);
            _accountDashboardLayout.Visible = !_accountSettingsViewActive;
            ApplyResponsiveLayout(true);
            CompleteWorkspaceTransition(transition);
        }

        /// <summary>
        /// Gives the whole workspace to the premium host panel. The caller shows the page inside
        /// it and marks the navigation.
        /// </summary>
        private void ShowPremiumInspectionWorkspace()
        {
            _premiumInspectionViewActive = true;
            if (_workspaceNavigationPanel != null)
            {
                _workspaceNavigationPanel.Visible = false;
            }
            _contentLayout.Visible = false;
            if (_activityTimelinePanel != null)
            {
                _activityTimelinePanel.Visible = false;
            }
            if (_premiumInspectionHostPanel != null)
            {
                _premiumInspectionHostPanel.Visible = true;
                _premiumInspectionHostPanel.BringToFront();
            }
            ApplyResponsiveLayout(true);
        }

        /// <summary>
        /// Opens the premium inspection page in the workspace, or goes back to the dashboard when
        /// it is already showing. The page is built once and kept; closing it only switches the
        /// view back.
        /// </summary>
        private void TogglePremiumInspectionView()
        {
            // Without access nothing happens, not even a transition.
            if (!HasPremiumInspectionAccess)
            {
                return;
            }
            // Going back needs the page to exist and be visible. Otherwise the page is shown
            // again, even when the view flag is set.
            if (_premiumInspectionViewActive && _premiumListingStatisticsDialog != null
                && !_premiumListingStatisticsDialog.IsDisposed && _premiumListingStatisticsDialog.Visible)
            {
                ShowDashboardWorkspace(true);
                return;
            }

            // Begun before anything is hidden, so the picture shows the view being left.
            FadeSnapshotOverlay transition = BeginWorkspaceTransition();
            HideLogWorkspace();
            if (_administratorPageDialog != null && !_administratorPageDialog.IsDisposed)
            {
                _administratorPageDialog.Hide();
            }
            _administratorPageOpen = false;
            if (_premiumListingStatisticsDialog == null || _premiumListingStatisticsDialog.IsDisposed)
            {
                // A Form can be placed inside a panel only with TopLevel false, because adding a
                // top-level form as a child control throws. The empty size limits let docking fill
                // the host at any size.
                PremiumListingStatisticsDialog dialog = new PremiumListingStatisticsDialog(
                    PreparePremiumInquiryForm,
                    SelectPremiumInquiryCredentials,
                    OpenPremiumInquiryProfileAsync,
                    GetPremiumInquiryLogText,
                    PremiumInquiryProfileSettingsStore.GetBackgroundMode(),
                    SetPremiumInquiryBackgroundMode,
                    SetPremiumInquiryCollectionEnabled,
                    () => _premiumInquiryEngine?.ResetCustomerInquirySchedule(),
                    () => _premiumInquiryEngine?.GetNextCustomerInquiryTimeUtc(),
                    GetPremiumInquiryProfileDescription)
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill,
                    MinimumSize = Size.Empty,
                    MaximumSize = Size.Empty
                };
                // Closing the embedded page is turned into a return to the dashboard, so the page
                // and its settings stay alive for the next visit.
                dialog.FormClosing += delegate(object sender, FormClosingEventArgs e)
                {
                    // A cancel set by another handler is respected. While the main form is
                    // closing, the page is allowed to close for real.
                    if (e.Cancel || _closeInProgress)
                    {
                        return;
                    }
                    e.Cancel = true;
                    ShowDashboardWorkspace(true);
                };
                _premiumListingStatisticsDialog = dialog;
                _premiumInspectionHostPanel.Controls.Add(dialog);
            }
            ShowPremiumInspectionWorkspace();
            SetWorkspaceNavigationSelection(_premiumInspectionNavigationButton);
            ApplyMainTheme();
            _premiumListingStatisticsDialog.Show();
            _premiumListingStatisticsDialog.BringToFront();
            CompleteWorkspaceTransition(transition);
        }

        /// <summary>
        /// The inspection page's "전용 프로필 검열 사용" box: saves the choice and starts or stops the
        /// inquiry profile's monitor to match.
        /// </summary>
        private void SetPremiumInquiryCollectionEnabled(int profileIndex, bool enabled)
        {
            // Saved before the engine check, so the choice is kept even when no inquiry engine
            // exists.
            AccountOtherListingReviewSettingsStore.SaveEnabled(profileIndex, enabled);
            RelistEngine engine = _premiumInquiryEngine;
            if (engine == null)
            {
                return;
            }
            engine.SetOtherListingReviewEnabled(enabled);
            if (!enabled)
            {
                // The stop is not awaited, so it may still be running when the log line below is
                // written.
                _ = engine.StopPremiumStatisticsMonitorAsync(false);
            }
            else if (engine.IsReadyForAutoRelist)
            {
                // When the engine is not ready, only the review flag changes here and the monitor
                // is not started.
                engine.StartPremiumStatisticsMonitor();
            }
            AppendPremiumInquiryLog(enabled ? "전용 프로필 검열을 사용합니다." : "전용 프로필 검열을 중지했습니다.");
        }

        private void ToggleLogWorkspace()
        {
            if (_logWorkspacePanel != null && _logWorkspacePanel.Visible)
            {
                // The fade covers the return from the record view to the dashboard.
                FadeSnapshotOverlay transition = BeginWorkspaceTransition();
                HideLogWorkspace();
                SetWorkspaceNavigationSelection(_dashboardNavigationButton);
                CompleteWorkspaceTransition(transition);
                return;
            }
            ShowLogWorkspace();
        }

        /// <summary>
        /// Opens the record workspace whatever is showing, e.g. from the alert centre's "모두
        /// 보기".
        /// </summary>
        private void ShowAllLogs()
        {
            HideInlineAccountSettings();
            ShowLogWorkspace();
        }

        private void ShowLogWorkspace()
        {
            // Begun before the dashboard switch, which runs without its own fade so this
            // transition stays current.
            FadeSnapshotOverlay transition = BeginWorkspaceTransition();
            if (_premiumInspectionViewActive)
            {
                ShowDashboardWorkspace(false);
            }
            if (_logWorkspacePanel == null || _logWorkspacePanel.IsDisposed)
            {
                // Built on first use, or again after disposal, and placed in the same cell as the
                // dashboard. BringToFront below keeps it on top.
                _logWorkspacePanel = BuildLogWorkspacePanel();
                _contentLayout.Controls.Add(_logWorkspacePanel, 0, 0);
            }
            // Statistics are rebuilt on every opening, so they show current totals.
            RefreshLogWorkspaceStatistics();
            LogTextBoxViewport.ReplaceText(_logWorkspaceTextBox, _logBox.Text);
            _accountDashboardLayout.Visible = false;
            _logWorkspacePanel.Visible = true;
            _logWorkspacePanel.BringToFront();
            SetWorkspaceNavigationSelection(_recordNavigationButton);
            ApplyMainTheme();
            LogTextBoxViewport.FollowLatest(_logWorkspaceTextBox);
            CompleteWorkspaceTransition(transition);
        }

        private void HideLogWorkspace()
        {
            if (_logWorkspacePanel == null || _logWorkspacePanel.IsDisposed || !_logWorkspacePanel.Visible)
            {
                return;
            }
            _logWorkspacePanel.Visible = false;
            // The dashboard comes back only when the inline settings view is not active.
            _accountDashboardLayout.Visible = !_accountSettingsViewActive;
        }

        private Panel BuildLogWorkspacePanel()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Visible = false,
                Tag = "log-workspace"
            };
            // The header row is fixed at 56 px, and the rest is split 55/45 between statistics and
            // the log box. For example, a 656 px panel leaves 656 - 20 padding - 56 = 580 px,
            // giving 319 and 261.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(12, 8, 12, 12),
                ColumnCount = 1,
                RowCount = 3,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 56F),
                    new RowStyle(SizeType.Percent, 55F),
                    new RowStyle(SizeType.Percent, 45F)
                }
            };
            panel.Controls.Add(root);

            // The 128 px right column holds the clear button, which spans both rows. The title and
            // subtitle split the left column 58/42.
            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 2,
                RowCount = 2,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 128F) },
                RowStyles = { new RowStyle(SizeType.Percent, 58F), new RowStyle(SizeType.Percent, 42F) }
            };
            header.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "작업 기록",
                Font = new Font("Malgun Gothic", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "log-workspace-title"
            }, 0, 0);
            header.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "계정별 재등록 집계와 알림 기록, 전체 작업 기록을 확인합니다.",
                Font = new Font("Malgun Gothic", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "log-workspace-subtitle"
            }, 0, 1);
            _logWorkspaceClearButton = new RoundedActionButton
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 8, 0, 8),
                Text = "집계 초기화",
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = Padding.Empty,
                Cursor = Cursors.Hand
            };
            // Every engine slot is reset, not only the usable ones. The columns are rebuilt with
            // new controls, so the log workspace theme is applied again to color them.
            _logWorkspaceClearButton.Click += delegate
            {
                for (int index = 0; index < _engines.Length; index++)
                {
                    _engines[index]?.ResetRuntimeStatistics();
                }
                AppendLog("계정별 재등록 집계를 초기화했습니다.");
                RefreshLogWorkspaceStatistics();
                ApplyLogWorkspaceTheme(_darkTheme ? MainThemePalette.Dark : MainThemePalette.Light);
            };
            header.Controls.Add(_logWorkspaceClearButton, 1, 0);
            header.SetRowSpan(_logWorkspaceClearButton, 2);
            root.Controls.Add(header, 0, 0);

            // The operation-workspace tag gives this table the Background fill in
            // ApplyThemeToChildren.
            _logWorkspaceStatisticsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 8),
                Tag = "operation-workspace"
            };
            root.Controls.Add(_logWorkspaceStatisticsPanel, 0, 1);

            _logWorkspaceTextBox = CreateLogBox();
            _logWorkspaceTextBox.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(_logWorkspaceTextBox, 0, 2);
            return panel;
        }

        /// <summary>
        /// Rebuilds one column per usable account: its relist totals per server on top and its
        /// notification history below.
        /// </summary>
        private void RefreshLogWorkspaceStatistics()
        {
            TableLayoutPanel statistics = _logWorkspaceStatisticsPanel;
            if (statistics == null || statistics.IsDisposed)
            {
                return;
            }
            // With no usable account, the table gets zero columns and the loop never runs, so 100F
            // / usable is never evaluated. With 3 columns, each takes 33.3 percent.
            int usable = Math.Min(MaximumUsableAccountCount, _engines.Length);
            statistics.SuspendLayout();
            try
            {
                // Controls are copied out first. Disposing a control removes it from its parent's
                // collection, which would change the collection during the foreach.
                List<Control> previous = new List<Control>();
                foreach (Control control in statistics.Controls) previous.Add(control);
                statistics.Controls.Clear();
                foreach (Control control in previous) control.Dispose();
                // Without this, the old slots would still point at the controls just disposed.
                for (int index = 0; index < _logWorkspaceNotificationControls.Length; index++)
                {
                    _logWorkspaceNotificationControls[index] = null;
                }
                statistics.ColumnStyles.Clear();
                statistics.RowStyles.Clear();
                statistics.ColumnCount = usable;
                statistics.RowCount = 2;
                statistics.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
                statistics.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
                for (int index = 0; index < usable; index++)
                {
                    statistics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / usable));
                    statistics.Controls.Add(BuildAccountStatisticsPanel(index), index, 0);
                    // _dashboards needs an entry for every usable index. A missing alert centre
                    // gives an empty list instead of skipping the column's notification panel.
                    AlertCenterListControl alerts = _dashboards[index].AlertCenterValue;
                    statistics.Controls.Add(BuildAccountNotificationPanel(index,
                        alerts != null ? alerts.GetSnapshot(40) : new List<DashboardNotificationSnapshot>()), index, 1);
                }
            }
            finally
            {
                // This is in finally so layout resumes even if building a column throws.
                statistics.ResumeLayout(true);
            }
        }

        private Control BuildAccountStatisticsPanel(int accountIndex)
        {
            MainThemePalette theme = _darkTheme ? MainThemePalette.Dark : MainThemePalette.Light;
            // Columns keep a 10-pixel gap, 5 from each side. Index 0 has no left margin and index
            // MaximumUsableAccountCount - 1 has no right margin.
            RoundedTableLayoutPanel panel = new RoundedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(accountIndex == 0 ? 0 : 5, 0, accountIndex == MaximumUsableAccountCount - 1 ? 0 : 5, 8),
                Padding = new Padding(1),
                BackColor = theme.Card,
                BorderColor = theme.Border,
                BorderThickness = 1,
                CornerRadius = 10,
                ColumnCount = 1,
                RowCount = 3,
                Tag = "summary-card",
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 34F),
                    new RowStyle(SizeType.Absolute, 24F),
                    new RowStyle(SizeType.Percent, 100F)
                }
            };
            // The account number is shown 1-based. Its accent foreground survives theming, because
            // both theme passes skip this role.
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(14, 0, 8, 0),
                Text = "계정 " + (accountIndex + 1) + " 재등록 집계",
                BackColor = Color.Transparent,
                ForeColor = GetAccountAccent(accountIndex),
                Font = new Font("Malgun Gothic", 10F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "log-statistics-account-title"
            }, 0, 0);

            // An account slot without an engine shows an empty snapshot instead of being left out.
            RuntimeStatisticsSnapshot snapshot = _engines[accountIndex] != null
                ? _engines[accountIndex].GetRuntimeStatisticsSnapshot()
                : new RuntimeStatisticsSnapshot();
            // Numbers use the invariant culture. For example, 1 h 30 min, 12 successes and an
            // average of 3.24 read "작동 1시간 30분 · 성공 12회 · 서버당 시간 평균 3.2회".
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(14, 0, 8, 0),
                Text = "작동 " + FormatStatisticsDuration(snapshot.ActiveTime)
                    + " · 성공 " + snapshot.SuccessCount.ToString(CultureInfo.InvariantCulture) + "회"
                    + " · 서버당 시간 평균 " + snapshot.AveragePerServerPerHour.ToString("0.0", CultureInfo.InvariantCulture) + "회",
                Font = new Font("Malgun Gothic", 8.3F),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Tag = "log-statistics-summary"
            }, 0, 1);

            BufferedListView list = new BufferedListView
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(12, 0, 12, 12),
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                HideSelection = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None,
                Font = new Font("Malgun Gothic", 8.5F)
            };
            list.Columns.Add("서버", 150, HorizontalAlignment.Left);
            list.Columns.Add("성공", 64, HorizontalAlignment.Center);
            list.Columns.Add("시간당", 72, HorizontalAlignment.Center);
            if (snapshot.Servers.Count == 0)
            {
                // ApplyLogWorkspaceThemeRecursive dims this row by its exact text.
                list.Items.Add(new ListViewItem(new[] { "집계된 재등록 없음", "-", "-" }));
            }
            foreach (ServerRuntimeStatistic server in snapshot.Servers)
            {
                list.Items.Add(new ListViewItem(new[]
                {
                    server.Server ?? "-",
                    server.SuccessCount.ToString(CultureInfo.InvariantCulture) + "회",
                    server.HourlyAverage.ToString("0.0", CultureInfo.InvariantCulture) + "회"
                }));
            }
            panel.Controls.Add(list, 0, 2);
            return panel;
        }

        /// <summary>
        /// Seconds are dropped, so 1 h 59 min 59 s reads "1시간 59분".
        /// </summary>
        private static string FormatStatisticsDuration(TimeSpan duration)
        {
            // Whole hours are not wrapped, so 26 hours reads "26시간 0분".
            return ((long)duration.TotalHours).ToString(CultureInfo.InvariantCulture) + "시간 "
                + duration.Minutes.ToString(CultureInfo.InvariantCulture) + "분";
        }

        /// <summary>
        /// Puts the account's log box in its column of the activity timeline. Only the selected
        /// account's column is given width by RefreshAccountAccess.
        /// </summary>
        private void CreateAccountLogColumn(int accountIndex)
        {
            TextBox logBox = CreateLogBox();
            // Each column has 3 px on each side, except the first column, which has none on the
            // left.
            Panel column = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(accountIndex == 0 ? 0 : 3, 0, 3, 0),
                Padding = Padding.Empty,
                Tag = "account-log-column"
            };
            column.Controls.Add(logBox);
            _accountLogBoxes[accountIndex] = logBox;
            _accountLogColumns[accountIndex] = column;
            _accountLogLayout.Controls.Add(column, accountIndex, 0);
        }

        private static TextBox CreateLogBox()
        {
            // The fixed light fill is only a starting color; as multiline read-only boxes, these
            // take LogSurface in the theme pass. HideSelection false keeps a selection visible
            // after the box loses focus.
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                HideSelection = false,
                Font = new Font("Malgun Gothic", 8.8F),
                BackColor = Color.FromArgb(250, 251, 253)
            };
        }
    }
}
