using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Announces a published release and, when the user agrees, downloads and checks its package
    /// and hands it to the caller's applyDownloadedUpdate. The login dialog passes no applier:
    /// nothing is running yet, so the package is installed at once and the program exits for
    /// Program to start the new version. Returns the line that describes the outcome.
    /// </summary>
    internal static class ProductUpdatePrompt
    {
        internal static async Task<string> ShowAsync(
            IWin32Window owner,
            ProductReleaseInfo release,
            Action<string, bool> report,
            Func<string, ProductReleaseInfo, Task<bool>> applyDownloadedUpdate)
        {
            if (release == null || !release.IsUpdateAvailable)
            {
                return "업데이트 확인: 현재 v" + ProductApplicationVersion.CurrentText + "가 최신 버전입니다.";
            }

            string version = release.LatestVersion;
            string notice = "새 버전 v" + version + "이 배포되었습니다. (현재 v" + ProductApplicationVersion.CurrentText + ")";
            if (!string.IsNullOrWhiteSpace(release.Message))
            {
                notice += "\r\n\r\n" + release.Message.Trim();
            }

            if (!release.HasVerifiedDownloadPackage)
            {
                MessageBox.Show(owner, notice + "\r\n\r\n판매자에게 새 버전 설치 파일을 요청해 주세요.",
                    "프로그램 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return "업데이트 확인: 새 버전 v" + version + "이 있습니다. 판매자에게 설치 파일을 요청해 주세요.";
            }

            string question = applyDownloadedUpdate == null
                ? "\r\n\r\n지금 업데이트할까요? 검증된 파일을 받아 설치한 뒤 프로그램을 다시 시작합니다."
                : "\r\n\r\n지금 업데이트할까요? 진행 중인 작업과 브라우저를 정상 종료한 뒤 새 버전으로 다시 시작합니다.";
            if (MessageBox.Show(owner, notice + question, "프로그램 업데이트",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return "업데이트 확인: 새 버전 v" + version + "이 있습니다. 다음 로그인 때 다시 안내합니다.";
            }

            Report(report, "업데이트 v" + version + " 파일을 내려받고 있습니다.", false);
            try
            {
                string downloadedPath;
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    downloadedPath = await ProductUpdateInstaller.DownloadAsync(release, timeout.Token);
                }
                Report(report, "업데이트 v" + version + " 파일의 크기와 SHA-256을 확인했습니다.", false);
                bool scheduled = applyDownloadedUpdate == null
                    ? InstallBeforeLogin(downloadedPath, release)
                    : await applyDownloadedUpdate(downloadedPath, release);
                if (!scheduled)
                {
                    string failure = "업데이트 v" + version + "을 적용하지 못했습니다. 잠시 후 다시 시도해 주세요.";
                    Report(report, failure, true);
                    return failure;
                }
                return "업데이트 v" + version + "을 적용하기 위해 프로그램을 다시 시작합니다.";
            }
            catch (OperationCanceledException)
            {
                string failure = "업데이트 파일 다운로드 시간이 초과되었습니다. 다음 로그인 때 다시 안내합니다.";
                Report(report, failure, true);
                return failure;
            }
            catch (Exception exception)
            {
                string failure = "업데이트를 적용하지 못했습니다: " + exception.Message;
                Report(report, failure, true);
                return failure;
            }
        }

        /// <summary>
        /// Before login nothing needs a graceful stop, so the program exits right after the
        /// package is installed.
        /// </summary>
        private static bool InstallBeforeLogin(string downloadedPath, ProductReleaseInfo release)
        {
            string error;
            if (!ProductUpdateInstaller.TrySchedule(downloadedPath, release, out error))
            {
                throw new InvalidDataException(error);
            }
            Application.Exit();
            return true;
        }

        private static void Report(Action<string, bool> report, string message, bool isError)
        {
            if (report != null)
            {
                report(message, isError);
            }
        }
    }
}
