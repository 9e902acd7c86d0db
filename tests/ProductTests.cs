/*
 * Checks the product layer around the main program: the login dialog with no server configured,
 * licence and release documents in Firestore REST shape, request validation, update package checks
 * and announcements, device identity, feature access, the administrator account count file, the
 * cloud alert queue, and marketplace login saving. Most tests call static self-test hooks or
 * policies directly and expect no service to answer. The login dialog test runs on the UI thread
 * and reaches the private LoginAsync by reflection through RunLogin. Descendants walks a control
 * tree so controls can be found by their text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class ProductTests
    {
        /// <summary>
        /// This is the normalized download address expected from the release round trip. The
        /// installer test also uses it as the accepted host.
        /// </summary>
        private const string PublishedPackageUrl = "https://release-host.example/downloads/itemmania-auto-relist-v1.41.exe";

        [Fact]
        public void LoginDialogRefusesToSignInWhileTheServerIsUnconfigured()
        {
            UiThread.Run(() =>
            {
                string unused = TestStorage.Home;
                // Precondition: no login server is configured in test storage.
                Assert.False(ProductAuthSettings.IsConfigured);
                using (var dialog = new ProductLoginDialog(new FirebaseProductAuthClient()))
                {
                    dialog.Show();
                    // Five DoEvents passes let the dialog's load and show handlers set the status
                    // text and the button states.
                    for (int pass = 0; pass < 5; pass++) Application.DoEvents();
                    Control[] controls = Descendants(dialog).ToArray();
                    Label status = controls.OfType<Label>().Single(label => label.Text == "로그인 서버 설정이 아직 완료되지 않았습니다.");
                    Assert.False(controls.OfType<Button>().Single(button => button.Text == "로그인").Enabled);
                    Assert.False(controls.OfType<Button>().Single(button => button.Text == "이용권 구매").Enabled);

                    // The button is disabled, so the sign-in it would start is run directly.
                    RunLogin(dialog);
                    // Empty fields are refused before the server configuration is checked.
                    Assert.Equal("이메일과 비밀번호를 모두 입력해 주세요.", status.Text);

                    // The password box is the only one with UseSystemPasswordChar. The other text
                    // box is the email.
                    TextBox password = controls.OfType<TextBox>().Single(box => box.UseSystemPasswordChar);
                    controls.OfType<TextBox>().Single(box => !box.UseSystemPasswordChar).Text = "buyer@example.com";
                    password.Text = "temporary-password";
                    RunLogin(dialog);
                    // With both fields filled, the unconfigured server is reported.
                    Assert.Equal("프로그램 로그인 서버가 아직 연결되지 않았습니다.", status.Text);
                    // The failed attempt gives no session and clears the typed password.
                    Assert.Null(dialog.Session);
                    Assert.Equal("", password.Text);
                }
            });
        }

        [Fact]
        public void BuyerLicenceDocumentsAreBuiltAndParsedBack()
        {
            // The email is given with surrounding spaces to show it is trimmed when the document
            // is built.
            string created = FirebaseProductAuthClient.BuildBuyerLicenseDocumentForSelfTest(new ProductBuyerAccountRequest
            {
                Email = " buyer@example.com ",
                Password = "temporary-password",
                DisplayName = "테스트 구매자",
                Plan = "7일 이용권",
                MaximumDevices = 2,
                MaximumAccounts = 5
            });
            ProductLicenseInfo licence = FirebaseProductAuthClient.ParseLicenseForSelfTest(created);
            Assert.Equal("buyer", licence.Role);
            Assert.Equal("active", licence.Status);
            Assert.Equal("buyer@example.com", licence.Email);
            Assert.Equal(2, licence.MaximumDevices);
            Assert.Equal(5, licence.MaximumAccounts);
            // A newly created buyer licence requires a password change. It also starts with no
            // devices registered.
            Assert.True(licence.PasswordChangeRequired);
            Assert.Empty(licence.DeviceIds);
            // The 7-day plan sets expiry about 7 days from now. The 0.01-day range allows for time
            // between building and checking.
            Assert.InRange((licence.ExpiresAtUtc - DateTime.UtcNow).TotalDays, 6.99, 7.01);

            // An edited document parses back with its new status, plan and exact expiry.
            ProductLicenseInfo updated = FirebaseProductAuthClient.ParseLicenseForSelfTest(
                FirebaseProductAuthClient.BuildBuyerLicenseUpdateDocumentForSelfTest(new ProductBuyerLicenseUpdateRequest
                {
                    UserId = "buyer-1",
                    Email = "buyer@example.com",
                    Plan = "특별 이용권",
                    Status = "suspended",
                    ExpiresAtUtc = new DateTime(2031, 7, 30, 12, 0, 0, DateTimeKind.Utc),
                    MaximumDevices = 4,
                    MaximumAccounts = 1
                }));
            Assert.Equal("suspended", updated.Status);
            Assert.Equal("특별 이용권", updated.Plan);
            Assert.Equal(new DateTime(2031, 7, 30, 12, 0, 0, DateTimeKind.Utc), updated.ExpiresAtUtc);

            // The buyer list leaves administrator licences out and takes the UID from the name.
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> buyer = serializer.Deserialize<Dictionary<string, object>>(created);
            // Each document's name path ends in the user id. The list parser takes the UID from
            // there.
            buyer["name"] = "projects/p/databases/(default)/documents/app_licenses/buyer-1";
            Dictionary<string, object> administrator = serializer.Deserialize<Dictionary<string, object>>(
                "{\"fields\":{\"status\":{\"stringValue\":\"active\"},\"role\":{\"stringValue\":\"admin\"},\"expiresAt\":{\"timestampValue\":\"2030-12-31T23:59:59Z\"}}}");
            administrator["name"] = "projects/p/databases/(default)/documents/app_licenses/admin-1";
            List<ProductBuyerLicenseRecord> buyers = FirebaseProductAuthClient.ParseBuyerLicenseListForSelfTest(
                serializer.Serialize(new Dictionary<string, object> { ["documents"] = new object[] { administrator, buyer } }));
            // The administrator document is skipped, leaving exactly the buyer.
            Assert.Equal("buyer-1", Assert.Single(buyers).UserId);
        }

        [Fact]
        public void ReleaseDocumentIsBuiltAndParsedBack()
        {
            // The input has a "v" prefix, an upper-case scheme, an upper-case hash and a padded
            // message, so the round trip can show each normalization.
            string document = FirebaseProductAuthClient.BuildProductReleaseDocumentForSelfTest(new ProductReleaseInfo
            {
                LatestVersion = "v1.41",
                DownloadUrl = "HTTPS://release-host.example/downloads/itemmania-auto-relist-v1.41.exe",
                Sha256 = new string('B', 64),
                SizeBytes = 2048L,
                Message = " 새 기능 안내 "
            });
            ProductReleaseInfo release = FirebaseProductAuthClient.ParseProductReleaseForSelfTest(document);
            // Parsing strips the "v", lower-cases the scheme and the hash, and trims the message.
            Assert.Equal("1.41", release.LatestVersion);
            Assert.Equal(PublishedPackageUrl, release.DownloadUrl);
            Assert.Equal(new string('b', 64), release.Sha256);
            Assert.Equal(2048L, release.SizeBytes);
            Assert.Equal("새 기능 안내", release.Message);
            // With a hash and a size present, the release counts as a verified package, and the
            // update time is filled in.
            Assert.True(release.HasVerifiedDownloadPackage);
            Assert.NotEqual(default(DateTime), release.UpdatedAtUtc);
            // An empty JSON object is refused instead of giving a blank release.
            Assert.Throws<ProductAuthException>(() => FirebaseProductAuthClient.ParseProductReleaseForSelfTest("{}"));
        }

        /// <summary>
        /// Each row differs from a valid request in one field: an email without "@", the password
        /// "12345", an empty name, the plan "15일 이용권", or 31 accounts.
        /// </summary>
        [Theory]
        [InlineData("buyer.example.com", "temporary-password", "구매자", "30일 이용권", 1)]
        [InlineData("buyer@example.com", "12345", "구매자", "30일 이용권", 1)]
        [InlineData("buyer@example.com", "temporary-password", "", "30일 이용권", 1)]
        [InlineData("buyer@example.com", "temporary-password", "구매자", "15일 이용권", 1)]
        [InlineData("buyer@example.com", "temporary-password", "구매자", "30일 이용권", 31)]
        public void InvalidBuyerRequestIsRefusedAndItsPasswordCleared(string email, string password, string displayName, string plan, int maximumAccounts)
        {
            var request = new ProductBuyerAccountRequest
            {
                Email = email,
                Password = password,
                DisplayName = displayName,
                Plan = plan,
                MaximumDevices = 1,
                MaximumAccounts = maximumAccounts
            };
            ProductAuthException refusal = Assert.Throws<ProductAuthException>(() => request.Validate());
            // Definitive marks the refusal as final rather than retryable.
            Assert.True(refusal.Definitive);
            // ClearSensitive empties the password even after a refused request.
            request.ClearSensitive();
            Assert.Equal("", request.Password);
        }

        [Fact]
        public void BuyerLicenceEditAcceptsOnlyActiveOrSuspended()
        {
            var request = new ProductBuyerLicenseUpdateRequest
            {
                UserId = "buyer-1",
                Email = "buyer@example.com",
                Plan = "30일 이용권",
                Status = "paused",
                ExpiresAtUtc = DateTime.UtcNow.AddDays(3),
                MaximumDevices = 1,
                MaximumAccounts = 1
            };
            // "paused" is refused. Only active or suspended are accepted.
            Assert.Throws<ProductAuthException>(() => request.Validate());
            request.Status = " Suspended ";
            // The padded, mixed-case value passes and is stored trimmed and in lower case.
            request.Validate();
            Assert.Equal("suspended", request.Status);
        }

        [Fact]
        public void UpdatePackageIsInstalledOnlyWhenItsSizeAndHashMatch()
        {
            Assert.True(ProductUpdateInstaller.VerifyPackagePreparationForSelfTest(
                Path.Combine(Path.GetTempPath(), "ItemManiaAutoRelist.exe")));

            string package = Path.Combine(Path.GetTempPath(), "imar-package-" + Guid.NewGuid().ToString("N") + ".exe");
            // Four bytes match SizeBytes, so the size check passes, and the all-'a' hash then
            // fails with a SHA-256 error.
            File.WriteAllBytes(package, new byte[] { 1, 2, 3, 4 });
            try
            {
                var release = new ProductReleaseInfo
                {
                    LatestVersion = "1.41",
                    DownloadUrl = PublishedPackageUrl,
                    Sha256 = new string('a', 64),
                    SizeBytes = 4L
                };
                string error;
                Assert.False(ProductUpdateInstaller.TrySchedule(package, release, out error));
                Assert.Contains("SHA-256", error);
                // A correct size with a download address on another host is also refused.
                release.DownloadUrl = "https://other-host.example/downloads/itemmania-auto-relist-v1.41.exe";
                Assert.False(ProductUpdateInstaller.TrySchedule(package, release, out error));
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Theory]
        [InlineData("1.41", "1.41", false)]
        [InlineData("1.41", "v1.41.0.0", false)]
        [InlineData("1.41", "1.40", true)]
        [InlineData("1.41", "", true)]
        [InlineData("1.39", "", false)]
        public void UpdateIsAnnouncedOncePerNewerVersion(string latestVersion, string lastNotified, bool expected)
        {
            var release = new ProductReleaseInfo { LatestVersion = latestVersion };
            Assert.Equal(expected, ProductUpdateNotificationPolicy.ShouldNotify(release, lastNotified));
        }

        [Fact]
        public void DeviceIdentityStaysTheSame()
        {
            string deviceId = ProductDeviceIdentity.GetDeviceId();
            // The id is 64 lower-case hex characters.
            Assert.Matches("^[0-9a-f]{64}$", deviceId);
            // A fresh derivation, as the next run makes it, gives the same id.
            MethodInfo create = typeof(ProductDeviceIdentity).GetMethod("CreateDeviceId", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(deviceId, (string)create.Invoke(null, null));
            // The short code is the id's first 12 characters in upper case.
            Assert.Equal(deviceId.Substring(0, 12).ToUpperInvariant(), ProductDeviceIdentity.GetShortDeviceCode());
        }

        /// <summary>
        /// Rows: an active administrator gets both features. A suspended administrator, an active
        /// buyer, or a session without a licence gets neither.
        /// </summary>
        [Theory]
        [InlineData("admin", "active", 2020, true)]
        [InlineData("admin", "suspended", 2099, false)]
        [InlineData("buyer", "active", 2099, false)]
        [InlineData(null, null, 0, false)]
        public void OnlyAnActiveAdministratorLicenceOpensAdministratorAndPremiumFeatures(string role, string status, int expiryYear, bool expected)
        {
            var session = new ProductAuthSession();
            if (role != null)
            {
                session.License = new ProductLicenseInfo
                {
                    Role = role,
                    Status = status,
                    ExpiresAtUtc = new DateTime(expiryYear, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                };
            }
            Assert.Equal(expected, ProductFeatureAccessPolicy.CanCreateBuyerAccounts(session));
            Assert.Equal(expected, ProductFeatureAccessPolicy.CanUsePremiumInspection(session));
            // A null session is refused too.
            Assert.False(ProductFeatureAccessPolicy.CanCreateBuyerAccounts(null));
        }

        /// <summary>
        /// Rows: a missing file gives 3, "8" gives 8, "250" is capped at 100, "0" is raised to 1,
        /// and non-numeric text falls back to 3.
        /// </summary>
        [Theory]
        [InlineData(null, 3)]
        [InlineData("8", 8)]
        [InlineData("250", 100)]
        [InlineData("0", 1)]
        [InlineData("여덟", 3)]
        public void AdministratorAccountCountIsReadFromItsSettingsFile(string saved, int expected)
        {
            string root = TestStorage.InitializeNewUser();
            if (saved != null)
            {
                // The file is written inside the freshly reset storage root, so an earlier test's
                // value cannot leak in.
                Directory.CreateDirectory(Path.Combine(root, "AccountSettings"));
                File.WriteAllText(Path.Combine(root, "AccountSettings", "administrator-regular-account-count.txt"), saved);
            }
            Assert.Equal(expected, AdministratorRegularAccountCountStore.GetCount());
        }

        [Fact]
        public async Task CloudAlertsAreQueuedAndADelayIsReportedOnce()
        {
            var logs = new List<KeyValuePair<string, int>>();
            // Without a user id the upload is refused before any request is made.
            var session = new ProductAuthSession { TokenExpiresUtc = DateTime.UtcNow.AddHours(1) };
            using (var coordinator = new ProductCloudNotificationCoordinator(session, null, null,
                (message, accountIndex) => logs.Add(new KeyValuePair<string, int>(message, accountIndex))))
            {
                // A waiting message produces no log entry when processed.
                coordinator.Record("[계정 1] 다음 실행까지 대기합니다.", 0, null);
                await coordinator.ProcessPendingAsync();
                Assert.Empty(logs);

                // A failure message cannot be uploaded without a user id. Two processing passes
                // are run to show the delay is reported only once.
                coordinator.Record("[계정 1] 겔마로스 일부 서버 재등록 실패", 0, null);
                await coordinator.ProcessPendingAsync();
                await coordinator.ProcessPendingAsync();
                // The delay is logged once with account index -1 instead of an account's index.
                KeyValuePair<string, int> delay = Assert.Single(logs);
                Assert.Equal(-1, delay.Value);
                Assert.StartsWith("클라우드 알림", delay.Key);
                // The alert is still queued, so closing tries it again.
                await Assert.ThrowsAsync<ProductAuthException>(() => coordinator.FlushAsync());
            }
        }

        [Fact]
        public async Task MarketplaceLoginIsNotKeptUnlessTheServerStoresIt()
        {
            var client = new FirebaseProductMarketplaceCredentialClient();
            int credentialIndex = AccountConfig.GetRegularCredentialIndex(7);
            // A null session and a blank seller id are both refused before any request.
            await Assert.ThrowsAsync<ProductAuthException>(() => client.SaveAsync(null, 7, "seller", "password"));
            await Assert.ThrowsAsync<ProductAuthException>(() =>
                client.SaveAsync(new ProductAuthSession { UserId = "user", IdToken = "token" }, 7, " ", "password"));
            // No service runs in this class, so the request cannot connect.
            ProductAuthException unreachable = await Assert.ThrowsAsync<ProductAuthException>(() =>
                client.SaveAsync(new ProductAuthSession { UserId = "user", IdToken = "token" }, 7, "seller", "password"));
            Assert.Contains("연결하지 못했습니다", unreachable.Message);
            // After the unreachable save, nothing is stored locally under account 7's regular
            // credential index.
            Assert.False(AccountCredentialStore.Exists(credentialIndex));
        }

        /// <summary>
        /// Invokes the private LoginAsync by reflection. It pumps messages for up to 200 passes of
        /// 10 ms, about 2 seconds, so the task's continuations can run on this thread. If the task
        /// is not done by then, the test fails.
        /// </summary>
        private static void RunLogin(ProductLoginDialog dialog)
        {
            var login = (Task)typeof(ProductLoginDialog)
                .GetMethod("LoginAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(dialog, null);
            for (int pass = 0; pass < 200 && !login.IsCompleted; pass++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(login.IsCompleted);
        }

        /// <summary>
        /// Depth-first pre-order: each child is yielded before its own descendants, recursively.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control descendant in Descendants(child)) yield return descendant;
            }
        }
    }
}
