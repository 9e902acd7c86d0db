/*
 * Gathers allow-listed account settings files and per-account PNG or JPEG images from local
 * storage into one payload for cloud sync, then serializes and hashes it, and separately persists
 * the revision and payload hash last synced. Capture reads the files and images, then runs
 * Normalize before serializing, so the JSON and its SHA-256 come only from filtered, validated and
 * ordered content. ProductCloudSettingsFilePolicy supplies the filename allowlist, image name and
 * type rules and hash-format check used both when capturing and when normalizing. The snapshot
 * owns the raw image buffers and zeroes them on Dispose, including when Capture fails partway.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Describes one account image: Size and Sha256 cover the raw bytes, and ChunkCount must equal
    /// GetChunkCount(Size) or Normalize drops the entry.
    /// </summary>
    sealed class ProductCloudImageMetadata
    {
        public int AccountIndex { get; set; }

        public string FileName { get; set; } = "";

        public string ContentType { get; set; } = "";

        public long Size { get; set; }

        public string Sha256 { get; set; } = "";

        public int ChunkCount { get; set; }
    }

    sealed class ProductCloudSettingsPayload
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Keys are settings file names compared case-insensitively; values are the file's full
        /// text.
        /// </summary>
        public Dictionary<string, string> Files { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<ProductCloudImageMetadata> Images { get; set; } =
            new List<ProductCloudImageMetadata>();

        /// <summary>
        /// Rebuilds both collections in place, so it can be run on a payload from any source; null
        /// collections come out empty, and SchemaVersion is always reset to 1.
        /// </summary>
        internal void Normalize()
        {
            SchemaVersion = 1;
            Dictionary<string, string> safeFiles =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Files != null)
            {
                // Keys are visited in case-insensitive name order; when two keys differ only by
                // case, the later one overwrites the earlier under the first key's spelling.
                foreach (KeyValuePair<string, string> item in Files.OrderBy(
                    value => value.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Any directory part is stripped before the allowlist check, so a key like
                    // "sub/ui-theme.txt" is kept as "ui-theme.txt"; null values become empty
                    // strings.
                    string fileName = Path.GetFileName(item.Key ?? "");
                    if (ProductCloudSettingsFilePolicy.IsAllowed(fileName))
                        safeFiles[fileName] = item.Value ?? "";
                }
            }
            Files = safeFiles;

            List<ProductCloudImageMetadata> safeImages =
                new List<ProductCloudImageMetadata>();
            if (Images != null)
            {
                // Null entries are skipped and the rest are sorted by account index before
                // checking, so each account's earliest valid entry in the original order is the
                // one kept below.
                foreach (ProductCloudImageMetadata item in Images.Where(value => value != null)
                    .OrderBy(value => value.AccountIndex))
                {
                    string fileName = ProductCloudSettingsFilePolicy.NormalizeImageFileName(
                        item.FileName);
                    string contentType = ProductCloudSettingsFilePolicy.NormalizeImageContentType(
                        fileName,
                        item.ContentType);
                    // Each entry must pass every check: the size must be above zero and strictly
                    // below 5242880 bytes, and the chunk count must match the size, e.g. Size
                    // 524289 requires ChunkCount 2.
                    if (RegularAccountIndexPolicy.IsValid(item.AccountIndex) &&
                        fileName.Length > 0 &&
                        contentType.Length > 0 &&
                        item.Size > 0 &&
                        item.Size < ProductCloudLocalSnapshot.MaximumImageBytes &&
                        ProductCloudSettingsFilePolicy.IsSha256(item.Sha256) &&
                        item.ChunkCount == ProductCloudLocalSnapshot.GetChunkCount(item.Size))
                    {
                        safeImages.Add(new ProductCloudImageMetadata
                        {
                            AccountIndex = item.AccountIndex,
                            FileName = fileName,
                            ContentType = contentType,
                            Size = item.Size,
                            Sha256 = item.Sha256.ToLowerInvariant(),
                            ChunkCount = item.ChunkCount
                        });
                    }
                }
            }
            // Keeps one image per account index, the first valid one, in ascending index order.
            Images = safeImages.GroupBy(value => value.AccountIndex)
                .Select(group => group.First())
                .OrderBy(value => value.AccountIndex)
                .ToList();
        }
    }

    sealed class ProductCloudSettingsDocument
    {
        /// <summary>
        /// Revision must be at least 1 and PayloadHash valid hex before
        /// ProductCloudSyncStateStore.Save will persist this document.
        /// </summary>
        internal long Revision;
        internal DateTime UpdatedAtUtc;
        internal string PayloadJson = "";
        internal string PayloadHash = "";
        internal ProductCloudSettingsPayload Payload;
    }

    sealed class ProductCloudSettingsBootstrapResult
    {
        internal bool Success;
        internal string Message = "";
        internal ProductCloudSettingsDocument RemoteDocument;

        /// <summary>
        /// A null message becomes an empty string; the remote document is passed through as given
        /// and may be null.
        /// </summary>
        internal static ProductCloudSettingsBootstrapResult Completed(
            string message,
            ProductCloudSettingsDocument remoteDocument)
        {
            return new ProductCloudSettingsBootstrapResult
            {
                Success = true,
                Message = message ?? "",
                RemoteDocument = remoteDocument
            };
        }

        /// <summary>
        /// A null message is replaced by a fixed default message, so Message is never null.
        /// </summary>
        internal static ProductCloudSettingsBootstrapResult Failed(string message)
        {
            return new ProductCloudSettingsBootstrapResult
            {
                Success = false,
                Message = message ?? "클라우드 설정을 확인하지 못했습니다."
            };
        }
    }

    /// <summary>
    /// Public properties let JavaScriptSerializer read and write this state file.
    /// </summary>
    sealed class ProductCloudSyncLocalState
    {
        public long Revision { get; set; }
        public string PayloadHash { get; set; } = "";
    }

    internal sealed class ProductCloudLocalSnapshot : IDisposable
    {
        /// <summary>
        /// Images are counted in 524288-byte (512 KiB) chunks; MaximumImageBytes is 5 MiB and is an
        /// exclusive upper bound.
        /// </summary>
        internal const int ImageChunkBytes = 524288;
        internal const long MaximumImageBytes = 5242880;
        const int MaximumSettingsFileBytes = 262144;
        /// <summary>
        /// Limits the UTF-8 size of the serialized payload to 716800 bytes, checked in Capture; the
        /// serializer's own limit is set higher so that check is the one that applies.
        /// </summary>
        const int MaximumPayloadBytes = 716800;
        static readonly JavaScriptSerializer Serializer =
            new JavaScriptSerializer { MaxJsonLength = 2097152 };
        internal ProductCloudSettingsPayload Payload;
        internal string PayloadJson = "";
        internal string PayloadHash = "";
        /// <summary>
        /// Raw image bytes keyed by account index; the arrays belong to this snapshot and are
        /// zeroed by Dispose.
        /// </summary>
        internal Dictionary<int, byte[]> ImageBytes = new Dictionary<int, byte[]>();

        /// <summary>
        /// Any exception, whether too large a file, a bad image or an oversized payload, disposes
        /// the partial snapshot and is rethrown, so the caller gets either a complete snapshot or
        /// no image bytes left in memory.
        /// </summary>
        internal static ProductCloudLocalSnapshot Capture()
        {
            ProductCloudLocalSnapshot snapshot = new ProductCloudLocalSnapshot
            {
                Payload = new ProductCloudSettingsPayload()
            };
            try
            {
                string settingsDirectory = ProductAccountStorageScope.Combine(
                    "AccountSettings");
                if (Directory.Exists(settingsDirectory))
                {
                    // Files are read in case-insensitive name order, and names outside the
                    // allowlist are skipped silently rather than failing.
                    foreach (string filePath in Directory.GetFiles(settingsDirectory)
                        .OrderBy(value => Path.GetFileName(value), StringComparer.OrdinalIgnoreCase))
                    {
                        string fileName = Path.GetFileName(filePath);
                        if (!ProductCloudSettingsFilePolicy.IsAllowed(fileName))
                            continue;
                        FileInfo info = new FileInfo(filePath);
                        // Settings files over 262144 bytes abort the whole capture instead of
                        // being skipped.
                        if (info.Length < 0 || info.Length > MaximumSettingsFileBytes)
                            throw new InvalidDataException("동기화 설정 파일의 크기가 너무 큽니다: " + fileName);
                        snapshot.Payload.Files[fileName] = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                }

                // Account indexes 0 through 99 are probed; accounts with no path or no file on
                // disk are skipped.
                for (int accountIndex = 0; accountIndex < 100; accountIndex++)
                {
                    string imagePath = AccountImageStore.GetImagePath(accountIndex);
                    if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                        continue;
                    AccountImageStore.ValidateImageFile(imagePath);
                    byte[] data = File.ReadAllBytes(imagePath);
                    // Empty images and images of 5242880 bytes or more are rejected, and the
                    // buffer is cleared first because it is not yet owned by the snapshot and
                    // Dispose would not reach it.
                    if (data.Length <= 0 || data.Length >= MaximumImageBytes)
                    {
                        Array.Clear(data, 0, data.Length);
                        throw new InvalidDataException("동기화 사진은 5MB 미만이어야 합니다.");
                    }
                    string fileName = ProductCloudSettingsFilePolicy.NormalizeImageFileName(
                        Path.GetFileName(imagePath));
                    string contentType = ProductCloudSettingsFilePolicy.NormalizeImageContentType(
                        fileName,
                        "");
                    // The type comes only from the extension, so a name without .png, .jpg or
                    // .jpeg fails both checks and aborts the capture.
                    if (fileName.Length == 0 || contentType.Length == 0)
                    {
                        Array.Clear(data, 0, data.Length);
                        throw new InvalidDataException("동기화할 수 없는 사진 파일 형식입니다.");
                    }
                    string hash = ComputeSha256(data);
                    snapshot.ImageBytes[accountIndex] = data;
                    snapshot.Payload.Images.Add(new ProductCloudImageMetadata
                    {
                        AccountIndex = accountIndex,
                        FileName = fileName,
                        ContentType = contentType,
                        Size = data.Length,
                        Sha256 = hash,
                        ChunkCount = GetChunkCount(data.Length)
                    });
                }

                // Normalize runs before serializing so the JSON, and therefore PayloadHash,
                // reflects only the filtered and ordered data.
                snapshot.Payload.Normalize();
                snapshot.PayloadJson = Serializer.Serialize(snapshot.Payload);
                if (Encoding.UTF8.GetByteCount(snapshot.PayloadJson) > MaximumPayloadBytes)
                    throw new InvalidDataException("클라우드 설정 데이터의 크기가 허용 범위를 초과했습니다.");
                // The hash is taken over the exact UTF-8 bytes of PayloadJson, so any change in
                // content or ordering gives a different hash.
                snapshot.PayloadHash = ComputeSha256(
                    Encoding.UTF8.GetBytes(snapshot.PayloadJson));
                return snapshot;
            }
            catch
            {
                snapshot.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Ceiling division: 1 byte gives 1 chunk, 524288 gives 1, 524289 gives 2, and 5242879
        /// gives 10; zero or negative sizes give 0, and a result above int.MaxValue throws
        /// OverflowException.
        /// </summary>
        internal static int GetChunkCount(long size)
        {
            return size <= 0 ? 0 : checked((int)((size + ImageChunkBytes - 1) /
                ImageChunkBytes));
        }

        internal static int GetChunkCountForSelfTest(long size)
        {
            return GetChunkCount(size);
        }

        internal static string ComputeSha256ForSelfTest(byte[] value)
        {
            return ComputeSha256(value);
        }

        /// <summary>
        /// Zeroes every image buffer before dropping them; Payload, PayloadJson and PayloadHash
        /// stay set.
        /// </summary>
        public void Dispose()
        {
            foreach (byte[] value in ImageBytes.Values)
            {
                if (value != null)
                    Array.Clear(value, 0, value.Length);
            }
            ImageBytes.Clear();
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; null input is hashed as an empty array.
        /// </summary>
        static string ComputeSha256(byte[] value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(value ?? Array.Empty<byte>())
                    .Select(item => item.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }

    static class ProductCloudSyncStateStore
    {
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Any failure, whether a missing file, unreadable JSON, a revision below 1 or a malformed
        /// hash, yields null instead of an exception.
        /// </summary>
        internal static ProductCloudSyncLocalState Load()
        {
            try
            {
                string stateFile = GetPath();
                if (!File.Exists(stateFile))
                    return null;
                ProductCloudSyncLocalState state = Serializer.Deserialize<ProductCloudSyncLocalState>(
                    File.ReadAllText(stateFile, Encoding.UTF8));
                if (state == null || state.Revision < 1 ||
                    !ProductCloudSettingsFilePolicy.IsSha256(state.PayloadHash))
                {
                    return null;
                }
                // Lowercased so later comparisons match the lowercase hashes from ComputeSha256.
                state.PayloadHash = state.PayloadHash.ToLowerInvariant();
                return state;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Documents with no valid revision or hash are ignored without error; otherwise the state
        /// is written to a temporary file first and then placed over the real one.
        /// </summary>
        internal static void Save(ProductCloudSettingsDocument document)
        {
            if (document == null || document.Revision < 1 ||
                !ProductCloudSettingsFilePolicy.IsSha256(document.PayloadHash))
            {
                return;
            }
            string stateFile = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            ProductCloudSyncLocalState state = new ProductCloudSyncLocalState
            {
                Revision = document.Revision,
                PayloadHash = document.PayloadHash.ToLowerInvariant()
            };
            string tempFile = stateFile + ".tmp";
            File.WriteAllText(tempFile, Serializer.Serialize(state),
                new UTF8Encoding(false));
            // File.Move throws when the target exists, so an existing state file is overwritten by
            // copying and the temporary file is deleted afterwards.
            if (File.Exists(stateFile))
            {
                File.Copy(tempFile, stateFile, true);
                File.Delete(tempFile);
            }
            else
            {
                File.Move(tempFile, stateFile);
            }
        }

        static string GetPath()
        {
            return ProductAccountStorageScope.Combine(
                "CloudSync",
                "settings-sync-state.json");
        }
    }

    static class ProductCloudSettingsFilePolicy
    {
        static readonly HashSet<string> AllowedFileNames = BuildAllowedFileNames();

        /// <summary>
        /// Only bare names pass: the name must equal its own Path.GetFileName result, so any
        /// directory part fails, and the lookup itself ignores case; null and empty names are
        /// rejected.
        /// </summary>
        internal static bool IsAllowed(string fileName)
        {
            string safeName = Path.GetFileName(fileName ?? "");
            return safeName.Length > 0 &&
                string.Equals(safeName, fileName ?? "", StringComparison.Ordinal) &&
                AllowedFileNames.Contains(safeName);
        }

        internal static bool IsAllowedForSelfTest(string fileName)
        {
            return IsAllowed(fileName);
        }

        /// <summary>
        /// Returns an empty string for rejected names; e.g. " photo.PNG " becomes "photo.PNG",
        /// while "notes.txt" or a name over 180 characters after trimming becomes "".
        /// </summary>
        internal static string NormalizeImageFileName(string fileName)
        {
            string safeName = Path.GetFileName(fileName ?? "").Trim();
            if (safeName.Length == 0 || safeName.Length > 180)
                return "";
            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder(safeName.Length);
            for (int index = 0; index < safeName.Length; index++)
            {
                // Characters invalid in file names are replaced with '_' rather than removed, so
                // the length stays the same as the checked length.
                builder.Append(invalidCharacters.Contains(safeName[index])
                    ? '_'
                    : safeName[index]);
            }
            safeName = builder.ToString().Trim();
            string extension = Path.GetExtension(safeName).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg"
                ? safeName
                : "";
        }

        /// <summary>
        /// The contentType argument is not consulted; the result depends only on the file
        /// extension, case-insensitively, and is "" for anything other than .png, .jpg or .jpeg.
        /// </summary>
        internal static string NormalizeImageContentType(string fileName, string contentType)
        {
            string extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            if (extension == ".png")
                return "image/png";
            if (extension == ".jpg" || extension == ".jpeg")
                return "image/jpeg";
            return "";
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; callers lowercase the value after this
        /// check.
        /// </summary>
        internal static bool IsSha256(string value)
        {
            return value != null && value.Length == 64 &&
                value.All(character => (character >= '0' && character <= '9') ||
                    (character >= 'a' && character <= 'f') ||
                    (character >= 'A' && character <= 'F'));
        }

        /// <summary>
        /// The set ignores case and holds 11 fixed names plus 19 per-account names for each account
        /// number 1 through 100, 1911 names in all.
        /// </summary>
        static HashSet<string> BuildAllowedFileNames()
        {
            HashSet<string> fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "browser-mode.txt",
                "ui-theme.txt",
                "performance-mode.txt",
                "premium-inquiry-browser-mode.txt",
                "premium-inquiry-active-profile.txt",
                "premium-inquiry-interval.txt",
                "premium-inspection-pause.txt",
                "premium-listing-excluded-words.txt",
                "premium-inquiry-auto-collection-enabled.txt",
                "administrator-regular-account-count.txt",
                "buyer-regular-account-count.txt"
            };
            for (int accountIndex = 1; accountIndex <= 100; accountIndex++)
            {
                fileNames.Add("product-title-account-" + accountIndex + ".txt");
                fileNames.Add("product-content-account-" + accountIndex + ".txt");
                fileNames.Add("character-name-account-" + accountIndex + ".txt");
                fileNames.Add("market-scope-account-" + accountIndex + ".json");
                fileNames.Add("registration-sale-terms-account-" + accountIndex + ".json");
                fileNames.Add("hourly-target-account-" + accountIndex + ".txt");
                fileNames.Add("hourly-targets-account-" + accountIndex + ".json");
                fileNames.Add("listings-per-server-account-" + accountIndex + ".txt");
                fileNames.Add("auto-premium-one-hour-account-" + accountIndex + ".txt");
                fileNames.Add("auto-premium-hours-account-" + accountIndex + ".txt");
                fileNames.Add("auto-premium-pause-account-" + accountIndex + ".txt");
                fileNames.Add("vpn-enabled-account-" + accountIndex + ".txt");
                fileNames.Add("vpn-provider-account-" + accountIndex + ".txt");
                fileNames.Add("purchase-application-alert-account-" + accountIndex + ".txt");
                fileNames.Add("other-listing-review-excluded-words-account-" + accountIndex + ".txt");
                fileNames.Add("premium-listing-excluded-words-account-" + accountIndex + ".txt");
                fileNames.Add("other-listing-review-enabled-account-" + accountIndex + ".txt");
                fileNames.Add("other-listing-review-enabled-regular-account-" + accountIndex + ".txt");
                fileNames.Add("premium-listing-excluded-words-regular-account-" + accountIndex + ".txt");
            }
            return fileNames;
        }
    }
}
