/*
 * Uploads one runtime-log snapshot per signed-in user and device to a Firestore collection through
 * its REST API, and lets an administrator page through the stored snapshots. UploadAsync checks
 * the session and derives a repeatable document id from the user id and device code. It packs
 * recent records, important records and hourly summaries as JSON text inside Firestore typed
 * string fields, then sends them with a PATCH that carries the session's bearer token.
 * ListAllAsync reads the collection in pages and hands each page to ParseDocuments, which reverses
 * that packing with the same static helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductRuntimeLogClient
    {
        /// <summary>
        /// Collection path segment used by BuildCollectionUrl, so uploads and listings address the
        /// same collection.
        /// </summary>
        private const string CollectionName = "app_runtime_logs";
        /// <summary>
        /// One shared serializer for request bodies, packed JSON fields and listed pages; the
        /// length limit is raised to 8 * 1024 * 1024 = 8,388,608 characters so large pages can
        /// still be parsed.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        internal async Task UploadAsync(
            ProductAuthSession session,
            IEnumerable<ProductRuntimeLogRecord> recent,
            IEnumerable<ProductRuntimeLogRecord> important,
            IEnumerable<ProductRuntimeHourlySummary> hourly,
            CancellationToken token)
        {
            // Fails with ProductAuthException before any network work if the session, user id or
            // id token is missing.
            EnsureSession(session);
            var deviceId = ProductDeviceIdentity.GetShortDeviceCode();
            // The id depends only on user id and device code, so repeated uploads from the same
            // user and device target the same document path.
            var documentId = CreateDocumentId(session.UserId, deviceId);
            var url = BuildCollectionUrl() + "/" + Uri.EscapeDataString(documentId);
            // Prefers the license display name and falls back to the email; both are trimmed, and
            // a missing email becomes an empty string.
            var displayName = !string.IsNullOrWhiteSpace(session.License?.DisplayName)
                ? session.License.DisplayName.Trim()
                : (session.Email ?? "").Trim();
            // Each value is wrapped in a Firestore typed-value object. Recent records keep at most
            // the newest 240 entries and important records at most 80, each message cut to 1000
            // characters.
            var fields = new Dictionary<string, object>
            {
                ["schemaVersion"] = IntegerValue(2),
                ["ownerUid"] = StringValue(session.UserId),
                ["displayName"] = StringValue(Truncate(displayName, 128)),
                ["deviceId"] = StringValue(Truncate(deviceId, 32)),
                ["appVersion"] = StringValue(Truncate(ProductApplicationVersion.CurrentText, 32)),
                ["recentJson"] = StringValue(SerializeRecords(recent, 240)),
                ["importantJson"] = StringValue(SerializeRecords(important, 80)),
                ["hourlyJson"] = StringValue(SerializeHourlySummaries(hourly)),
                ["updatedAt"] = TimestampValue(DateTime.UtcNow)
            };
            // The Firebase id token authorizes the request; the same header shape is reused when
            // listing.
            var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + session.IdToken };
            var response = await FirebaseProductAuthClient.SendAsync(
                url,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(new Dictionary<string, object> { ["fields"] = fields }),
                headers,
                token).ConfigureAwait(false);
            // Any status outside 200–299 becomes a ProductAuthException, so callers see one
            // failure type whatever the HTTP status.
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException("실행 로그를 서버에 저장하지 못했습니다.", false, false);
            }
        }

        internal async Task<List<ProductRuntimeLogDocument>> ListAllAsync(ProductAuthSession administratorSession, CancellationToken token)
        {
            EnsureSession(administratorSession);
            // Only sessions whose license is flagged as administrator may list; other sessions are
            // rejected before any request.
            if (administratorSession.License == null || !administratorSession.License.IsAdministrator)
            {
                throw new ProductAuthException("관리자만 서버 로그를 확인할 수 있습니다.", true, false);
            }

            var result = new List<ProductRuntimeLogDocument>();
            // An empty token requests the first page; each response's nextPageToken drives the
            // following request.
            var pageToken = "";
            // Caps the loop at 50 pages of 20 documents, so one call returns at most 1000
            // documents even if the server keeps sending tokens.
            var maximumPageCount = 50;
            for (var page = 0; page < maximumPageCount; page++)
            {
                var url = BuildCollectionUrl() + "?pageSize=20";
                if (!string.IsNullOrWhiteSpace(pageToken))
                {
                    url += "&pageToken=" + Uri.EscapeDataString(pageToken);
                }

                var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + administratorSession.IdToken };
                var response = await FirebaseProductAuthClient.SendAsync(url, "GET", null, null, headers, token).ConfigureAwait(false);
                // A 403 gets its own message about read permission; other failures report the
                // numeric status.
                if (response.StatusCode < 200 || response.StatusCode >= 300) throw new ProductAuthException(response.StatusCode == 403 ? "서버 로그를 읽을 권한이 없습니다. 최신 Firestore 규칙을 확인해 주세요." : "서버 로그 목록을 불러오지 못했습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")", false, false);
                Dictionary<string, object> root;
                // A null body is treated as empty, and a null result becomes an empty dictionary,
                // so ParseDocuments finds no documents and no next token ends the loop.
                try { root = Serializer.Deserialize<Dictionary<string, object>>(response.Body ?? "") ?? new Dictionary<string, object>(); }
                catch (Exception exception) { throw new ProductAuthException("서버 로그 응답을 해석하지 못했습니다. 로그 양을 나누어 다시 불러오도록 처리했지만 응답 형식이 올바르지 않습니다: " + exception.Message, false, false); }
                result.AddRange(ParseDocuments(root));
                pageToken = GetString(root, "nextPageToken");
                // A missing or blank token means the last page was read.
                if (string.IsNullOrWhiteSpace(pageToken)) break;
            }
            // Newest first; documents whose timestamp failed to parse carry DateTime.MinValue and
            // sort to the end.
            return result.OrderByDescending(value => value.UpdatedAtUtc).ToList();
        }

        /// <summary>
        /// Reduces log documents to the latest update time per owner, comparing owner ids ordinally
        /// after trimming.
        /// </summary>
        internal static Dictionary<string, DateTime> BuildLatestActivityByOwner(IEnumerable<ProductRuntimeLogDocument> logs)
        {
            var result = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (var log in logs ?? Enumerable.Empty<ProductRuntimeLogDocument>())
            {
                var ownerUid = (log?.OwnerUid ?? "").Trim();
                // Entries with a blank owner or an unparsed timestamp are skipped, so an owner
                // appears only if at least one document has a real time.
                if (ownerUid.Length == 0 || log.UpdatedAtUtc == default(DateTime)) continue;
                DateTime current;
                // Keeps the larger time: with documents at 01:01:03 and 01:02:03 for one owner,
                // the second replaces the first and the result holds 01:02:03.
                if (!result.TryGetValue(ownerUid, out current) || log.UpdatedAtUtc > current) result[ownerUid] = log.UpdatedAtUtc;
            }
            return result;
        }

        /// <summary>
        /// Round-trips sample data through the private helpers and returns true only if every check
        /// below holds.
        /// </summary>
        internal static bool VerifySerializationForSelfTest()
        {
            var records = new List<ProductRuntimeLogRecord>
            {
                new ProductRuntimeLogRecord
                {
                    TimestampUtc = new DateTime(2026, 7, 29, 1, 2, 3, DateTimeKind.Utc),
                    AccountIndex = 1,
                    Message = "서버 로그 직렬화 테스트",
                    Important = true
                }
            };
            // One record serialized with a cap of 10 must come back with the same timestamp,
            // account, message and important flag.
            var restored = DeserializeRecords(SerializeRecords(records, 10));
            var documentId = CreateDocumentId("test-user", "ABC123");
            var repeatedDocumentId = CreateDocumentId("test-user", "ABC123");
            // Two documents for one owner, one minute apart, must collapse to a single entry
            // holding the later time.
            var latestActivity = BuildLatestActivityByOwner(new[]
            {
                new ProductRuntimeLogDocument { OwnerUid = "test-user", UpdatedAtUtc = records[0].TimestampUtc.AddMinutes(-1) },
                new ProductRuntimeLogDocument { OwnerUid = "test-user", UpdatedAtUtc = records[0].TimestampUtc }
            });
            var hourly = new ProductRuntimeHourlySummary
            {
                HourKey = "2026073003", AccountIndex = 1, RelistSuccessCount = 120,
                RelistFailureCount = 2, MemoryRestartCount = 1,
                RecoverySuccessCount = 4, LastActivityUtc = records[0].TimestampUtc,
                LastSuccessUtc = records[0].TimestampUtc
            };
            var restoredHourly = DeserializeHourlySummaries(SerializeHourlySummaries(new[] { hourly }));
            DateTime effectiveUtc;
            // The document id must be 64 characters, which is SHA-256 in lowercase hex, and must
            // repeat for the same inputs. The last two checks expect ShouldPersistDetailed to
            // reject the first sample message and accept the second.
            return restored.Count == 1
                && restored[0].TimestampUtc == records[0].TimestampUtc
                && restored[0].AccountIndex == 1
                && restored[0].Message == records[0].Message
                && restored[0].Important
                && documentId.Length == 64
                && string.Equals(documentId, repeatedDocumentId, StringComparison.Ordinal)
                && latestActivity.Count == 1 && latestActivity.TryGetValue("test-user", out effectiveUtc)
                && effectiveUtc == records[0].TimestampUtc
                && restoredHourly.Count == 1
                && restoredHourly[0].HourKey == hourly.HourKey
                && restoredHourly[0].RelistSuccessCount == 120
                && restoredHourly[0].MemoryRestartCount == 1
                && !ProductRuntimeLogCoordinator.ShouldPersistDetailed("[계정 1] 재등록 성공: 테스트")
                && ProductRuntimeLogCoordinator.ShouldPersistDetailed("[계정 1] 10회차 완료: 45개 처리");
        }

        private static List<ProductRuntimeLogDocument> ParseDocuments(Dictionary<string, object> root)
        {
            var result = new List<ProductRuntimeLogDocument>();
            object rawDocuments;
            // Firestore list responses carry documents in a "documents" array; if it is absent or
            // not enumerable, an empty list is returned.
            var documents = root != null && root.TryGetValue("documents", out rawDocuments) ? rawDocuments as IEnumerable : null;
            if (documents == null) return result;

            foreach (var item in documents)
            {
                var document = item as Dictionary<string, object>;
                if (document == null) continue;
                // Items that are not objects or have no "fields" object are skipped, not reported.
                var fields = GetDictionary(document, "fields");
                if (fields == null) continue;
                var parsed = new ProductRuntimeLogDocument
                {
                    DocumentId = GetDocumentId(GetString(document, "name")),
                    OwnerUid = GetFirestoreString(fields, "ownerUid"),
                    DisplayName = GetFirestoreString(fields, "displayName"),
                    DeviceId = GetFirestoreString(fields, "deviceId"),
                    AppVersion = GetFirestoreString(fields, "appVersion"),
                    Recent = DeserializeRecords(GetFirestoreString(fields, "recentJson")),
                    Important = DeserializeRecords(GetFirestoreString(fields, "importantJson")),
                    Hourly = DeserializeHourlySummaries(GetFirestoreString(fields, "hourlyJson"))
                };
                // UpdatedAtUtc is passed as an out argument, so it must stay a field; a failed
                // parse leaves it at DateTime.MinValue.
                DateTime.TryParse(GetFirestoreTimestamp(fields, "updatedAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed.UpdatedAtUtc);
                result.Add(parsed);
            }
            return result;
        }

        private static string SerializeRecords(IEnumerable<ProductRuntimeLogRecord> records, int maximum)
        {
            // Keeps the last entries: 300 records with a maximum of 240 skip the first 60 and
            // serialize the remaining 240.
            var rows = (records ?? Enumerable.Empty<ProductRuntimeLogRecord>()).TakeLastCompat(maximum)
                .Select(value => new Dictionary<string, object>
                {
                    ["utc"] = value.TimestampUtc.ToString("o", CultureInfo.InvariantCulture),
                    ["account"] = value.AccountIndex,
                    ["message"] = Truncate(value.Message, 1000),
                    ["important"] = value.Important
                }).ToList();
            return Serializer.Serialize(rows);
        }

        private static List<ProductRuntimeLogRecord> DeserializeRecords(string json)
        {
            var result = new List<ProductRuntimeLogRecord>();
            try
            {
                // Null input is read as an empty array; any non-array JSON yields an empty list.
                var rows = Serializer.DeserializeObject(json ?? "[]") as IEnumerable;
                if (rows == null) return result;
                foreach (var item in rows)
                {
                    var row = item as Dictionary<string, object>;
                    if (row == null) continue;
                    DateTime timestamp;
                    // AssumeUniversal with AdjustToUniversal makes the result a UTC value;
                    // unparsable text leaves MinValue.
                    DateTime.TryParse(GetString(row, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out timestamp);
                    int account;
                    // Numbers arrive as boxed numeric objects and are parsed back through their
                    // invariant string form; a missing or non-integer value gives 0.
                    int.TryParse(GetString(row, "account"), NumberStyles.Integer, CultureInfo.InvariantCulture, out account);
                    bool important;
                    // A JSON boolean becomes "True" or "False" through GetString, which
                    // bool.TryParse accepts; anything else gives false.
                    bool.TryParse(GetString(row, "important"), out important);
                    result.Add(new ProductRuntimeLogRecord
                    {
                        TimestampUtc = timestamp,
                        AccountIndex = account,
                        Message = GetString(row, "message"),
                        Important = important
                    });
                }
            }
            catch { }
            // Any exception during parsing is swallowed, and the records collected before it are
            // returned.
            return result;
        }

        private static string SerializeHourlySummaries(IEnumerable<ProductRuntimeHourlySummary> summaries)
        {
            // Null summaries are dropped and the rest are ordered by hour key, then account, so
            // the packed JSON has a stable order.
            var rows = (summaries ?? Enumerable.Empty<ProductRuntimeHourlySummary>())
                .Where(value => value != null)
                .OrderBy(value => value.HourKey)
                .ThenBy(value => value.AccountIndex)
                .Select(BuildHourlyPayload)
                .ToList();
            return Serializer.Serialize(rows);
        }

        private static List<ProductRuntimeHourlySummary> DeserializeHourlySummaries(string json)
        {
            var result = new List<ProductRuntimeHourlySummary>();
            try
            {
                var rows = Serializer.DeserializeObject(json ?? "[]") as IEnumerable;
                if (rows == null) return result;
                foreach (var item in rows)
                {
                    var row = item as Dictionary<string, object>;
                    if (row == null) continue;
                    var summary = ParseHourlySummary(row);
                    // Rows without an hour key are dropped, including those written from a null
                    // summary by BuildHourlyPayload.
                    if (summary != null && !string.IsNullOrWhiteSpace(summary.HourKey)) result.Add(summary);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Maps a summary to the short JSON keys that ParseHourlySummary reads back; a null summary
        /// yields an empty hour, account -1 and zero counts.
        /// </summary>
        internal static Dictionary<string, object> BuildHourlyPayload(ProductRuntimeHourlySummary value)
        {
            return new Dictionary<string, object>
            {
                ["hour"] = value?.HourKey ?? "",
                ["account"] = value?.AccountIndex ?? -1,
                ["relistSuccess"] = value?.RelistSuccessCount ?? 0,
                ["relistFailure"] = value?.RelistFailureCount ?? 0,
                ["memoryRestart"] = value?.MemoryRestartCount ?? 0,
                ["autoLoginSuccess"] = value?.AutoLoginSuccessCount ?? 0,
                ["vpnReconnect"] = value?.VpnReconnectCount ?? 0,
                ["recoverySuccess"] = value?.RecoverySuccessCount ?? 0,
                ["premiumSuccess"] = value?.PremiumSuccessCount ?? 0,
                ["premiumFailure"] = value?.PremiumFailureCount ?? 0,
                ["timeoutOrError"] = value?.TimeoutOrErrorCount ?? 0,
                ["lastActivityUtc"] = (value?.LastActivityUtc ?? default(DateTime)).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                ["lastSuccessUtc"] = (value?.LastSuccessUtc ?? default(DateTime)).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Inverse of BuildHourlyPayload: a missing account becomes -1, missing counts become 0,
        /// and missing times become DateTime.MinValue.
        /// </summary>
        internal static ProductRuntimeHourlySummary ParseHourlySummary(Dictionary<string, object> fields)
        {
            if (fields == null) return null;
            var value = new ProductRuntimeHourlySummary
            {
                HourKey = GetString(fields, "hour"),
                AccountIndex = GetInteger(fields, "account", -1),
                RelistSuccessCount = GetInteger(fields, "relistSuccess"),
                RelistFailureCount = GetInteger(fields, "relistFailure"),
                MemoryRestartCount = GetInteger(fields, "memoryRestart"),
                AutoLoginSuccessCount = GetInteger(fields, "autoLoginSuccess"),
                VpnReconnectCount = GetInteger(fields, "vpnReconnect"),
                RecoverySuccessCount = GetInteger(fields, "recoverySuccess"),
                PremiumSuccessCount = GetInteger(fields, "premiumSuccess"),
                PremiumFailureCount = GetInteger(fields, "premiumFailure"),
                TimeoutOrErrorCount = GetInteger(fields, "timeoutOrError")
            };
            DateTime.TryParse(GetString(fields, "lastActivityUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value.LastActivityUtc);
            DateTime.TryParse(GetString(fields, "lastSuccessUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value.LastSuccessUtc);
            return value;
        }

        /// <summary>
        /// Parses through the invariant string form, so boxed numbers and numeric strings both
        /// work; anything else returns the fallback.
        /// </summary>
        private static int GetInteger(Dictionary<string, object> source, string key, int fallback = 0)
        {
            int value;
            return int.TryParse(GetString(source, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static void EnsureSession(ProductAuthSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new ProductAuthException("실행 로그 서버 연결에 필요한 로그인 세션이 없습니다.", false, false);
            }
        }

        /// <summary>
        /// Hashes "userId|DEVICE" with SHA-256 and returns 64 lowercase hex characters; the device
        /// code is trimmed and upper-cased, so "abc123" and "ABC123" give the same id.
        /// </summary>
        private static string CreateDocumentId(string userId, string deviceId)
        {
            var material = Encoding.UTF8.GetBytes((userId ?? "").Trim() + "|" + (deviceId ?? "").Trim().ToUpperInvariant());
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    // Each byte becomes two hex digits ("x2"), so 32 hash bytes give the
                    // 64-character id.
                    return string.Concat(sha256.ComputeHash(material).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
                }
            }
            finally { Array.Clear(material, 0, material.Length); }
        }

        private static string BuildCollectionUrl()
        {
            // Builds the REST URL for the collection in the default database; document ids and
            // query strings are appended by the callers.
            return "https://firestore.googleapis.com/v1/projects/" + Uri.EscapeDataString("your-firebase-project-id") + "/databases/(default)/documents/" + CollectionName;
        }

        /// <summary>
        /// Firestore REST values are objects tagged by type; null strings are sent as empty
        /// strings.
        /// </summary>
        private static Dictionary<string, object> StringValue(string value) { return new Dictionary<string, object> { ["stringValue"] = value ?? "" }; }
        /// <summary>
        /// Firestore's REST format carries integer values as decimal strings, hence the invariant
        /// ToString.
        /// </summary>
        private static Dictionary<string, object> IntegerValue(long value) { return new Dictionary<string, object> { ["integerValue"] = value.ToString(CultureInfo.InvariantCulture) }; }
        /// <summary>
        /// Timestamps are sent as UTC round-trip text, which GetFirestoreTimestamp later reads back
        /// for DateTime parsing.
        /// </summary>
        private static Dictionary<string, object> TimestampValue(DateTime value) { return new Dictionary<string, object> { ["timestampValue"] = value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) }; }
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }
        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            // A missing key or null source gives an empty string, never null, so callers can parse
            // or trim without checks.
            return source != null && source.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        }
        /// <summary>
        /// Reads fields.name.stringValue, returning an empty string when any level is missing.
        /// </summary>
        private static string GetFirestoreString(Dictionary<string, object> fields, string name) { return GetString(GetDictionary(fields, name), "stringValue"); }
        private static string GetFirestoreTimestamp(Dictionary<string, object> fields, string name) { return GetString(GetDictionary(fields, name), "timestampValue"); }
        private static string GetDocumentId(string name)
        {
            // Names without a slash are returned whole; null gives an empty string.
            var index = (name ?? "").LastIndexOf('/');
            return index < 0 ? name ?? "" : name.Substring(index + 1);
        }
        /// <summary>
        /// Cuts by character count; text at or under the limit is returned unchanged and null
        /// becomes empty.
        /// </summary>
        private static string Truncate(string value, int maximum) { var text = value ?? ""; return text.Length <= maximum ? text : text.Substring(0, maximum); }
    }

    internal static class ProductRuntimeLogEnumerableExtensions
    {
        /// <summary>
        /// Returns the last count items after copying the source into a list; a null source or a
        /// count of zero or less yields nothing.
        /// </summary>
        internal static IEnumerable<T> TakeLastCompat<T>(this IEnumerable<T> source, int count)
        {
            var materialized = (source ?? Enumerable.Empty<T>()).ToList();
            // Example: 5 items and count 3 skip 2 and return the last 3; a count above the length
            // skips none.
            return materialized.Skip(Math.Max(0, materialized.Count - Math.Max(0, count)));
        }
    }
}
