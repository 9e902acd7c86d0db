/*
 * Integration tests run the program's cloud-settings, runtime-log, notification, marketplace-login
 * and payment clients, the main window and the purchase dialog against a local Python HTTPS
 * service. xunit starts that service once for the class through the ProductServiceStandIn fixture.
 * Each test builds its own session with a random user id, and most also start a fresh storage root
 * through TestStorage, so tests sharing the one service process do not collide. Server state is
 * checked through the fixture's ListDocumentsAsync or a second client call. The UI tests pump
 * Windows Forms messages with PumpUntil rather than awaiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// The main window's jobs behind the product login, run through the program's own clients
    /// and coordinators against stubs/product-service. Needs the machine setting of
    /// stubs/setup-machine.sh (host names and trusted certificate), which .ci/run makes.
    /// </summary>
    public class ServiceStandInTests : IClassFixture<ProductServiceStandIn>
    {
        /// <summary>
        /// Billing data posted to the service's test catalogue call: a 7-day plan at 15,000 and a
        /// 30-day plan at 50,000 for one account, plus 5,000 for each extra account, and a 5,000
        /// discount under code SAVE5000 on 30d only. Traced for 30d with 2 accounts: 50,000 + 5,000
        /// = 55,000 before discount and 50,000 after, as the promotion test asserts.
        /// </summary>
        private const string Catalog = @"{
            ""catalog"": {
                ""enabled"": true, ""discount_available"": true, ""discount_plan_code"": ""30d"",
                ""discount_amount"": 5000, ""trial_coupon_available"": false,
                ""additional_account_price_increment"": 5000,
                ""plans"": [
                    { ""code"": ""7d"", ""name"": ""7일 이용권"", ""days"": 7, ""prices"": [ { ""maximum_accounts"": 1, ""amount"": 15000 } ] },
                    { ""code"": ""30d"", ""name"": ""30일 이용권"", ""days"": 30, ""prices"": [ { ""maximum_accounts"": 1, ""amount"": 50000 } ] }
                ]
            },
            ""discount_code"": ""SAVE5000"",
            ""bank_code_name"": ""테스트은행"", ""bank_account_no"": ""12345678901"", ""account_holder"": ""테스트""
        }";

        /// <summary>
        /// The one fixture instance that xunit hands to every test in this class, so all tests talk
        /// to the same running service.
        /// </summary>
        private readonly ProductServiceStandIn _service;

        public ServiceStandInTests(ProductServiceStandIn service)
        {
            _service = service;
        }

        [Fact]
        public async Task SettingsAndAccountPhotoMoveFromOneStorageToAnother()
        {
            // Both coordinators below use this one session, so the second storage root reaches the
            // same cloud data as the first.
            ProductAuthSession session = NewSession();
            var log = new List<string>();
            // Over one 512 KiB chunk, so the photo travels as two chunk documents.
            byte[] photo = new byte[600000];
            // A fixed seed keeps the bytes repeatable; the read-back at the end compares every
            // byte.
            new Random(7).NextBytes(photo);

            // First local root: the side that holds the settings file and photo and uploads them.
            TestStorage.InitializeNewUser();
            string settings = ProductAccountStorageScope.Combine("AccountSettings");
            Directory.CreateDirectory(settings);
            File.WriteAllText(Path.Combine(settings, "product-title-account-1.txt"), "클라우드 제목", new UTF8Encoding(false));
            // The source has a random name, but the store is given "photo.png" as the file name,
            // which the end of the test checks.
            string source = Path.Combine(TestStorage.Home, Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(source, photo);
            AccountImageStore.SaveImage(0, source, "photo.png");
            using (var coordinator = new ProductCloudSettingsCoordinator(session, log.Add))
            {
                // The first flush uploads. The collected log lines become the failure message, so
                // a false result shows what the coordinator reported.
                Assert.True(await coordinator.FlushPendingAsync(), string.Join("\n", log));
            }

            // A second new local user has an empty root, so whatever appears there after this
            // flush came down from the cloud.
            TestStorage.InitializeNewUser();
            using (var coordinator = new ProductCloudSettingsCoordinator(session, log.Add))
            {
                Assert.True(await coordinator.FlushPendingAsync(), string.Join("\n", log));
            }
            // The last log line must be the message for a completed download of settings and
            // photo.
            Assert.Equal("로그인 계정의 설정과 등록 사진을 불러왔습니다.", log.Last());
            Assert.Equal("클라우드 제목", File.ReadAllText(ProductAccountStorageScope.Combine("AccountSettings", "product-title-account-1.txt")));
            Assert.Equal("photo.png", Path.GetFileName(AccountImageStore.GetImagePath(0)));
            Assert.Equal(photo, File.ReadAllBytes(AccountImageStore.GetImagePath(0)));
        }

        [Fact]
        public async Task RuntimeLogRecordIsUploaded()
        {
            TestStorage.InitializeNewUser();
            ProductAuthSession session = NewSession();
            var record = new ProductRuntimeLogRecord
            {
                TimestampUtc = DateTime.UtcNow,
                AccountIndex = 0,
                Message = "[계정 1] 10회차 완료: 45개 처리",
                Important = true
            };
            var client = new FirebaseProductRuntimeLogClient();
            // The same record goes in as both the recent and the important entry, with no hourly
            // summaries.
            await client.UploadAsync(session, new[] { record }, new[] { record }, new ProductRuntimeHourlySummary[0], CancellationToken.None);

            // The listing is read with a separate session given the admin role. The OwnerUid
            // filter inside Assert.Single picks the uploader's one document out of whatever other
            // tests left on the shared service.
            ProductAuthSession administrator = NewSession();
            administrator.License.Role = "admin";
            ProductRuntimeLogDocument uploaded = Assert.Single(
                await client.ListAllAsync(administrator, CancellationToken.None), log => log.OwnerUid == session.UserId);
            Assert.Equal(record.Message, Assert.Single(uploaded.Recent).Message);
            Assert.Equal(record.Message, Assert.Single(uploaded.Important).Message);
        }

        [Fact]
        public async Task DashboardNotificationIsRecordedAndFlushed()
        {
            TestStorage.InitializeNewUser();
            ProductAuthSession session = NewSession();
            var log = new List<string>();
            // The callbacks do nothing on refresh and keep only the message text, so the empty-log
            // check below means nothing was reported during record, completion or flush.
            using (var coordinator = new ProductCloudNotificationCoordinator(
                session, new FirebaseProductAuthClient(), refreshed => { }, (message, account) => log.Add(message)))
            {
                coordinator.Record(
                    "[계정 1] 신규 거래번호 감지 / 구매신청 알림 / 거래 2026080600000001",
                    0,
                    new ProductCloudNotificationMetadata { TradeId = "2026080600000001", ChatChannelNo = "778899", ChatType = "sell" });
                // The completion names the same trade id as the alert recorded just before, which
                // is how it reaches that alert's document.
                coordinator.RecordTradeCompletion(0, "2026080600000001");
                // Sends what Record and RecordTradeCompletion queued before the coordinator is
                // disposed.
                await coordinator.FlushAsync();
            }
            Assert.Empty(log);

            // The completion wrote only its status fields into the alert's document.
            Dictionary<string, object> stored = Assert.Single(
                await _service.ListDocumentsAsync("app_cloud_notifications", session),
                fields => FirestoreString(fields, "ownerUid") == session.UserId);
            // The stored text begins after the "[계정 1] " tag, so the account tag is not kept in
            // the message field.
            Assert.StartsWith("신규 거래번호 감지", FirestoreString(stored, "message"));
            Assert.Equal("778899", FirestoreString(stored, "chatChannelNo"));
            Assert.Equal("completed", FirestoreString(stored, "status"));
        }

        [Fact]
        public async Task MarketplaceLoginSavedOnTheServerIsFoundBySavedCredentialLogin()
        {
            TestStorage.InitializeNewUser();
            ProductAuthSession session = NewSession();
            var client = new FirebaseProductMarketplaceCredentialClient();
            // The id is passed with spaces around it; the check below expects it trimmed, while
            // the password is kept as typed.
            await client.SaveAsync(session, 0, " seller-one ", "first password");
            // Saving the second account must keep the first one on the server, since the logins
            // held in memory are replaced with the server's whole document.
            await client.SaveAsync(session, 1, "seller-two", "second password");

            // These reads go to the local AccountCredentialStore, so they see what each save put
            // there after the server replied. GetRegularCredentialIndex turns account 0 and 1 into
            // the store's index.
            AccountCredential first = AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(0));
            AccountCredential second = AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(1));
            Assert.Equal("seller-one", first.UserId);
            Assert.Equal("first password", first.Password);
            Assert.Equal("seller-two", second.UserId);
            Assert.Equal("second password", second.Password);
        }

        [Fact]
        public void MarketplaceLoginSavedThroughTheWindowComesBackInTheNextWindow()
        {
            UiThread.Run(() =>
            {
                TestStorage.InitializeNewUser();
                MainWindowDriver window = MainWindowDriver.Open("buyer", 1, 1);
                // The timer starts before the click, so its ticks can run while the credential
                // dialog is open and fill it in as a user would.
                using (var filler = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // The credential button's dialog is filled in and saved as the user does.
                    filler.Tick += delegate
                    {
                        AccountCredentialDialog dialog = Application.OpenForms.OfType<AccountCredentialDialog>().FirstOrDefault(open => open.Visible);
                        if (dialog == null) return;
                        // Stopped before filling so that a later tick cannot fill or submit a
                        // second time.
                        filler.Stop();
                        // Relies on control order: the first text box takes the user id, the
                        // second the password.
                        TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                        boxes[0].Text = "seller-kept";
                        boxes[1].Text = "kept password";
                        ((Button)dialog.AcceptButton).PerformClick();
                    };
                    filler.Start();
                    window.Click(window.Dashboard(0).CredentialButton);
                }
                // Waits for the button to switch to its logged-in text, within PumpUntil's limit.
                PumpUntil(() => window.Dashboard(0).CredentialButton.Text == "로그인 설정됨");
                window.Close();
                // A new start holds no login in memory.
                AccountCredentialStore.Delete(AccountConfig.GetRegularCredentialIndex(0));

                // The local copy was deleted, so the second window can only show the login if it
                // loads it back.
                window = MainWindowDriver.Open("buyer", 1, 1);
                PumpUntil(() => window.Dashboard(0).CredentialButton.Text == "로그인 설정됨");
                // The header carries the account number and the saved user id.
                Assert.Equal("계정1  seller-kept", window.Dashboard(0).HeaderTitle.Text);
                window.Close();
            });
        }

        [Fact]
        public void PurchaseDialogOrderStaysPendingUntilThePaymentIsConfirmed()
        {
            UiThread.Run(() =>
            {
                TestStorage.InitializeNewUser();
                ProductAuthSession session = NewSession();
                // This test pumps the dialog's messages itself and never awaits, since the dialog's
                // continuations run on this thread.
                Run(_service.LoadCatalogAsync(Catalog));
                using (ProductPurchaseDialog dialog = ProductPurchaseDialog.CreateRenewal(session))
                {
                    dialog.Show();
                    // The control tree is collected once, so later lookups in this array find only
                    // controls that exist when the dialog is shown; the order and status labels
                    // must therefore already be there and only change their text.
                    Control[] controls = Descendants(dialog).ToArray();
                    Button order = controls.OfType<Button>().Single(button => button.Text == "이용권 연장 주문 만들기");
                    Button check = controls.OfType<Button>().Single(button => button.Text == "입금 확인");
                    // The order button must be enabled before the billing name is typed and the
                    // order placed.
                    PumpUntil(() => order.Enabled);
                    // The billing-name box sits on the row of its "입금자명" label.
                    Label billingLabel = controls.OfType<Label>().Single(label => label.Text == "입금자명");
                    // The box is matched by sharing the label's parent and top edge.
                    controls.OfType<TextBox>().Single(box => box.Parent == billingLabel.Parent && box.Top == billingLabel.Top).Text = "홍길동";
                    order.PerformClick();
                    Label orderLabel = null;
                    // The lambda assigns the label as it finds it, and also waits for the check
                    // button to become enabled.
                    PumpUntil(() => (orderLabel = controls.OfType<Label>()
                        .FirstOrDefault(label => label.Text.Contains("주문번호: ORD-"))) != null && check.Enabled);
                    // The renewal starts at the licence's 3 accounts on the first plan: 15,000 + 2 × 5,000.
                    Assert.Contains("입금 금액: 25,000원", orderLabel.Text);
                    Assert.Contains("입금자명: 홍길동", orderLabel.Text);
                    // Takes the text after "주문번호: " up to the first carriage return; for "…주문번호:
                    // ORD-12\r\n입금 금액…" this gives "ORD-12".
                    string orderId = orderLabel.Text.Split(new[] { "주문번호: " }, StringSplitOptions.None)[1].Split('\r')[0];

                    // Checking before any deposit must show the not-yet-confirmed status, and the
                    // dialog stays open.
                    check.PerformClick();
                    PumpUntil(() => controls.OfType<Label>().Any(label => label.Text == "아직 입금 확인 전입니다. 잠시 후 다시 자동 확인합니다."));

                    // Only after the service marks the order paid does a second check close the
                    // dialog with OK.
                    Run(_service.MarkPaidAsync(orderId));
                    check.PerformClick();
                    PumpUntil(() => dialog.DialogResult == DialogResult.OK);
                }
            });
        }

        [Fact]
        public async Task PromotionQuoteDiscountsTheThirtyDayPlanOnly()
        {
            await _service.LoadCatalogAsync(Catalog);
            ProductAuthSession session = NewSession();
            // The payment API takes only the user id, email and id token from the session.
            var identity = new ProductPurchaseIdentity { UserId = session.UserId, Email = session.Email, IdToken = session.IdToken };

            ProductPromotionPreview preview = await ProductPaymentApi.GetPromotionPreviewAsync(
                identity, "30d", 2, " save5000 ", CancellationToken.None);
            Assert.Equal("discount", preview.Kind);
            Assert.Equal("SAVE5000", preview.Code);
            Assert.Equal(55000, preview.BaseAmount);
            Assert.Equal(50000, preview.Amount);
            Assert.Equal(5000, preview.DiscountAmount);

            ProductAuthException refused = await Assert.ThrowsAsync<ProductAuthException>(() =>
                ProductPaymentApi.GetPromotionPreviewAsync(identity, "7d", 2, "SAVE5000", CancellationToken.None));
            Assert.Equal("할인코드는 할인 대상 이용권에만 사용할 수 있습니다.", refused.Message);
        }

        /// <summary>
        /// Every id, address and token carries a new GUID, so users from different tests never
        /// clash on the shared service. MaximumAccounts of 3 is what the renewal price in the
        /// purchase dialog test is built on.
        /// </summary>
        private static ProductAuthSession NewSession()
        {
            string id = Guid.NewGuid().ToString("N");
            return new ProductAuthSession
            {
                UserId = "stand-in-user-" + id,
                Email = "buyer-" + id + "@example.com",
                IdToken = "test-id-token-" + id,
                RefreshToken = "test-refresh-token-" + id,
                TokenExpiresUtc = DateTime.UtcNow.AddHours(1),
                LastValidatedUtc = DateTime.UtcNow,
                License = new ProductLicenseInfo
                {
                    DisplayName = "테스트 구매자",
                    Role = "buyer",
                    Plan = "30d",
                    Status = "active",
                    ExpiresAtUtc = DateTime.UtcNow.AddDays(30),
                    MaximumDevices = 1,
                    MaximumAccounts = 3
                }
            };
        }

        /// <summary>
        /// Pumps messages instead of blocking on the task, because continuations that need this
        /// thread would otherwise never run. GetResult rethrows the task's own exception rather
        /// than an AggregateException.
        /// </summary>
        private static void Run(Task task)
        {
            PumpUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        private static void PumpUntil(Func<bool> condition)
        {
            // At most 1500 passes with a 10 ms sleep each, so roughly 15 seconds plus the time
            // spent handling events.
            for (int pass = 0; pass < 1500 && !condition(); pass++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checked once more after the loop, so running out of passes fails the test.
            Assert.True(condition());
        }

        /// <summary>
        /// Depth-first walk that yields each control before its children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// Firestore's REST form wraps each field by type, for example {"message": {"stringValue":
        /// "…"}}. Returns null when the field is missing or is not a string value.
        /// </summary>
        private static string FirestoreString(Dictionary<string, object> fields, string name)
        {
            object value;
            return fields.TryGetValue(name, out value) && value is Dictionary<string, object> typed && typed.TryGetValue("stringValue", out value)
                ? (string)value
                : null;
        }
    }

    /// <summary>
    /// Starts stubs/product-service/server.py on 127.0.0.2:443 for the tests and stops it after.
    /// </summary>
    public sealed class ProductServiceStandIn : IDisposable
    {
        private const string CertificateDirectory = "/var/lib/itemmania-stubs";
        /// <summary>
        /// Raises the serializer's default limit of 2,097,152 characters so that large document
        /// listings still parse.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        private readonly Process _process;
        /// <summary>
        /// Holds the service's stderr lines. They arrive on another thread, so every access is
        /// locked.
        /// </summary>
        private readonly StringBuilder _errors = new StringBuilder();

        public ProductServiceStandIn()
        {
            if (!File.Exists(Path.Combine(CertificateDirectory, "server.crt")))
            {
                throw new InvalidOperationException("Run stubs/setup-machine.sh as root first: no stand-in certificate in " + CertificateDirectory);
            }
            // SourcePath is this file in the tests folder; going up two directories reaches the
            // checkout root, where the script path under stubs is built.
            string script = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(SourcePath())), "stubs", "product-service", "server.py");
            // Standard output is redirected so the ready line can be read; standard error is read
            // asynchronously into _errors.
            _process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "python3",
                    Arguments = "\"" + script + "\" --quiet" +
                        " --bind 127.0.0.2 --port 443" +
                        " --cert " + CertificateDirectory + "/server.crt --key " + CertificateDirectory + "/server.key",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            _process.ErrorDataReceived += (sender, e) => { lock (_errors) _errors.AppendLine(e.Data); };
            _process.Start();
            _process.BeginErrorReadLine();
            // The first stdout line must start with "ready" within 20 seconds. A null line means
            // the stream closed before that.
            Task<string> ready = _process.StandardOutput.ReadLineAsync();
            if (!ready.Wait(TimeSpan.FromSeconds(20)) || ready.Result == null || !ready.Result.StartsWith("ready", StringComparison.Ordinal))
            {
                // Stops the process before throwing, so a failed start leaves no service running;
                // the message carries the stderr gathered so far.
                Dispose();
                lock (_errors) throw new InvalidOperationException("The product-service stand-in did not start: " + _errors);
            }
        }

        /// <summary>This file's own path when built, which finds the checkout's stubs folder.</summary>
        private static string SourcePath([CallerFilePath] string path = "")
        {
            // CallerFilePath fills the default with this source file's path at compile time.
            return path;
        }

        /// <summary>Test-only call: the catalogue, discount code and bank details billing serves.</summary>
        internal Task LoadCatalogAsync(string json)
        {
            return SendAsync("https://functions.example/__test/catalog", "POST", json, null);
        }

        /// <summary>Test-only call: the deposit for an order arrived.</summary>
        internal Task MarkPaidAsync(string orderId)
        {
            return SendAsync("https://functions.example/__test/mark-paid", "POST",
                Serializer.Serialize(new Dictionary<string, object> { ["order_id"] = orderId }), null);
        }

        /// <summary>The fields of every document in a top-level collection of the program's project.</summary>
        internal async Task<List<Dictionary<string, object>>> ListDocumentsAsync(string collection, ProductAuthSession session)
        {
            // Lists one page of up to 1000 documents of the collection, authorised with the
            // session's id token; the project id is escaped into the path.
            string body = await SendAsync(
                "https://firestore.googleapis.com/v1/projects/" + Uri.EscapeDataString(ProductAuthSettings.FirebaseProjectId) +
                "/databases/(default)/documents/" + collection + "?pageSize=1000",
                "GET", null, session.IdToken);
            var root = Serializer.Deserialize<Dictionary<string, object>>(body);
            object documents;
            // An empty collection's reply has no "documents" key, which gives an empty list.
            // Otherwise each document is reduced to its "fields" map.
            return root.TryGetValue("documents", out documents)
                ? ((System.Collections.IEnumerable)documents).Cast<Dictionary<string, object>>()
                    .Select(document => (Dictionary<string, object>)document["fields"]).ToList()
                : new List<Dictionary<string, object>>();
        }

        private static async Task<string> SendAsync(string url, string method, string body, string idToken)
        {
            // The bearer header is sent only when an id token is given; the test-only billing
            // calls pass none.
            var headers = idToken == null ? null : new Dictionary<string, string> { ["Authorization"] = "Bearer " + idToken };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                url, method, body == null ? null : "application/json; charset=utf-8", body, headers, CancellationToken.None);
            // Any status other than 200 fails the test, with method, URL, status and body in the
            // message.
            Assert.True(response.StatusCode == 200, method + " " + url + " -> " + response.StatusCode + " " + response.Body);
            return response.Body;
        }

        public void Dispose()
        {
            try
            {
                // HasExited, Kill and WaitForExit throw InvalidOperationException when no process
                // is associated; that case is ignored so Dispose still releases the handle below.
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
                _process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
        }
    }
}
