/*
 * Checks the status policies and the missing-server dialog without a running engine or browser.
 * The policy tests feed hand-built inputs and check whether a single account shows a warning,
 * whether a missing-listing alert is displayed, and how the overall indicator weighs the included
 * accounts. The dialog tests build one fixed preflight result and show the dialog modally through
 * ShowAndRun. Once the dialog is shown they click its controls and read back the chosen action,
 * servers and reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class MainWindowPolicyTests
    {
        [Fact]
        public void RunningAccountWithoutProblemsHasNoWarning()
        {
            // Every field here holds a value the policy treats as normal, including the waiting
            // and checking server states.
            var status = new EngineStatus
            {
                Connection = "VPN·로그인 확인됨",
                RunState = "고속 처리 중",
                Alert = "삭제·사라짐 감지 없음",
                ServerCounts = new List<ServerCounter>
                {
                    new ServerCounter { Server = "A", State = "정상" },
                    new ServerCounter { Server = "B", State = "대기" },
                    new ServerCounter { Server = "C", State = "확인 중" }
                }
            };

            Assert.False(AccountStatusIndicatorPolicy.HasWarning(status));
            // A null status counts as no warning, not as an error.
            Assert.False(AccountStatusIndicatorPolicy.HasWarning(null));
        }

        /// <summary>
        /// Each row moves just one field (the run state, the alert or the server state) away from
        /// the all-clear values, and that alone makes a warning.
        /// </summary>
        [Theory]
        [InlineData("고속 처리 중", "⚠ 사라진 글 2개: A, B", "정상")]
        [InlineData("재등록 오류 후 재시도 중", "삭제·사라짐 감지 없음", "정상")]
        [InlineData("고속 처리 중", "삭제·사라짐 감지 없음", "사라짐")]
        [InlineData("고속 처리 중", "삭제·사라짐 감지 없음", "등록정보 필요")]
        public void AlertErrorOrLostServerIsAWarning(string runState, string alert, string serverState)
        {
            var status = new EngineStatus
            {
                RunState = runState,
                Alert = alert,
                ServerCounts = new List<ServerCounter> { new ServerCounter { Server = "A", State = serverState } }
            };

            Assert.True(AccountStatusIndicatorPolicy.HasWarning(status));
        }

        /// <summary>
        /// The third row shows the all-clear check ignores surrounding spaces and line breaks,
        /// while the fourth, a real missing-listing alert, is shown.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("  ", false)]
        [InlineData(" 삭제·사라짐 감지 없음\r\n", false)]
        [InlineData("↻ 자동 상품등록 대기: 네몬(마족)\r\n감지 당시 3회", true)]
        public void MissingAlertIsShownUnlessBlankOrAllClear(string alert, bool expected)
        {
            Assert.Equal(expected, MissingAlertVisibilityPolicy.ShouldDisplay(alert));
        }

        [Fact]
        public void OverallStatusWeighsOnlyIncludedAccounts()
        {
            var ready = new OverallAccountStatusInput { Included = true, BrowserConnected = true, Ready = true, Running = true };
            var idle = new OverallAccountStatusInput { Included = true };
            var connecting = new OverallAccountStatusInput { Included = true, BrowserConnected = true };
            var excludedWarning = new OverallAccountStatusInput { Included = false, BrowserConnected = true, HasWarning = true };
            var readyWithWarning = new OverallAccountStatusInput { Included = true, BrowserConnected = true, Ready = true, HasWarning = true };

            // With a null list, or no included account ready and running, the result is Neutral.
            // The excluded account's warning is ignored.
            Assert.Equal(OverallAccountIndicatorState.Neutral, OverallAccountStatusPolicy.Resolve(null));
            Assert.Equal(OverallAccountIndicatorState.Neutral, OverallAccountStatusPolicy.Resolve(new[] { idle, excludedWarning }));
            // One ready, running account makes the result Healthy, even next to an idle included
            // account.
            Assert.Equal(OverallAccountIndicatorState.Healthy, OverallAccountStatusPolicy.Resolve(new[] { ready, idle, excludedWarning }));
            // An included account that is connected but not ready gives a Warning, and so does an
            // included ready account that carries a warning flag.
            Assert.Equal(OverallAccountIndicatorState.Warning, OverallAccountStatusPolicy.Resolve(new[] { ready, connecting }));
            Assert.Equal(OverallAccountIndicatorState.Warning, OverallAccountStatusPolicy.Resolve(new[] { ready, readyWithWarning }));
        }

        [Fact]
        public void MissingServerDialogReturnsCheckedServersAndChosenReference()
        {
            UiThread.Run(() =>
            {
                MarketplaceStartPreflightResult preflight = CreatePreflight();
                // The last argument is false here and true in the next test, which clicks the
                // start-existing-only button.
                using (var dialog = new MissingServerSelectionDialog(0, AccountMarketplaceScopeStore.CreateDefault(), 40, preflight, false))
                {
                    DialogResult result = ShowAndRun(dialog, delegate
                    {
                        // Checks the second missing server, so SelectedServers must hold exactly
                        // that object.
                        FindAll<CheckedListBox>(dialog).Single().SetItemChecked(1, true);
                        FindButton(dialog, "선택 서버 등록").PerformClick();
                    });

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Equal(MissingServerSelectionAction.RegisterSelected, dialog.SelectionAction);
                    Assert.Same(preflight.MissingServers[1], Assert.Single(dialog.SelectedServers));
                    // The preflight has a single reference, and the dialog returns it without one
                    // being picked.
                    Assert.Same(preflight.References[0], dialog.SelectedReference);
                }
            });
        }

        [Fact]
        public void MissingServerDialogCanStartExistingListingsOnly()
        {
            UiThread.Run(() =>
            {
                using (var dialog = new MissingServerSelectionDialog(0, AccountMarketplaceScopeStore.CreateDefault(), 40, CreatePreflight(), true))
                {
                    DialogResult result = ShowAndRun(dialog, delegate
                    {
                        // A server is checked first, and the empty selection below shows that the
                        // start-existing-only action drops it.
                        FindAll<CheckedListBox>(dialog).Single().SetItemChecked(0, true);
                        FindButton(dialog, "기존 글만 시작").PerformClick();
                    });

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Equal(MissingServerSelectionAction.StartExistingOnly, dialog.SelectionAction);
                    Assert.Empty(dialog.SelectedServers);
                }
            });
        }

        /// <summary>
        /// Shows the dialog modally, as the main window does, and acts on it once shown. A dialog
        /// the action left open is closed, and an exception is rethrown after the modal loop, so a
        /// broken button fails the test instead of hanging it.
        /// </summary>
        private static DialogResult ShowAndRun(Form dialog, System.Action act)
        {
            System.Exception failure = null;
            // The action runs in the Shown handler because ShowDialog blocks until the dialog
            // closes. Any exception is captured instead of escaping inside the modal loop.
            dialog.Shown += delegate
            {
                try
                {
                    act();
                }
                catch (System.Exception exception)
                {
                    failure = exception;
                }
                // Closing a dialog the action left open ends the modal loop, so the test returns
                // instead of waiting forever.
                if (dialog.DialogResult == DialogResult.None) dialog.Close();
            };
            DialogResult result = dialog.ShowDialog();
            // The captured exception is rethrown after the modal loop ends, wrapped so the dialog
            // action is named.
            if (failure != null) throw new System.InvalidOperationException("The dialog action failed.", failure);
            return result;
        }

        private static MarketplaceStartPreflightResult CreatePreflight()
        {
            // Three current listings on three servers, two missing servers and one reference make
            // up the whole input for both dialog tests.
            var preflight = new MarketplaceStartPreflightResult { CurrentListingCount = 3, CurrentServerCount = 3 };
            preflight.MissingServers.Add(new MarketplaceServerOption { GameCode = "5799", ServerCode = "11", Name = "네몬(마족)" });
            preflight.MissingServers.Add(new MarketplaceServerOption { GameCode = "5799", ServerCode = "12", Name = "이스라펠(천족)" });
            preflight.References.Add(new MarketplaceListingReference { ListingId = "2026072900000001", ServerName = "카이시넬", DisplayName = "현재 글 · 카이시넬" });
            return preflight;
        }

        private static Button FindButton(Control root, string text)
        {
            // Single fails if no button has this text, or if more than one does.
            return FindAll<Button>(root).Single(button => button.Text == text);
        }

        private static IEnumerable<T> FindAll<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // Searches depth first: each match is returned before the controls nested inside
                // it.
                if (child is T match) yield return match;
                foreach (T nested in FindAll<T>(child)) yield return nested;
            }
        }
    }
}
