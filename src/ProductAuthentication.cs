/*
 * Holds the Firebase client settings, the license and session records, and the version and
 * release-package checks used by the update flow. ProductAuthSettings reports whether the
 * placeholder project id and key have been replaced. ProductApplicationVersion parses, compares
 * and formats versions. ProductReleaseInfo uses it, together with ProductUpdatePackageSecurity, to
 * normalize a release record and decide whether that record offers an update. Validate calls
 * NormalizeStoredValues itself and then requires the URL, hash and size to be either all empty or
 * all valid; every rejection throws ProductAuthException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    // Public Firebase client configuration. Do not put refresh tokens, service-account keys,
    // or private administrator credentials in this class.
    internal static class ProductAuthSettings
    {
        internal const string FirebaseProjectId = "FIREBASE_PROJECT_ID_REQUIRED";
        internal const string FirebaseWebApiKey = "FIREBASE_WEB_API_KEY_REQUIRED";
        internal const string LicenseCollectionName = "app_licenses";
        internal const string ApplicationConfigurationCollectionName = "app_config";
        internal const string DesktopReleaseDocumentName = "desktop_release";

        /// <summary>
        /// True only when both values are non-blank and neither contains the "_REQUIRED" marker, so
        /// the shipped placeholder constants report as not configured.
        /// </summary>
        internal static bool IsConfigured
        {
            get
            {
                return
                    !string.IsNullOrWhiteSpace(FirebaseProjectId) &&
                    !string.IsNullOrWhiteSpace(FirebaseWebApiKey) &&
                    FirebaseProjectId.IndexOf("_REQUIRED", StringComparison.Ordinal) < 0 &&
                    FirebaseWebApiKey.IndexOf("_REQUIRED", StringComparison.Ordinal) < 0;
            }
        }
    }

    internal sealed class ProductLicenseInfo
    {
        internal string DisplayName = "";
        internal string Email = "";
        internal string Role = "";
        internal string Plan = "";
        internal string Status = "";
        internal DateTime ExpiresAtUtc;
        /// <summary>
        /// MaximumDevices starts at 0 and MaximumAccounts starts at 3 unless a caller assigns them.
        /// </summary>
        internal int MaximumDevices;
        internal int MaximumAccounts = 3;
        internal bool PasswordChangeRequired;
        internal List<string> DeviceIds = new List<string>();

        internal bool IsAdministrator
        {
            get
            {
                return string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Status must equal "active", ignoring case. Administrators skip the expiry test; anyone
        /// else needs ExpiresAtUtc strictly later than the given server time. A never-set expiry is
        /// DateTime.MinValue, so a non-admin with no expiry is inactive.
        /// </summary>
        internal bool IsActive(DateTime serverUtc)
        {
            return
                string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase) &&
                (IsAdministrator || ExpiresAtUtc > serverUtc);
        }
    }

    internal sealed class ProductAuthSession
    {
        internal string UserId = "";
        internal string Email = "";
        internal string IdToken = "";
        internal string RefreshToken = "";
        internal DateTime TokenExpiresUtc;
        internal DateTime LastValidatedUtc;
        internal ProductLicenseInfo License;
        internal ProductCloudSettingsBootstrapResult CloudSettingsBootstrap;
        internal string UpdateCheckMessage = "";
        internal string LastNotifiedUpdateVersion = "";
    }

    internal static class ProductApplicationVersion
    {
        internal static Version Current
        {
            get
            {
                // Falls back to 0.0 when the assembly carries no version.
                return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            }
        }

        internal static string CurrentText
        {
            get { return Format(Current); }
        }

        /// <summary>
        /// Both sides are normalized first, so an unset build or revision (-1) counts as 0 and 4.70
        /// compares equal to 4.70.0.0.
        /// </summary>
        internal static int Compare(Version left, Version right)
        {
            return Normalize(left).CompareTo(Normalize(right));
        }

        internal static bool IsUpdateTarget(Version latest, Version current)
        {
            Version normalizedLatest = Normalize(latest);
            Version normalizedCurrent = Normalize(current);

            // When the running build is major 4 or later, a published major-1 release still counts
            // as a target even though it is lower. For example, current 4.70 with latest 1.2
            // returns true. All other pairs need latest strictly greater than current.
            if (normalizedCurrent.Major >= 4 &&
                normalizedLatest.Major == 1)
            {
                return true;
            }

            return normalizedLatest.CompareTo(normalizedCurrent) > 0;
        }

        /// <summary>
        /// Strips one leading "v", then rejects anything Version.TryParse rejects and anything with
        /// negative parts. It also requires one to three dots, i.e. two to four components: "v4.70"
        /// passes and "4" fails. On failure version is null.
        /// </summary>
        internal static bool TryParse(string value, out Version version)
        {
            string trimmed = (value ?? "").Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(1);
            }

            if (!Version.TryParse(trimmed, out version) ||
                version.Major < 0 || version.Minor < 0 || version.Build < -1 || version.Revision < -1)
            {
                version = null;
                return false;
            }

            int dotCount = trimmed.Count(delegate (char character) { return character == '.'; });
            return dotCount >= 1 && dotCount <= 3;
        }

        internal static string Format(Version version)
        {
            if (version == null)
            {
                return "0.0";
            }
            if (version.Revision > 0)
            {
                return version.ToString(4);
            }
            if (version.Build > 0)
            {
                return version.ToString(3);
            }
            return version.Major.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." +
                version.Minor.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamps each component at 0, so the -1 that Version uses for an unset build or revision
        /// compares as 0.
        /// </summary>
        private static Version Normalize(Version version)
        {
            if (version == null)
            {
                return new Version(0, 0, 0, 0);
            }
            return new Version(
                Math.Max(0, version.Major),
                Math.Max(0, version.Minor),
                Math.Max(0, version.Build),
                Math.Max(0, version.Revision));
        }
    }

    internal sealed class ProductReleaseInfo
    {
        internal string LatestVersion = "";
        internal string DownloadUrl = "";
        internal string Sha256 = "";
        internal string Message = "";
        internal long SizeBytes;
        internal DateTime UpdatedAtUtc;

        /// <summary>
        /// False when LatestVersion does not parse; otherwise the record is compared with the
        /// running assembly's version through IsUpdateTarget.
        /// </summary>
        internal bool IsUpdateAvailable
        {
            get
            {
                Version latest;
                return ProductApplicationVersion.TryParse(LatestVersion, out latest) &&
                       ProductApplicationVersion.IsUpdateTarget(latest, ProductApplicationVersion.Current);
            }
        }

        /// <summary>
        /// Checks only that the URL is absolute and https. The host, port, path, extension, hash
        /// and size rules are applied by HasVerifiedDownloadPackage instead.
        /// </summary>
        internal bool HasSecureDownloadUrl
        {
            get
            {
                Uri uri;
                return
                    Uri.TryCreate(DownloadUrl, UriKind.Absolute, out uri) &&
                    string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Only the boolean results are used: the out values are discarded, and no field of the
        /// record changes.
        /// </summary>
        internal bool HasVerifiedDownloadPackage
        {
            get
            {
                Uri uri;
                string extension;
                return
                    ProductUpdatePackageSecurity.TryNormalizeDownloadUri(
                        DownloadUrl,
                        out uri,
                        out extension) &&
                    ProductUpdatePackageSecurity.TryNormalizeSha256(
                        Sha256,
                        out extension) &&
                    ProductUpdatePackageSecurity.IsAllowedPackageSize(SizeBytes);
            }
        }

        /// <summary>
        /// All-or-nothing check. A record with no URL, no hash and size 0 passes unchanged, while a
        /// URL given with size 0 throws. On success DownloadUrl is rewritten to its absolute form
        /// and Sha256 to lowercase.
        /// </summary>
        internal void Validate()
        {
            NormalizeStoredValues();
            bool hasDownload = DownloadUrl.Length > 0;
            bool hasHash = Sha256.Length > 0;
            bool hasSize = SizeBytes != 0L;
            if (!hasDownload && !hasHash && !hasSize)
            {
                return;
            }
            if (!hasDownload || !hasHash || !hasSize)
            {
                throw new ProductAuthException(
                    "다운로드 주소, SHA-256, 파일 크기는 모두 입력하거나 모두 비워 주세요.",
                    true,
                    false);
            }

            Uri uri;
            string validationMessage;
            if (!ProductUpdatePackageSecurity.TryNormalizeDownloadUri(
                    DownloadUrl,
                    out uri,
                    out validationMessage))
            {
                throw new ProductAuthException(
                    "다운로드 주소는 https://release-host.example/downloads/ 또는 기존 호환 다운로드 주소의 .exe·.zip 파일만 허용됩니다.",
                    true,
                    false);
            }
            string normalizedSha256;
            if (!ProductUpdatePackageSecurity.TryNormalizeSha256(
                    Sha256,
                    out normalizedSha256))
            {
                throw new ProductAuthException(
                    "SHA-256은 공백 없는 64자리 16진수로 입력해 주세요.",
                    true,
                    false);
            }
            if (!ProductUpdatePackageSecurity.IsAllowedPackageSize(SizeBytes))
            {
                throw new ProductAuthException(
                    "파일 크기는 1바이트 이상 50MB 이하의 실제 바이트 수로 입력해 주세요.",
                    true,
                    false);
            }

            DownloadUrl = uri.AbsoluteUri;
            Sha256 = normalizedSha256;
        }

        /// <summary>
        /// Trims every text field and strips a leading "v" from the version. The version must parse
        /// and be at most 32 characters, and is then reformatted. A DownloadUrl over 2048
        /// characters throws, as does a Message over 500. A hash that fails the 64-hex check is
        /// left as typed, so only Validate rejects it.
        /// </summary>
        internal void NormalizeStoredValues()
        {
            LatestVersion = (LatestVersion ?? "").Trim();
            if (LatestVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                LatestVersion = LatestVersion.Substring(1);
            }
            DownloadUrl = (DownloadUrl ?? "").Trim();
            Sha256 = (Sha256 ?? "").Trim();
            Message = (Message ?? "").Trim();

            Version latestVersion;
            if (!ProductApplicationVersion.TryParse(LatestVersion, out latestVersion) ||
                LatestVersion.Length > 32)
            {
                throw new ProductAuthException(
                    "최신 버전은 4.70 또는 4.70.0.0 형식으로 입력해 주세요.",
                    true,
                    false);
            }
            // For example, " v4.7 " is stored as "4.07".
            LatestVersion = ProductApplicationVersion.Format(latestVersion);

            if (DownloadUrl.Length > 2048)
            {
                throw new ProductAuthException(
                    "다운로드 주소는 2048자 이하로 입력해 주세요.",
                    true,
                    false);
            }
            Uri uri;
            if (DownloadUrl.Length > 0 &&
                Uri.TryCreate(DownloadUrl, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                // Only an absolute https URL is canonicalized here; anything else is kept as typed
                // for Validate to judge.
                DownloadUrl = uri.AbsoluteUri;
            }
            string normalizedSha256;
            if (ProductUpdatePackageSecurity.TryNormalizeSha256(
                    Sha256,
                    out normalizedSha256))
            {
                Sha256 = normalizedSha256;
            }
            if (Message.Length > 500)
            {
                throw new ProductAuthException(
                    "업데이트 안내 문구는 500자 이하로 입력해 주세요.",
                    true,
                    false);
            }
        }
    }

    internal static class ProductUpdatePackageSecurity
    {
        /// <summary>
        /// 50 MiB, i.e. 52,428,800 bytes; IsAllowedPackageSize accepts 1 through this value
        /// inclusive.
        /// </summary>
        internal const long MaximumPackageBytes = 50L * 1024L * 1024L;
        private const string PrimaryAllowedHost = "release-host.example";
        private const string LegacyAllowedHost = "product-site.example";

        internal static bool IsAllowedPackageSize(long sizeBytes)
        {
            return sizeBytes >= 1L && sizeBytes <= MaximumPackageBytes;
        }

        /// <summary>
        /// Trims and lowercases, so uppercase hex is accepted. The result must be exactly 64
        /// characters of 0-9 or a-f; on failure normalized is set to empty.
        /// </summary>
        internal static bool TryNormalizeSha256(string value, out string normalized)
        {
            normalized = (value ?? "").Trim().ToLowerInvariant();
            if (normalized.Length != 64)
            {
                normalized = "";
                return false;
            }
            for (int index = 0; index < normalized.Length; index++)
            {
                char character = normalized[index];
                if ((character < '0' || character > '9') &&
                    (character < 'a' || character > 'f'))
                {
                    normalized = "";
                    return false;
                }
            }
            return true;
        }

        internal static bool TryNormalizeDownloadUri(
            string value,
            out Uri normalizedUri,
            out string extension)
        {
            normalizedUri = null;
            extension = "";
            string trimmedValue = (value ?? "").Trim();
            const string HttpsPrefix = "https://";
            int authorityStart = HttpsPrefix.Length;
            int authorityEnd = trimmedValue.Length > authorityStart
                ? trimmedValue.IndexOf('/', authorityStart)
                : -1;
            string authority = authorityEnd > authorityStart
                ? trimmedValue.Substring(authorityStart, authorityEnd - authorityStart)
                : "";
            Uri uri;
            if (trimmedValue.Length == 0 ||
                trimmedValue.Length > 2048 ||
                !trimmedValue.StartsWith(HttpsPrefix, StringComparison.OrdinalIgnoreCase) ||
                !IsAllowedAuthority(authority) ||
                !Uri.TryCreate(trimmedValue, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !IsAllowedHost(uri.IdnHost) ||
                uri.Port != 443 ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }

            string decodedPath;
            try
            {
                // Percent-escapes are decoded first, so an encoded slash, backslash or dot segment
                // is caught by the path checks below; a decoding error rejects the URL.
                decodedPath = Uri.UnescapeDataString(uri.AbsolutePath);
            }
            catch (UriFormatException)
            {
                return false;
            }

            const string DownloadRoot = "/downloads/";
            // The decoded path must be "/downloads/" followed by one non-empty name with no
            // further slash or backslash. For example, "/downloads/a/b.zip" is rejected.
            if (!decodedPath.StartsWith(DownloadRoot, StringComparison.Ordinal) ||
                decodedPath.Length <= DownloadRoot.Length ||
                decodedPath.IndexOf('\\') >= 0 ||
                decodedPath.IndexOf('/', DownloadRoot.Length) >= 0)
            {
                return false;
            }
            // After splitting, index 0 is the empty text before the first slash and index 1 is
            // "downloads", so the loop inspects only the file name, rejecting empty, "." and "..".
            string[] decodedSegments = decodedPath.Split('/');
            for (int index = 2; index < decodedSegments.Length; index++)
            {
                if (decodedSegments[index].Length == 0 ||
                    string.Equals(decodedSegments[index], ".", StringComparison.Ordinal) ||
                    string.Equals(decodedSegments[index], "..", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // The extension is taken from the encoded AbsolutePath and lowercased, so ".EXE"
            // passes as ".exe". Only ".exe" and ".zip" are accepted.
            extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (!string.Equals(extension, ".exe", StringComparison.Ordinal) &&
                !string.Equals(extension, ".zip", StringComparison.Ordinal))
            {
                extension = "";
                return false;
            }
            // Returns a new Uri built from the absolute form; extension keeps the lowercased value
            // for the caller.
            normalizedUri = new Uri(uri.AbsoluteUri, UriKind.Absolute);
            return true;
        }

        private static bool IsAllowedAuthority(string authority)
        {
            // Strips the four characters of ":443", so "release-host.example:443" is checked as
            // "release-host.example".
            return IsAllowedHost(authority) ||
                (authority != null &&
                    authority.EndsWith(":443", StringComparison.OrdinalIgnoreCase) &&
                    IsAllowedHost(authority.Substring(0, authority.Length - 4)));
        }

        /// <summary>
        /// Exact, case-insensitive match against either host constant, so subdomains or hosts with
        /// extra labels do not pass.
        /// </summary>
        private static bool IsAllowedHost(string host)
        {
            return string.Equals(host, PrimaryAllowedHost, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, LegacyAllowedHost, StringComparison.OrdinalIgnoreCase);
        }
    }
}
