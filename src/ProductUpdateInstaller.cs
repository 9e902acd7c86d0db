using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Downloads the release package, checks its size and SHA-256 against the published release
    /// and puts it in place of the running program. A running file cannot be overwritten but can
    /// be renamed, so each replaced file is first moved aside as "*.update-old". Program then
    /// starts the new version once this process has exited.
    /// </summary>
    internal static class ProductUpdateInstaller
    {
        private const string ReplacedFileSuffix = ".update-old";

        /// <summary>
        /// Streams the package into a new temporary folder and returns its path. The download stops
        /// as soon as it grows past the published size, and a size or SHA-256 mismatch deletes the
        /// file and throws InvalidDataException.
        /// </summary>
        internal static async Task<string> DownloadAsync(ProductReleaseInfo release, CancellationToken token)
        {
            Uri uri;
            string extension;
            string expectedSha256;
            ReadPublishedPackage(release, out uri, out extension, out expectedSha256);
            string directory = Path.Combine(Path.GetTempPath(), "ItemManiaAutoRelist", "Updates",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "package" + extension);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.UserAgent = "ItemManiaAutoRelist-Updater/1.0";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // Only the allowed download host is trusted, so a redirect elsewhere is not followed.
            request.AllowAutoRedirect = false;
            try
            {
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                using (Stream input = response.GetResponseStream() ?? Stream.Null)
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new InvalidDataException("업데이트 파일을 받지 못했습니다. (HTTP " +
                            ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ")");
                    }
                    byte[] buffer = new byte[81920];
                    long total = 0L;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > release.SizeBytes)
                        {
                            throw new InvalidDataException("내려받은 업데이트 파일이 배포 정보의 크기보다 큽니다.");
                        }
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    }
                }
                VerifyPackageFile(path, expectedSha256, release.SizeBytes);
                return path;
            }
            catch (WebException) when (token.IsCancellationRequested)
            {
                DeleteQuietly(path);
                throw new OperationCanceledException(token);
            }
            catch (WebException exception)
            {
                DeleteQuietly(path);
                throw new InvalidDataException("업데이트 파일을 받지 못했습니다: " + exception.Message);
            }
            catch
            {
                DeleteQuietly(path);
                throw;
            }
        }

        /// <summary>
        /// Checks the downloaded package again, installs it over the running program and asks
        /// Program to start the new version after this process exits. Any failure puts the
        /// replaced files back and returns false with the reason.
        /// </summary>
        internal static bool TrySchedule(string downloadedPath, ProductReleaseInfo release, out string error)
        {
            error = "";
            List<ReplacedFile> replaced = null;
            try
            {
                Uri uri;
                string extension;
                string expectedSha256;
                ReadPublishedPackage(release, out uri, out extension, out expectedSha256);
                VerifyPackageFile(downloadedPath, expectedSha256, release.SizeBytes);
                replaced = InstallPackage(downloadedPath, extension, Application.ExecutablePath);
                string restartError;
                if (!Program.TryScheduleRestartAfterCurrentProcessExits(out restartError))
                {
                    RollBack(replaced);
                    error = "새 버전 자동 재시작을 준비하지 못했습니다: " + restartError;
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                if (replaced != null)
                {
                    RollBack(replaced);
                }
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the package check and the installation on a temporary copy named after the given
        /// executable: a wrong hash must be refused, a ZIP must replace the program and add its
        /// other files, a rollback must restore the old program, and an EXE package must replace
        /// it alone.
        /// </summary>
        internal static bool VerifyPackagePreparationForSelfTest(string executablePath)
        {
            string executableName = Path.GetFileName(executablePath ?? "");
            if (string.IsNullOrWhiteSpace(executableName))
            {
                return false;
            }
            string root = Path.Combine(Path.GetTempPath(), "itemmania-update-preparation-" + Guid.NewGuid().ToString("N"));
            try
            {
                string installDirectory = Path.Combine(root, "install");
                string downloadDirectory = Path.Combine(root, "download");
                Directory.CreateDirectory(installDirectory);
                Directory.CreateDirectory(downloadDirectory);
                string installedExecutable = Path.Combine(installDirectory, executableName);
                File.WriteAllText(installedExecutable, "old-version", new UTF8Encoding(false));

                string zipPath = Path.Combine(downloadDirectory, "package.zip");
                using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    WriteEntry(archive, "ItemManiaAutoRelist/" + executableName, "new-version");
                    WriteEntry(archive, "ItemManiaAutoRelist/README.txt", "release-notes");
                }
                long zipSize = new FileInfo(zipPath).Length;
                string zipSha256 = ComputeSha256(zipPath);

                bool wrongHashRefused = false;
                try
                {
                    VerifyPackageFile(zipPath, new string('0', 64), zipSize);
                }
                catch (InvalidDataException)
                {
                    wrongHashRefused = true;
                }
                VerifyPackageFile(zipPath, zipSha256, zipSize);
                List<ReplacedFile> replaced = InstallPackage(zipPath, ".zip", installedExecutable);
                bool zipInstalled =
                    File.ReadAllText(installedExecutable) == "new-version" &&
                    File.ReadAllText(installedExecutable + ReplacedFileSuffix) == "old-version" &&
                    File.ReadAllText(Path.Combine(installDirectory, "README.txt")) == "release-notes";
                RollBack(replaced);
                bool rolledBack =
                    File.ReadAllText(installedExecutable) == "old-version" &&
                    !File.Exists(installedExecutable + ReplacedFileSuffix) &&
                    !File.Exists(Path.Combine(installDirectory, "README.txt"));

                string exePath = Path.Combine(downloadDirectory, "package.exe");
                File.WriteAllText(exePath, "exe-version", new UTF8Encoding(false));
                VerifyPackageFile(exePath, ComputeSha256(exePath), new FileInfo(exePath).Length);
                InstallPackage(exePath, ".exe", installedExecutable);
                bool exeInstalled =
                    File.ReadAllText(installedExecutable) == "exe-version" &&
                    File.ReadAllText(installedExecutable + ReplacedFileSuffix) == "old-version";
                return wrongHashRefused && zipInstalled && rolledBack && exeInstalled;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(root)) Directory.Delete(root, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// The release must name an allowed HTTPS .exe or .zip, a 64-digit SHA-256 and a size of 1
        /// byte to 50 MB; otherwise nothing is downloaded or installed.
        /// </summary>
        private static void ReadPublishedPackage(ProductReleaseInfo release, out Uri uri, out string extension, out string sha256)
        {
            uri = null;
            extension = "";
            sha256 = "";
            if (release == null ||
                !ProductUpdatePackageSecurity.TryNormalizeDownloadUri(release.DownloadUrl, out uri, out extension) ||
                !ProductUpdatePackageSecurity.TryNormalizeSha256(release.Sha256, out sha256) ||
                !ProductUpdatePackageSecurity.IsAllowedPackageSize(release.SizeBytes))
            {
                throw new InvalidDataException("배포 정보에 검증 가능한 업데이트 파일이 없습니다.");
            }
        }

        private static void VerifyPackageFile(string path, string expectedSha256, long expectedSize)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new InvalidDataException("내려받은 업데이트 파일을 찾지 못했습니다.");
            }
            if (new FileInfo(path).Length != expectedSize ||
                !string.Equals(ComputeSha256(path), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("내려받은 업데이트 파일의 크기 또는 SHA-256이 배포 정보와 다릅니다.");
            }
        }

        /// <summary>
        /// An EXE package replaces the program file alone. A ZIP is extracted next to the package;
        /// the folder that holds a file named like the program is the package root, and every
        /// file under it is copied into the program folder with the same relative path.
        /// </summary>
        private static List<ReplacedFile> InstallPackage(string packagePath, string extension, string executablePath)
        {
            string installDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
            string executableName = Path.GetFileName(executablePath);
            DeleteLeftovers(installDirectory);
            var sources = new List<KeyValuePair<string, string>>();
            if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
            {
                sources.Add(new KeyValuePair<string, string>(packagePath, executableName));
            }
            else
            {
                string staging = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packagePath)), "package");
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                // ExtractToDirectory refuses entries that would land outside the staging folder.
                ZipFile.ExtractToDirectory(packagePath, staging);
                string packagedExecutable = Directory.GetFiles(staging, executableName, SearchOption.AllDirectories)
                    .OrderBy(file => file.Count(character => character == Path.DirectorySeparatorChar))
                    .FirstOrDefault();
                if (packagedExecutable == null)
                {
                    throw new InvalidDataException("업데이트 ZIP에 " + executableName + " 파일이 없습니다.");
                }
                string packageRoot = Path.GetDirectoryName(packagedExecutable);
                foreach (string file in Directory.GetFiles(packageRoot, "*", SearchOption.AllDirectories))
                {
                    sources.Add(new KeyValuePair<string, string>(file, file.Substring(packageRoot.Length + 1)));
                }
            }

            var replaced = new List<ReplacedFile>();
            try
            {
                foreach (KeyValuePair<string, string> source in sources)
                {
                    string target = Path.Combine(installDirectory, source.Value);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    var entry = new ReplacedFile { TargetPath = target };
                    if (File.Exists(target))
                    {
                        entry.SetAsidePath = target + ReplacedFileSuffix;
                        // A leftover from an earlier update that is still locked gets a unique name.
                        if (File.Exists(entry.SetAsidePath) && !DeleteQuietly(entry.SetAsidePath))
                        {
                            entry.SetAsidePath = target + "." + Guid.NewGuid().ToString("N") + ReplacedFileSuffix;
                        }
                        File.Move(target, entry.SetAsidePath);
                    }
                    replaced.Add(entry);
                    File.Copy(source.Key, target, false);
                }
            }
            catch
            {
                RollBack(replaced);
                throw;
            }
            return replaced;
        }

        /// <summary>
        /// Undoes InstallPackage in reverse order: each new file is deleted and the file it
        /// replaced is moved back. Failures are skipped so the remaining files are still restored.
        /// </summary>
        private static void RollBack(List<ReplacedFile> replaced)
        {
            for (int index = replaced.Count - 1; index >= 0; index--)
            {
                ReplacedFile entry = replaced[index];
                try
                {
                    if (File.Exists(entry.TargetPath)) File.Delete(entry.TargetPath);
                    if (entry.SetAsidePath != null && File.Exists(entry.SetAsidePath))
                    {
                        File.Move(entry.SetAsidePath, entry.TargetPath);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Files set aside by an earlier update are removed once they are no longer in use. Only
        /// the program folder itself is searched.
        /// </summary>
        private static void DeleteLeftovers(string installDirectory)
        {
            try
            {
                foreach (string file in Directory.GetFiles(installDirectory, "*" + ReplacedFileSuffix, SearchOption.TopDirectoryOnly))
                {
                    DeleteQuietly(file);
                }
            }
            catch { }
        }

        private static bool DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string ComputeSha256(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(stream)
                    .Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        private static void WriteEntry(ZipArchive archive, string name, string content)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        private sealed class ReplacedFile
        {
            internal string TargetPath;
            internal string SetAsidePath;
        }
    }
}
