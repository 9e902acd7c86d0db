/*
 * Runs three end-to-end jobs through the main window against the fixture's marketplace site:
 * automatic premium purchase, purchase-application alerts with spoken output, and premium
 * inspection under an administrator licence. Each test first resets the site's data, then opens
 * the window through OpenWindow, which can reset storage and saves or deletes the account's
 * marketplace login. It then acts only through the window's controls and waits with PumpUntil for
 * site events, log lines or control text. ClickAnswering answers modal dialogs by polling open
 * forms from a WinForms timer, and Later defers clicks so nested modal loops start outside a tick.
 * Each test calls CloseWindow in a finally block, which also deletes the saved login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static ItemManiaAutoRelist.Tests.MainWindowDriver;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Automatic premium, purchase applications and premium inspection, each run from the main
    /// window's own controls behind the licence, against the marketplace stand-in and the
    /// accounts' own Chromium.
    /// </summary>
    public class PremiumAndPurchaseJobsTests : IClassFixture<MarketplaceStandInFixture>
    {
        /// <summary>
        /// The seller login and listing id are shared by SeedOneListing, OpenWindow and the
        /// assertions. Purchase events, listing flags and log lines are matched against this
        /// listing id, so it must equal the seeded one.
        /// </summary>
        private const string SellerId = "seller01";
        private const string SellerPassword = "stand-in-pass";
        private const string ListingId = "2026072601000001";
        /// <summary>
        /// This fixture instance is shared by every test in the class through IClassFixture, so
        /// each test resets the site's data before using it.
        /// </summary>
        private readonly MarketplaceStandInFixture _site;

        public PremiumAndPurchaseJobsTests(MarketplaceStandInFixture site)
        {
            _site = site;
        }

        [Fact]
        public void AutoPremiumBuysTheSetHoursThroughTheChargeControlsAndRecordsThePurchase()
        {
            // One listing and no premium anywhere: the first boundary check after the start is due
            // at once and finds no visible premium listing.
            SeedOneListing();
            // The window, its dialogs and every assertion run inside UiThread.Run, so the controls
            // are touched from the thread that pumps their messages.
            UiThread.Run(() =>
            {
                var window = OpenWindow("buyer", SellerId, SellerPassword);
                try
                {
                    // Turning automatic premium on asks to confirm the paid use.
                    var confirmations = new List<string>();
                    // The answer delegate is offered each newly visible form. The premium dialog
                    // is filled in and its save is deferred. Any other form is treated as a
                    // message box answered Yes, and its title is recorded in confirmations.
                    ClickAnswering(window, window.ButtonNamed("프리미엄 관리"), dialog =>
                    {
                        if (dialog is PremiumManagementDialog)
                        {
                            // Automatic registration is set for when no premium listing is
                            // visible, with 1 hour per purchase. The site later reports that hour
                            // count.
                            Descendants(dialog).OfType<CheckBox>().Single(box => box.Text == "정상 노출 프리미엄 글이 없으면 자동 등록").Checked = true;
                            Descendants(dialog).OfType<NumericUpDown>().Single().Value = 1;
                            // The pause (03:00 to 08:00 by default) is turned off, so the hour of the run
                            // does not matter.
                            Descendants(dialog).OfType<CheckBox>().Single(box => box.Text == "프리미엄 자동등록 제외 시간 사용").Checked = false;
                            // The save click is deferred. Saving opens the paid-use confirmation,
                            // and that modal must not start inside the answering timer's tick.
                            Later(dialog, ButtonNamed(dialog, "저장"));
                            return true;
                        }
                        // If no Yes button is found this returns false, so the form is offered
                        // again on the next tick.
                        return AnswerMessageBox(dialog, DialogResult.Yes, confirmations);
                    });
                    // Exactly one confirmation with this title is required. A second prompt, or
                    // none, fails here.
                    Assert.Equal(new[] { "유료 프리미엄 자동 등록" }, confirmations);
                    // Account index 0 is the window's only account. Its stored flag shows the
                    // dialog's save reached the settings store.
                    Assert.True(AccountAutoPremiumSettingsStore.GetEnabled(0));

                    SignInAndStart(window);

                    // Waits up to 90 seconds for the site to record one premium purchase. The
                    // account log becomes the failure message if it never arrives.
                    Assert.True(PumpUntil(() => _site.Events("premium").Count == 1, TimeSpan.FromSeconds(90)), window.AccountLog(0));
                    // Single also fails if a second purchase was recorded for the same run.
                    Dictionary<string, object> purchase = _site.Events("premium").Single();
                    Assert.Equal(ListingId, purchase["id"]);
                    // The purchased hours equal the value set in the dialog's NumericUpDown.
                    Assert.Equal(1, purchase["hours"]);
                    // After the purchase, the site's own listing data marks the listing as
                    // premium.
                    Assert.True((bool)_site.Listings().Single(listing => (string)listing["id"] == ListingId)["premium"]);
                    // Bought on the second look, 20 seconds after the first found none.
                    Assert.Contains("정상 노출 프리미엄 글이 없어 20초 후 판매목록을 한 번 더 확인합니다.", window.AccountLog(0));
                    // The success line has the format hours / server / listing id. The server name
                    // comes from the catalog seeded by SeedOneListing.
                    Assert.True(PumpUntil(() => window.AccountLog(0).Contains("프리미엄 자동 등록 성공: 1시간 / 카이시넬 / " + ListingId), TimeSpan.FromSeconds(30)),
                        window.AccountLog(0));

                    // The dashboard shows the hour bought, counting down.
                    Label remaining = window.Dashboard(0).PremiumRemainingValue;
                    // The countdown may already have ticked, so any value from 0 to 60 minutes, or
                    // exactly 1 hour 0 minutes, passes. For example "59분" matches the first
                    // branch, but "1시간 1분" matches neither.
                    Assert.True(PumpUntil(() => System.Text.RegularExpressions.Regex.IsMatch(remaining.Text, "^(?:[1-5]?[0-9]|60)분$|^1시간 0분$"), TimeSpan.FromSeconds(20)),
                        remaining.Text);
                    Assert.Equal("사용 중", window.Dashboard(0).PremiumAutoRenewValue.Text);

                    // The premium dialog's history button opens the purchase record.
                    ClickAnswering(window, window.ButtonNamed("프리미엄 관리"), dialog =>
                    {
                        // Any form other than the premium dialog is declined, so it stays
                        // untouched.
                        if (!(dialog is PremiumManagementDialog)) return false;
                        Later(dialog, ButtonNamed(dialog, "자동등록 기록"));
                        return true;
                    });
                    // The history dialog is looked up among open forms after the click has
                    // returned, so it has to be open at that point.
                    AutoPremiumRegistrationHistoryDialog history = Application.OpenForms.OfType<AutoPremiumRegistrationHistoryDialog>().Single();
                    // Exactly one row is expected, one for the single purchase.
                    ListViewItem entry = Descendants(history).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                    // The columns hold, in order from 1: hours, game, server, listing id and
                    // title. The game and server names come from the seeded catalog entry.
                    Assert.Equal("1시간", entry.SubItems[1].Text);
                    Assert.Equal("아이온2", entry.SubItems[2].Text);
                    Assert.Equal("카이시넬", entry.SubItems[3].Text);
                    Assert.Equal(ListingId, entry.SubItems[4].Text);
                    Assert.Equal("카이시넬 물품", entry.SubItems[5].Text);
                }
                finally
                {
                    CloseWindow(window);
                }
            });
        }

        [Fact]
        public void PurchaseApplicationRaisesTheAlertDialogAndSpeechAndItsTradeCompletes()
        {
            SeedOneListing();
            // Spoken alerts are read back from console output. While the test runs, output goes to
            // this writer.
            var spoken = new StringWriter();
            TextWriter standardOutput = Console.Out;
            // The writer is synchronized because other threads may write to it while the test
            // reads it with ToString.
            Console.SetOut(TextWriter.Synchronized(spoken));
            try
            {
                UiThread.Run(() =>
                {
                    // Storage is reset first, then the alert settings are saved. OpenWindow is
                    // called with newUser false so that these settings are not wiped.
                    TestStorage.InitializeNewUser();
                    // The account's spoken alert and popup, as its settings save them.
                    AccountPurchaseApplicationAlertSettingsStore.Save(0, true, 80, true);
                    var window = OpenWindow("buyer", SellerId, SellerPassword, newUser: false);
                    try
                    {
                        SignInAndStart(window);
                        // The first look at the in-trade list is the baseline.
                        object tracker = PrivateField(window.Engine(0), "_purchaseChatTargetSnapshotTracker");
                        // Waits until the baseline is taken. A trade posted before then would be
                        // part of the baseline and could raise no alert.
                        Assert.True(PumpUntil(() => (bool)tracker.GetType().GetProperty("IsInitialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(tracker),
                            TimeSpan.FromSeconds(60)), window.AccountLog(0));

                        // The site's test path creates a trade for the listing. Its answer nests
                        // the new trade id under "trade".
                        string tradeId = (string)((Dictionary<string, object>)Post("/__test/purchase", new { listing_id = ListingId })["trade"])["trade_id"];

                        Assert.True(PumpUntil(() => Application.OpenForms.OfType<PurchaseApplicationAlertDialog>().Any(), TimeSpan.FromSeconds(40)),
                            window.AccountLog(0));
                        PurchaseApplicationAlertDialog alert = Application.OpenForms.OfType<PurchaseApplicationAlertDialog>().Single();
                        // The message uses the 1-based account number with the seller id, and has
                        // a CRLF line break.
                        Assert.Contains(Descendants(alert).OfType<Label>(), label => label.Text == "계정1(" + SellerId + ")에서\r\n구매신청이 들어왔습니다.");
                        // Found by its trade number, the application comes with no counts, so no count line.
                        Assert.DoesNotContain(Descendants(alert).OfType<Label>(), label => label.Text.StartsWith("구매신청 ", StringComparison.Ordinal));
                        Assert.Contains("[계정 1] 신규 거래번호 감지 / 구매신청 알림 / 거래 " + tradeId + " · 카이시넬 물품", window.AccountLog(0));
                        Assert.True(PumpUntil(() => spoken.ToString().Contains("[speech] 계정1에서 구매신청이 들어왔습니다"), TimeSpan.FromSeconds(10)),
                            spoken.ToString());
                        // Confirming closes the alert, and Pump lets the close finish before open
                        // forms are checked again.
                        ButtonNamed(alert, "확인").PerformClick();
                        Pump();
                        Assert.Empty(Application.OpenForms.OfType<PurchaseApplicationAlertDialog>());

                        // The buyer takes over: the trade leaves the in-trade list and the window
                        // marks it completed.
                        Post("/__test/complete", new { trade_id = tradeId });
                        Assert.True(PumpUntil(() => window.AccountLog(0).Contains("거래 " + tradeId + "의 인수·취소 처리를 확인했습니다."), TimeSpan.FromSeconds(60)),
                            window.AccountLog(0));
                        // The site keeps no trade after completion.
                        Assert.Empty((object[])_site.State()["trades"]);
                        // Exactly one spoken alert over the whole run, so completing the trade
                        // does not repeat it.
                        Assert.Single(Matches(spoken.ToString(), @"\[speech\] 계정1에서 구매신청이 들어왔습니다"));
                    }
                    finally
                    {
                        CloseWindow(window);
                    }
                });
            }
            finally
            {
                // Console output is restored even when the test fails, so later tests write to the
                // real console.
                Console.SetOut(standardOutput);
            }
        }

        [Fact]
        public void PremiumInspectionStoresThePublicPremiumCardsLeavingOutExcludedWords()
        {
            // The inspector login is separate from the seller's. It is saved under the premium
            // inquiry credential index, not the regular one.
            const string InspectorId = "inspector01";
            const string InspectorPassword = "inspect-pass";
            // Three premium cards are seeded, and the second title contains the word that gets
            // excluded below. The listings array is empty.
            _site.Reset(new
            {
                credentials = new Dictionary<string, string> { [InspectorId] = InspectorPassword },
                listings = new object[0],
                premium_cards = new[]
                {
                    new { tid = "2026080100000021", title = "카이시넬 기타 물품 팝니다", server = "카이시넬", price = "10000", goods = "etc" },
                    new { tid = "2026080100000022", title = "대리 작업 해드립니다", server = "지켈", price = "20000", goods = "etc" },
                    new { tid = "2026080100000023", title = "네자칸 기타 물품", server = "네자칸", price = "30000", goods = "etc" }
                }
            });
            UiThread.Run(() =>
            {
                TestStorage.InitializeNewUser();
                AccountCredentialStore.Save(AccountConfig.GetPremiumInquiryCredentialIndex(0), InspectorId, InspectorPassword);
                // Premium inspection belongs to an active administrator licence.
                var window = OpenWindow("admin", null, null, newUser: false);
                try
                {
                    window.Click(window.ButtonNamed("▥  프리미엄 검열"));
                    // The inspection page is a private field of the form, read by reflection.
                    var page = (PremiumListingStatisticsDialog)PrivateField(window.Form, "_premiumListingStatisticsDialog");
                    // The text box is found through its label's parent container, since it has no
                    // text of its own to search by.
                    TextBox excludedWords = Descendants(page).OfType<Label>().Single(label => label.Text == "검열 제외 단어 (,로 구분)")
                        .Parent.Controls.OfType<TextBox>().Single();
                    excludedWords.Text = "대리";
                    // Pump lets the change handler run, and the stored words are then read back
                    // under the premium inquiry profile index.
                    Pump();
                    Assert.Equal("대리", AccountPremiumListingExcludedWordsStore.GetWords(AccountConfig.PremiumInquiryProfileIndex));
                    CheckBox collection = Descendants(page).OfType<CheckBox>().Single(box => box.Text == "전용 프로필 검열 사용");
                    // The dedicated-profile option has to be on before the inspection login
                    // starts.
                    collection.Checked = true;

                    window.Click(ButtonNamed(page, "현재 접수 계정 로그인"));

                    ListView list = Descendants(page).OfType<ListView>().Single();
                    // Inspection is only known to have run once its log line appears, which may
                    // take up to 90 seconds.
                    Assert.True(PumpUntil(() => window.AllLogs().Contains("프리미엄 검열(아이온2 · 기타 전체 서버)"), TimeSpan.FromSeconds(90)),
                        window.AllLogs());
                    // Two of the three cards remain after the card containing the excluded word is
                    // dropped.
                    Assert.True(PumpUntil(() => list.Items.Count == 2, TimeSpan.FromSeconds(10)), window.AllLogs());
                    // Rows are sorted by ordinal order before comparing, so the list's own order
                    // does not matter.
                    Assert.Equal(
                        new[] { "2026080100000021|카이시넬 기타 물품 팝니다", "2026080100000023|네자칸 기타 물품" },
                        list.Items.Cast<ListViewItem>().Select(row => row.SubItems[0].Text + "|" + row.SubItems[1].Text).OrderBy(text => text, StringComparer.Ordinal));
                    string log = window.AllLogs();
                    // The log names the matched word and the title of the card it excluded.
                    Assert.Contains("프리미엄 검열 제외 단어 일치: 대리 1/3 · 대리 작업 해드립니다", log);
                    // The summary counts 3 cards seen, 3 detailed, and 1 excluded: 1 by excluded
                    // word and 0 as own listings.
                    Assert.Contains("프리미엄 카드 감지 3건 / 상세 확인 3건 / 제외글 1건(제외단어 1건: 대리 1건 / 내 글 0건)", log);
                    Assert.Contains(Descendants(page).OfType<Label>(), label => label.Text.StartsWith("검열 저장 글 2건", StringComparison.Ordinal));

                    // Turned off, the choice holds for the profiles built after it.
                    collection.Checked = false;
                    // After unchecking, a newly created inquiry profile for account 0 has review
                    // disabled.
                    Assert.False(AccountConfig.CreatePremiumInquiryProfile(0).OtherListingReviewEnabled);
                }
                finally
                {
                    CloseWindow(window);
                }
            });
        }

        /// <summary>
        /// Seeds one game with one server, code 1001, and one listing on that server. No premium
        /// cards are seeded, so the first boundary check finds no visible premium listing.
        /// </summary>
        private void SeedOneListing()
        {
            _site.Reset(new
            {
                credentials = new Dictionary<string, string> { [SellerId] = SellerPassword },
                catalog = new
                {
                    gamelist = new[] { new { C = "5799", N = "아이온2" } },
                    serverlist = new[] { new { GC = "5799", C = "1001", N = "카이시넬", BG = "1", M = "", CH = new object[0] } }
                },
                listings = new object[] { new { id = ListingId, server_code = "1001", title = "카이시넬 물품" } }
            });
        }

        /// <summary>
        /// Regex.Matches returns a non-generic collection, so Cast makes it usable with LINQ, for
        /// example with Assert.Single.
        /// </summary>
        private static IEnumerable<System.Text.RegularExpressions.Match> Matches(string text, string pattern)
        {
            return System.Text.RegularExpressions.Regex.Matches(text, pattern).Cast<System.Text.RegularExpressions.Match>();
        }

        /// <summary>A test-only control path of the stand-in; its JSON answer.</summary>
        private static Dictionary<string, object> Post(string path, object body)
        {
            // Sends the body as JSON to the fixture's origin, with no proxy and a 5-second
            // timeout. A non-success status makes GetResponse throw a WebException, which fails
            // the calling test.
            var request = (HttpWebRequest)WebRequest.Create(MarketplaceStandInFixture.Origin + path);
            request.Method = "POST";
            request.Proxy = null;
            request.Timeout = 5000;
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // The answer must be a JSON object, because it is cast to a dictionary.
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// The main window as the login dialog hands it over, for one account, with its saved
        /// marketplace login in place.
        /// </summary>
        private static MainWindowDriver OpenWindow(string role, string userId, string password, bool newUser = true)
        {
            // Passing newUser false keeps settings saved before the call, which the alert and
            // inspection tests depend on.
            if (newUser) TestStorage.InitializeNewUser();
            // A null user id deletes any saved regular login for account 0 instead of saving one.
            if (userId != null) AccountCredentialStore.Save(AccountConfig.GetRegularCredentialIndex(0), userId, password);
            else AccountCredentialStore.Delete(AccountConfig.GetRegularCredentialIndex(0));
            return MainWindowDriver.Open(role, 1, 1);
        }

        /// <summary>Closes the window with its engines and browsers, and forgets the account's saved login.</summary>
        private static void CloseWindow(MainWindowDriver window)
        {
            // Closing first, then deleting the login, means the next test's OpenWindow starts from
            // no saved regular login.
            window.Close();
            AccountCredentialStore.Delete(AccountConfig.GetRegularCredentialIndex(0));
        }

        /// <summary>Signs the account in with its saved login and starts it, both from the window's buttons.</summary>
        private static void SignInAndStart(MainWindowDriver window)
        {
            // Signs in, then waits up to 60 seconds until the engine is ready and the start button
            // is enabled. Clicking earlier would do nothing or fail.
            window.Click(window.ButtonNamed("선택 계정 로그인"));
            Assert.True(PumpUntil(() => window.Engine(0).IsReadyForAutoRelist && window.ButtonNamed("계정1 자동재등록 시작").Enabled, TimeSpan.FromSeconds(60)), window.AccountLog(0));
            window.Click(window.ButtonNamed("계정1 자동재등록 시작"));
            // The test returns only once the engine reports running, so later waits count from a
            // started job.
            Assert.True(PumpUntil(() => window.Engine(0).IsRunning, TimeSpan.FromSeconds(60)), window.AccountLog(0));
        }

        /// <summary>
        /// Clicks a button that opens modal dialogs; each dialog that appears is handed to
        /// answer once, which returns whether it dealt with it.
        /// </summary>
        private static void ClickAnswering(MainWindowDriver window, Button button, Func<Form, bool> answer)
        {
            // The answered set keeps each form from being offered twice. Failures are collected
            // because exceptions inside a timer tick cannot reach the caller.
            var answered = new HashSet<Form>();
            var failures = new List<Exception>();
            // A WinForms timer ticks on the UI thread while the modal loop started by the click
            // pumps messages, checking forms every 100 ms.
            using (var answerer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                answerer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // Skips the main window, hidden forms and forms already handled.
                        if (open == window.Form || !open.Visible || answered.Contains(open)) continue;
                        try
                        {
                            if (answer(open)) answered.Add(open);
                        }
                        catch (Exception exception)
                        {
                            // A failing form is marked handled and closed, so its modal loop ends
                            // and the click can return.
                            answered.Add(open);
                            failures.Add(exception);
                            open.Close();
                        }
                    }
                };
                answerer.Start();
                window.Click(button);
                // window.Click returns only after the modal dialogs close, and polling stops then.
                answerer.Stop();
            }
            // Only the first failure is rethrown, as the inner exception.
            if (failures.Count > 0) throw new InvalidOperationException("A dialog could not be answered.", failures[0]);
        }

        /// <summary>Clicks a dialog's button after the current message, so a nested modal loop does not run inside a timer tick.</summary>
        private static void Later(Form dialog, Button button)
        {
            // BeginInvoke posts the click to the dialog's message queue, so it runs after the
            // current tick returns.
            dialog.BeginInvoke((Action)(() => button.PerformClick()));
        }

        /// <summary>Answers a message box with the given button and notes its text.</summary>
        private static bool AnswerMessageBox(Form dialog, DialogResult result, List<string> texts)
        {
            // Yes matches English and Korean captions, with or without an accelerator. Any other
            // result looks for OK captions.
            string[] labels = result == DialogResult.Yes ? new[] { "Yes", "&Yes", "예", "예(&Y)" } : new[] { "OK", "&OK", "확인" };
            Button button = Descendants(dialog).OfType<Button>().FirstOrDefault(candidate => labels.Contains(candidate.Text));
            // If no matching button is found yet, the box is offered again on the next tick.
            if (button == null) return false;
            // For a message box, the form's Text is its title. That title is what the caller
            // compares.
            texts.Add(dialog.Text);
            Later(dialog, button);
            return true;
        }
    }
}
