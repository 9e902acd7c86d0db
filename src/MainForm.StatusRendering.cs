/*
 * Turns one account's engine status into dashboard text, colors, tooltips and a server list, and
 * keeps the time-based parts of the dashboard current between status updates. RenderStatus is the
 * main entry point. It works out a completion percentage, either from the server counters or from
 * a "changing a / b" progress string. It sends each new alert text to the cloud once. It rebuilds
 * the server ListView only when a signature of the counters changes. RefreshCountdowns redraws
 * countdowns and premium text from the cached _statuses and starts a browser-memory sample at most
 * once every 10 seconds. Each sample feeds EvaluateProactiveBrowserMemoryRestart, which asks at
 * most one browser per pass to restart, with the premium-inquiry browser restart guarded by an
 * interlocked flag, a lifecycle generation and a semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    // Alrinix 4.0 모던 대시보드 UI의 `MainForm` 클래스입니다. 사이드바, 지갑, 공통 헤더, 상세 운영 페이지를 조합해 고객 화면을 만듭니다.
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// An index outside _dashboards is ignored without error. All other per-account arrays are
        /// indexed with the same value, so they are expected to be at least as long as _dashboards,
        /// except _engines, which is checked separately below.
        /// </summary>
        private void RenderStatus(int accountIndex, EngineStatus status)
        {
            if (accountIndex < 0 || accountIndex >= _dashboards.Length) return;
            var dashboard = _dashboards[accountIndex];
            // The VPN suffix is added only for a real server name, so a blank value or "-" shows
            // just the connection text. A server "X" gives "<connection> · X".
            string network = string.IsNullOrWhiteSpace(status.VpnServer) || string.Equals(status.VpnServer, "-", StringComparison.Ordinal)
                ? ""
                : " · " + status.VpnServer;
            SetControlText(dashboard.ConnectionValue, status.Connection + network);
            SetControlText(dashboard.RunValue, status.RunState);
            SetControlText(dashboard.PublicIpValue, "공인 IP: " + (string.IsNullOrWhiteSpace(status.PublicIp) ? "-" : status.PublicIp));
            // The button stays disabled when the engine slot is missing or null, when the account
            // is not allowed, or when the engine says it cannot take an immediate run now.
            if (dashboard.ImmediateRunButton != null && accountIndex < _engines.Length)
                dashboard.ImmediateRunButton.Enabled = IsAccountAllowed(accountIndex)
                    && _engines[accountIndex] != null
                    && _engines[accountIndex].CanRequestImmediateRun;

            // counterCount is 0 for a null list, which also keeps the rebuild loop further down
            // from touching ServerCounts. appliedCount counts servers with at least one count.
            // visiblePremiumCount counts rows that are both premium "사용" and state "정상". It is
            // passed on so RefreshPremiumMonitorStatus does not count again.
            int counterCount = status.ServerCounts == null ? 0 : status.ServerCounts.Count;
            int appliedCount = 0;
            int visiblePremiumCount = 0;
            if (status.ServerCounts != null)
            {
                for (int index = 0; index < status.ServerCounts.Count; index++)
                {
                    if (status.ServerCounts[index].Count > 0) appliedCount++;
                    if (string.Equals(status.ServerCounts[index].Premium, "사용", StringComparison.Ordinal)
                        && string.Equals(status.ServerCounts[index].State, "정상", StringComparison.Ordinal))
                        visiblePremiumCount++;
                }
            }
            // Rounds half away from zero. For example, 3 applied out of 8 counters is 37.5, which
            // gives 38%. With no counters the result is 0% instead of a division by zero.
            int completionPercent = counterCount <= 0 ? 0 : (int)Math.Round(appliedCount * 100.0 / counterCount, MidpointRounding.AwayFromZero);
            string completionCount = appliedCount.ToString() + " / " + counterCount.ToString();
            string nextRunDisplay = FormatNextRunCountdown(status);
            int manualCompleted;
            int manualTotal;
            string manualDisplay;
            // During a one-off change run, the parsed progress replaces the counter-based figures.
            // manualTotal is always positive when this returns true, so the division is safe. The
            // next-run card then shows the raw NextRun progress text instead of a countdown.
            if (TryGetManualChangeProgress(status, out manualCompleted, out manualTotal, out manualDisplay))
            {
                completionPercent = (int)Math.Round(manualCompleted * 100.0 / manualTotal, MidpointRounding.AwayFromZero);
                completionCount = manualDisplay;
                nextRunDisplay = status.NextRun;
            }
            if (dashboard.ProgressRing != null) dashboard.ProgressRing.Value = completionPercent;
            SetControlText(dashboard.ProgressValue, completionPercent.ToString() + "%");
            SetControlText(dashboard.ProgressCount, completionCount);
            if (dashboard.ProgressRing != null) dashboard.ProgressRing.CountText = completionCount;
            SetControlText(dashboard.NextRunCardValue, nextRunDisplay);
            RefreshPremiumMonitorStatus(accountIndex, status, visiblePremiumCount);
            SetToolTip(dashboard.ConnectionValue, status.Connection + "\r\nVPN 서버: " + (string.IsNullOrWhiteSpace(status.VpnServer) ? "-" : status.VpnServer));
            SetToolTip(dashboard.RunValue, status.RunState ?? "");
            SetToolTip(dashboard.PublicIpValue, dashboard.PublicIpValue.Text ?? "");

            // Whether an alert shows at all is decided by MissingAlertVisibilityPolicy. The alert
            // center is passed the alert on every render in which it is still visible.
            string displayAlert = status.Alert ?? "";
            if (MissingAlertVisibilityPolicy.ShouldDisplay(displayAlert))
            {
                if (dashboard.AlertCenterValue != null)
                    dashboard.AlertCenterValue.AddNotification(displayAlert, DashboardNotificationKind.Warning, DateTime.Now);

                // 실제로 새로 감지된 누락만 클라우드로 입력합니다. 같은 메시지를 감시 주기마다 반복해서 저장하지 않습니다.
                if (!string.Equals(_lastCloudStatusAlerts[accountIndex], displayAlert, StringComparison.Ordinal))
                {
                    // _lastCloudStatusAlerts keeps the last text sent per account, and the else
                    // branch resets it to empty. An alert that goes away and later comes back is
                    // therefore recorded again, while one that stays is recorded only once.
                    _cloudNotificationCoordinator.Record("[계정 " + (accountIndex + 1) + "] " + displayAlert, accountIndex, null);
                    _lastCloudStatusAlerts[accountIndex] = displayAlert;
                }
            }
            else
            {
                _lastCloudStatusAlerts[accountIndex] = "";
            }
            // Badge, sidebar and overall status are refreshed before the signature check, so they
            // update even when the server list itself is unchanged.
            UpdateDashboardStatusBadge(dashboard, status, AccountStatusIndicatorPolicy.HasWarning(status));
            UpdateSidebarAccountStatus(accountIndex, status);
            RefreshOverallAccountStatus();

            // The signature of the last rendered list is kept in ServerList.Tag. When it matches,
            // the clear-and-refill, footer counts and column resize are all skipped. _darkTheme is
            // not part of the signature, so the row colors below are only reapplied when the
            // counter data differs.
            string signature = CreateServerListSignature(status.ServerCounts ?? new List<ServerCounter>());
            if (string.Equals(dashboard.ServerList.Tag as string, signature, StringComparison.Ordinal))
                return;

            dashboard.ServerList.Tag = signature;
            dashboard.ServerList.BeginUpdate();
            dashboard.ServerList.Items.Clear();
            int readableCount = 0;
            int pendingCount = 0;
            int hiddenCount = 0;
            int waitingCount = 0;
            // SubItems[0] is the item's own text, so the added cells land at 1 speed, 2 state, 3
            // count/rate, 4 premium, 5 hidden-at. The color indexes below rely on this order.
            for (int index = 0; index < counterCount; index++)
            {
                ServerCounter source = status.ServerCounts[index];
                // The rate only means something for healthy rows. "정상" with ExpectedPerHour 12
                // gives "12회", a negative estimate gives "측정 중", and any other state gives "-".
                string rate = string.Equals(source.State, "정상", StringComparison.Ordinal)
                    ? (source.ExpectedPerHour >= 0 ? source.ExpectedPerHour.ToString() + "회" : "측정 중")
                    : "-";
                string display;
                string speed;
                SplitServerDisplay(source.Server, out display, out speed);
                var item = new ListViewItem(display);
                // Without this, the row's style would override the per-cell ForeColor values set
                // below.
                item.UseItemStyleForSubItems = false;
                item.SubItems.Add(speed);
                item.SubItems.Add("●  " + (source.State ?? "-"));
                item.SubItems.Add(source.Count.ToString() + " / " + rate);
                item.SubItems.Add(source.Premium);
                item.SubItems.Add(source.HiddenAt);
                item.ToolTipText = "게임: " + (source.Game ?? "-")
                    + "\r\n서버: " + (source.Server ?? "-")
                    + "\r\n횟수: " + source.Count.ToString()
                    + "\r\n시간당 예상: " + rate
                    + "\r\n상태: " + (source.State ?? "-")
                    + "\r\n프리미엄: " + (source.Premium ?? "-")
                    + "\r\n마지막 숨김: " + (source.HiddenAt ?? "-");
                // Every cell first gets the theme's base text color. Then only the state, premium
                // and hidden-at cells are recolored.
                Color rowColor = _darkTheme ? Color.FromArgb(205, 214, 228) : Color.FromArgb(48, 58, 74);
                foreach (ListViewItem.ListViewSubItem cell in item.SubItems) cell.ForeColor = rowColor;
                // Every row falls into exactly one bucket, so readable + waiting + hidden +
                // pending always equals counterCount. Any state other than "정상", "대기", "사라짐" or
                // "숨김", including null, counts as pending.
                if (string.Equals(source.State, "정상", StringComparison.Ordinal))
                {
                    readableCount++;
                    item.SubItems[2].ForeColor = Color.FromArgb(86, 202, 120);
                }
                else if (string.Equals(source.State, "대기", StringComparison.Ordinal))
                {
                    waitingCount++;
                    item.SubItems[2].ForeColor = Color.FromArgb(143, 157, 180);
                }
                else if (string.Equals(source.State, "사라짐", StringComparison.Ordinal) || string.Equals(source.State, "숨김", StringComparison.Ordinal))
                {
                    hiddenCount++;
                    item.SubItems[2].ForeColor = Color.FromArgb(238, 83, 83);
                }
                else
                {
                    pendingCount++;
                    item.SubItems[2].ForeColor = Color.FromArgb(245, 174, 54);
                }
                if (string.Equals(source.Premium, "사용", StringComparison.Ordinal))
                    item.SubItems[4].ForeColor = Color.FromArgb(86, 202, 120);
                else
                    item.SubItems[4].ForeColor = Color.FromArgb(143, 157, 180);
                // A hidden-at cell is highlighted only when it holds a real value, not when it is
                // blank or "-".
                if (!string.IsNullOrWhiteSpace(source.HiddenAt) && !string.Equals(source.HiddenAt, "-", StringComparison.Ordinal))
                    item.SubItems[5].ForeColor = Color.FromArgb(245, 174, 54);
                dashboard.ServerList.Items.Add(item);
            }
            dashboard.ServerList.EndUpdate();
            // The items were just replaced, so any selection or focus carried over would point at
            // rebuilt rows.
            dashboard.ServerList.SelectedIndices.Clear();
            dashboard.ServerList.FocusedItem = null;
            if (dashboard.ServerFooterValue != null)
                dashboard.ServerFooterValue.SetCounts(counterCount, readableCount, pendingCount, waitingCount, hiddenCount);
            ResizeServerColumns(dashboard.ServerList);
        }
        /// <summary>
        /// A warning always wins and returns early. Otherwise the badge reads "정상" only when
        /// Connection is non-empty and contains neither "연결 안" nor "실패". A null status or an empty
        /// connection shows "대기".
        /// </summary>
        private void UpdateDashboardStatusBadge(AccountDashboard dashboard, EngineStatus status, bool hasWarning)
        {
            if (dashboard == null || dashboard.StatusBadge == null) return;
            if (hasWarning)
            {
                SetControlText(dashboard.StatusBadge, "경고");
                dashboard.StatusBadge.ForeColor = Color.FromArgb(245, 176, 62);
                dashboard.StatusBadge.BackColor = _darkTheme ? Color.FromArgb(55, 40, 18) : Color.FromArgb(255, 246, 220);
                return;
            }
            string connection = status == null ? "" : (status.Connection ?? "");
            bool healthy = connection.Length > 0 && connection.IndexOf("연결 안", StringComparison.Ordinal) < 0 && connection.IndexOf("실패", StringComparison.Ordinal) < 0;
            SetControlText(dashboard.StatusBadge, healthy ? "정상" : "대기");
            dashboard.StatusBadge.ForeColor = healthy ? Color.FromArgb(88, 211, 126) : Color.FromArgb(151, 164, 185);
            dashboard.StatusBadge.BackColor = healthy
                ? (_darkTheme ? Color.FromArgb(18, 48, 35) : Color.FromArgb(230, 249, 236))
                : (_darkTheme ? Color.FromArgb(30, 38, 52) : Color.FromArgb(239, 242, 247));
        }
        /// <summary>
        /// A null value becomes an empty string, and Text is assigned only when it really changes,
        /// which avoids redundant control updates on every refresh. The control itself must not be
        /// null, since its Text is read.
        /// </summary>
        private static void SetControlText(Control control, string value)
        {
            string normal = value ?? "";
            if (!string.Equals(control.Text, normal, StringComparison.Ordinal))
                control.Text = normal;
        }

        /// <summary>
        /// _toolTipTexts remembers the last text set through this method for each control. A repeat
        /// of the same text returns before touching the shared ToolTip.
        /// </summary>
        private void SetToolTip(Control control, string value)
        {
            string normal = value ?? "";
            string previous;
            if (_toolTipTexts.TryGetValue(control, out previous) && string.Equals(previous, normal, StringComparison.Ordinal))
                return;
            _toolTipTexts[control] = normal;
            _contentToolTip.SetToolTip(control, normal);
        }

        /// <summary>
        /// Fields are separated by 0x1F and records are ended by 0x1E, so shifting characters
        /// between neighboring fields ("ab","c" against "a","bc") changes the signature. A null
        /// string field appends nothing, so null and "" give the same signature. The capacity of 48
        /// characters per counter is only a starting size.
        /// </summary>
        private static string CreateServerListSignature(List<ServerCounter> counters)
        {
            var builder = new StringBuilder(counters.Count * 48);
            for (int index = 0; index < counters.Count; index++)
            {
                var counter = counters[index];
                builder.Append(counter.Game).Append('\x1F')
                    .Append(counter.Server).Append('\x1F')
                    .Append(counter.Count).Append('\x1F')
                    .Append(counter.ExpectedPerHour).Append('\x1F')
                    .Append(counter.State).Append('\x1F')
                    .Append(counter.Premium).Append('\x1F')
                    .Append(counter.HiddenAt).Append('\x1E');
            }
            return builder.ToString();
        }
        private void RefreshCountdowns()
        {
            // Nothing is refreshed while the window is being dragged, including the memory sample
            // started below.
            if (_isWindowMoving) return;
            // Loops over _statuses and indexes _dashboards with the same index, so both arrays
            // must have the same length.
            for (int index = 0; index < _statuses.Length; index++)
            {
                // 인원 도넛의 표시 숫자는 캐시된 “다음 갱신”만 남은 초로 계산합니다.
                // 백그라운드 엔진이 로컬 로그를 폴링하는지와 무관해 부하가 없습니다.
                SetControlText(_dashboards[index].NextRunCardValue, FormatNextRunCountdown(_statuses[index]));
                if (_dashboards[index].AlertCenterValue != null)
                    _dashboards[index].AlertCenterValue.RefreshRelativeTimes();
                // No known count is passed here, so the visible premium count is recomputed from
                // the cached counters.
                RefreshPremiumMonitorStatus(index, _statuses[index]);
            }
            // The task is deliberately not awaited. The in-progress flag and the next-refresh
            // time, which the async method sets before its first await, keep ticks from starting
            // overlapping samples.
            if (!_browserMemoryRefreshInProgress && DateTime.UtcNow >= _nextBrowserMemoryRefreshUtc)
                _ = RefreshBrowserMemoryUsageAsync();
        }

        private void RefreshPremiumMonitorStatus(int accountIndex, EngineStatus status, int knownVisiblePremiumCount = -1)
        {
            // The default of -1 means "count it yourself". This recount skips null counters and
            // uses the same premium "사용" plus state "정상" rule as RenderStatus.
            if (accountIndex < 0 || accountIndex >= _dashboards.Length || status == null) return;
            var dashboard = _dashboards[accountIndex];
            int visiblePremiumCount = knownVisiblePremiumCount >= 0
                ? knownVisiblePremiumCount
                : (status.ServerCounts == null ? 0 : status.ServerCounts.Count(counter => counter != null && string.Equals(counter.Premium, "사용", StringComparison.Ordinal) && string.Equals(counter.State, "정상", StringComparison.Ordinal)));
            SetControlText(dashboard.PremiumRemainingValue, FormatPremiumRemaining(status, visiblePremiumCount));
            SetControlText(dashboard.PremiumLastRefreshValue, FormatRelativeRefreshTime(status.PremiumLastCheckedUtcTicks));
            bool autoEnabled = AccountAutoPremiumSettingsStore.GetEnabled(accountIndex);
            AutoPremiumPauseSchedule pauseSchedule = AccountAutoPremiumSettingsStore.GetPauseSchedule(accountIndex);
            // Pausing only matters when auto renewal is on. The schedule is checked against Korea
            // time using its start and end minutes, so the label is "사용 안 함" when off, "제외 시간"
            // inside the pause window, and "사용 중" otherwise.
            bool autoPaused = autoEnabled && AutoPremiumPausePolicy.IsPaused(GetKoreaNowForDisplay(), pauseSchedule.Enabled, pauseSchedule.StartMinute, pauseSchedule.EndMinute);
            SetControlText(dashboard.PremiumAutoRenewValue, !autoEnabled ? "사용 안 함" : autoPaused ? "제외 시간" : "사용 중");
            var palette = _darkTheme ? MainThemePalette.Dark : MainThemePalette.Light;
            if (dashboard.PremiumRemainingValue != null)
                dashboard.PremiumRemainingValue.ForeColor = visiblePremiumCount > 0 ? palette.Success : palette.TextSecondary;
            if (dashboard.PremiumAutoRenewValue != null)
                dashboard.PremiumAutoRenewValue.ForeColor = !autoEnabled ? palette.TextSecondary : autoPaused ? Color.FromArgb(245, 166, 35) : palette.Success;
        }

        private static string FormatPremiumRemaining(EngineStatus status, int visiblePremiumCount)
        {
            return FormatPremiumRemainingForDisplay(status == null ? 0L : status.PremiumRemainingUntilKoreaTicks, visiblePremiumCount, GetKoreaNowForDisplay());
        }

        /// <summary>
        /// The stored ticks are read as Korea local time and compared with koreaNow. With no
        /// visible premium the result is "미사용". With no end time it is "사용 중 N개", and with an end
        /// time already passed it is "확인 중". Minutes are floored but kept at 1 or more, so 40
        /// seconds left shows "1분".
        /// </summary>
        internal static string FormatPremiumRemainingForDisplay(long premiumRemainingUntilKoreaTicks, int visiblePremiumCount, DateTime koreaNow)
        {
            if (visiblePremiumCount <= 0) return "미사용";
            if (premiumRemainingUntilKoreaTicks <= 0L) return "사용 중 " + visiblePremiumCount.ToString() + "개";
            TimeSpan remaining = new DateTime(premiumRemainingUntilKoreaTicks) - koreaNow;
            if (remaining <= TimeSpan.Zero) return "확인 중";
            // Worked example: 1 day 2 hours 5 minutes 30 seconds floors to 1565 minutes. That
            // gives days 1, hours 185 / 60 = 3? No: 1565 % 1440 = 125, 125 / 60 = 2 hours, 1565 %
            // 60 = 5 minutes, so "1일 2시간 5분".
            long totalMinutes = Math.Max(1L, (long)Math.Floor(remaining.TotalMinutes));
            long days = totalMinutes / 1440L;
            long hours = totalMinutes % 1440L / 60L;
            long minutes = totalMinutes % 60L;
            if (days > 0L) return days.ToString() + "일 " + hours.ToString() + "시간 " + minutes.ToString() + "분";
            if (hours > 0L) return hours.ToString() + "시간 " + minutes.ToString() + "분";
            // Only reached when totalMinutes is below 60, so it equals the minutes part.
            return totalMinutes.ToString() + "분";
        }

        /// <summary>
        /// Zero or negative ticks, and ticks too large for DateTime, both show "확인 전". Each unit is
        /// truncated, so 90 minutes shows "1시간 전".
        /// </summary>
        private static string FormatRelativeRefreshTime(long utcTicks)
        {
            if (utcTicks <= 0L) return "확인 전";
            DateTime last;
            try { last = new DateTime(utcTicks, DateTimeKind.Utc); }
            catch (ArgumentOutOfRangeException) { return "확인 전"; }
            TimeSpan elapsed = DateTime.UtcNow - last;
            // A negative elapsed time, from a stamp in the future, is shown as "방금 전" rather than
            // as a negative age.
            if (elapsed < TimeSpan.Zero || elapsed.TotalMinutes < 1) return "방금 전";
            if (elapsed.TotalHours < 1) return Math.Max(1, (int)elapsed.TotalMinutes).ToString() + "분 전";
            if (elapsed.TotalDays < 1) return Math.Max(1, (int)elapsed.TotalHours).ToString() + "시간 전";
            return Math.Max(1, (int)elapsed.TotalDays).ToString() + "일 전";
        }

        /// <summary>
        /// "Korea Standard Time" is a Windows time zone ID. If the lookup or conversion fails for
        /// any reason, the machine's local time is used instead.
        /// </summary>
        private static DateTime GetKoreaNowForDisplay()
        {
            try
            {
                return TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.UtcNow,
                    TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time"));
            }
            catch
            {
                return DateTime.Now;
            }
        }

        private async Task RefreshBrowserMemoryUsageAsync()
        {
            // Also exits while closing or when UI updates are suspended. The next-refresh time is
            // pushed 10 seconds ahead before the first await, so a failed or slow sample still
            // rate-limits the next one.
            if (_browserMemoryRefreshInProgress || IsDisposed || _closeInProgress || IsUiUpdateSuspended) return;
            _browserMemoryRefreshInProgress = true;
            _nextBrowserMemoryRefreshUtc = DateTime.UtcNow.AddSeconds(10);
            try
            {
                // All engine queries share one 5-second token. If the token fires or any query
                // fails, WhenAll throws, the empty catch drops the whole sample, and the previous
                // values stay in place.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    // 조회 전용 브라우저를 시작하거나 완전히 닫는 동안에는 엔진 배열을
                    // 수정하지 않습니다. 측정 시작 시점에 안정적인 스냅샷을 만듭니다.
                    RelistEngine inquiryEngine = _premiumInquiryEngine;
                    int standardEngineCount = _engines.Length;
                    // The array has one slot per engine plus a trailing slot for the inquiry
                    // engine only when one existed at snapshot time.
                    Task<long>[] tasks = new Task<long>[standardEngineCount + (inquiryEngine == null ? 0 : 1)];
                    for (int index = 0; index < standardEngineCount; index++)
                        tasks[index] = _engines[index].GetBrowserWorkingSetBytesAsync(timeout.Token);
                    if (inquiryEngine != null)
                        tasks[standardEngineCount] = inquiryEngine.GetBrowserWorkingSetBytesAsync(timeout.Token);
                    // Resumes on the UI context, so the field writes and rendering after this
                    // await run where the controls live.
                    long[] values = await Task.WhenAll(tasks).ConfigureAwait(true);
                    if (IsDisposed) return;
                    for (int index = 0; index < standardEngineCount; index++)
                    {
                        _browserMemoryBytes[index] = Math.Max(0L, values[index]);
                        _browserNetworkReceivedBytes[index] = _engines[index].GetBrowserNetworkReceivedBytes();
                    }
                    // If the inquiry engine was replaced or removed during the await, its reading
                    // no longer belongs to the current browser and is stored as 0.
                    _premiumInquiryBrowserMemoryBytes = inquiryEngine != null && ReferenceEquals(inquiryEngine, _premiumInquiryEngine)
                        ? Math.Max(0L, values[standardEngineCount])
                        : 0L;
                    EvaluateProactiveBrowserMemoryRestart();
                    if (!_isWindowMoving) RenderBrowserMemoryValues();
                }
            }
            catch
            {
            }
            finally
            {
                _browserMemoryRefreshInProgress = false;
            }
        }

        private void EvaluateProactiveBrowserMemoryRestart()
        {
            // Reading the flag with CompareExchange(ref x, 0, 0) is an atomic read that never
            // changes it. Nothing is evaluated while an inquiry restart is queued or while total
            // memory is unknown (0).
            if (_closeInProgress || _totalPhysicalMemoryBytes == 0UL || Interlocked.CompareExchange(ref _premiumInquiryMemoryRestartQueued, 0, 0) != 0) return;
            DateTime now = DateTime.UtcNow;
            DateTime referenceTime = _lastAnyProactiveMemoryRestartUtc;
            if (_lastPremiumInquiryMemoryRestartUtc > referenceTime)
                referenceTime = _lastPremiumInquiryMemoryRestartUtc;
            // A pending restart on any engine blocks the whole pass. referenceTime becomes the
            // latest of every known restart time, whether requested here or completed by an
            // engine.
            for (int index = 0; index < _engines.Length; index++)
            {
                if (_engines[index].HasPendingMemoryRestart) return;
                if (_engines[index].LastMemoryRestartCompletedUtc > referenceTime)
                    referenceTime = _engines[index].LastMemoryRestartCompletedUtc;
            }
            // A global gap of 2 minutes after the most recent restart of any kind. MinValue means
            // there has never been one.
            if (referenceTime != DateTime.MinValue && now - referenceTime < TimeSpan.FromMinutes(2))
                return;

            long perAccountThreshold = BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(_totalPhysicalMemoryBytes);
            long combinedThreshold = BrowserMemoryRestartPolicy.CalculateCombinedThreshold(_totalPhysicalMemoryBytes);
            ulong lowAvailableThreshold = BrowserMemoryRestartPolicy.CalculateLowAvailableThreshold(_totalPhysicalMemoryBytes);
            ulong availableMemory = SystemMemoryInfo.GetAvailablePhysicalMemoryBytes();
            // The sum saturates at long.MaxValue instead of overflowing. Each reading is clamped
            // at 0 first.
            long combinedBrowserMemory = 0L;
            for (int index = 0; index < _browserMemoryBytes.Length; index++)
            {
                long memory = Math.Max(0L, _browserMemoryBytes[index]);
                combinedBrowserMemory = long.MaxValue - combinedBrowserMemory < memory ? long.MaxValue : combinedBrowserMemory + memory;
            }
            {
                long inquiryMemory = Math.Max(0L, _premiumInquiryBrowserMemoryBytes);
                combinedBrowserMemory = long.MaxValue - combinedBrowserMemory < inquiryMemory ? long.MaxValue : combinedBrowserMemory + inquiryMemory;
            }
            bool combinedLimitReached = combinedBrowserMemory >= combinedThreshold;
            // An available-memory reading of 0 is treated as unknown, not as low.
            bool lowAvailableMemory = availableMemory > 0UL && availableMemory <= lowAvailableThreshold;
            int selectedIndex = -1;
            long selectedMemory = 0L;
            bool selectedInquiry = false;
            // A candidate must be running, have no pending restart, be outside its own 12-minute
            // cooldown, and hit at least one trigger. The cooldown runs from the later of its last
            // completed restart and its last proactive request.
            for (int index = 0; index < _engines.Length; index++)
            {
                long memory = _browserMemoryBytes[index];
                bool accountLimitReached = memory >= perAccountThreshold;
                DateTime cooldownReference = _engines[index].LastMemoryRestartCompletedUtc > _lastProactiveMemoryRestartUtc[index]
                    ? _engines[index].LastMemoryRestartCompletedUtc
                    : _lastProactiveMemoryRestartUtc[index];
                bool inCooldown = now - cooldownReference < TimeSpan.FromMinutes(12);
                if (!_engines[index].IsRunning || _engines[index].HasPendingMemoryRestart || inCooldown
                    || (!accountLimitReached && !combinedLimitReached && !lowAvailableMemory))
                    continue;

                // 트리거는 총량·가용 메모리로 폭넓게 잡고, 재시작은 256MB 이상인 계정 브라우저만 교체합니다.
                if (!accountLimitReached && memory < 256L * 1024L * 1024L)
                    continue;
                // The largest browser wins. Because the comparison is strictly greater and starts
                // at 0, a browser reading 0 bytes is never chosen.
                if (memory > selectedMemory)
                {
                    selectedIndex = index;
                    selectedMemory = memory;
                }
            }

            // The inquiry browser uses the same triggers and the same 256 MB floor, has its own
            // 12-minute cooldown, and replaces an account browser only when its reading is
            // strictly larger.
            RelistEngine inquiryEngine = _premiumInquiryEngine;
            bool inquiryLimitReached = _premiumInquiryBrowserMemoryBytes >= perAccountThreshold;
            bool inquiryInCooldown = now - _lastPremiumInquiryMemoryRestartUtc < TimeSpan.FromMinutes(12);
            if (inquiryEngine != null && inquiryEngine.HasConnectedBrowser && !inquiryInCooldown
                && (inquiryLimitReached || combinedLimitReached || lowAvailableMemory)
                && (inquiryLimitReached || _premiumInquiryBrowserMemoryBytes >= 256L * 1024L * 1024L)
                && _premiumInquiryBrowserMemoryBytes > selectedMemory)
            {
                selectedIndex = -1;
                selectedMemory = _premiumInquiryBrowserMemoryBytes;
                selectedInquiry = true;
            }
            if (selectedIndex < 0 && !selectedInquiry) return;

            // The message follows the strongest reason. If the chosen browser is above the
            // per-account threshold that is reported; otherwise low free memory; otherwise the
            // combined total.
            string reason = selectedMemory >= perAccountThreshold
                ? "크롬 메모리 사용량이 " + BrowserMemoryRestartPolicy.FormatMegabytes(selectedMemory) + "MB로 선제 정리 기준 " + BrowserMemoryRestartPolicy.FormatMegabytes(perAccountThreshold) + "MB를 넘었습니다."
                : lowAvailableMemory
                    ? "PC의 여유 메모리가 " + BrowserMemoryRestartPolicy.FormatMegabytes(availableMemory) + "MB로 낮아졌습니다."
                    : "전체 자동화 브라우저 메모리 사용량이 " + BrowserMemoryRestartPolicy.FormatMegabytes(combinedBrowserMemory) + "MB로 높아졌습니다.";
            // Cooldown timestamps move only when the request is accepted. A refused request leaves
            // them alone, so the next sample can try again.
            if (selectedInquiry)
            {
                if (QueuePremiumInquiryBrowserMemoryRestart(reason))
                {
                    _lastPremiumInquiryMemoryRestartUtc = now;
                    _lastAnyProactiveMemoryRestartUtc = now;
                }
            }
            else if (_engines[selectedIndex].RequestProactiveMemoryRestart(reason))
            {
                _lastProactiveMemoryRestartUtc[selectedIndex] = now;
                _lastAnyProactiveMemoryRestartUtc = now;
            }
        }

        private bool QueuePremiumInquiryBrowserMemoryRestart(string reason)
        {
            RelistEngine engine = _premiumInquiryEngine;
            if (_closeInProgress || !HasPremiumInspectionAccess || engine == null)
                return false;
            // Exchange sets the flag to 1 and returns the old value, so only the first caller gets
            // through until the restart task clears it.
            if (Interlocked.Exchange(ref _premiumInquiryMemoryRestartQueued, 1) != 0) return false;
            // The generation read now lets the restart task tell whether the inquiry browser's
            // lifecycle changed while it was waiting.
            int generation = Thread.VolatileRead(ref _premiumInquiryLifecycleGeneration);
            _ = RestartPremiumInquiryBrowserForMemoryAsync(engine, generation, reason);
            return true;
        }

        private async Task RestartPremiumInquiryBrowserForMemoryAsync(RelistEngine engine, int expectedGeneration, string reason)
        {
            bool lockHeld = false;
            try
            {
                await _premiumInquiryProfileSwitchLock.WaitAsync().ConfigureAwait(true);
                lockHeld = true;
                // Conditions are checked again once the lock is held, since shutdown, a lifecycle
                // change or a different inquiry engine may have happened while waiting.
                if (_closeInProgress || expectedGeneration != Thread.VolatileRead(ref _premiumInquiryLifecycleGeneration) || !ReferenceEquals(engine, _premiumInquiryEngine))
                    return;
                if (!engine.HasConnectedBrowser)
                    return;

                bool reopenBrowser = engine.HasConnectedBrowser;
                // Whether to resume the statistics monitor is decided before the browser is
                // stopped.
                bool resumeMonitor = engine.OtherListingReviewEnabled && engine.IsPremiumStatisticsMonitorRunning;
                AppendPremiumInquiryLog("메모리 사용량을 안전하게 정리하기 위해 조회 전용 브라우저를 다시 시작합니다. " + reason);
                await engine.StopAndCloseBrowserAsync(true).ConfigureAwait(true);
                // Stopping awaits and can take time, so access, shutdown, generation and engine
                // identity are all checked once more before the browser is reopened.
                if (!reopenBrowser || _closeInProgress || !HasPremiumInspectionAccess || expectedGeneration != Thread.VolatileRead(ref _premiumInquiryLifecycleGeneration) || !ReferenceEquals(engine, _premiumInquiryEngine))
                    return;
                await engine.OpenBrowserAsync().ConfigureAwait(true);
                if (resumeMonitor && engine.IsReadyForAutoRelist)
                    engine.StartPremiumStatisticsMonitor();
            }
            catch (Exception ex)
            {
                if (!_closeInProgress)
                    AppendPremiumInquiryLog("조회 전용 브라우저 메모리 정리를 완료하지 못했습니다. " + ex.Message);
            }
            finally
            {
                // The lock is released only if it was taken. The memory reading is reset, the
                // cooldown starts now (even after a failure or early return), and the queued flag
                // is cleared last so a new restart cannot be queued before the rest is reset.
                if (lockHeld) _premiumInquiryProfileSwitchLock.Release();
                _premiumInquiryBrowserMemoryBytes = 0L;
                _lastPremiumInquiryMemoryRestartUtc = DateTime.UtcNow;
                Interlocked.Exchange(ref _premiumInquiryMemoryRestartQueued, 0);
            }
        }

        private void RenderBrowserMemoryValues()
        {
            for (int index = 0; index < _browserMemoryBytes.Length; index++)
            {
                long memoryBytes = _browserMemoryBytes[index];
                // The received-data line is always updated. The memory line falls back to "-"
                // while no positive reading exists, for example before the first sample or after a
                // failed one.
                long networkBytes = Math.Max(0L, _browserNetworkReceivedBytes[index]);
                string dataText = "크롬 데이터: " + FormatBrowserDataUsage(networkBytes);
                SetControlText(_dashboards[index].BrowserDataValue, dataText);
                SetToolTip(_dashboards[index].BrowserDataValue, "이번 실행에서 계정 전용 Chrome이 사이트에서 수신한 데이터 누적: " + FormatBrowserDataUsage(networkBytes));
                if (memoryBytes <= 0L)
                {
                    SetControlText(_dashboards[index].MemoryValue, "크롬 메모리: -");
                    SetToolTip(_dashboards[index].MemoryValue, "크롬 메모리 사용량을 확인하는 중입니다.");
                    continue;
                }
                double megabytes = memoryBytes / (1024.0 * 1024.0);
                // Example: 536,870,912 bytes is "512" MB, and with 16 GiB of physical memory that
                // is 3.125%, shown as "3.1%". With total memory unknown the percentage is 0.0.
                double percent = _totalPhysicalMemoryBytes > 0UL ? memoryBytes * 100.0 / _totalPhysicalMemoryBytes : 0.0;
                SetControlText(_dashboards[index].MemoryValue, "크롬 메모리: " + megabytes.ToString("N0") + " MB · "
                    + percent.ToString("0.0") + "%");
                SetToolTip(_dashboards[index].MemoryValue, _dashboards[index].MemoryValue.Text);
            }
        }

        /// <summary>
        /// Uses 1024-based units with more decimals at each larger unit. For example, 5,242,880
        /// bytes shows "5.0 MB". Negative input would fall into the bytes branch, which is why the
        /// caller clamps at 0.
        /// </summary>
        private static string FormatBrowserDataUsage(long bytes)
        {
            if (bytes < 1024L) return bytes.ToString() + " B";
            if (bytes < 1024L * 1024L) return (bytes / 1024.0).ToString("N0") + " KB";
            if (bytes < 1024L * 1024L * 1024L) return (bytes / (1024.0 * 1024.0)).ToString("N1") + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("N2") + " GB";
        }

        /// <summary>
        /// Without ticks only the NextRun label is returned. Otherwise the time left is rounded up,
        /// so 0.2 seconds shows 00:00:01, and hours are not wrapped at 24. For example, 3725
        /// seconds appends "01:02:05 남음".
        /// </summary>
        private static string FormatNextRun(EngineStatus status)
        {
            if (status.NextRunUtcTicks <= 0L) return status.NextRun;
            TimeSpan remaining = new DateTime(status.NextRunUtcTicks, DateTimeKind.Utc) - DateTime.UtcNow;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            long total = (long)Math.Ceiling(remaining.TotalSeconds);
            long hours = total / 3600;
            long minutes = (total % 3600) / 60;
            long seconds = total % 60;
            return status.NextRun + " · " + hours.ToString("00") + ":" + minutes.ToString("00") + ":" + seconds.ToString("00") + " 남음";
        }

        /// <summary>HH:mm:ss 형식만 반환해 도넛 중앙의 줄 수에 영향을 주지 않게 합니다.</summary>
        private static string FormatNextRunCountdown(EngineStatus status)
        {
            // Same rounding as FormatNextRun but without the label. A null status or missing ticks
            // shows "--:--:--", and a time already passed shows "00:00:00".
            if (status == null || status.NextRunUtcTicks <= 0L) return "--:--:--";
            TimeSpan remaining = new DateTime(status.NextRunUtcTicks, DateTimeKind.Utc) - DateTime.UtcNow;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            long total = (long)Math.Ceiling(remaining.TotalSeconds);
            long hours = total / 3600;
            long minutes = (total % 3600) / 60;
            long seconds = total % 60;
            return hours.ToString("00") + ":" + minutes.ToString("00") + ":" + seconds.ToString("00");
        }

        internal static bool ShouldShowDashboardForRecoveryAction(RecoverySettingsAction action)
        {
            // 경쟁자 상품ID 입력은 백그라운드에서만 진행하고, 창을 갑자기 앞으로 끌어올리지 않습니다.
            return action == RecoverySettingsAction.ReplaceBodyImages
                || action == RecoverySettingsAction.CheckTitlesAndCharacters
                || action == RecoverySettingsAction.ReplaceAllProductDetails;
        }

        /// <summary>상품 게시물 단위로 진행되는 일회성 변경 상태만 숫자로 인식합니다.</summary>
        internal static bool TryGetManualChangeProgress(EngineStatus status, out int current, out int total, out string displayText)
        {
            // The out values are reset first so a false result never leaves partial numbers
            // behind. Parsing only starts when RunState contains "변경 중" and NextRun is not blank.
            current = 0;
            total = 0;
            displayText = "";
            if (status == null || string.IsNullOrWhiteSpace(status.RunState) || string.IsNullOrWhiteSpace(status.NextRun))
                return false;
            if (status.RunState.IndexOf("변경 중", StringComparison.Ordinal) < 0)
                return false;

            string progress = status.NextRun.Trim();
            // A leading "재시도 " is stripped for parsing and added back to the display text
            // afterwards.
            bool retry = progress.StartsWith("재시도 ", StringComparison.Ordinal);
            if (retry)
                progress = progress.Substring("재시도 ".Length).Trim();

            // A slash at position 0 has no current number in front of it, so it is rejected along
            // with a missing slash.
            int slashIndex = progress.IndexOf('/');
            if (slashIndex <= 0)
                return false;

            string currentText = progress.Substring(0, slashIndex).Trim();
            int index = slashIndex + 1;
            while (index < progress.Length && char.IsWhiteSpace(progress[index]))
                index++;
            // Only the digits right after the slash are read, so trailing text is ignored. For
            // example, "재시도 3 / 10건" gives current 3, total 10 and the display "재시도 3 / 10".
            int digitsStart = index;
            while (index < progress.Length && char.IsDigit(progress[index]))
                index++;
            if (digitsStart == index)
                return false;
            string totalText = progress.Substring(digitsStart, index - digitsStart);

            // The text before the slash must parse as a whole integer, and the total must be
            // positive. This guarantees the percentage division in RenderStatus is safe.
            if (!int.TryParse(currentText, out current)
                || !int.TryParse(totalText, out total)
                || total <= 0)
            {
                current = 0;
                total = 0;
                return false;
            }

            // The current count is clamped to between 0 and total, so "12 / 10" becomes 10 / 10
            // and "-2 / 10" becomes 0 / 10.
            current = Math.Max(0, Math.Min(total, current));
            displayText = retry
                ? "재시도 " + current.ToString() + " / " + total.ToString()
                : current.ToString() + " / " + total.ToString();
            return true;
        }

    }
}
