/*
 * Tests of the dashboard's UI helpers that need no service. They cover which log lines become
 * alerts and what text those alerts keep, how the alert list normalises messages, and how
 * LogTextBoxViewport trims a text box and follows its newest line. They also check how the
 * credential dialog handles an empty password and spaces. Tests that create controls run through
 * UiThread.Run, and the dialog test drives a modal ShowDialog with timers that tick inside its
 * loop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class UiTests
    {
        // Lines as AppendLog writes them: "[HH:mm:ss] [계정 n] message".
        [Theory]
        [InlineData("[09:00:01] [계정 2] 신규 거래번호 감지 / 구매신청 알림 / 거래 2026080600000001", "Transaction")]
        [InlineData("[09:00:02] [계정 1] 판매중 수량 증가 감지: 1개 → 2개 / 구매신청 알림", "Transaction")]
        [InlineData("[09:00:03] [계정 1] ⚠ 목록에서 사라진 글 감지: 아스펠 / 이번 시간 재등록 2회", "Warning")]
        [InlineData("[09:00:04] [계정 1] 재등록 실패: 아스펠 글 / 응답 없음", "Warning")]
        [InlineData("[09:00:05] [계정 3] 숨김 해제 후 재등록 2회 성공: 아스펠 / 마지막 숨김 시간을 초기화했습니다.", "Success")]
        public void DashboardAlertsComeFromPurchasesFailuresAndHiddenListings(string logLine, string expectedKind)
        {
            string message;
            DashboardNotificationKind kind;
            Assert.True(DashboardNotificationPolicy.TryCreate(logLine, out message, out kind));
            Assert.Equal(expectedKind, kind.ToString());
            // The alert shows the message without the time stamp and account tag.
            string afterAccountTag = logLine.Substring(logLine.IndexOf("[계정", StringComparison.Ordinal));
            Assert.Equal(afterAccountTag.Substring(afterAccountTag.IndexOf("] ", StringComparison.Ordinal) + 2), message);
        }

        [Theory]
        [InlineData("[09:01:00] [계정 1] 아스펠 서버 재등록 성공")]
        [InlineData("[09:01:01] [계정 1] 설정을 저장했습니다: 아이온2 · 기타 / 구매신청 음성 알림 사용")]
        [InlineData("[09:01:02] [계정 1] 숨김 해제 확인 대기")]
        [InlineData("")]
        public void RoutineLogLinesAreNotDashboardAlerts(string logLine)
        {
            string message;
            DashboardNotificationKind kind;
            // The empty line is refused as well.
            Assert.False(DashboardNotificationPolicy.TryCreate(logLine, out message, out kind));
        }

        [Fact]
        public void AlertCenterStoresNormalizedMessages()
        {
            UiThread.Run(() =>
            {
                using (var alerts = new AlertCenterListControl())
                {
                    // Expected result: the time stamp and account tag are dropped and the CR LF
                    // becomes a single space.
                    alerts.AddNotification("[10:30:15] [계정 1] 겔마로스 일부 서버\r\n재등록 실패", DashboardNotificationKind.Warning, new DateTime(2026, 1, 2, 3, 4, 5));
                    DashboardNotificationSnapshot entry = alerts.GetSnapshot(40).Single();
                    Assert.Equal("겔마로스 일부 서버 재등록 실패", entry.Message);
                    Assert.Equal(DashboardNotificationKind.Warning, entry.Kind);
                }
            });
        }

        [Fact]
        public void LogBoxKeepsOnlyTheNewestTextFromALineStart()
        {
            UiThread.Run(() =>
            {
                using (var logBox = new TextBox { Multiline = true })
                {
                    for (int index = 0; index < 40; index++)
                    {
                        // Forty lines outgrow the 200-character limit, so older text must be
                        // dropped, yet the box still starts at a whole "line " entry and ends with
                        // the last line.
                        LogTextBoxViewport.AppendLine(logBox, "line " + index.ToString("00"), 200, 125);
                    }
                    Assert.True(logBox.TextLength <= 200);
                    Assert.StartsWith("line ", logBox.Text);
                    Assert.EndsWith("line 39" + Environment.NewLine, logBox.Text);
                }
            });
        }

        [Fact]
        public void LogBoxFollowsTheNewestLineOnlyWhileTheReaderIsThere()
        {
            UiThread.Run(() =>
            {
                using (var form = new Form { ClientSize = new Size(300, 120), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) })
                {
                    var logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
                    form.Controls.Add(logBox);
                    form.Show();
                    for (int index = 0; index < 60; index++)
                    {
                        // The limits are far above 60 short lines, so nothing is trimmed and only
                        // scrolling is tested.
                        LogTextBoxViewport.AppendLine(logBox, "line " + index.ToString("00"), 250000, 180000);
                        Application.DoEvents();
                    }
                    // The caret sits at the end of the text after each append, meaning the view
                    // follows the newest line.
                    Assert.Equal(logBox.TextLength, logBox.SelectionStart);

                    // The reader goes back to an older line: a new line leaves the view there.
                    logBox.Select(9, 0);
                    logBox.ScrollToCaret();
                    Application.DoEvents();
                    LogTextBoxViewport.AppendLine(logBox, "line 60", 250000, 180000);
                    Assert.EndsWith("line 60" + Environment.NewLine, logBox.Text);
                    // The caret stays where the reader put it.
                    Assert.Equal(9, logBox.SelectionStart);

                    // Auto-scroll switched back on jumps to the newest line, which is then followed.
                    LogTextBoxViewport.FollowLatest(logBox);
                    Application.DoEvents();
                    LogTextBoxViewport.AppendLine(logBox, "line 61", 250000, 180000);
                    Assert.Equal(logBox.TextLength, logBox.SelectionStart);

                    // With auto-scroll off the view stays put even at the newest line.
                    int lengthBefore = logBox.TextLength;
                    // The fifth argument turns following off for this append, so the caret stays
                    // at the old end.
                    LogTextBoxViewport.AppendLine(logBox, "line 62", 250000, 180000, false);
                    Assert.Equal(lengthBefore, logBox.SelectionStart);
                    form.Close();
                }
            });
        }

        [Fact]
        public void CredentialDialogRefusesAnEmptyPasswordAndReturnsWhatWasTyped()
        {
            UiThread.Run(() =>
            {
                int refusals = 0;
                int step = 0;
                bool openAfterRefusal = false;
                using (var dialog = new AccountCredentialDialog(0, null))
                using (var driver = new Timer { Interval = 100 })
                using (var messageBoxCloser = new Timer { Interval = 50 })
                {
                    // Only the dialog's direct children are searched, in control order: user id,
                    // then password.
                    TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                    Button save = (Button)dialog.AcceptButton;
                    // The refusal is a message box; it is closed as soon as it opens.
                    messageBoxCloser.Tick += delegate
                    {
                        // Any other visible form counts as the refusal box. OpenForms is copied
                        // first because closing a form changes that collection.
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            if (open != dialog && open.Visible)
                            {
                                refusals++;
                                open.Close();
                            }
                        }
                    };
                    driver.Tick += delegate
                    {
                        step++;
                        // Step 1 submits a padded user id with an empty password, which must be
                        // refused.
                        if (step == 1)
                        {
                            boxes[0].Text = "  buyer01  ";
                            boxes[1].Text = "";
                            save.PerformClick();
                        }
                        else if (step == 2)
                        {
                            // Step 2 checks that the refusal left the dialog open, then submits a
                            // password with spaces around it.
                            openAfterRefusal = dialog.Visible;
                            boxes[1].Text = " secret ";
                            save.PerformClick();
                        }
                        else if (step > 50)
                        {
                            // Fallback close after about five seconds of ticks, so ShowDialog
                            // returns even if saving never closes the dialog.
                            dialog.Close();
                        }
                    };
                    dialog.Shown += delegate
                    {
                        // Started on Shown, so both timers tick inside ShowDialog's message loop.
                        driver.Start();
                        messageBoxCloser.Start();
                    };

                    DialogResult result = dialog.ShowDialog();

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Equal(1, refusals);
                    Assert.True(openAfterRefusal);
                    // The user id comes back trimmed, while the password keeps its spaces.
                    Assert.Equal("buyer01", dialog.UserId);
                    Assert.Equal(" secret ", dialog.Password);
                    Assert.False(dialog.DeleteRequested);
                }
            });
        }
    }
}
