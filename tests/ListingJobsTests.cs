/*
 * Drives the main window end to end through its own buttons and the account settings drawer, then
 * checks the fixture site's listings and event log. Every test first resets the shared site to a
 * known seller login and listings, then opens a LoggedInWindow on the UI thread. Opening writes
 * the account's credentials, photo, title, character and hourly target to the stores, creates the
 * window, clicks the account login button and waits until the engine is ready. While the window is
 * open, a timer answers each modal box and records its caption and text, so tests can compare the
 * boxes seen against an exact list. Disposing closes the window and ends the account's tracked
 * Chromium.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
    /// The listing jobs of the account settings drawer and of the running engine, each started from
    /// the main window's own controls behind the licence, against the marketplace stand-in and
    /// the account's Chromium.
    /// </summary>
    public class ListingJobsTests : IClassFixture<MarketplaceStandInFixture>
    {
        /// <summary>
        /// The seller login is saved to the account's credential store by Open and handed to the
        /// site in every Reset, so the account's login succeeds against the site.
        /// </summary>
        private const string SellerId = "seller01";
        private const string SellerPassword = "stand-in-pass";
        /// <summary>
        /// These values are typed into the drawer or saved for the account, and the assertions
        /// compare listings against them to tell changed listings from untouched ones.
        /// </summary>
        private const string SavedTitle = "아이온2 기타 물품 빠른 거래";
        private const string SavedCharacter = "새판매캐릭";
        /// <summary>
        /// The class fixture is shared by every test in the class, so each test resets it before
        /// opening a window.
        /// </summary>
        private readonly MarketplaceStandInFixture _site;

        public ListingJobsTests(MarketplaceStandInFixture site)
        {
            _site = site;
        }

        [Fact]
        public void TitlesAndCharacterNamesAreReplacedFromTheSettingsDrawer()
        {
            // This reset passes only the credentials, and the assertions below expect the site to
            // hold three listings afterwards.
            _site.Reset(new { credentials = new Dictionary<string, string> { [SellerId] = SellerPassword } });
            UiThread.Run(() =>
            {
                using (var window = LoggedInWindow.Open(withPhoto: false))
                {
                    RecoveryProductSettingsDialog drawer = window.OpenSettingsDrawer();
                    window.Type(drawer, "_titleBox", SavedTitle);
                    window.Type(drawer, "_characterBox", SavedCharacter);
                    window.ClickDrawerButton(drawer, "제목·캐릭터명 변경");

                    // The summary line reports zero listings already matching and three changed,
                    // which agrees with the three listings checked below.
                    window.WaitForLog("제목·캐릭터명 변경 종료: 이미 일치 0개, 변경 3개");
                    // The log line can appear before the job has finished, so the test also waits
                    // until the settings button shows its label again and the engine no longer
                    // reports title checking. Only then are the asserts made.
                    window.WaitUntil(() => window.SettingsButton.Text == "설정" && !window.Engine.IsCheckingTitles);

                    // Only the job's own box was answered. An error box would add a second caption
                    // and fail this comparison.
                    Assert.Equal(new[] { "제목·캐릭터명 변경" }, window.Dialogs.ToArray());
                    List<Dictionary<string, object>> listings = _site.Listings();
                    Assert.Equal(3, listings.Count);
                    Assert.All(listings, listing =>
                    {
                        Assert.Equal(SavedTitle, listing["title"]);
                        Assert.Equal(SavedCharacter, listing["character"]);
                    });
                    // Each changed listing counts as one relist.
                    Assert.Equal(3, _site.Events("relist").Count);
                    // After the job, the account's settings button is usable again and the
                    // dashboard is showing.
                    Assert.True(window.SettingsButton.Enabled);
                    Assert.True(window.Dashboard.Visible);
                }
            });
        }

        [Fact]
        public void BodyPhotosAreReplacedFromTheSettingsDrawer()
        {
            _site.Reset(new { credentials = new Dictionary<string, string> { [SellerId] = SellerPassword } });
            UiThread.Run(() =>
            {
                // withPhoto saves a generated PNG as the account's image, and the body job is
                // expected to place it in each listing body as an img tag.
                using (var window = LoggedInWindow.Open(withPhoto: true))
                {
                    RecoveryProductSettingsDialog drawer = window.OpenSettingsDrawer();
                    window.Type(drawer, "_titleBox", SavedTitle);
                    window.Type(drawer, "_characterBox", SavedCharacter);
                    window.Type(drawer, "_productContentBox", "사진 아래 안내문");
                    window.ClickDrawerButton(drawer, "내용·사진 변경");

                    window.WaitForLog("내용·사진 변경 종료: 성공 3개");
                    // This test waits on the body-image flag, not the title-check flag, because
                    // the body job reports its own busy state.
                    window.WaitUntil(() => !window.Engine.IsReplacingBodyImages && window.SettingsButton.Text == "설정");

                    Assert.Equal(new[] { "내용·사진 변경" }, window.Dialogs.ToArray());
                    List<Dictionary<string, object>> listings = _site.Listings();
                    Assert.All(listings, listing =>
                    {
                        string body = (string)listing["body"];
                        Assert.Contains("<img", body);
                        Assert.Contains("사진 아래 안내문", body);
                        // The site's earlier body text must be gone, which shows the body was
                        // replaced and not added to.
                        Assert.DoesNotContain("빠른 거래 원합니다.", body);
                        // Only the body changes: the title and character stay the site's.
                        Assert.NotEqual(SavedTitle, listing["title"]);
                    });
                    // Each of the three listings counts as one relist.
                    Assert.Equal(3, _site.Events("relist").Count);
                    Assert.True(window.SettingsButton.Enabled);
                    Assert.True(window.Dashboard.Visible);
                }
            });
        }

        [Fact]
        public void AllProductDetailsAreReplacedFromTheSettingsDrawer()
        {
            _site.Reset(new { credentials = new Dictionary<string, string> { [SellerId] = SellerPassword } });
            UiThread.Run(() =>
            {
                using (var window = LoggedInWindow.Open(withPhoto: true))
                {
                    RecoveryProductSettingsDialog drawer = window.OpenSettingsDrawer();
                    window.Type(drawer, "_titleBox", SavedTitle);
                    window.Type(drawer, "_characterBox", SavedCharacter);
                    window.Type(drawer, "_productContentBox", "모두 변경 안내문");
                    // This button applies the title, character and body together, so all three
                    // checks below hold for each listing.
                    window.ClickDrawerButton(drawer, "모두 변경");

                    window.WaitForLog("모두 변경 종료: 성공 3개");
                    window.WaitUntil(() => !window.Engine.IsReplacingBodyImages && window.SettingsButton.Text == "설정");

                    Assert.Equal(new[] { "모두 변경" }, window.Dialogs.ToArray());
                    List<Dictionary<string, object>> listings = _site.Listings();
                    Assert.All(listings, listing =>
                    {
                        Assert.Equal(SavedTitle, listing["title"]);
                        Assert.Equal(SavedCharacter, listing["character"]);
                        Assert.Contains("<img", (string)listing["body"]);
                        Assert.Contains("모두 변경 안내문", (string)listing["body"]);
                    });
                    // All values go in at once, so each listing is relisted only once.
                    Assert.Equal(3, _site.Events("relist").Count);
                }
            });
        }

        [Fact]
        public void MissingListingIsRegisteredAgainFromItsSavedTemplate()
        {
            // The registered listing must get a different id from this one, which proves it is a
            // new registration and not the old listing restored.
            const string OnlyListingId = "2026072601000001";
            // The catalog lets server_code 1001 resolve to a named server. The listing's price and
            // body make up the template that the engine backs up.
            _site.Reset(new
            {
                credentials = new Dictionary<string, string> { [SellerId] = SellerPassword },
                catalog = OneServerCatalog(),
                listings = new object[]
                {
                    new { id = OnlyListingId, server_code = "1001", title = "카이시넬 기타 물품 팝니다", character = "판매캐릭A", price = "50000", body = "<p>원본 본문</p>" }
                }
            });
            // Near the end of an hour the engine spreads its remaining relists and starts a new
            // round on the hour. Waiting here keeps the rounds this test counts from being
            // reshaped.
            WaitOutTheHoursLastMinutes();
            UiThread.Run(() =>
            {
                // Two relists an hour leave a wait after the first round long enough (60 seconds or
                // more) for the engine to back up the listing's template, and one relist for the
                // run started by hand.
                using (var window = LoggedInWindow.Open(withPhoto: true, title: SavedTitle, character: SavedCharacter, hourlyTarget: 2))
                {
                    // The readiness log line means the listing's template for that server is ready
                    // to use.
                    window.Click("계정1 자동재등록 시작");
                    window.WaitForLog("상품 자동복구 준비 완료: 카이시넬");

                    // The listing is deleted on the site; the next round finds it missing.
                    SeedListings(new object[0]);
                    // The test waits until the immediate-run button is usable, then starts a round
                    // by hand instead of waiting for the scheduled one.
                    window.WaitUntil(() => window.ImmediateRunButton.Enabled);
                    window.ImmediateRunButton.PerformClick();
                    window.WaitForLog("자동 상품등록 완료: 카이시넬");
                    // The dashboard row counts the registration among the hour's relists.
                    window.WaitUntil(() => window.ServerRowCount("카이시넬") >= 2);

                    // Assert.Single also fails if the round left no listing or more than one.
                    Dictionary<string, object> registered = Assert.Single(_site.Listings());
                    Assert.NotEqual(OnlyListingId, registered["id"]);
                    Assert.Equal("카이시넬", registered["server_text"]);
                    // The saved template's sale terms come back under the account's title,
                    // character and photo.
                    Assert.Equal("50000", registered["price"]);
                    Assert.Equal(SavedTitle, registered["title"]);
                    Assert.Equal(SavedCharacter, registered["character"]);
                    Assert.Contains("<img", (string)registered["body"]);
                    // The completion page and then the listing page confirmed the new trade number.
                    Assert.Contains("상품등록 완료 화면 확인: 카이시넬 / 거래번호 " + registered["id"], window.LogText);
                    Assert.Contains("새 상품등록 확인: 아이온2 / 카이시넬", window.LogText);
                    // Recovery runs without opening any modal box.
                    Assert.Empty(window.Dialogs);
                }
            });
        }

        [Fact]
        public void SecondaryListingsArePreviewedThenDeleted()
        {
            // Servers 1001 and 1002 each hold two listings and 1003 holds one. So two listings
            // should go, and each server should keep one.
            _site.Reset(new
            {
                credentials = new Dictionary<string, string> { [SellerId] = SellerPassword },
                listings = new object[]
                {
                    new { id = "2026072601000001", server_code = "1001", title = "카이시넬 첫 글" },
                    new { id = "2026072601000002", server_code = "1001", title = "카이시넬 둘째 글" },
                    new { id = "2026072601000003", server_code = "1002", title = "네자칸 첫 글" },
                    new { id = "2026072601000004", server_code = "1002", title = "네자칸 둘째 글" },
                    new { id = "2026072601000005", server_code = "1003", title = "지켈 글" }
                }
            });
            UiThread.Run(() =>
            {
                using (var window = LoggedInWindow.Open(withPhoto: false, title: SavedTitle, character: SavedCharacter))
                {
                    RecoveryProductSettingsDialog drawer = window.OpenSettingsDrawer();
                    // The drawer's "2개 모드 추가 글 정리" button is not placed in this version, so
                    // the drawer is completed with that action as the button completes it.
                    typeof(RecoveryProductSettingsDialog)
                        .GetMethod("CompleteWithAction", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(drawer, new object[] { RecoverySettingsAction.CleanUpSecondaryListings });

                    // The test waits for both the log line and the second answered box, so the
                    // result box is recorded before the asserts run.
                    window.WaitForLog("2개 모드 추가 글 정리 완료");
                    window.WaitUntil(() => window.Dialogs.Count == 2);

                    // The preview names both servers with a second listing before anything goes.
                    Assert.Equal(new[] { "추가 글 정리 확인", "추가 글 정리" }, window.Dialogs.ToArray());
                    // Messages[0] is the confirmation box's text, and the dialog answerer clicked
                    // "예" on it to let the deletion go ahead.
                    Assert.Contains("서버당 두 번째 글 2개를 삭제합니다.", window.Messages[0]);
                    // Server 1003 has only one listing, so it is not named.
                    Assert.Contains("대상 서버: 네자칸, 카이시넬", window.Messages[0]);
                    Assert.Contains("서버별 추가 글 2개를 정리했습니다.", window.Messages[1]);
                    Assert.Contains("2개 모드 추가 글 정리 완료: 삭제 2개 / 실패 0개", window.LogText);
                    List<Dictionary<string, object>> remaining = _site.Listings();
                    // The codes are sorted before comparing, so the site's listing order does not
                    // matter. The result shows one listing left per server.
                    Assert.Equal(new[] { "1001", "1002", "1003" }, remaining.Select(listing => (string)listing["server_code"]).OrderBy(code => code));
                    Assert.Equal(2, _site.Events("delete").Count);
                    // Server 1003's only listing survives.
                    Assert.Contains(remaining, listing => (string)listing["id"] == "2026072601000005");
                }
            });
        }

        /// <summary>
        /// A single game with a single server. The server's C is 1001, the server_code the seeded
        /// listing uses, and its GC equals the game entry's C.
        /// </summary>
        private static object OneServerCatalog()
        {
            return new
            {
                gamelist = new[] { new { C = "5799", N = "아이온2" } },
                serverlist = new object[] { new { GC = "5799", C = "1001", N = "카이시넬", BG = "1", M = "", CH = new object[0] } }
            };
        }

        /// <summary>Replaces the site's listings without resetting anything else.</summary>
        private static void SeedListings(object[] listings)
        {
            // Posts directly to the site's seed path. Setting Proxy to null keeps any system proxy
            // out of the request.
            var request = (HttpWebRequest)WebRequest.Create(MarketplaceStandInFixture.Origin + "/__test/seed");
            request.Method = "POST";
            request.Proxy = null;
            request.ContentType = "application/json";
            // Serializing an anonymous object with one listings property gives a JSON object with
            // a listings array. An empty array leaves the site with no listings.
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { listings }));
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            // GetResponse throws a WebException on an error status, which fails the test. The
            // response is only disposed.
            using (request.GetResponse())
            {
            }
        }

        /// <summary>
        /// The main window as the login dialog hands it over, with one regular account whose
        /// marketplace login is saved and whose browser the window's own login button opened.
        /// Every modal box the jobs open is noted by caption and answered "예" (else "확인").
        /// </summary>
        private sealed class LoggedInWindow : IDisposable
        {
            private readonly MainWindowDriver _window;
            /// <summary>
            /// This is a Windows Forms timer, so it ticks on the UI thread whenever messages are
            /// pumped. That includes the message loop a modal box runs, so it can click buttons
            /// while that box blocks.
            /// </summary>
            private readonly Timer _dialogAnswerer = new Timer { Interval = 50 };
            /// <summary>
            /// The port is kept so Dispose can end this account's Chromium.
            /// </summary>
            private readonly int _debugPort;

            private LoggedInWindow(MainForm form, int debugPort)
            {
                _window = new MainWindowDriver(form);
                _debugPort = debugPort;
                _dialogAnswerer.Tick += delegate { AnswerOpenDialogs(); };
                _dialogAnswerer.Start();
            }

            /// <summary>Captions of the boxes answered, in order.</summary>
            internal List<string> Dialogs { get; } = new List<string>();

            /// <summary>Texts of the message boxes answered, in order.</summary>
            internal List<string> Messages { get; } = new List<string>();

            /// <summary>
            /// Index 0 is used throughout because Open lists exactly one regular account.
            /// </summary>
            internal RelistEngine Engine => _window.Engine(0);

            internal Button SettingsButton => _window.Dashboard(0).TitleButton;

            internal Button ImmediateRunButton => _window.Dashboard(0).ImmediateRunButton;

            internal Control Dashboard => _window.Dashboard(0).Root;

            internal string LogText => _window.AccountLog(0);

            /// <summary>The hour's relist count in the dashboard's row for a server, or -1.</summary>
            internal int ServerRowCount(string server)
            {
                ListView list = _window.Dashboard(0).ServerList;
                ListViewItem row = list.Items.Cast<ListViewItem>().FirstOrDefault(item => item.Text == server);
                int count;
                // The fourth column holds text such as "2 / 2", and the number before the slash is
                // returned, here 2. A missing row or unreadable text gives -1, so a wait for a
                // count of at least 2 keeps waiting.
                return row != null && int.TryParse(row.SubItems[3].Text.Split('/')[0].Trim(), out count) ? count : -1;
            }

            internal static LoggedInWindow Open(bool withPhoto, string title = "", string character = "", int hourlyTarget = 0)
            {
                // Every store is written before the main window is created. An empty title or
                // character, or an hourlyTarget of 0, leaves that store unwritten.
                TestStorage.InitializeNewUser();
                BuyerRegularAccountCountStore.SaveCount(1);
                AccountConfig config = AccountConfig.CreateDefaults(1)[0];
                AccountCredentialStore.Save(config.CredentialIndex, SellerId, SellerPassword);
                if (withPhoto) AccountImageStore.SaveImage(0, CreatePhoto());
                if (title.Length > 0) AccountTitleStore.SaveTitle(0, title);
                if (character.Length > 0) AccountCharacterStore.Save(0, character);
                if (hourlyTarget > 0) AccountHourlyTargetStore.SaveTarget(0, hourlyTarget);
                // Ends any Chromium still tracked on this account's debug port from an earlier
                // test before the window's login button opens a new one.
                ChromeLauncher.TerminateTrackedProcesses(config.DebugPort);

                var window = new LoggedInWindow(OpenMainWindow("buyer", "테스트 구매자", 1), config.DebugPort);
                try
                {
                    window.Click("선택 계정 로그인");
                    // The test waits for the engine to be ready and for the login button to be
                    // enabled again, so later clicks do not land on a half-finished login.
                    window.WaitUntil(() => window.Engine.IsReadyForAutoRelist && window.FindButton("선택 계정 로그인").Enabled);
                    Pump();
                    return window;
                }
                catch
                {
                    // If the login wait times out, the window is closed, the timer stopped and
                    // Chromium ended before the exception goes on.
                    window.Dispose();
                    throw;
                }
            }

            internal RecoveryProductSettingsDialog OpenSettingsDrawer()
            {
                Click("계정1 설정");
                // The drawer is found inside the main form's control tree, and Single fails if
                // there is none or more than one.
                RecoveryProductSettingsDialog drawer = Descendants(_window.Form).OfType<RecoveryProductSettingsDialog>().Single();
                Assert.True(drawer.Visible);
                return drawer;
            }

            internal void Type(RecoveryProductSettingsDialog drawer, string field, string text)
            {
                ((TextBox)PrivateField(drawer, field)).Text = text;
            }

            internal void ClickDrawerButton(RecoveryProductSettingsDialog drawer, string text)
            {
                // Single fails if the drawer has no button with this text or has duplicates. A
                // disabled button fails with its text in the message.
                Button button = Descendants(drawer).OfType<Button>().Single(candidate => candidate.Text == text);
                Assert.True(button.Enabled, text + " is disabled");
                button.PerformClick();
                Pump();
            }

            internal void Click(string text)
            {
                FindButton(text).PerformClick();
                Pump();
            }

            internal Button FindButton(string text)
            {
                // Only visible buttons count, and First throws if no visible button has this text.
                return Descendants(_window.Form).OfType<Button>().First(button => button.Text == text && button.Visible);
            }

            internal void WaitForLog(string text)
            {
                // A substring match on the account's log, so a line anywhere in the log satisfies
                // it.
                WaitUntil(() => LogText.Contains(text));
            }

            internal void WaitUntil(Func<bool> condition)
            {
                // On timeout, the message carries the answered captions and the whole log, so a
                // stuck job shows where it stopped.
                if (!PumpUntil(condition, TimeSpan.FromSeconds(150)))
                {
                    throw new TimeoutException("Timed out. Dialogs: " + string.Join(", ", Dialogs) + Environment.NewLine + LogText);
                }
            }

            private void AnswerOpenDialogs()
            {
                // The open forms are copied first, because clicking an answer closes a form and
                // changes Application.OpenForms while it is being looped over.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Skips the main window, hidden forms and non-modal forms, so only blocking
                    // boxes are answered.
                    if (open == _window.Form || !open.Visible || !open.Modal) continue;
                    Button[] buttons = Descendants(open).OfType<Button>().ToArray();
                    // "Yes" is preferred over "OK", so a confirmation box lets the job go ahead. A
                    // box with neither button is left open and is not recorded.
                    Button answer = buttons.FirstOrDefault(button => IsLabel(button, "Yes", "예"))
                        ?? buttons.FirstOrDefault(button => IsLabel(button, "OK", "확인"));
                    if (answer == null) continue;
                    Dialogs.Add(open.Text);
                    // The text is read from the private field msgbox_text if the box's type has
                    // one. Otherwise an empty string keeps Messages in step with Dialogs.
                    FieldInfo message = open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Messages.Add(message != null ? (string)message.GetValue(open) : "");
                    answer.PerformClick();
                }
            }

            private static bool IsLabel(Button button, params string[] labels)
            {
                // Removes the mnemonic ampersand, so "&Yes" matches "Yes". The comparison ignores
                // case, and a null label counts as empty.
                string text = (button.Text ?? "").Replace("&", "").Trim();
                return labels.Any(label => string.Equals(text, label, StringComparison.OrdinalIgnoreCase));
            }

            private static string CreatePhoto()
            {
                // A new file name on every call keeps photos from different tests apart under the
                // test home.
                string path = Path.Combine(TestStorage.Home, "photo-" + Guid.NewGuid().ToString("N") + ".png");
                using (var bitmap = new Bitmap(40, 30))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                    bitmap.Save(path, ImageFormat.Png);
                }
                return path;
            }

            public void Dispose()
            {
                // The window closes first while the timer is still running, so boxes opened during
                // shutdown are answered. Then the timer stops and Chromium on the saved port is
                // ended.
                CloseMainWindow(_window.Form, TimeSpan.FromSeconds(30));
                _dialogAnswerer.Stop();
                _dialogAnswerer.Dispose();
                ChromeLauncher.TerminateTrackedProcesses(_debugPort);
            }
        }
    }
}
