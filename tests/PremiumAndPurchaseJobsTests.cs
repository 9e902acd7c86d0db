using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Automatic premium, purchase applications and premium inspection, each run from the main
    /// window's own controls behind the licence, against the marketplace stand-in and the
    /// accounts' own Chromium.
    /// </summary>
    public class PremiumAndPurchaseJobsTests : IClassFixture<MarketplaceStandInFixture>
    {
        private const string SellerId = "seller01";
        private const string SellerPassword = "stand-in-pass";
        private const string ListingId = "2026072601000001";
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
            UiThread.Run(() =>
            {
                var window = Window.Open("buyer", SellerId, SellerPassword);
                try
                {
                    // Turning automatic premium on asks to confirm the paid use.
                    var confirmations = new List<string>();
                    window.ClickAnswering(window.ButtonNamed("프리미엄 관리"), dialog =>
                    {
                        if (dialog is PremiumManagementDialog)
                        {
                            Window.Descendants(dialog).OfType<CheckBox>().Single(box => box.Text == "정상 노출 프리미엄 글이 없으면 자동 등록").Checked = true;
                            Window.Descendants(dialog).OfType<NumericUpDown>().Single().Value = 1;
                            Window.Later(dialog, Window.ButtonNamed(dialog, "저장"));
                            return true;
                        }
                        return Window.AnswerMessageBox(dialog, DialogResult.Yes, confirmations);
                    });
                    Assert.Equal(new[] { "유료 프리미엄 자동 등록" }, confirmations);
                    Assert.True(AccountAutoPremiumSettingsStore.GetEnabled(0));

                    window.SignInAndStart();

                    Assert.True(window.PumpUntil(() => _site.Events("premium").Count == 1, TimeSpan.FromSeconds(90)), window.AccountLog());
                    Dictionary<string, object> purchase = _site.Events("premium").Single();
                    Assert.Equal(ListingId, purchase["id"]);
                    Assert.Equal(1, purchase["hours"]);
                    Assert.True((bool)_site.Listings().Single(listing => (string)listing["id"] == ListingId)["premium"]);
                    // Bought on the second look, 20 seconds after the first found none.
                    Assert.Contains("정상 노출 프리미엄 글이 없어 20초 후 판매목록을 한 번 더 확인합니다.", window.AccountLog());
                    Assert.True(window.PumpUntil(() => window.AccountLog().Contains("프리미엄 자동 등록 성공: 1시간 / 카이시넬 / " + ListingId), TimeSpan.FromSeconds(30)),
                        window.AccountLog());

                    // The dashboard shows the hour bought, counting down.
                    Label remaining = window.Dashboard().PremiumRemainingValue;
                    Assert.True(window.PumpUntil(() => System.Text.RegularExpressions.Regex.IsMatch(remaining.Text, "^(?:[1-5]?[0-9]|60)분$|^1시간 0분$"), TimeSpan.FromSeconds(20)),
                        remaining.Text);
                    Assert.Equal("사용 중", window.Dashboard().PremiumAutoRenewValue.Text);

                    // The premium dialog's history button opens the purchase record.
                    window.ClickAnswering(window.ButtonNamed("프리미엄 관리"), dialog =>
                    {
                        if (!(dialog is PremiumManagementDialog)) return false;
                        Window.Later(dialog, Window.ButtonNamed(dialog, "자동등록 기록"));
                        return true;
                    });
                    AutoPremiumRegistrationHistoryDialog history = Application.OpenForms.OfType<AutoPremiumRegistrationHistoryDialog>().Single();
                    ListViewItem entry = Window.Descendants(history).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                    Assert.Equal("1시간", entry.SubItems[1].Text);
                    Assert.Equal("아이온2", entry.SubItems[2].Text);
                    Assert.Equal("카이시넬", entry.SubItems[3].Text);
                    Assert.Equal(ListingId, entry.SubItems[4].Text);
                    Assert.Equal("카이시넬 물품", entry.SubItems[5].Text);
                }
                finally
                {
                    window.Close();
                }
            });
        }

        [Fact]
        public void PurchaseApplicationRaisesTheAlertDialogAndSpeechAndItsTradeCompletes()
        {
            SeedOneListing();
            var spoken = new StringWriter();
            TextWriter standardOutput = Console.Out;
            Console.SetOut(TextWriter.Synchronized(spoken));
            try
            {
                UiThread.Run(() =>
                {
                    TestStorage.InitializeNewUser();
                    // The account's spoken alert and popup, as its settings save them.
                    AccountPurchaseApplicationAlertSettingsStore.Save(0, true, 80, true);
                    var window = Window.Open("buyer", SellerId, SellerPassword, newUser: false);
                    try
                    {
                        window.SignInAndStart();
                        // The first look at the in-trade list is the baseline.
                        object tracker = Window.PrivateField(window.Engine(), "_purchaseChatTargetSnapshotTracker");
                        Assert.True(window.PumpUntil(() => (bool)tracker.GetType().GetProperty("IsInitialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(tracker),
                            TimeSpan.FromSeconds(60)), window.AccountLog());

                        string tradeId = (string)((Dictionary<string, object>)Post("/__test/purchase", new { listing_id = ListingId })["trade"])["trade_id"];

                        Assert.True(window.PumpUntil(() => Application.OpenForms.OfType<PurchaseApplicationAlertDialog>().Any(), TimeSpan.FromSeconds(40)),
                            window.AccountLog());
                        PurchaseApplicationAlertDialog alert = Application.OpenForms.OfType<PurchaseApplicationAlertDialog>().Single();
                        Assert.Contains(Window.Descendants(alert).OfType<Label>(), label => label.Text == "계정1(" + SellerId + ")에서\r\n구매신청이 들어왔습니다.");
                        Assert.Contains("[계정 1] 신규 거래번호 감지 / 구매신청 알림 / 거래 " + tradeId + " · 카이시넬 물품", window.AccountLog());
                        Assert.True(window.PumpUntil(() => spoken.ToString().Contains("[speech] 계정1에서 구매신청이 들어왔습니다"), TimeSpan.FromSeconds(10)),
                            spoken.ToString());
                        Window.ButtonNamed(alert, "확인").PerformClick();
                        window.Pump();
                        Assert.Empty(Application.OpenForms.OfType<PurchaseApplicationAlertDialog>());

                        // The buyer takes over: the trade leaves the in-trade list and the window
                        // marks it completed.
                        Post("/__test/complete", new { trade_id = tradeId });
                        Assert.True(window.PumpUntil(() => window.AccountLog().Contains("거래 " + tradeId + "의 인수·취소 처리를 확인했습니다."), TimeSpan.FromSeconds(60)),
                            window.AccountLog());
                        Assert.Empty((object[])_site.State()["trades"]);
                        Assert.Single(Matches(spoken.ToString(), @"\[speech\] 계정1에서 구매신청이 들어왔습니다"));
                    }
                    finally
                    {
                        window.Close();
                    }
                });
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
        }

        [Fact]
        public void PremiumInspectionStoresThePublicPremiumCardsLeavingOutExcludedWords()
        {
            const string InspectorId = "inspector01";
            const string InspectorPassword = "inspect-pass";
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
                var window = Window.Open("admin", null, null, newUser: false);
                try
                {
                    window.Click(window.ButtonNamed("▥  프리미엄 검열"));
                    var page = (PremiumListingStatisticsDialog)Window.PrivateField(window.Form, "_premiumListingStatisticsDialog");
                    TextBox excludedWords = Window.Descendants(page).OfType<Label>().Single(label => label.Text == "검열 제외 단어 (,로 구분)")
                        .Parent.Controls.OfType<TextBox>().Single();
                    excludedWords.Text = "대리";
                    window.Pump();
                    Assert.Equal("대리", AccountPremiumListingExcludedWordsStore.GetWords(AccountConfig.PremiumInquiryProfileIndex));

                    window.Click(Window.ButtonNamed(page, "현재 접수 계정 로그인"));

                    ListView list = Window.Descendants(page).OfType<ListView>().Single();
                    Assert.True(window.PumpUntil(() => window.AllLogs().Contains("프리미엄 검열(아이온2 · 기타 전체 서버)"), TimeSpan.FromSeconds(90)),
                        window.AllLogs());
                    Assert.True(window.PumpUntil(() => list.Items.Count == 2, TimeSpan.FromSeconds(10)), window.AllLogs());
                    Assert.Equal(
                        new[] { "2026080100000021|카이시넬 기타 물품 팝니다", "2026080100000023|네자칸 기타 물품" },
                        list.Items.Cast<ListViewItem>().Select(row => row.SubItems[0].Text + "|" + row.SubItems[1].Text).OrderBy(text => text, StringComparer.Ordinal));
                    string log = window.AllLogs();
                    Assert.Contains("프리미엄 검열 제외 단어 일치: 대리 1/3 · 대리 작업 해드립니다", log);
                    Assert.Contains("프리미엄 카드 감지 3건 / 상세 확인 3건 / 제외글 1건(제외단어 1건: 대리 1건 / 내 글 0건)", log);
                    Assert.Contains(Window.Descendants(page).OfType<Label>(), label => label.Text.StartsWith("검열 저장 글 2건", StringComparison.Ordinal));
                }
                finally
                {
                    window.Close();
                }
            });
        }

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

        private static IEnumerable<System.Text.RegularExpressions.Match> Matches(string text, string pattern)
        {
            return System.Text.RegularExpressions.Regex.Matches(text, pattern).Cast<System.Text.RegularExpressions.Match>();
        }

        /// <summary>A test-only control path of the stand-in; its JSON answer.</summary>
        private static Dictionary<string, object> Post(string path, object body)
        {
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
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// The main window as the login dialog hands it over, for one account, with its saved
        /// marketplace login in place. Its controls are found by their text or its own fields.
        /// </summary>
        private sealed class Window
        {
            private Window(MainForm form)
            {
                Form = form;
            }

            internal MainForm Form { get; }

            internal static Window Open(string role, string userId, string password, bool newUser = true)
            {
                if (newUser) TestStorage.InitializeNewUser();
                BuyerRegularAccountCountStore.SaveCount(1);
                AdministratorRegularAccountCountStore.SaveCount(1);
                if (userId != null) AccountCredentialStore.Save(AccountConfig.GetRegularCredentialIndex(0), userId, password);
                else AccountCredentialStore.Delete(AccountConfig.GetRegularCredentialIndex(0));
                DeleteBrowserProfiles();
                var session = new ProductAuthSession
                {
                    UserId = role + "-user-id",
                    Email = role + "@example.com",
                    IdToken = "test-id-token",
                    RefreshToken = "test-refresh-token",
                    License = new ProductLicenseInfo
                    {
                        Role = role,
                        Status = "active",
                        DisplayName = "테스트 사용자",
                        MaximumAccounts = 1,
                        ExpiresAtUtc = DateTime.UtcNow.AddDays(30)
                    }
                };
                var form = new MainForm(new FirebaseProductAuthClient(), session);
                form.Show();
                var window = new Window(form);
                window.Pump();
                return window;
            }

            internal static object PrivateField(object owner, string name)
            {
                return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
            }

            internal RelistEngine Engine()
            {
                return ((RelistEngine[])PrivateField(Form, "_engines"))[0];
            }

            internal AccountDashboard Dashboard()
            {
                return ((AccountDashboard[])PrivateField(Form, "_dashboards"))[0];
            }

            internal string AccountLog()
            {
                return ((TextBox[])PrivateField(Form, "_accountLogBoxes"))[0].Text;
            }

            /// <summary>Every log text box the window holds, the premium page's included.</summary>
            internal string AllLogs()
            {
                return string.Join(Environment.NewLine, Application.OpenForms.Cast<Form>().ToArray()
                    .SelectMany(open => Descendants(open).OfType<TextBox>()).Select(box => box.Text));
            }

            /// <summary>Signs the account in with its saved login and starts it, both from the window's buttons.</summary>
            internal void SignInAndStart()
            {
                Click(ButtonNamed("선택 계정 로그인"));
                Assert.True(PumpUntil(() => Engine().IsReadyForAutoRelist && ButtonNamed("계정1 자동재등록 시작").Enabled, TimeSpan.FromSeconds(60)), AccountLog());
                Click(ButtonNamed("계정1 자동재등록 시작"));
                Assert.True(PumpUntil(() => Engine().IsRunning, TimeSpan.FromSeconds(60)), AccountLog());
            }

            internal Button ButtonNamed(string text)
            {
                return ButtonNamed(Form, text);
            }

            internal static Button ButtonNamed(Control root, string text)
            {
                return Descendants(root).OfType<Button>().First(button => button.Text == text);
            }

            /// <summary>Clicks an enabled button as the user would; a button out of view is clicked through its own handler.</summary>
            internal void Click(Button button)
            {
                Assert.True(button.Enabled, "'" + button.Text + "' is not enabled.");
                if (button.CanSelect)
                {
                    button.PerformClick();
                }
                else
                {
                    typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
                }
                Pump();
            }

            /// <summary>
            /// Clicks a button that opens modal dialogs; each dialog that appears is handed to
            /// answer once, which returns whether it dealt with it.
            /// </summary>
            internal void ClickAnswering(Button button, Func<Form, bool> answer)
            {
                var answered = new HashSet<Form>();
                var failures = new List<Exception>();
                using (var answerer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    answerer.Tick += delegate
                    {
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            if (open == Form || !open.Visible || answered.Contains(open)) continue;
                            try
                            {
                                if (answer(open)) answered.Add(open);
                            }
                            catch (Exception exception)
                            {
                                answered.Add(open);
                                failures.Add(exception);
                                open.Close();
                            }
                        }
                    };
                    answerer.Start();
                    Click(button);
                    answerer.Stop();
                }
                if (failures.Count > 0) throw new InvalidOperationException("A dialog could not be answered.", failures[0]);
            }

            /// <summary>Clicks a dialog's button after the current message, so a nested modal loop does not run inside a timer tick.</summary>
            internal static void Later(Form dialog, Button button)
            {
                dialog.BeginInvoke((Action)(() => button.PerformClick()));
            }

            /// <summary>Answers a message box with the given button and notes its text.</summary>
            internal static bool AnswerMessageBox(Form dialog, DialogResult result, List<string> texts)
            {
                string[] labels = result == DialogResult.Yes ? new[] { "Yes", "&Yes", "예", "예(&Y)" } : new[] { "OK", "&OK", "확인" };
                Button button = Descendants(dialog).OfType<Button>().FirstOrDefault(candidate => labels.Contains(candidate.Text));
                if (button == null) return false;
                texts.Add(dialog.Text);
                Later(dialog, button);
                return true;
            }

            internal bool PumpUntil(Func<bool> condition, TimeSpan timeout)
            {
                Stopwatch waited = Stopwatch.StartNew();
                while (!condition())
                {
                    if (waited.Elapsed > timeout) return false;
                    for (int pass = 0; pass < 10; pass++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                }
                return true;
            }

            internal void Pump()
            {
                for (int pass = 0; pass < 10; pass++)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            }

            /// <summary>Closing stops every engine and browser first; messages are pumped until the window has gone.</summary>
            internal void Close()
            {
                int[] ports = new[] { AccountConfig.CreateDefaults(1)[0].DebugPort }
                    .Concat(Enumerable.Range(0, 3).Select(slot => AccountConfig.CreatePremiumInquiryProfile(slot).DebugPort)).ToArray();
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (open != Form && !open.IsDisposed) open.Close();
                }
                Form.Close();
                PumpUntil(() => Form.IsDisposed, TimeSpan.FromSeconds(30));
                foreach (int port in ports) ChromeLauncher.TerminateTrackedProcesses(port);
                AccountCredentialStore.Delete(AccountConfig.GetRegularCredentialIndex(0));
                DeleteBrowserProfiles();
            }

            /// <summary>The accounts' Chromium profiles live outside the per-user storage, so each test starts with none.</summary>
            private static void DeleteBrowserProfiles()
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ItemManiaAutoRelist", "ChromeProfiles");
                try
                {
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            internal static IEnumerable<Control> Descendants(Control root)
            {
                foreach (Control child in root.Controls)
                {
                    yield return child;
                    foreach (Control descendant in Descendants(child))
                    {
                        yield return descendant;
                    }
                }
            }
        }
    }
}
