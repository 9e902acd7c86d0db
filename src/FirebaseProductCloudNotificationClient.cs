/*
 * Writes account alerts to a Firestore collection through the REST API. UploadAsync checks the
 * session and derives a deterministic document id with CreateDocumentId. It builds the field map
 * with BuildDocument and PATCHes it with the session's bearer token, turning failing status codes
 * into ProductAuthException. A trade's first alert and its later completion hash to the same id,
 * so the completion updates that document's status. VerifyForSelfTest runs BuildDocument and
 * CreateDocumentId offline, without sending anything.
 */
using System;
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
    /// <summary>
    /// Stores the program's account alerts as Firestore documents in app_cloud_notifications, one
    /// document per alert, so they can be read away from this PC. Alerts about one trade share a
    /// document, which a trade completion later marks as completed.
    /// </summary>
    internal sealed class FirebaseProductCloudNotificationClient
    {
        private const string CollectionName = "app_cloud_notifications";
        /// <summary>
        /// Shared by request bodies and the self-test's round trip; MaxJsonLength is 1 MB.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// A new alert is written whole with PATCH, so a retry after a lost response overwrites
        /// the same document instead of adding a second one. A trade completion writes only the
        /// status fields and requires the trade's document to exist; when it does not (404), there
        /// is nothing to complete and the call succeeds.
        /// </summary>
        internal async Task UploadAsync(ProductAuthSession session, ProductCloudNotificationRecord record, CancellationToken token)
        {
            // Runs before anything else, so no URL is built and no request is sent without a user
            // id and an id token.
            EnsureSession(session);
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            // The id is escaped as a path segment; being lowercase hex, it passes through
            // unchanged.
            var url = BuildCollectionUrl() + "/" + Uri.EscapeDataString(CreateDocumentId(session.UserId, record));
            if (record.TradeCompleted)
            {
                // The update mask limits the write to the three status fields, so message, tradeId
                // and the other fields stay as they are. currentDocument.exists=true makes the
                // server refuse the write rather than create a document holding only status
                // fields.
                url += "?updateMask.fieldPaths=status&updateMask.fieldPaths=completedAt" +
                       "&updateMask.fieldPaths=updatedAt&currentDocument.exists=true";
            }
            var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + session.IdToken };
            var response = await FirebaseProductAuthClient.SendAsync(
                url,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(BuildDocument(session.UserId, record)),
                headers,
                token).ConfigureAwait(false);
            // Only a completion tolerates 404; a 404 on a new alert falls through to the generic
            // error below.
            if (record.TradeCompleted && response.StatusCode == 404)
            {
                return;
            }
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException("클라우드 알림 저장 중 로그인 세션이 만료되었습니다.", false, false);
            }
            // Any other status outside 200–299 throws. 403 gets a permissions message, and the
            // rest quote the code, e.g. 500 gives "(HTTP 500)".
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(response.StatusCode == 403
                    ? "클라우드 알림을 저장할 권한이 없습니다. 최신 Firestore 규칙을 확인해 주세요."
                    : "클라우드 알림을 서버에 저장하지 못했습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")", false, false);
            }
        }

        /// <summary>
        /// Builds a purchase alert and its completion and checks the written fields, that a
        /// trade's document id is 64 characters, repeatable and shared by its completion, and that
        /// two plain alerts get different ids.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            // A fixed UTC instant lets the createdAt check compare a known timestamp prefix.
            var createdUtc = new DateTime(2026, 8, 6, 1, 2, 3, DateTimeKind.Utc);
            var alert = new ProductCloudNotificationRecord
            {
                CreatedUtc = createdUtc,
                AccountIndex = 0,
                Kind = DashboardNotificationKind.Transaction,
                Message = "신규 거래번호 감지 / 구매신청 알림 / 거래 2026080600000001",
                TradeId = "2026080600000001",
                ChatChannelNo = "778899",
                ChatType = "sell"
            };
            // Same TradeId as the alert but five minutes later and with no message, so matching
            // ids show the time and message are ignored for trades.
            var completion = new ProductCloudNotificationRecord
            {
                CreatedUtc = createdUtc.AddMinutes(5),
                AccountIndex = 0,
                TradeId = "2026080600000001",
                TradeCompleted = true
            };
            // This record and the next differ only in Message, so their differing ids show that
            // the message is part of the key for alerts without a trade.
            var plain = new ProductCloudNotificationRecord
            {
                CreatedUtc = createdUtc,
                AccountIndex = 1,
                Kind = DashboardNotificationKind.Warning,
                Message = "아스펠 재등록 실패"
            };
            var otherPlain = new ProductCloudNotificationRecord
            {
                CreatedUtc = createdUtc,
                AccountIndex = 1,
                Kind = DashboardNotificationKind.Warning,
                Message = "네몬 재등록 실패"
            };
            // Serializing and deserializing means the checks read the same JSON shape that
            // UploadAsync sends, with nested objects coming back as dictionaries.
            var alertFields = GetDictionary(Serializer.Deserialize<Dictionary<string, object>>(
                Serializer.Serialize(BuildDocument("test-user", alert))), "fields");
            var completionFields = GetDictionary(Serializer.Deserialize<Dictionary<string, object>>(
                Serializer.Serialize(BuildDocument("test-user", completion))), "fields");
            var alertId = CreateDocumentId("test-user", alert);
            // completionFields.Count == 3 confirms that a completion carries nothing outside its
            // update mask.
            return alertFields != null && completionFields != null
                && GetFirestoreString(alertFields, "ownerUid") == "test-user"
                && GetFirestoreString(alertFields, "kind") == "transaction"
                && GetFirestoreString(alertFields, "status") == "new"
                && GetFirestoreString(alertFields, "tradeId") == "2026080600000001"
                && GetFirestoreString(alertFields, "chatChannelNo") == "778899"
                && GetFirestoreString(alertFields, "chatType") == "sell"
                && GetString(GetDictionary(alertFields, "accountIndex"), "integerValue") == "0"
                && GetString(GetDictionary(alertFields, "createdAt"), "timestampValue").StartsWith("2026-08-06T01:02:03", StringComparison.Ordinal)
                && completionFields.Count == 3
                && GetFirestoreString(completionFields, "status") == "completed"
                && alertId.Length == 64
                && alertId == CreateDocumentId("test-user", alert)
                && alertId == CreateDocumentId("test-user", completion)
                && alertId != CreateDocumentId("other-user", alert)
                && CreateDocumentId("test-user", plain) != CreateDocumentId("test-user", otherPlain);
        }

        /// <summary>
        /// A completion carries only status, completedAt and updatedAt, which are exactly the
        /// fields of its update mask.
        /// </summary>
        private static Dictionary<string, object> BuildDocument(string userId, ProductCloudNotificationRecord record)
        {
            Dictionary<string, object> fields;
            if (record.TradeCompleted)
            {
                fields = new Dictionary<string, object>
                {
                    ["status"] = StringValue("completed"),
                    ["completedAt"] = TimestampValue(record.CreatedUtc),
                    ["updatedAt"] = TimestampValue(record.CreatedUtc)
                };
            }
            else
            {
                // A new alert: kind is the lowercased enum name (Transaction gives "transaction"),
                // the message is cut to 1000 characters, and null strings become "" through
                // StringValue.
                fields = new Dictionary<string, object>
                {
                    ["schemaVersion"] = IntegerValue(1),
                    ["ownerUid"] = StringValue(userId),
                    ["deviceId"] = StringValue(ProductDeviceIdentity.GetShortDeviceCode()),
                    ["accountIndex"] = IntegerValue(record.AccountIndex),
                    ["kind"] = StringValue(record.Kind.ToString().ToLowerInvariant()),
                    ["message"] = StringValue(Truncate(record.Message, 1000)),
                    ["status"] = StringValue("new"),
                    ["tradeId"] = StringValue(record.TradeId),
                    ["chatChannelNo"] = StringValue(record.ChatChannelNo),
                    ["chatType"] = StringValue(record.ChatType),
                    ["createdAt"] = TimestampValue(record.CreatedUtc),
                    ["updatedAt"] = TimestampValue(record.CreatedUtc)
                };
            }
            return new Dictionary<string, object> { ["fields"] = fields };
        }

        /// <summary>
        /// The id is the SHA-256 of the user id and either the trade number or, for an alert
        /// without a trade, the creation time, account and message: 64 lowercase hex characters.
        /// </summary>
        private static string CreateDocumentId(string userId, ProductCloudNotificationRecord record)
        {
            // A trade key uses only the trade number, so an alert and its completion collide on
            // purpose. Otherwise the UTC ticks, account index and message together separate alerts
            // from the same user.
            var key = string.IsNullOrEmpty(record.TradeId)
                ? "alert|" + record.CreatedUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                  record.AccountIndex.ToString(CultureInfo.InvariantCulture) + "|" + (record.Message ?? "")
                : "trade|" + record.TradeId;
            // The user id is trimmed and null becomes "", so the same user always hashes to the
            // same prefix; the self-test checks that a different user gives a different id.
            var material = Encoding.UTF8.GetBytes((userId ?? "").Trim() + "|" + key);
            using (var sha256 = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, and each becomes two lowercase hex digits through "x2",
                // giving 64 characters.
                return string.Concat(sha256.ComputeHash(material).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        private static void EnsureSession(ProductAuthSession session)
        {
            // Whitespace-only values count as missing, the same as null or empty.
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new ProductAuthException("클라우드 알림 서버 연결에 필요한 로그인 세션이 없습니다.", false, false);
            }
        }

        private static string BuildCollectionUrl()
        {
            // The project id is escaped into the path; the database is always "(default)" and the
            // collection is fixed.
            return "https://firestore.googleapis.com/v1/projects/" + Uri.EscapeDataString(ProductAuthSettings.FirebaseProjectId) + "/databases/(default)/documents/" + CollectionName;
        }

        private static Dictionary<string, object> StringValue(string value) { return new Dictionary<string, object> { ["stringValue"] = value ?? "" }; }
        /// <summary>
        /// Firestore's REST encoding carries 64-bit integers as decimal strings, so 0 is sent as
        /// "0".
        /// </summary>
        private static Dictionary<string, object> IntegerValue(long value) { return new Dictionary<string, object> { ["integerValue"] = value.ToString(CultureInfo.InvariantCulture) }; }
        /// <summary>
        /// The "o" format gives a UTC round-trip form such as yyyy-MM-ddTHH:mm:ss.fffffffZ, which
        /// the self-test checks by prefix.
        /// </summary>
        private static Dictionary<string, object> TimestampValue(DateTime value) { return new Dictionary<string, object> { ["timestampValue"] = value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) }; }
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            // A null source, a missing key or a value that is not a dictionary all give null, so
            // chained lookups do not throw.
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }
        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            // A missing key or a null source gives "", which lets the self-test compare strings
            // directly.
            return source != null && source.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        }
        private static string GetFirestoreString(Dictionary<string, object> fields, string name) { return GetString(GetDictionary(fields, name), "stringValue"); }
        private static string Truncate(string value, int maximum) { var text = value ?? ""; return text.Length <= maximum ? text : text.Substring(0, maximum); }
    }
}
