/*
 * Keeps each regular account's marketplace login in a Firestore REST document named after the
 * product user's uid, with one map field per account, and reads them all back. SaveAsync builds a
 * body in Firestore's typed-value JSON shape and sends it with PATCH and an update mask limited to
 * that one field. It then saves the login locally only if the stored document returned by the
 * server matches what was sent. LoadAsync fetches the whole document with GET and turns every
 * well-formed account field into an entry keyed by zero-based index. Both methods send the
 * session's ID token as a Bearer header and turn failed status codes into ProductAuthException
 * through EnsureSuccess. The GetDictionary and GetString helpers return null or empty text for any
 * missing or wrongly typed level, so the deep lookups can walk an unexpected document shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Keeps the marketplace logins of a product user's regular accounts in one Firestore document,
    /// app_marketplace_credentials/{uid}, with one map field per account ("account_1" for account
    /// index 0). The main window keeps a login only after the server has stored it.
    /// </summary>
    internal sealed class FirebaseProductMarketplaceCredentialClient
    {
        /// <summary>
        /// This is the collection segment of the URL in BuildDocumentUrl, where it is appended
        /// without escaping, unlike the project id and the uid.
        /// </summary>
        private const string CollectionName = "app_marketplace_credentials";
        /// <summary>
        /// One serializer is shared by both directions, and the limit of 1,048,576 characters
        /// applies to every request body it writes and every response it reads.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Writes only this account's field (update mask), so the other accounts' logins stay as
        /// stored. Once the server has stored it, the login is kept in memory for the account.
        /// </summary>
        internal async Task SaveAsync(ProductAuthSession session, int accountIndex, string userId, string password,
            CancellationToken token = default(CancellationToken))
        {
            // The uid forms the document path and the ID token authorizes the request, so neither
            // call can proceed without both.
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new ProductAuthException("로그인 정보 서버 저장에 필요한 프로그램 로그인 세션이 없습니다.", false, false);
            }
            // The index is rejected before any field name, body or request is built.
            if (!RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                throw new ArgumentOutOfRangeException("accountIndex");
            }
            // Same rule as AccountCredentialStore.Save: the id is trimmed, the password is kept as
            // typed.
            string normalizedUserId = (userId ?? "").Trim();
            // An id made only of whitespace is empty after Trim and is refused, while the password
            // is refused only when null or empty, so a password of spaces passes.
            if (normalizedUserId.Length == 0 || string.IsNullOrEmpty(password))
            {
                throw new ProductAuthException("아이디와 비밀번호를 모두 입력해 주세요.", true, false);
            }

            // For example, index 2 gives "account_3", and the same name is used for the mask and
            // for finding the field in the reply.
            string fieldName = GetFieldName(accountIndex);
            // Each value is wrapped in its Firestore type key, and the account is a mapValue whose
            // own fields hold the id, password, a UTC timestamp in round-trip format and the
            // device code.
            var document = new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    [fieldName] = new Dictionary<string, object>
                    {
                        ["mapValue"] = new Dictionary<string, object>
                        {
                            ["fields"] = new Dictionary<string, object>
                            {
                                ["userId"] = new Dictionary<string, object> { ["stringValue"] = normalizedUserId },
                                ["password"] = new Dictionary<string, object> { ["stringValue"] = password },
                                ["updatedAt"] = new Dictionary<string, object>
                                {
                                    ["timestampValue"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                                },
                                ["updatedByDevice"] = new Dictionary<string, object>
                                {
                                    ["stringValue"] = ProductDeviceIdentity.GetShortDeviceCode()
                                },
                            },
                        },
                    },
                },
            };
            var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + session.IdToken };
            // With updateMask.fieldPaths naming only this field, Firestore writes just that field.
            // If the document does not exist yet, it creates it.
            var response = await FirebaseProductAuthClient.SendAsync(
                BuildDocumentUrl(session.UserId) + "?updateMask.fieldPaths=" + fieldName,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(document),
                headers,
                token).ConfigureAwait(false);
            // A failed status throws here, before the reply is parsed and before anything is saved
            // locally.
            EnsureSuccess(response, "로그인 정보를 서버에 저장하지 못했습니다",
                "서버 정책에서 이 계정의 로그인 정보 저장을 허용하지 않았습니다. 이용권의 사용 가능 계정 수를 확인해 주세요.");

            // The answer is the stored document. The login is kept only if the server holds
            // exactly what was sent.
            var root = Serializer.Deserialize<Dictionary<string, object>>(response.Body ?? "") ?? new Dictionary<string, object>();
            // Walks fields → account_N → mapValue → fields, and any missing level yields null.
            var stored = GetDictionary(GetDictionary(GetDictionary(GetDictionary(root, "fields"), fieldName), "mapValue"), "fields");
            // Ordinal comparison demands an exact match. A missing value reads as empty text,
            // which can never equal the non-empty id or password checked above.
            if (!string.Equals(GetString(GetDictionary(stored, "userId"), "stringValue"), normalizedUserId, StringComparison.Ordinal) ||
                !string.Equals(GetString(GetDictionary(stored, "password"), "stringValue"), password, StringComparison.Ordinal))
            {
                throw new ProductAuthException("서버에 저장된 로그인 정보를 확인하지 못했습니다.", false, false);
            }
            // The local slot is chosen through AccountConfig.GetRegularCredentialIndex rather than
            // the raw index, and it is written only after the server copy has been confirmed.
            AccountCredentialStore.Save(AccountConfig.GetRegularCredentialIndex(accountIndex), normalizedUserId, password);
        }

        /// <summary>
        /// Reads the stored document: "account_N" becomes regular account index N - 1. A user with no
        /// document yet (404) has no stored logins.
        /// </summary>
        internal async Task<Dictionary<int, AccountCredential>> LoadAsync(ProductAuthSession session,
            CancellationToken token = default(CancellationToken))
        {
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new ProductAuthException("로그인 정보를 서버에서 불러오는 데 필요한 프로그램 로그인 세션이 없습니다.", false, false);
            }
            var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + session.IdToken };
            // A plain GET with no body or content type, sent to the same document URL without a
            // mask.
            var response = await FirebaseProductAuthClient.SendAsync(
                BuildDocumentUrl(session.UserId), "GET", null, null, headers, token).ConfigureAwait(false);
            var credentials = new Dictionary<int, AccountCredential>();
            // 404 is checked before EnsureSuccess, which would otherwise throw for it, and it
            // means no logins are stored.
            if (response.StatusCode == 404)
            {
                return credentials;
            }
            EnsureSuccess(response, "로그인 정보를 서버에서 불러오지 못했습니다",
                "서버 정책에서 이 사용자의 로그인 정보 읽기를 허용하지 않았습니다.");

            // A null result becomes an empty map, so the lookups below simply find no fields.
            var root = Serializer.Deserialize<Dictionary<string, object>>(response.Body ?? "") ?? new Dictionary<string, object>();
            var fields = GetDictionary(root, "fields") ?? new Dictionary<string, object>();
            foreach (string fieldName in fields.Keys)
            {
                int accountNumber;
                // Keeps only names of the form "account_" plus digits. NumberStyles.None permits
                // no sign or spaces, and numbers below 1 or too large for int are skipped. For
                // example, "account_03" becomes index 2, and if "account_3" is also present, the
                // one enumerated later wins.
                if (!fieldName.StartsWith("account_", StringComparison.Ordinal) ||
                    !int.TryParse(fieldName.Substring("account_".Length), NumberStyles.None, CultureInfo.InvariantCulture, out accountNumber) ||
                    accountNumber < 1)
                {
                    continue;
                }
                // A field that is not a map gives a null here, and the entry below then holds
                // empty id and password.
                var stored = GetDictionary(GetDictionary(GetDictionary(fields, fieldName), "mapValue"), "fields");
                credentials[accountNumber - 1] = new AccountCredential
                {
                    UserId = GetString(GetDictionary(stored, "userId"), "stringValue"),
                    Password = GetString(GetDictionary(stored, "password"), "stringValue")
                };
            }
            return credentials;
        }

        /// <summary>
        /// An expired session (401), a refusal by the server's rules (403) and any other failure
        /// each throw with the action that failed.
        /// </summary>
        private static void EnsureSuccess(ProductHttpResponse response, string failedAction, string refusedMessage)
        {
            // 401 is tested first, so an expired token always gets the session message whatever
            // the caller's refusal text.
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException("프로그램 로그인 세션이 만료되어 " + failedAction + ".", false, false);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException(refusedMessage, true, false);
            }
            // Every other status outside 2xx throws with the code appended, for example "... (HTTP
            // 500)", which also covers a 404 from SaveAsync.
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(failedAction + ". (HTTP " +
                    response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")", false, false);
            }
        }

        /// <summary>
        /// Account index 0 is "account_1". The name needs no quoting in an update mask.
        /// </summary>
        private static string GetFieldName(int accountIndex)
        {
            // This is the inverse of LoadAsync's accountNumber - 1.
            return "account_" + (accountIndex + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildDocumentUrl(string userId)
        {
            // "(default)" is Firestore's default database id.
            return "https://firestore.googleapis.com/v1/projects/" + Uri.EscapeDataString(ProductAuthSettings.FirebaseProjectId) +
                   "/databases/(default)/documents/" + CollectionName + "/" + Uri.EscapeDataString(userId ?? "");
        }

        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            // The `as` cast turns values that are not maps, such as strings or arrays, into null
            // instead of throwing.
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            // Numbers and booleans become invariant text, and an absent key or null value becomes
            // empty text.
            return source != null && source.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        }
    }
}
