/*
 * Keeps a user's local settings files and per-account images in step with one Firestore document
 * per user, using the Firestore REST API over FirebaseProductAuthClient.SendAsync. At login,
 * SynchronizeOnLoginAsync compares three payload hashes (the local snapshot, the last synced
 * state, the remote document) and then uploads, downloads or only records state. An upload writes
 * changed image chunks first, then PATCHes the settings document with a new revision, then deletes
 * chunks that are no longer referenced. A download fetches and verifies every chunk before any
 * local file is overwritten. Each successful path saves the resulting document through
 * ProductCloudSyncStateStore, and that saved hash drives the next comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductCloudSettingsClient
    {
        /// <summary>
        /// Name of the top-level collection; each user's settings document sits at this collection
        /// plus the user id, and image chunks sit in a subcollection under it.
        /// </summary>
        private const string SettingsCollectionName = "app_user_settings";

        /// <summary>
        /// One serializer shared by all calls, with an 8 MiB JSON limit so large payloadJson
        /// strings and base64 chunk bodies can be read and written.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        /// <summary>
        /// Returns a completed result whose message says which path was taken; failures surface as
        /// exceptions from the helpers rather than as a failed result.
        /// </summary>
        internal async Task<ProductCloudSettingsBootstrapResult> SynchronizeOnLoginAsync(ProductAuthSession session, CancellationToken token)
        {
            ValidateSession(session);
            // The remote document is fetched before the local snapshot exists, so a network or
            // parse failure throws without capturing anything.
            var remote = await GetRemoteSettingsAsync(session, token).ConfigureAwait(false);
            // The snapshot is disposed in the finally block below on every path, including thrown
            // exceptions.
            var local = ProductCloudLocalSnapshot.Capture();
            try
            {
                // Holds the document recorded after the last successful sync; null means this PC
                // has no record yet.
                var sync = ProductCloudSyncStateStore.Load();
                // No remote document (404) means the cloud is empty, so the local state becomes
                // the first revision.
                if (remote == null)
                {
                    var uploaded = await UploadSnapshotAsync(session, local, null, token).ConfigureAwait(false);
                    ProductCloudSyncStateStore.Save(uploaded);
                    return ProductCloudSettingsBootstrapResult.Completed("현재 PC의 설정을 계정 클라우드에 처음 저장했습니다.", uploaded);
                }
                // Local hash differs from the last synced hash, so local edits were made since the
                // last sync; they are uploaded and replace the remote content even if the remote
                // also changed.
                if (sync != null && !string.Equals(local.PayloadHash, sync.PayloadHash, StringComparison.OrdinalIgnoreCase))
                {
                    var uploaded = await UploadSnapshotAsync(session, local, remote, token).ConfigureAwait(false);
                    ProductCloudSyncStateStore.Save(uploaded);
                    return ProductCloudSettingsBootstrapResult.Completed("이 PC에서 변경된 설정을 계정 클라우드에 반영했습니다.", uploaded);
                }
                // All three hashes agree, so nothing is transferred and only the sync state is
                // refreshed.
                if (sync != null &&
                    string.Equals(local.PayloadHash, remote.PayloadHash, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(sync.PayloadHash, remote.PayloadHash, StringComparison.OrdinalIgnoreCase))
                {
                    ProductCloudSyncStateStore.Save(remote);
                    return ProductCloudSettingsBootstrapResult.Completed("계정 클라우드 설정이 최신 상태입니다.", remote);
                }

                // Reached when there is no sync record, or when local is unchanged since the last
                // sync but the remote differs; the cloud copy then overwrites local files and
                // images.
                await DownloadAndApplyAsync(session, remote, token).ConfigureAwait(false);
                ProductCloudSyncStateStore.Save(remote);
                return ProductCloudSettingsBootstrapResult.Completed("로그인 계정의 설정과 등록 사진을 불러왔습니다.", remote);
            }
            finally
            {
                local?.Dispose();
            }
        }

        /// <summary>
        /// Pushes the current local state when its hash differs from previous; an equal hash
        /// returns previous unchanged without any request but still records it as the sync state.
        /// </summary>
        internal async Task<ProductCloudSettingsDocument> UploadCurrentAsync(ProductAuthSession session, ProductCloudSettingsDocument previous, CancellationToken token)
        {
            ValidateSession(session);
            using (var snapshot = ProductCloudLocalSnapshot.Capture())
            {
                if (previous != null &&
                    string.Equals(previous.PayloadHash, snapshot.PayloadHash, StringComparison.OrdinalIgnoreCase))
                {
                    ProductCloudSyncStateStore.Save(previous);
                    return previous;
                }
                var uploaded = await UploadSnapshotAsync(session, snapshot, previous, token).ConfigureAwait(false);
                ProductCloudSyncStateStore.Save(uploaded);
                return uploaded;
            }
        }

        /// <summary>
        /// Exposes the private parser so document validation can be exercised without network
        /// calls.
        /// </summary>
        internal static ProductCloudSettingsDocument ParseSettingsDocumentForSelfTest(string json)
        {
            return ParseSettingsDocument(json);
        }

        /// <summary>
        /// Returns null for 404 so callers can treat a missing document as an empty cloud; every
        /// other non-2xx status throws through EnsureCloudResponse.
        /// </summary>
        private async Task<ProductCloudSettingsDocument> GetRemoteSettingsAsync(ProductAuthSession session, CancellationToken token)
        {
            var response = await FirebaseProductAuthClient.SendAsync(
                BuildSettingsDocumentUrl(session.UserId),
                "GET",
                null,
                null,
                CreateAuthorizationHeaders(session.IdToken),
                token).ConfigureAwait(false);
            if (response.StatusCode == 404)
            {
                return null;
            }
            EnsureCloudResponse(response, "클라우드 설정을 불러오지 못했습니다.");
            return ParseSettingsDocument(response.Body);
        }

        private async Task<ProductCloudSettingsDocument> UploadSnapshotAsync(
            ProductAuthSession session,
            ProductCloudLocalSnapshot snapshot,
            ProductCloudSettingsDocument previous,
            CancellationToken token)
        {
            // Upload image bytes before replacing the settings envelope. Metadata is visible only after all chunks exist.
            foreach (var image in snapshot.Payload.Images)
            {
                // Matches images by AccountIndex; an image whose hash, chunk count and size all
                // match the previous document is assumed already stored and is skipped.
                var previousImage = previous?.Payload?.Images?.FirstOrDefault(value => value.AccountIndex == image.AccountIndex);
                if (previousImage != null &&
                    string.Equals(previousImage.Sha256, image.Sha256, StringComparison.OrdinalIgnoreCase) &&
                    previousImage.ChunkCount == image.ChunkCount &&
                    previousImage.Size == image.Size)
                {
                    continue;
                }
                // The snapshot must hold bytes for every image listed in its payload; a listed
                // image without bytes aborts the upload before the settings document is replaced.
                if (!snapshot.ImageBytes.TryGetValue(image.AccountIndex, out var bytes))
                {
                    throw new InvalidDataException("업로드할 등록 사진을 확인하지 못했습니다.");
                }
                await UploadImageChunksAsync(session, image, bytes, token).ConfigureAwait(false);
            }

            // Revision is one above the previous one, with negative or missing values treated as
            // 0: no previous gives 1, previous revision 4 gives 5.
            var revision = Math.Max(0L, previous?.Revision ?? 0L) + 1L;
            var updatedAt = DateTime.UtcNow;
            var fields = new Dictionary<string, object>
            {
                ["schemaVersion"] = FirestoreInteger(1),
                ["revision"] = FirestoreInteger(revision),
                ["payloadJson"] = FirestoreString(snapshot.PayloadJson),
                ["payloadHash"] = FirestoreString(snapshot.PayloadHash),
                ["updatedAt"] = FirestoreTimestamp(updatedAt),
                ["updatedByDevice"] = FirestoreString(ProductDeviceIdentity.GetShortDeviceCode()),
            };
            var body = Serializer.Serialize(new Dictionary<string, object> { ["fields"] = fields });
            var response = await FirebaseProductAuthClient.SendAsync(
                BuildSettingsDocumentUrl(session.UserId),
                "PATCH",
                "application/json; charset=utf-8",
                body,
                CreateAuthorizationHeaders(session.IdToken),
                token).ConfigureAwait(false);
            EnsureCloudResponse(response, "클라우드 설정을 저장하지 못했습니다.");

            // Parsing the response re-validates the stored payloadJson against its hash; the
            // parsed payload is then replaced by the snapshot's own objects.
            var uploadedDocument = ParseSettingsDocument(response.Body);
            uploadedDocument.Payload = snapshot.Payload;
            uploadedDocument.PayloadJson = snapshot.PayloadJson;
            uploadedDocument.PayloadHash = snapshot.PayloadHash;
            // Old chunks are removed only after the new document is saved, so the stored document
            // never points at chunks that were already deleted.
            await DeleteObsoleteImageChunksAsync(session, previous, snapshot.Payload, token).ConfigureAwait(false);
            return uploadedDocument;
        }

        /// <summary>
        /// Writes each chunk as its own document holding the account index, chunk index, the whole
        /// image's hash and the base64 data.
        /// </summary>
        private async Task UploadImageChunksAsync(ProductAuthSession session, ProductCloudImageMetadata image, byte[] bytes, CancellationToken token)
        {
            for (var chunkIndex = 0; chunkIndex < image.ChunkCount; chunkIndex++)
            {
                // Chunks are 524288 bytes. For a 1,200,000-byte image, chunk 2 starts at 1,048,576
                // and takes the remaining 151,424 bytes.
                var offset = chunkIndex * 524288;
                var length = Math.Min(524288, bytes.Length - offset);
                var chunk = new byte[length];
                Buffer.BlockCopy(bytes, offset, chunk, 0, length);
                try
                {
                    var fields = new Dictionary<string, object>
                    {
                        ["accountIndex"] = FirestoreInteger(image.AccountIndex),
                        ["chunkIndex"] = FirestoreInteger(chunkIndex),
                        ["contentHash"] = FirestoreString(image.Sha256),
                        ["data"] = new Dictionary<string, object> { ["bytesValue"] = Convert.ToBase64String(chunk) },
                    };
                    var body = Serializer.Serialize(new Dictionary<string, object> { ["fields"] = fields });
                    var response = await FirebaseProductAuthClient.SendAsync(
                        BuildImageChunkDocumentUrl(session.UserId, image.AccountIndex, chunkIndex),
                        "PATCH",
                        "application/json; charset=utf-8",
                        body,
                        CreateAuthorizationHeaders(session.IdToken),
                        token).ConfigureAwait(false);
                    EnsureCloudResponse(response, "등록 사진 조각을 저장하지 못했습니다.");
                }
                finally
                {
                    // The temporary chunk copy is zeroed after its request, whether the request
                    // succeeded or threw.
                    Array.Clear(chunk, 0, chunk.Length);
                }
            }
        }

        /// <summary>
        /// Removes chunk documents the new payload no longer uses, comparing each previous image
        /// with the current one at the same AccountIndex.
        /// </summary>
        private async Task DeleteObsoleteImageChunksAsync(
            ProductAuthSession session,
            ProductCloudSettingsDocument previous,
            ProductCloudSettingsPayload current,
            CancellationToken token)
        {
            foreach (var previousImage in previous?.Payload?.Images ?? new List<ProductCloudImageMetadata>())
            {
                var currentImage = current?.Images?.FirstOrDefault(value => value.AccountIndex == previousImage.AccountIndex);
                if (currentImage != null &&
                    string.Equals(currentImage.Sha256, previousImage.Sha256, StringComparison.OrdinalIgnoreCase) &&
                    currentImage.ChunkCount == previousImage.ChunkCount)
                {
                    continue;
                }
                // If the account has no current image, all old chunks are deleted from 0;
                // otherwise only indexes past the new count go, since lower ones were overwritten
                // by PATCH. Previous 5 chunks and current 3 deletes chunks 3 and 4.
                var oldChunkCount = currentImage == null ? 0 : currentImage.ChunkCount;
                for (var chunkIndex = oldChunkCount; chunkIndex < previousImage.ChunkCount; chunkIndex++)
                {
                    var response = await FirebaseProductAuthClient.SendAsync(
                        BuildImageChunkDocumentUrl(session.UserId, previousImage.AccountIndex, chunkIndex),
                        "DELETE",
                        null,
                        null,
                        CreateAuthorizationHeaders(session.IdToken),
                        token).ConfigureAwait(false);
                    // A 404 means the chunk is already gone and is not treated as an error.
                    if (response.StatusCode != 404)
                    {
                        EnsureCloudResponse(response, "이전 등록 사진 조각을 정리하지 못했습니다.");
                    }
                }
            }
        }

        /// <summary>
        /// Downloads and checks every image first, then writes the settings files, then rewrites or
        /// deletes the image of each account slot.
        /// </summary>
        private async Task DownloadAndApplyAsync(ProductAuthSession session, ProductCloudSettingsDocument remote, CancellationToken token)
        {
            var downloadedImages = new Dictionary<int, byte[]>();
            try
            {
                // Any integrity failure throws here, before ApplySettingsFiles or any image store
                // call, so local data is left untouched.
                foreach (var image in remote.Payload.Images)
                {
                    downloadedImages[image.AccountIndex] = await DownloadImageAsync(session, image, token).ConfigureAwait(false);
                }
                ApplySettingsFiles(remote.Payload.Files);

                // Slot count is the largest of the administrator count, the buyer count returned
                // for the argument 30, and the highest image index plus one, capped at 100. Counts
                // 5 and 10 with images at indexes 0 and 12 give 13.
                var requiredCount = Math.Max(
                    Math.Max(AdministratorRegularAccountCountStore.GetCount(), BuyerRegularAccountCountStore.GetCount(30)),
                    remote.Payload.Images.Count == 0 ? 0 : remote.Payload.Images.Max(value => value.AccountIndex + 1));
                requiredCount = Math.Min(100, requiredCount);
                for (var accountIndex = 0; accountIndex < requiredCount; accountIndex++)
                {
                    var image = remote.Payload.Images.FirstOrDefault(value => value.AccountIndex == accountIndex);
                    // A slot with no image in the cloud payload has its local image deleted, so
                    // local images match the cloud.
                    if (image == null)
                    {
                        AccountImageStore.DeleteImage(accountIndex);
                        continue;
                    }

                    var bytes = downloadedImages[accountIndex];
                    var tempDirectory = ProductAccountStorageScope.Combine("CloudSync", "Temp");
                    Directory.CreateDirectory(tempDirectory);
                    // A random GUID name keeps the temp file unique, and the original extension is
                    // kept; the finally block deletes the file once SaveImage returns or throws.
                    var tempPath = Path.Combine(tempDirectory, Guid.NewGuid().ToString("N") + Path.GetExtension(image.FileName));
                    try
                    {
                        File.WriteAllBytes(tempPath, bytes);
                        AccountImageStore.SaveImage(accountIndex, tempPath, image.FileName);
                    }
                    finally
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                }
            }
            finally
            {
                // Downloaded image buffers are zeroed whether applying succeeded or failed.
                foreach (var bytes in downloadedImages.Values)
                {
                    if (bytes != null)
                    {
                        Array.Clear(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        private async Task<byte[]> DownloadImageAsync(ProductAuthSession session, ProductCloudImageMetadata image, CancellationToken token)
        {
            // The checked cast throws OverflowException for sizes above int.MaxValue; otherwise
            // the stream is preallocated to the expected size.
            using (var stream = new MemoryStream(checked((int)image.Size)))
            {
                for (var chunkIndex = 0; chunkIndex < image.ChunkCount; chunkIndex++)
                {
                    var response = await FirebaseProductAuthClient.SendAsync(
                        BuildImageChunkDocumentUrl(session.UserId, image.AccountIndex, chunkIndex),
                        "GET",
                        null,
                        null,
                        CreateAuthorizationHeaders(session.IdToken),
                        token).ConfigureAwait(false);
                    EnsureCloudResponse(response, "등록 사진 조각을 불러오지 못했습니다.");
                    var root = DeserializeObject(response.Body);
                    var fields = GetDictionary(root, "fields");
                    var actualIndex = GetFirestoreInteger(fields, "accountIndex");
                    var actualChunk = GetFirestoreInteger(fields, "chunkIndex");
                    var actualHash = GetFirestoreString(fields, "contentHash");
                    var encoded = GetString(GetDictionary(fields, "data"), "bytesValue");
                    // Each chunk document must echo the requested account index, chunk index and
                    // image hash, and must carry data, so a misplaced or mixed-up chunk is
                    // rejected.
                    if (actualIndex != image.AccountIndex ||
                        actualChunk != chunkIndex ||
                        !string.Equals(actualHash, image.Sha256, StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrWhiteSpace(encoded))
                    {
                        throw new InvalidDataException("등록 사진 조각 정보가 올바르지 않습니다.");
                    }

                    var chunk = Convert.FromBase64String(encoded);
                    try
                    {
                        // Each decoded chunk must hold between 1 and 524288 bytes, the same limit
                        // used when uploading.
                        if (chunk.Length == 0 || chunk.Length > 524288)
                        {
                            throw new InvalidDataException("등록 사진 조각 크기가 올바르지 않습니다.");
                        }
                        stream.Write(chunk, 0, chunk.Length);
                    }
                    finally
                    {
                        Array.Clear(chunk, 0, chunk.Length);
                    }
                }
                var result = stream.ToArray();
                // The joined bytes must match both the declared size and the SHA-256 in the
                // metadata; on mismatch the buffer is zeroed before throwing.
                if (result.Length != image.Size ||
                    !string.Equals(
                        ProductCloudLocalSnapshot.ComputeSha256ForSelfTest(result),
                        image.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Array.Clear(result, 0, result.Length);
                    throw new InvalidDataException("등록 사진 무결성 확인에 실패했습니다.");
                }
                return result;
            }
        }

        /// <summary>
        /// Mirrors the cloud file set into the AccountSettings folder, touching only names accepted
        /// by ProductCloudSettingsFilePolicy.
        /// </summary>
        private static void ApplySettingsFiles(Dictionary<string, string> files)
        {
            var allowedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (files != null)
            {
                foreach (var pair in files)
                {
                    // Path.GetFileName drops any directory part of the key; keys that differ only
                    // in case collapse, and the later one wins.
                    var fileName = Path.GetFileName(pair.Key ?? "");
                    if (ProductCloudSettingsFilePolicy.IsAllowed(fileName))
                    {
                        allowedFiles[fileName] = pair.Value ?? "";
                    }
                }
            }

            var settingsDir = ProductAccountStorageScope.Combine("AccountSettings");
            Directory.CreateDirectory(settingsDir);
            // Local policy-allowed files missing from the cloud set are deleted; files the policy
            // does not allow are left alone.
            foreach (var path in Directory.GetFiles(settingsDir))
            {
                var fileName = Path.GetFileName(path);
                if (ProductCloudSettingsFilePolicy.IsAllowed(fileName) && !allowedFiles.ContainsKey(fileName))
                {
                    File.Delete(path);
                }
            }
            foreach (var pair in allowedFiles)
            {
                var destination = Path.Combine(settingsDir, pair.Key);
                var temporary = destination + ".cloud.tmp";
                // Content is first written as UTF-8 without a BOM to a side file, so a failed
                // write leaves the existing destination intact.
                File.WriteAllText(temporary, pair.Value, new UTF8Encoding(false));
                if (File.Exists(destination))
                {
                    // File.Move fails when the destination exists, so existing files are
                    // overwritten by copy and the temp file is then removed.
                    File.Copy(temporary, destination, true);
                    File.Delete(temporary);
                }
                else
                {
                    File.Move(temporary, destination);
                }
            }
        }

        /// <summary>
        /// Rejects documents whose schemaVersion is not 1, whose revision is below 1, whose
        /// payloadJson is blank, or whose stored hash does not match a SHA-256 recomputed over the
        /// UTF-8 payloadJson.
        /// </summary>
        private static ProductCloudSettingsDocument ParseSettingsDocument(string json)
        {
            var root = DeserializeObject(json);
            var fields = GetDictionary(root, "fields");
            if (fields == null)
            {
                throw new InvalidDataException("클라우드 설정 문서 형식이 올바르지 않습니다.");
            }
            var schemaVersion = GetFirestoreInteger(fields, "schemaVersion");
            var revision = GetFirestoreLong(fields, "revision");
            var payloadJson = GetFirestoreString(fields, "payloadJson");
            // The hash is lowercased so later comparisons and the stored value share one form.
            var payloadHash = GetFirestoreString(fields, "payloadHash").ToLowerInvariant();
            var updatedAt = GetFirestoreTimestamp(fields, "updatedAt");
            if (schemaVersion != 1 ||
                revision < 1 ||
                string.IsNullOrWhiteSpace(payloadJson) ||
                !ProductCloudSettingsFilePolicy.IsSha256(payloadHash) ||
                !string.Equals(
                    ProductCloudLocalSnapshot.ComputeSha256ForSelfTest(Encoding.UTF8.GetBytes(payloadJson)),
                    payloadHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("클라우드 설정 문서 무결성 확인에 실패했습니다.");
            }
            var payload = Serializer.Deserialize<ProductCloudSettingsPayload>(payloadJson);
            if (payload == null)
            {
                throw new InvalidDataException("클라우드 설정 내용을 읽지 못했습니다.");
            }
            payload.Normalize();
            // An updatedAt that is missing or unparseable falls back to the current time rather
            // than failing the document.
            var updatedAtUtc = DateTime.UtcNow;
            if (DateTimeOffset.TryParse(updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            {
                updatedAtUtc = parsed.UtcDateTime;
            }
            return new ProductCloudSettingsDocument
            {
                Revision = revision,
                PayloadJson = payloadJson,
                PayloadHash = payloadHash,
                UpdatedAtUtc = updatedAtUtc,
                Payload = payload
            };
        }

        /// <summary>
        /// Each Firestore call carries the Firebase ID token as a Bearer token.
        /// </summary>
        private static Dictionary<string, string> CreateAuthorizationHeaders(string idToken)
        {
            return new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + idToken
            };
        }

        private static string BuildSettingsDocumentUrl(string userId)
        {
            // A null user id becomes an empty segment; ValidateSession normally blocks that before
            // any URL is built.
            return BuildFirestoreBaseUrl() + "/" + Uri.EscapeDataString(SettingsCollectionName) + "/" + Uri.EscapeDataString(userId ?? "");
        }

        private static string BuildImageChunkDocumentUrl(string userId, int accountIndex, int chunkIndex)
        {
            // Account numbers are one-based in the id and chunk indexes are padded to at least
            // three digits: account index 0, chunk 7 gives account-1-chunk-007, while chunk 1234
            // stays 1234.
            var documentId = "account-" + (accountIndex + 1) + "-chunk-" + chunkIndex.ToString("000", CultureInfo.InvariantCulture);
            return BuildSettingsDocumentUrl(userId) + "/image_chunks/" + Uri.EscapeDataString(documentId);
        }

        private static string BuildFirestoreBaseUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" + Uri.EscapeDataString("YOUR_FIREBASE_PROJECT_ID") + "/databases/(default)/documents";
        }

        private static void ValidateSession(ProductAuthSession session)
        {
            // Both a user id and an ID token are needed, because every request path and header is
            // built from them.
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new InvalidOperationException("클라우드 설정 동기화에 필요한 로그인 세션이 없습니다.");
            }
        }

        /// <summary>
        /// Any 2xx status returns; 401 and 403 get their own messages, and other statuses append
        /// the code to the given message, such as "(HTTP 500)".
        /// </summary>
        private static void EnsureCloudResponse(ProductHttpResponse response, string message)
        {
            if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                return;
            }
            if (response.StatusCode == 401)
            {
                throw new InvalidOperationException("프로그램 로그인 세션이 만료되어 클라우드 설정을 동기화하지 못했습니다.");
            }
            if (response.StatusCode == 403)
            {
                throw new InvalidOperationException("클라우드 설정 접근 권한이 없습니다. Firestore 보안 규칙을 확인해 주세요.");
            }
            throw new InvalidOperationException(message + " (HTTP " + response.StatusCode + ")");
        }

        private static Dictionary<string, object> FirestoreString(string value)
        {
            // Firestore REST wraps each field in a typed value object; null becomes an empty
            // string.
            return new Dictionary<string, object> { ["stringValue"] = value ?? "" };
        }

        private static Dictionary<string, object> FirestoreInteger(long value)
        {
            // The Firestore REST JSON form carries 64-bit integers as decimal strings, written
            // here with the invariant culture.
            return new Dictionary<string, object> { ["integerValue"] = value.ToString(CultureInfo.InvariantCulture) };
        }

        private static Dictionary<string, object> FirestoreTimestamp(DateTime value)
        {
            // The round-trip "o" format, after conversion to UTC, yields the ISO 8601 text
            // Firestore reads as a timestamp.
            return new Dictionary<string, object> { ["timestampValue"] = value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) };
        }

        private static Dictionary<string, object> DeserializeObject(string json)
        {
            // A null deserialization result becomes an empty dictionary, so later lookups see
            // missing keys instead of a null root.
            return Serializer.Deserialize<Dictionary<string, object>>(json ?? "") ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            // Returns null both when the key is absent and when its value is not a JSON object.
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            // Missing keys and null values both read as an empty string.
            return source != null && source.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        }

        private static string GetFirestoreString(Dictionary<string, object> fields, string fieldName)
        {
            return GetString(GetDictionary(fields, fieldName), "stringValue");
        }

        private static int GetFirestoreInteger(Dictionary<string, object> fields, string fieldName)
        {
            // The checked cast throws OverflowException when the stored integer does not fit in an
            // int.
            return checked((int)GetFirestoreLong(fields, fieldName));
        }

        private static long GetFirestoreLong(Dictionary<string, object> fields, string fieldName)
        {
            long result;
            // Missing or non-numeric values read as 0, which fails the schemaVersion and revision
            // checks in ParseSettingsDocument.
            return long.TryParse(
                GetString(GetDictionary(fields, fieldName), "integerValue"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out result)
                ? result
                : 0;
        }

        private static string GetFirestoreTimestamp(Dictionary<string, object> fields, string fieldName)
        {
            // Returns the raw timestamp text; ParseSettingsDocument parses it and falls back when
            // it cannot.
            return GetString(GetDictionary(fields, fieldName), "timestampValue");
        }
    }
}
