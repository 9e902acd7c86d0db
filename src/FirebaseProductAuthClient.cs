/*
 * Signs users in against the Firebase Authentication REST endpoints, checks their Firestore
 * license document and binds it to the current PC. It also lets an administrator create, list,
 * edit, reset and delete buyer licenses and publish the desktop release record. Every request goes
 * through SendAsync, which returns status, body and server time even for HTTP error codes, so each
 * caller maps status codes to ProductAuthException itself. Administrator operations first refresh
 * and re-check the administrator session, then hand the refreshed session back so the caller can
 * replace its copy. Documents travel in Firestore's typed-value shape ("fields" → name →
 * "stringValue"/"integerValue"/…), built as nested dictionaries and read back by the GetFirestore*
 * helpers through one shared serializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductAuthClient
    {
        /// <summary>
        /// One serializer instance serves every request and response in the class. Its
        /// MaxJsonLength of 1 MiB caps how large a response body can be and still be deserialized,
        /// and the same limit applies when serializing.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = 1024 * 1024,
        };

        /// <summary>
        /// Reads the single release document using the session's current ID token without
        /// refreshing it, so a stale token comes back as 401. A null result means no release
        /// document exists, not an error. Non-2xx statuses other than 401/403/404 are raised with
        /// the second flag false.
        /// </summary>
        internal async Task<ProductReleaseInfo> GetProductReleaseAsync(ProductAuthSession session,
            CancellationToken token)
        {
            EnsureConfigured();
            // A non-null License is required, so only a session that has already passed license
            // validation can check for updates.
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) ||
                string.IsNullOrWhiteSpace(session.IdToken) || session.License == null)
            {
                throw new ProductAuthException(
                    "업데이트 확인에 필요한 로그인 세션이 없습니다.",
                    true,
                    false);
            }

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + session.IdToken,
            };
            var response = await SendAsync(
                BuildDesktopReleaseDocumentUrl(),
                "GET",
                null,
                null,
                headers,
                token).ConfigureAwait(false);
            // Firestore answers 404 when the release document has never been written, and callers
            // must treat the null that follows as "nothing to report".
            if (response.StatusCode == 404)
            {
                return null;
            }

            // 401 is the only status here that sets the third constructor flag, marking the
            // failure as an expired session rather than a permission or server problem.
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "업데이트 확인 중 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "업데이트 정보를 읽을 권한이 없습니다. 최신 Firestore 규칙을 확인해 주세요.",
                    true,
                    false);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(
                    "업데이트 정보를 확인하지 못했습니다. 잠시 후 다시 시도합니다.",
                    false,
                    false);
            }
            // ParseProductRelease throws when the body has no "fields" object, so a 2xx response
            // with an unexpected shape still surfaces as ProductAuthException.
            return ParseProductRelease(response.Body);
        }

        /// <summary>
        /// Validates the release before any network call, so bad input never costs a token refresh.
        /// The PATCH carries no updateMask, so Firestore replaces the stored document with exactly
        /// the six fields built here. The result holds the refreshed administrator session together
        /// with the document as the server echoed it back.
        /// </summary>
        internal async Task<ProductReleaseSaveResult> SaveProductReleaseAsync(
            ProductAuthSession administratorSession,
            ProductReleaseInfo release,
            CancellationToken token)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            // Validate runs before the refresh, so a rejected release leaves the administrator
            // session untouched.
            release.Validate();
            var refreshedAdministrator = await RefreshAdministratorSessionAsync(
                administratorSession,
                token).ConfigureAwait(false);
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + refreshedAdministrator.IdToken,
            };
            var response = await SendAsync(
                BuildDesktopReleaseDocumentUrl(),
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(BuildProductReleaseDocument(release)),
                headers,
                token).ConfigureAwait(false);
            // A 401 or 403 here gets the administrator-specific messages. Any other non-2xx status
            // raises the save-specific fallback message with the second flag false.
            EnsureAdministratorFirestoreResponse(
                response,
                "배포 버전 정보를 저장하지 못했습니다.");
            return new ProductReleaseSaveResult
            {
                AdministratorSession = refreshedAdministrator,
                Release = ParseProductRelease(response.Body),
            };
        }

        /// <summary>
        /// Builds the release JSON without contacting the server and changes the release object
        /// passed in. It normalizes the stored values, swaps an unparseable hash for a 64-character
        /// string of '0' and a size rejected by ProductUpdatePackageSecurity for 1, so
        /// serialization always has well-formed values to write.
        /// </summary>
        internal static string BuildProductReleaseDocumentForSelfTest(ProductReleaseInfo release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            release.NormalizeStoredValues();
            // TryNormalizeSha256 returns the canonical form of a hash it accepts. Its output is
            // written back even when the hash was already valid.
            if (!ProductUpdatePackageSecurity.TryNormalizeSha256(
                    release.Sha256,
                    out var normalizedSha256))
            {
                normalizedSha256 = new string('0', 64);
            }
            release.Sha256 = normalizedSha256;
            if (!ProductUpdatePackageSecurity.IsAllowedPackageSize(release.SizeBytes))
            {
                release.SizeBytes = 1;
            }
            return Serializer.Serialize(BuildProductReleaseDocument(release));
        }

        internal static ProductReleaseInfo ParseProductReleaseForSelfTest(string json)
        {
            return ParseProductRelease(json);
        }

        /// <summary>
        /// Firestore's REST format carries 64-bit integers as decimal strings, so sizeBytes is
        /// written as an invariant-culture string under "integerValue". updatedAt is taken from the
        /// local clock in the round-trip "O" format of a UTC DateTime, which ends in 'Z'.
        /// </summary>
        private static Dictionary<string, object> BuildProductReleaseDocument(ProductReleaseInfo release)
        {
            return new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    ["latestVersion"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = release.LatestVersion,
                    },
                    ["downloadUrl"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = release.DownloadUrl,
                    },
                    ["sha256"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = release.Sha256,
                    },
                    ["sizeBytes"] = new Dictionary<string, object>
                    {
                        ["integerValue"] = release.SizeBytes.ToString(
                            CultureInfo.InvariantCulture),
                    },
                    ["message"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = release.Message,
                    },
                    ["updatedAt"] = new Dictionary<string, object>
                    {
                        ["timestampValue"] = DateTime.UtcNow.ToString(
                            "O",
                            CultureInfo.InvariantCulture),
                    },
                },
            };
        }

        /// <summary>
        /// Missing fields read as empty strings or 0 through the helpers. An updatedAt that is
        /// absent or unparseable leaves UpdatedAtUtc at its default instead of failing.
        /// NormalizeStoredValues runs last, so callers only see normalized values.
        /// </summary>
        private static ProductReleaseInfo ParseProductRelease(string json)
        {
            var root = DeserializeObject(json);
            var fields = GetDictionary(root, "fields");
            if (fields == null)
            {
                throw new ProductAuthException(
                    "업데이트 정보 형식이 올바르지 않습니다.",
                    false,
                    false);
            }
            var release = new ProductReleaseInfo
            {
                LatestVersion = GetFirestoreString(fields, "latestVersion"),
                DownloadUrl = GetFirestoreString(fields, "downloadUrl"),
                Sha256 = GetFirestoreString(fields, "sha256"),
                SizeBytes = GetFirestoreLong(fields, "sizeBytes"),
                Message = GetFirestoreString(fields, "message"),
            };
            // AssumeUniversal treats an offset-less timestamp as UTC. A Firestore timestamp
            // normally carries 'Z' anyway.
            if (DateTimeOffset.TryParse(
                    GetFirestoreTimestamp(fields, "updatedAt"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var updatedAt))
            {
                release.UpdatedAtUtc = updatedAt.UtcDateTime;
            }
            release.NormalizeStoredValues();
            return release;
        }

        /// <summary>
        /// Creates a buyer in two steps: a Firebase Authentication sign-up, then a license document
        /// written with the administrator's token. The administrator check runs twice, once on the
        /// session passed in and once on the refreshed one. If anything fails after the sign-up
        /// succeeds, the method tries to delete both the license document and the new auth user. It
        /// reports separately when that cleanup did not fully succeed.
        /// </summary>
        internal async Task<ProductBuyerAccountCreationResult> CreateBuyerAccountAsync(ProductAuthSession administratorSession,
            ProductBuyerAccountRequest request, CancellationToken token)
        {
            EnsureConfigured();
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // Request validation comes first, so malformed input fails before any permission check
            // or network traffic.
            request.Validate();
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(administratorSession))
            {
                throw new ProductAuthException("구매자 계정은 활성 관리자 계정에서만 생성할 수 있습니다.", true, false);
            }

            // The session is refreshed and the license is re-read from the server before the
            // second permission check. A locally cached administrator role therefore cannot by
            // itself authorize account creation.
            var refreshedAdministrator = await RefreshAndValidateAsync(administratorSession, token).ConfigureAwait(false);
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(refreshedAdministrator))
            {
                throw new ProductAuthException("관리자 권한을 다시 확인한 뒤 시도해 주세요.", true, false);
            }

            // Sign-up uses only the Web API key, with no Authorization header. The response signs
            // the new user in and returns that user's own ID token, which the rollback path later
            // needs.
            var signUpUrl = "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" +
                            Uri.EscapeDataString(ProductAuthSettings.FirebaseWebApiKey);
            var signUpPayload = new Dictionary<string, object>
            {
                ["email"] = request.Email,
                ["password"] = request.Password,
                ["returnSecureToken"] = true,
            };
            var signUpResponse = await SendAsync(
                signUpUrl,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(signUpPayload),
                null,
                token).ConfigureAwait(false);
            // The password entry in the payload dictionary is blanked once the request has been
            // sent. This happens only on the path where SendAsync returned.
            signUpPayload["password"] = "";
            // A failed sign-up has created nothing yet, so it throws without attempting any
            // rollback.
            if (signUpResponse.StatusCode < 200 || signUpResponse.StatusCode >= 300)
            {
                throw CreateBuyerAccountAuthException(signUpResponse);
            }

            var createdBuyer = DeserializeObject(signUpResponse.Body);
            var buyerUserId = GetString(createdBuyer, "localId");
            var buyerIdToken = GetString(createdBuyer, "idToken");
            var buyerEmail = GetString(createdBuyer, "email");
            // At this point the auth user may exist but cannot be cleaned up automatically without
            // its uid and token. The message therefore asks for a manual check, and the second
            // flag is false.
            if (string.IsNullOrWhiteSpace(buyerUserId) || string.IsNullOrWhiteSpace(buyerIdToken))
            {
                throw new ProductAuthException(
                    "구매자 인증 계정은 생성됐지만 결과 식별값을 확인하지 못했습니다. Firebase Authentication에서 계정을 확인해 주세요.",
                    false,
                    false);
            }

            // Everything inside this try, cancellation included, runs the rollback in the catch
            // below, because the auth user already exists.
            try
            {
                var firestoreHeaders = new Dictionary<string, string>
                {
                    ["Authorization"] = "Bearer " + refreshedAdministrator.IdToken,
                };
                // The PATCH has no updateMask and is addressed by the buyer's uid, so it creates
                // the license document with every field built by BuildBuyerLicenseDocument.
                var licenseResponse = await SendAsync(
                    BuildLicenseDocumentUrl(buyerUserId),
                    "PATCH",
                    "application/json; charset=utf-8",
                    Serializer.Serialize(BuildBuyerLicenseDocument(request)),
                    firestoreHeaders,
                    token).ConfigureAwait(false);
                if (licenseResponse.StatusCode == 401)
                {
                    throw new ProductAuthException("관리자 로그인 세션이 만료되어 이용권을 만들지 못했습니다. 다시 로그인한 뒤 시도해 주세요.", true, true);
                }
                if (licenseResponse.StatusCode == 403)
                {
                    throw new ProductAuthException("Firestore 규칙에서 관리자 계정의 이용권 생성 권한을 허용하지 않았습니다. 최신 규칙과 role=admin 설정을 확인해 주세요.", true, false);
                }
                if (licenseResponse.StatusCode < 200 || licenseResponse.StatusCode >= 300)
                {
                    throw new ProductAuthException(
                        "구매자 이용권 문서를 만들지 못했습니다. 잠시 후 다시 시도해 주세요.",
                        false,
                        false);
                }

                // The written document is read back and checked for a non-administrator role and
                // status "active". A server or rule that altered the fields makes creation fail
                // and roll back.
                var license = ParseLicense(licenseResponse.Body);
                if (license.IsAdministrator ||
                    !string.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ProductAuthException(
                        "생성된 구매자 이용권의 권한 또는 상태를 확인하지 못했습니다.",
                        false,
                        false);
                }

                return new ProductBuyerAccountCreationResult
                {
                    AdministratorSession = refreshedAdministrator,
                    UserId = buyerUserId,
                    Email = string.IsNullOrWhiteSpace(buyerEmail) ? request.Email : buyerEmail,
                    License = license,
                };
            }
            catch (Exception creationError)
            {
                // Cleanup deletes the license document first and the auth user second, and both
                // attempts always run. Each one uses its own 10-second timeout instead of the
                // caller's token, so a cancelled creation can still clean up.
                var licenseRolledBack = await TryDeleteBuyerLicenseDocumentAsync(
                    buyerUserId,
                    refreshedAdministrator.IdToken).ConfigureAwait(false);
                var authUserRolledBack = await TryDeleteNewlyCreatedAuthUserAsync(buyerIdToken)
                    .ConfigureAwait(false);
                // When either cleanup step fails, the original message gets a note asking for a
                // manual check of both services for this email. The Definitive flag is kept only
                // when the original error was a ProductAuthException that had it set. This
                // wrapping also applies to a cancellation.
                if (!licenseRolledBack || !authUserRolledBack)
                {
                    throw new ProductAuthException(
                        creationError.Message +
                        "\r\n\r\n불완전 계정 자동 정리를 모두 완료하지 못했습니다. Firebase Authentication과 Firestore에서 " +
                        request.Email + " 계정이 남아 있는지 확인해 주세요.",
                        (creationError as ProductAuthException)?.Definitive == true,
                        false);
                }
                // With both cleanups done, the original exception is rethrown unchanged with its
                // stack trace.
                throw;
            }
            finally
            {
                // Clears the local copy of the buyer's ID token on every exit path, once rollback
                // no longer needs it.
                buyerIdToken = "";
            }
        }

        /// <summary>
        /// Lists buyer licenses in pages of 100, following nextPageToken for at most 50 pages, so
        /// at most 5,000 documents are read. For example, 230 documents arrive as 100, 100 and 30,
        /// and the third page has no token, which ends the loop. Administrator documents are
        /// filtered out during parsing. Duplicate uids keep their first occurrence, and the list is
        /// sorted by display name (current culture, ignoring case), then email, then uid.
        /// </summary>
        internal async Task<ProductBuyerLicenseListResult> ListBuyerAccountsAsync(
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            var refreshedAdministrator = await RefreshAdministratorSessionAsync(
                administratorSession,
                token).ConfigureAwait(false);
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + refreshedAdministrator.IdToken,
            };
            var allBuyers = new List<ProductBuyerLicenseRecord>();
            var nextPageToken = "";
            for (var page = 0; page < 50; page++)
            {
                // The page URL is rebuilt from scratch each iteration, so only the latest page
                // token is sent.
                var url = BuildLicenseCollectionUrl() + "?pageSize=100";
                if (!string.IsNullOrWhiteSpace(nextPageToken))
                {
                    url += "&pageToken=" + Uri.EscapeDataString(nextPageToken);
                }
                var response = await SendAsync(
                    url,
                    "GET",
                    null,
                    null,
                    headers,
                    token).ConfigureAwait(false);
                // Any failing page aborts the whole listing, and the pages already collected are
                // discarded with the exception.
                EnsureAdministratorFirestoreResponse(
                    response,
                    "구매자 이용권 목록을 불러오지 못했습니다.");
                var root = DeserializeObject(response.Body);
                allBuyers.AddRange(ParseBuyerLicenseDocuments(root));
                nextPageToken = GetString(root, "nextPageToken");
                if (string.IsNullOrWhiteSpace(nextPageToken))
                {
                    break;
                }
            }
            // UserId comes from the document name, so duplicates could only arise from repeated
            // documents across pages. Ordinal comparison keeps uids that differ only in case as
            // separate entries.
            var buyers = allBuyers
                .GroupBy(buyer => buyer.UserId, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(buyer => buyer.License?.DisplayName ?? "",
                    StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(buyer => buyer.License?.Email ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(buyer => buyer.UserId, StringComparer.Ordinal)
                .ToList();
            return new ProductBuyerLicenseListResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyers = buyers,
            };
        }

        /// <summary>
        /// Edits seven buyer fields. A prior read confirms the target exists, is not the
        /// administrator's own uid and is not an administrator license, because a Firestore PATCH
        /// on a missing document would create it. The updateMask limits the write to exactly these
        /// seven fields, leaving role, deviceIds and passwordChangeRequired as stored.
        /// </summary>
        internal async Task<ProductBuyerLicenseOperationResult> UpdateBuyerLicenseAsync(
            ProductAuthSession administratorSession,
            ProductBuyerLicenseUpdateRequest request,
            CancellationToken token)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            request.Validate();
            var refreshedAdministrator = await RefreshAdministratorSessionAsync(
                administratorSession,
                token).ConfigureAwait(false);
            // The record returned here is not used. The call exists for the checks and exceptions
            // it raises.
            await GetBuyerLicenseRecordAsync(
                refreshedAdministrator,
                request.UserId,
                token).ConfigureAwait(false);

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + refreshedAdministrator.IdToken,
            };
            var fieldPaths = new[]
            {
                "status", "expiresAt", "maxDevices", "maxAccounts", "email",
                "displayName", "plan",
            };
            // Each field path becomes its own query parameter, joined with '&', for example
            // "updateMask.fieldPaths=status&updateMask.fieldPaths=expiresAt…", which is how
            // Firestore takes repeated mask entries.
            var maskQuery = string.Join("&", fieldPaths.Select(fieldPath =>
                "updateMask.fieldPaths=" + Uri.EscapeDataString(fieldPath)));
            var response = await SendAsync(
                BuildLicenseDocumentUrl(request.UserId) + "?" + maskQuery,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(BuildBuyerLicenseUpdateDocument(request)),
                headers,
                token).ConfigureAwait(false);
            EnsureAdministratorFirestoreResponse(response, "구매자 이용권을 수정하지 못했습니다.");
            var license = ParseLicense(response.Body);
            // The document is checked again after the write, in case the stored role makes it an
            // administrator license.
            if (license.IsAdministrator)
            {
                throw new ProductAuthException("관리자 이용권은 구매자 관리 페이지에서 수정할 수 없습니다.", true, false);
            }
            return new ProductBuyerLicenseOperationResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyer = new ProductBuyerLicenseRecord
                {
                    UserId = request.UserId,
                    License = license,
                },
            };
        }

        /// <summary>
        /// Clears the buyer's registered PC list so the buyer can activate on new machines. The
        /// mask touches only deviceIds, and the write sends an empty Firestore array. The buyer is
        /// read first for the same existence and role checks as an edit, and that earlier read
        /// supplies the email when the echoed document lacks one.
        /// </summary>
        internal async Task<ProductBuyerLicenseOperationResult> ResetBuyerDevicesAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            // Whitespace around the uid is trimmed here and again inside
            // GetBuyerLicenseRecordAsync, so both the checks and the URL use the same trimmed
            // value.
            var normalizedUserId = (buyerUserId ?? "").Trim();
            if (normalizedUserId.Length == 0)
            {
                throw new ProductAuthException("PC 등록을 초기화할 구매자 계정을 선택해 주세요.", true, false);
            }
            var refreshedAdministrator = await RefreshAdministratorSessionAsync(
                administratorSession,
                token).ConfigureAwait(false);
            var currentBuyer = await GetBuyerLicenseRecordAsync(
                refreshedAdministrator,
                normalizedUserId,
                token).ConfigureAwait(false);
            var document = new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    ["deviceIds"] = new Dictionary<string, object>
                    {
                        ["arrayValue"] = new Dictionary<string, object>
                        {
                            ["values"] = new object[0],
                        },
                    },
                },
            };
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + refreshedAdministrator.IdToken,
            };
            var response = await SendAsync(
                BuildLicenseDocumentUrl(normalizedUserId) +
                "?updateMask.fieldPaths=deviceIds",
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(document),
                headers,
                token).ConfigureAwait(false);
            EnsureAdministratorFirestoreResponse(
                response,
                "구매자 PC 등록 목록을 초기화하지 못했습니다.");
            var license = ParseLicense(response.Body);
            license.Email = string.IsNullOrWhiteSpace(license.Email)
                ? currentBuyer.License.Email
                : license.Email;
            return new ProductBuyerLicenseOperationResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyer = new ProductBuyerLicenseRecord
                {
                    UserId = normalizedUserId,
                    License = license,
                },
            };
        }

        /// <summary>
        /// Deletes a buyer after confirming through GetBuyerLicenseRecordAsync that a
        /// non-administrator license exists under the uid. The deletion itself is delegated to
        /// ProductPaymentApi.DeleteBuyerAccountAsync with the refreshed administrator session. The
        /// record returned is the one read before deletion, so the caller can still show what was
        /// removed.
        /// </summary>
        internal async Task<ProductBuyerDeletionResult> DeleteBuyerAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            var normalizedUserId = (buyerUserId ?? "").Trim();
            // A '/' in the uid is rejected here as well as in the commit builder, because it would
            // change the Firestore path the uid is inserted into.
            if (normalizedUserId.Length == 0 || normalizedUserId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException("삭제할 구매자 계정을 목록에서 선택해 주세요.", true, false);
            }

            var refreshedAdministrator = await RefreshAdministratorSessionAsync(
                administratorSession,
                token).ConfigureAwait(false);
            var currentBuyer = await GetBuyerLicenseRecordAsync(
                refreshedAdministrator,
                normalizedUserId,
                token).ConfigureAwait(false);
            await ProductPaymentApi.DeleteBuyerAccountAsync(
                refreshedAdministrator,
                normalizedUserId,
                token).ConfigureAwait(false);
            return new ProductBuyerDeletionResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyer = currentBuyer,
            };
        }

        internal static List<ProductBuyerLicenseRecord>
            ParseBuyerLicenseListForSelfTest(string json)
        {
            // Runs the same document parsing as the live listing, including administrator
            // filtering, on a JSON string supplied by the caller.
            return ParseBuyerLicenseDocuments(DeserializeObject(json));
        }

        internal static string BuildBuyerLicenseUpdateDocumentForSelfTest(
            ProductBuyerLicenseUpdateRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            request.Validate();
            return Serializer.Serialize(BuildBuyerLicenseUpdateDocument(request));
        }

        internal static string BuildBuyerDeletionCommitForSelfTest(string buyerUserId)
        {
            return Serializer.Serialize(BuildBuyerDeletionCommit(buyerUserId));
        }

        /// <summary>
        /// Checks administrator rights locally before refreshing, so a session that fails
        /// ProductFeatureAccessPolicy.CanCreateBuyerAccounts never causes a token refresh. It
        /// checks again on the refreshed session, whose license was just re-read from Firestore.
        /// Every administrator operation starts here, and each returns the refreshed session it
        /// produced.
        /// </summary>
        private async Task<ProductAuthSession> RefreshAdministratorSessionAsync(
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            EnsureConfigured();
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(administratorSession))
            {
                throw new ProductAuthException(
                    "관리자 페이지는 활성 관리자 계정에서만 사용할 수 있습니다.",
                    true,
                    false);
            }
            var refreshed = await RefreshAndValidateAsync(
                administratorSession,
                token).ConfigureAwait(false);
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(refreshed))
            {
                throw new ProductAuthException("관리자 권한을 다시 확인한 뒤 시도해 주세요.", true, false);
            }
            return refreshed;
        }

        /// <summary>
        /// Reads one buyer license with the administrator's token. It rejects an empty uid and the
        /// administrator's own uid before any request, and rejects any document whose license is an
        /// administrator one. A 404 is mapped to a specific message before the generic
        /// administrator status mapping, which would otherwise report it only as a failed read.
        /// </summary>
        private async Task<ProductBuyerLicenseRecord> GetBuyerLicenseRecordAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            var normalizedUserId = (buyerUserId ?? "").Trim();
            if (normalizedUserId.Length == 0 ||
                string.Equals(
                    normalizedUserId,
                    administratorSession.UserId,
                    StringComparison.Ordinal))
            {
                throw new ProductAuthException(
                    "관리자 이용권은 구매자 관리 페이지에서 수정할 수 없습니다.",
                    true,
                    false);
            }
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + administratorSession.IdToken,
            };
            var response = await SendAsync(
                BuildLicenseDocumentUrl(normalizedUserId),
                "GET",
                null,
                null,
                headers,
                token).ConfigureAwait(false);
            if (response.StatusCode == 404)
            {
                throw new ProductAuthException(
                    "선택한 구매자 이용권이 존재하지 않습니다. 목록을 새로고침해 주세요.",
                    true,
                    false);
            }
            EnsureAdministratorFirestoreResponse(
                response,
                "선택한 구매자 이용권을 확인하지 못했습니다.");
            var license = ParseLicense(response.Body);
            if (license.IsAdministrator)
            {
                throw new ProductAuthException(
                    "관리자 이용권은 구매자 관리 페이지에서 수정할 수 없습니다.",
                    true,
                    false);
            }
            return new ProductBuyerLicenseRecord
            {
                UserId = normalizedUserId,
                License = license,
            };
        }

        /// <summary>
        /// Holds the seven fields whose names match the updateMask in UpdateBuyerLicenseAsync. A
        /// field added here without being added to the mask list is not written. expiresAt is
        /// converted to UTC before formatting, so a local time is stored as the same instant.
        /// </summary>
        private static Dictionary<string, object> BuildBuyerLicenseUpdateDocument(
            ProductBuyerLicenseUpdateRequest request)
        {
            return new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    ["status"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.Status,
                    },
                    ["expiresAt"] = new Dictionary<string, object>
                    {
                        ["timestampValue"] = request.ExpiresAtUtc.ToUniversalTime()
                            .ToString("O", CultureInfo.InvariantCulture),
                    },
                    ["maxDevices"] = new Dictionary<string, object>
                    {
                        ["integerValue"] = request.MaximumDevices.ToString(
                            CultureInfo.InvariantCulture),
                    },
                    ["maxAccounts"] = new Dictionary<string, object>
                    {
                        ["integerValue"] = request.MaximumAccounts.ToString(
                            CultureInfo.InvariantCulture),
                    },
                    ["email"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.Email,
                    },
                    ["displayName"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.DisplayName,
                    },
                    ["plan"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.Plan,
                    },
                },
            };
        }

        /// <summary>
        /// Builds a Firestore commit body of delete writes: 30 accounts × 10 chunks gives 300
        /// image-chunk documents, from "account-1-chunk-000" to "account-30-chunk-009", under the
        /// buyer's settings subcollection. Then come the settings document and the license
        /// document, 302 writes in total. A blank uid or one containing '/' throws before any write
        /// is built.
        /// </summary>
        private static Dictionary<string, object> BuildBuyerDeletionCommit(string buyerUserId)
        {
            var normalizedUserId = (buyerUserId ?? "").Trim();
            if (normalizedUserId.Length == 0 || normalizedUserId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException(
                    "삭제할 구매자 UID가 올바르지 않습니다.",
                    true,
                    false);
            }
            var writes = new List<object>();
            for (var accountNumber = 1; accountNumber <= 30; accountNumber++)
            {
                for (var chunkNumber = 0; chunkNumber <= 9; chunkNumber++)
                {
                    var documentId = "account-" + accountNumber.ToString(
                        CultureInfo.InvariantCulture) + "-chunk-" +
                        chunkNumber.ToString("000", CultureInfo.InvariantCulture);
                    writes.Add(new Dictionary<string, object>
                    {
                        ["delete"] = BuildFirestoreDocumentName(
                            "app_user_settings/" + normalizedUserId + "/image_chunks",
                            documentId),
                    });
                }
            }
            writes.Add(new Dictionary<string, object>
            {
                ["delete"] = BuildFirestoreDocumentName(
                    "app_user_settings",
                    normalizedUserId),
            });
            writes.Add(new Dictionary<string, object>
            {
                ["delete"] = BuildFirestoreDocumentName(
                    "app_licenses",
                    normalizedUserId),
            });
            return new Dictionary<string, object>
            {
                ["writes"] = writes.ToArray(),
            };
        }

        /// <summary>
        /// Maps a Firestore response for administrator calls. 401 is raised as an expired session
        /// with the third flag set, 403 as a rules or role problem with the second flag true, and
        /// any other non-2xx status as the caller's fallback message with the second flag false.
        /// 2xx returns normally. A 404 reaching here counts as a generic failure, so callers that
        /// need to tell it apart check it first.
        /// </summary>
        private static void EnsureAdministratorFirestoreResponse(
            ProductHttpResponse response,
            string fallbackMessage)
        {
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "관리자 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "Firestore에서 관리자 조회·수정 권한을 확인하지 못했습니다. 최신 규칙과 role=admin 설정을 확인해 주세요.",
                    true,
                    false);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(fallbackMessage, false, false);
            }
        }

        /// <summary>
        /// Turns a Firestore list response into buyer records. Both object[] and ArrayList forms of
        /// the "documents" array are accepted. The uid is the unescaped last path segment of each
        /// document's name, for example ".../app_licenses/abc" gives "abc". Entries with an empty
        /// id or an administrator license are skipped. A missing "documents" key, which Firestore
        /// returns for an empty collection, yields an empty list.
        /// </summary>
        private static List<ProductBuyerLicenseRecord> ParseBuyerLicenseDocuments(
            Dictionary<string, object> root)
        {
            if (root == null || !root.TryGetValue("documents", out var rawDocuments))
            {
                return new List<ProductBuyerLicenseRecord>();
            }
            var documents = rawDocuments as object[];
            if (documents == null && rawDocuments is ArrayList arrayList)
            {
                documents = arrayList.Cast<object>().ToArray();
            }
            if (documents == null)
            {
                return new List<ProductBuyerLicenseRecord>();
            }
            var records = new List<ProductBuyerLicenseRecord>();
            foreach (var rawDocument in documents.OfType<Dictionary<string, object>>())
            {
                var name = GetString(rawDocument, "name");
                var slashIndex = name.LastIndexOf('/');
                var documentId = slashIndex >= 0 ? name.Substring(slashIndex + 1) : name;
                documentId = Uri.UnescapeDataString(documentId ?? "").Trim();
                if (documentId.Length == 0)
                {
                    continue;
                }
                // Each document is re-serialized and run through ParseLicense, so listed licenses
                // follow the same defaults and clamping as a single read. A document without a
                // parseable expiresAt throws and fails the whole listing.
                var documentJson = Serializer.Serialize(rawDocument);
                var license = ParseLicense(documentJson);
                if (license.IsAdministrator)
                {
                    continue;
                }
                records.Add(new ProductBuyerLicenseRecord
                {
                    UserId = documentId,
                    License = license,
                });
            }
            return records;
        }

        internal static string BuildBuyerLicenseDocumentForSelfTest(
            ProductBuyerAccountRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            request.Validate();
            return Serializer.Serialize(BuildBuyerLicenseDocument(request));
        }

        /// <summary>
        /// Builds a new buyer license: status "active", role "buyer", passwordChangeRequired true
        /// so the buyer must pick a new password at first login, and an empty deviceIds array so no
        /// PC is registered yet. Expiry and limits come from the validated request.
        /// </summary>
        private static Dictionary<string, object> BuildBuyerLicenseDocument(
            ProductBuyerAccountRequest request)
        {
            return new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    ["status"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = "active",
                    },
                    ["role"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = "buyer",
                    },
                    ["expiresAt"] = new Dictionary<string, object>
                    {
                        ["timestampValue"] = request.ExpiresAtUtc.ToUniversalTime()
                            .ToString("O", CultureInfo.InvariantCulture),
                    },
                    ["maxDevices"] = new Dictionary<string, object>
                    {
                        ["integerValue"] = request.MaximumDevices.ToString(
                            CultureInfo.InvariantCulture),
                    },
                    ["maxAccounts"] = new Dictionary<string, object>
                    {
                        ["integerValue"] = request.MaximumAccounts.ToString(
                            CultureInfo.InvariantCulture),
                    },
                    ["passwordChangeRequired"] = new Dictionary<string, object>
                    {
                        ["booleanValue"] = true,
                    },
                    ["deviceIds"] = new Dictionary<string, object>
                    {
                        ["arrayValue"] = new Dictionary<string, object>
                        {
                            ["values"] = new object[0],
                        },
                    },
                    ["email"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.Email,
                    },
                    ["displayName"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.DisplayName,
                    },
                    ["plan"] = new Dictionary<string, object>
                    {
                        ["stringValue"] = request.Plan,
                    },
                },
            };
        }

        /// <summary>
        /// Rollback helper that never throws: blank inputs or any exception return false. A 404
        /// counts as success, since the document is gone either way, as does any 2xx. The 10-second
        /// token only aborts the response wait, and the DELETE carries no body.
        /// </summary>
        private static async Task<bool> TryDeleteBuyerLicenseDocumentAsync(
            string buyerUserId,
            string administratorIdToken)
        {
            if (string.IsNullOrWhiteSpace(buyerUserId) ||
                string.IsNullOrWhiteSpace(administratorIdToken))
            {
                return false;
            }
            try
            {
                using (var rollbackTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    var headers = new Dictionary<string, string>
                    {
                        ["Authorization"] = "Bearer " + administratorIdToken,
                    };
                    var response = await SendAsync(
                        BuildLicenseDocumentUrl(buyerUserId),
                        "DELETE",
                        null,
                        null,
                        headers,
                        rollbackTimeout.Token).ConfigureAwait(false);
                    return response.StatusCode == 404 ||
                           (response.StatusCode >= 200 && response.StatusCode < 300);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the just-created auth user with that user's own ID token through
        /// accounts:delete, so no administrator credential is involved. Only a 2xx counts as
        /// success, and any exception, including the 10-second timeout, returns false.
        /// </summary>
        private static async Task<bool> TryDeleteNewlyCreatedAuthUserAsync(string buyerIdToken)
        {
            if (string.IsNullOrWhiteSpace(buyerIdToken))
            {
                return false;
            }
            try
            {
                using (var rollbackTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    var rollbackUrl = "https://identitytoolkit.googleapis.com/v1/accounts:delete?key=" +
                                      Uri.EscapeDataString(ProductAuthSettings.FirebaseWebApiKey);
                    var rollbackPayload = new Dictionary<string, object>
                    {
                        ["idToken"] = buyerIdToken,
                    };
                    var rollbackResponse = await SendAsync(
                        rollbackUrl,
                        "POST",
                        "application/json; charset=utf-8",
                        Serializer.Serialize(rollbackPayload),
                        null,
                        rollbackTimeout.Token).ConfigureAwait(false);
                    return rollbackResponse.StatusCode >= 200 && rollbackResponse.StatusCode < 300;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads error.message from a failed sign-up and matches known codes as uppercase
        /// substrings. For example, "WEAK_PASSWORD : Password should be at least 6 characters"
        /// matches WEAK_PASSWORD. An unparseable body leaves the code empty and falls through to
        /// the generic non-definitive error. TOO_MANY_ATTEMPTS is the only recognized code raised
        /// with the second flag false.
        /// </summary>
        private static ProductAuthException CreateBuyerAccountAuthException(ProductHttpResponse response)
        {
            var messageCode = "";
            try
            {
                var root = DeserializeObject(response.Body);
                var error = GetDictionary(root, "error");
                messageCode = GetString(error, "message");
            }
            catch
            {
            }
            var normalized = (messageCode ?? "").Trim().ToUpperInvariant();
            if (normalized.IndexOf("EMAIL_EXISTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("이미 등록된 이메일입니다. 다른 이메일을 입력해 주세요.", true, false);
            }
            if (normalized.IndexOf("INVALID_EMAIL", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("구매자 이메일 형식이 올바르지 않습니다.", true, false);
            }
            if (normalized.IndexOf("WEAK_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("임시 비밀번호가 너무 짧습니다. 6자 이상으로 입력해 주세요.", true, false);
            }
            if (normalized.IndexOf("OPERATION_NOT_ALLOWED", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("Firebase Authentication에서 이메일/비밀번호 로그인이 활성화되어 있지 않습니다.", true, false);
            }
            if (normalized.IndexOf("TOO_MANY_ATTEMPTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("계정 생성 요청이 너무 많습니다. 잠시 후 다시 시도해 주세요.", false, false);
            }
            return new ProductAuthException("구매자 인증 계정을 만들지 못했습니다. 잠시 후 다시 시도해 주세요.", false, false);
        }

        /// <summary>
        /// Signs in with email and password, then validates the license with device activation
        /// allowed, so a first login on a new PC can register it. The email is trimmed but the
        /// password is sent exactly as typed. The token expiry is computed on the local clock from
        /// expiresIn, which Firebase sends as a string and which falls back to 3600 seconds when
        /// absent.
        /// </summary>
        internal async Task<ProductAuthSession> SignInAsync(string email, string password, CancellationToken token)
        {
            EnsureConfigured();
            var normalizedEmail = (email ?? "").Trim();
            if (normalizedEmail.Length == 0 || string.IsNullOrEmpty(password))
            {
                throw new ProductAuthException("이메일과 비밀번호를 모두 입력해 주세요.", true, false);
            }

            var url = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=" +
                      Uri.EscapeDataString(ProductAuthSettings.FirebaseWebApiKey);
            var requestPayload = new Dictionary<string, object>
            {
                ["email"] = normalizedEmail,
                ["password"] = password,
                ["returnSecureToken"] = true,
            };
            var response = await SendAsync(url, "POST", "application/json; charset=utf-8",
                Serializer.Serialize(requestPayload), null, token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw CreateAuthException(response);
            }

            var root = DeserializeObject(response.Body);
            var session = new ProductAuthSession
            {
                UserId = GetString(root, "localId"),
                Email = GetString(root, "email"),
                IdToken = GetString(root, "idToken"),
                RefreshToken = GetString(root, "refreshToken"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(GetInteger(root, "expiresIn", 3600)),
            };
            // Fails when the response lacks a uid, ID token or refresh token, before any Firestore
            // call is made with those values.
            ValidateTokenResponse(session);
            return await ValidateLicenseAsync(session, token, allowDeviceActivation: true).ConfigureAwait(false);
        }


        /// <summary>
        /// Replaces the temporary password, then clears the server's passwordChangeRequired flag
        /// with the new ID token. Only sessions whose license still requires the change are
        /// accepted, and the new password must be 6–128 characters. Every failure after the
        /// password update says the password already changed, because that step cannot be undone
        /// here. The returned session carries the re-read license.
        /// </summary>
        internal async Task<ProductAuthSession> CompleteInitialPasswordChangeAsync(
            ProductAuthSession current,
            string newPassword,
            CancellationToken token)
        {
            EnsureConfigured();
            if (current == null || current.License == null ||
                !current.License.PasswordChangeRequired || string.IsNullOrWhiteSpace(current.IdToken))
            {
                throw new ProductAuthException("최초 비밀번호 변경이 필요한 로그인 세션을 확인하지 못했습니다.", true, false);
            }
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 6 || newPassword.Length > 128)
            {
                throw new ProductAuthException("새 비밀번호는 6~128자로 입력해 주세요.", true, false);
            }

            var updateUrl = "https://identitytoolkit.googleapis.com/v1/accounts:update?key=" +
                            Uri.EscapeDataString(ProductAuthSettings.FirebaseWebApiKey);
            var updatePayload = new Dictionary<string, object>
            {
                ["idToken"] = current.IdToken,
                ["password"] = newPassword,
                ["returnSecureToken"] = true,
            };
            // The password entry is blanked in a finally block, so it is cleared even when the
            // request throws.
            ProductHttpResponse updateResponse;
            try
            {
                updateResponse = await SendAsync(
                    updateUrl,
                    "POST",
                    "application/json; charset=utf-8",
                    Serializer.Serialize(updatePayload),
                    null,
                    token).ConfigureAwait(false);
            }
            finally
            {
                updatePayload["password"] = "";
            }
            if (updateResponse.StatusCode < 200 || updateResponse.StatusCode >= 300)
            {
                throw CreatePasswordUpdateException(updateResponse);
            }

            var root = DeserializeObject(updateResponse.Body);
            // accounts:update returns fresh tokens. The existing license and bootstrap data are
            // carried over because this response contains no license data.
            var updated = new ProductAuthSession
            {
                UserId = GetString(root, "localId"),
                Email = GetString(root, "email"),
                IdToken = GetString(root, "idToken"),
                RefreshToken = GetString(root, "refreshToken"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(GetInteger(root, "expiresIn", 3600)),
                License = current.License,
                LastValidatedUtc = current.LastValidatedUtc,
                CloudSettingsBootstrap = current.CloudSettingsBootstrap,
            };
            // The update response may omit localId or email, so the values from the current
            // session stand in, keeping the session valid for ValidateTokenResponse.
            if (string.IsNullOrWhiteSpace(updated.UserId))
            {
                updated.UserId = current.UserId;
            }
            if (string.IsNullOrWhiteSpace(updated.Email))
            {
                updated.Email = current.Email;
            }
            ValidateTokenResponse(updated);

            var completion = BuildPasswordChangeCompletionDocument();
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + updated.IdToken,
            };
            // The mask limits the write to passwordChangeRequired, leaving every other license
            // field as stored.
            var documentUrl = BuildLicenseDocumentUrl(updated.UserId) +
                              "?updateMask.fieldPaths=passwordChangeRequired";
            var completionResponse = await SendAsync(
                documentUrl,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(completion),
                headers,
                token).ConfigureAwait(false);
            if (completionResponse.StatusCode == 403)
            {
                throw new ProductAuthException("새 비밀번호는 변경되었지만 최초 변경 완료 상태를 서버에 저장하지 못했습니다.\r\nFirestore 최신 규칙을 적용한 뒤 새 비밀번호로 다시 로그인해 주세요.", true, false);
            }
            if (completionResponse.StatusCode == 401)
            {
                throw new ProductAuthException("새 비밀번호는 변경되었지만 로그인 세션이 만료되어 완료 상태를 저장하지 못했습니다.\r\n새 비밀번호로 다시 로그인해 주세요.", true, false);
            }
            if (completionResponse.StatusCode < 200 || completionResponse.StatusCode >= 300)
            {
                throw new ProductAuthException("새 비밀번호는 변경되었지만 완료 상태 저장이 지연되었습니다.\r\n잠시 후 새 비밀번호로 다시 로그인해 주세요.", false, false);
            }
            var refreshedLicense = ParseLicense(completionResponse.Body);
            // The echoed document must show the flag cleared. Otherwise the next login would ask
            // for the change again, so the method fails and tells the user to sign in with the new
            // password.
            if (refreshedLicense.PasswordChangeRequired)
            {
                throw new ProductAuthException("최초 비밀번호 변경 완료 상태를 확인하지 못했습니다. 새 비밀번호로 다시 로그인해 주세요.", false, false);
            }
            updated.License = refreshedLicense;
            // The server's Date header, not the local clock, records when the license was last
            // confirmed.
            updated.LastValidatedUtc = completionResponse.ServerUtc;
            return updated;
        }

        internal static string BuildPasswordChangeCompletionDocumentForSelfTest()
        {
            return Serializer.Serialize(BuildPasswordChangeCompletionDocument());
        }

        private static Dictionary<string, object> BuildPasswordChangeCompletionDocument()
        {
            return new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    ["passwordChangeRequired"] = new Dictionary<string, object>
                    {
                        ["booleanValue"] = false,
                    },
                },
            };
        }

        /// <summary>
        /// Restores a remembered login from its refresh token alone. The email comes from the
        /// remembered record because the refresh response does not contain it. Device activation is
        /// allowed here, as at sign-in.
        /// </summary>
        internal async Task<ProductAuthSession> RestoreAsync(RememberedProductSession remembered, CancellationToken token)
        {
            EnsureConfigured();
            if (remembered == null || string.IsNullOrWhiteSpace(remembered.RefreshToken))
            {
                throw new ProductAuthException("저장된 로그인 세션이 없습니다.", true, false);
            }
            var session = await RefreshAsync(remembered.RefreshToken, remembered.Email, token)
                .ConfigureAwait(false);
            return await ValidateLicenseAsync(session, token, allowDeviceActivation: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes tokens and re-reads the license without allowing device activation, so a
        /// background refresh can never register this PC against a buyer's limit. Three client-side
        /// fields that the server does not hold are copied from the old session, and everything
        /// else comes from the new response.
        /// </summary>
        internal async Task<ProductAuthSession> RefreshAndValidateAsync(ProductAuthSession current, CancellationToken token)
        {
            if (current == null || string.IsNullOrWhiteSpace(current.RefreshToken))
            {
                throw new ProductAuthException("프로그램 로그인 세션이 없습니다.", true, false);
            }
            var session = await RefreshAsync(current.RefreshToken, current.Email, token).ConfigureAwait(false);
            session = await ValidateLicenseAsync(session, token,
                allowDeviceActivation: false).ConfigureAwait(false);
            session.CloudSettingsBootstrap = current.CloudSettingsBootstrap;
            session.UpdateCheckMessage = current.UpdateCheckMessage;
            session.LastNotifiedUpdateVersion = current.LastNotifiedUpdateVersion;
            return session;
        }

        /// <summary>
        /// Exchanges a refresh token at the securetoken endpoint using a form-encoded body, whose
        /// response keys are snake_case (user_id, id_token, expires_in), unlike the sign-in
        /// response. A null refresh token is sent as empty and rejected by the server, which
        /// CreateAuthException maps like any other auth error.
        /// </summary>
        private async Task<ProductAuthSession> RefreshAsync(string refreshToken, string rememberedEmail, CancellationToken token)
        {
            var url = "https://securetoken.googleapis.com/v1/token?key=" +
                      Uri.EscapeDataString(ProductAuthSettings.FirebaseWebApiKey);
            var payload = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken ?? "");
            var response = await SendAsync(url, "POST", "application/x-www-form-urlencoded; charset=utf-8",
                payload, null, token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw CreateAuthException(response);
            }
            var root = DeserializeObject(response.Body);
            var session = new ProductAuthSession
            {
                UserId = GetString(root, "user_id"),
                Email = (rememberedEmail ?? "").Trim(),
                IdToken = GetString(root, "id_token"),
                RefreshToken = GetString(root, "refresh_token"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(GetInteger(root, "expires_in", 3600)),
            };
            ValidateTokenResponse(session);
            return session;
        }

        /// <summary>
        /// Reads the user's own license document and applies the checks in order: status "active";
        /// then administrators return immediately, skipping expiry and device checks; then expiry
        /// against the server's Date header; then maxDevices ≥ 1; then PC registration. With
        /// maxDevices 2 and deviceIds [A], PC B is appended to give [A, B]. With [A, B], PC C is
        /// refused and shown its short device code.
        /// </summary>
        private async Task<ProductAuthSession> ValidateLicenseAsync(ProductAuthSession session,
            CancellationToken token, bool allowDeviceActivation)
        {
            var documentUrl = BuildLicenseDocumentUrl(session.UserId);
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + session.IdToken,
            };
            var response = await SendAsync(documentUrl, "GET", null, null, headers, token).ConfigureAwait(false);
            if (response.StatusCode == 404)
            {
                throw new ProductAuthException("이 계정에 프로그램 이용권이 등록되어 있지 않습니다. 판매자에게 문의해 주세요.", true, false);
            }
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException("프로그램 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.", true, true);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException("이 계정의 이용권 정보를 확인할 권한이 없습니다.", true, false);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException("라이선스 서버 응답을 확인하지 못했습니다. 잠시 후 다시 시도해 주세요.", false, false);
            }

            var license = ParseLicense(response.Body);
            if (!string.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProductAuthException("현재 사용이 중지된 계정입니다. 판매자에게 문의해 주세요.", true, false);
            }
            if (license.IsAdministrator)
            {
                session.License = license;
                session.LastValidatedUtc = response.ServerUtc;
                return session;
            }

            // Expiry is compared with the server's time from the response, so a wrong local clock
            // cannot extend or cut short the license.
            if (license.ExpiresAtUtc <= response.ServerUtc)
            {
                throw new ProductAuthException("프로그램 이용 기간이 만료되었습니다. 이용 기간을 확인해 주세요.", true, false);
            }
            if (license.MaximumDevices < 1)
            {
                throw new ProductAuthException("허용된 PC 수가 설정되지 않았습니다. 판매자에게 문의해 주세요.", true, false);
            }
            var deviceId = ProductDeviceIdentity.GetDeviceId();
            if (!license.DeviceIds.Contains(deviceId, StringComparer.Ordinal))
            {
                if (!allowDeviceActivation)
                {
                    throw new ProductAuthException("현재 PC가 이 계정에 등록되어 있지 않습니다. 다시 로그인해 주세요.", true, false);
                }
                if (license.DeviceIds.Count >= license.MaximumDevices)
                {
                    throw new ProductAuthException("허용된 PC 수를 초과했습니다.\r\n현재 PC 코드: " +
                                                   ProductDeviceIdentity.GetShortDeviceCode() +
                                                   "\r\n판매자에게 기존 PC 등록 초기화를 요청해 주세요.", true, false);
                }
                // The new device list is the stored list plus this PC and is written whole,
                // replacing the stored array.
                var updatedDevices = new List<string>(license.DeviceIds) { deviceId };
                var updateResponse = await UpdateDevicesAsync(documentUrl, session.IdToken, updatedDevices, token)
                    .ConfigureAwait(false);
                if (updateResponse.StatusCode == 403)
                {
                    throw new ProductAuthException("현재 PC를 등록하지 못했습니다. 이용 상태·기간·허용 PC 수를 확인해 주세요.", true, false);
                }
                if (updateResponse.StatusCode < 200 || updateResponse.StatusCode >= 300)
                {
                    throw new ProductAuthException("현재 PC 등록 중 서버 응답이 지연되었습니다. 잠시 후 다시 로그인해 주세요.", false, false);
                }
                // The license is replaced with the document returned by the PATCH and must contain
                // this PC, confirming the write took effect before the session is accepted.
                license = ParseLicense(updateResponse.Body);
                if (!license.DeviceIds.Contains(deviceId, StringComparer.Ordinal))
                {
                    throw new ProductAuthException("현재 PC 등록 결과를 확인하지 못했습니다. 잠시 후 다시 로그인해 주세요.", false, false);
                }
            }
            session.License = license;
            // LastValidatedUtc uses the time from the initial read response, even when a device
            // update followed.
            session.LastValidatedUtc = response.ServerUtc;
            return session;
        }

        /// <summary>
        /// Writes the device list with a deviceIds-only mask. Blank ids are dropped and duplicates
        /// removed by ordinal comparison while the first-seen order is kept, so [A, A, " ", B] is
        /// sent as [A, B].
        /// </summary>
        private static async Task<ProductHttpResponse> UpdateDevicesAsync(string documentUrl, string idToken,
            List<string> devices, CancellationToken token)
        {
            var values = devices
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .Select(value => (object)new Dictionary<string, object>
                {
                    ["stringValue"] = value,
                })
                .ToList();
            var requestPayload = new Dictionary<string, object>
            {
                ["fields"] = new Dictionary<string, object>
                {
                    ["deviceIds"] = new Dictionary<string, object>
                    {
                        ["arrayValue"] = new Dictionary<string, object>
                        {
                            ["values"] = values,
                        },
                    },
                },
            };
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + idToken,
            };
            return await SendAsync(
                documentUrl + "?updateMask.fieldPaths=deviceIds",
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(requestPayload),
                headers,
                token).ConfigureAwait(false);
        }

        internal static ProductLicenseInfo ParseLicenseForSelfTest(string json)
        {
            return ParseLicense(json);
        }

        /// <summary>
        /// Builds a license from a Firestore document, with missing fields read as "" or 0 or
        /// false. A missing "fields" object or an unparseable expiresAt throws with the second flag
        /// true. MaximumAccounts is forced to 3 for administrators and defaults to 3 when zero or
        /// negative; otherwise it is clamped to 1–30, so 45 becomes 30 and 7 stays 7.
        /// </summary>
        private static ProductLicenseInfo ParseLicense(string json)
        {
            var root = DeserializeObject(json);
            var fields = GetDictionary(root, "fields");
            if (fields == null)
            {
                throw new ProductAuthException("라이선스 정보 형식이 올바르지 않습니다.", true, false);
            }
            var license = new ProductLicenseInfo
            {
                Status = GetFirestoreString(fields, "status"),
                DisplayName = GetFirestoreString(fields, "displayName"),
                Email = GetFirestoreString(fields, "email"),
                Plan = GetFirestoreString(fields, "plan"),
                Role = GetFirestoreString(fields, "role"),
                MaximumDevices = GetFirestoreInteger(fields, "maxDevices"),
                MaximumAccounts = GetFirestoreInteger(fields, "maxAccounts"),
                PasswordChangeRequired = GetFirestoreBoolean(fields, "passwordChangeRequired"),
            };
            // IsAdministrator is read after the initializer, so it sees the parsed Role and every
            // other assigned field.
            license.MaximumAccounts = license.IsAdministrator
                ? 3
                : license.MaximumAccounts <= 0
                    ? 3
                    : Math.Max(
                        1,
                        Math.Min(
                            30,
                            license.MaximumAccounts));
            var expiresAt = GetFirestoreTimestamp(fields, "expiresAt");
            if (!DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var expires))
            {
                throw new ProductAuthException("라이선스 만료일이 올바르게 설정되지 않았습니다.", true, false);
            }
            license.ExpiresAtUtc = expires.UtcDateTime;
            // Device ids are parsed last and only after a valid expiry, so a document with a bad
            // expiry never yields a partly filled license.
            license.DeviceIds = GetFirestoreStringArray(fields, "deviceIds");
            return license;
        }

        /// <summary>
        /// EscapeDataString turns a '/' in the uid into %2F, so the uid stays one path segment. A
        /// null uid gives a URL ending in the collection name and a trailing '/'.
        /// </summary>
        private static string BuildLicenseDocumentUrl(string userId)
        {
            return BuildLicenseCollectionUrl() + "/" + Uri.EscapeDataString(userId ?? "");
        }

        /// <summary>
        /// The release always lives at the fixed document app_config/desktop_release in the
        /// project's default database.
        /// </summary>
        private static string BuildDesktopReleaseDocumentUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" +
                   Uri.EscapeDataString(ProductAuthSettings.FirebaseProjectId) +
                   "/databases/(default)/documents/" +
                   Uri.EscapeDataString("app_config") + "/" +
                   Uri.EscapeDataString("desktop_release");
        }

        /// <summary>
        /// URL of Firestore's documents:commit endpoint, which takes a body shaped like
        /// BuildBuyerDeletionCommit's "writes" array.
        /// </summary>
        private static string BuildFirestoreCommitUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" +
                   Uri.EscapeDataString(ProductAuthSettings.FirebaseProjectId) +
                   "/databases/(default)/documents:commit";
        }

        /// <summary>
        /// Builds a full Firestore resource name, the form commit writes expect, rather than a URL,
        /// so the parts are not percent-escaped. The collection path may contain '/' for
        /// subcollections and has leading and trailing slashes trimmed. The document id must be
        /// non-blank and contain no '/'.
        /// </summary>
        private static string BuildFirestoreDocumentName(string collectionPath, string documentId)
        {
            var normalizedPath = (collectionPath ?? "").Trim(new[] { '/' });
            var normalizedId = (documentId ?? "").Trim();
            if (normalizedPath.Length == 0 || normalizedId.Length == 0 ||
                normalizedId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException("Firestore 삭제 대상 경로가 올바르지 않습니다.",
                    true, false);
            }
            return "projects/" + ProductAuthSettings.FirebaseProjectId +
                   "/databases/(default)/documents/" +
                   normalizedPath + "/" + normalizedId;
        }

        private static string BuildLicenseCollectionUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" +
                   Uri.EscapeDataString(ProductAuthSettings.FirebaseProjectId) +
                   "/databases/(default)/documents/" +
                   Uri.EscapeDataString(ProductAuthSettings.LicenseCollectionName);
        }

        /// <summary>
        /// Called before any network work in the public entry points, so an unconfigured build
        /// fails with one consistent message.
        /// </summary>
        private static void EnsureConfigured()
        {
            if (!ProductAuthSettings.IsConfigured)
            {
                throw new ProductAuthException("프로그램 로그인 서버가 아직 연결되지 않았습니다.", true, false);
            }
        }

        /// <summary>
        /// All three values are required, because later calls send the ID token and a refresh needs
        /// the refresh token. The second flag is false, treating a malformed token response like a
        /// transient server fault.
        /// </summary>
        private static void ValidateTokenResponse(ProductAuthSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) ||
                string.IsNullOrWhiteSpace(session.IdToken) ||
                string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                throw new ProductAuthException("로그인 서버가 올바른 세션 정보를 반환하지 않았습니다.", false, false);
            }
        }

        /// <summary>
        /// Maps sign-in and refresh errors by substring on the uppercased error.message.
        /// Wrong-credential codes and USER_DISABLED set the second flag. Expired or invalid refresh
        /// tokens and missing users also set the third flag, so they are reported as an expired
        /// stored session. Rate limiting and unknown or unparseable bodies give a non-definitive
        /// error.
        /// </summary>
        private static ProductAuthException CreateAuthException(ProductHttpResponse response)
        {
            var messageCode = "";
            try
            {
                var root = DeserializeObject(response.Body);
                var error = GetDictionary(root, "error");
                messageCode = GetString(error, "message");
            }
            catch
            {
            }
            var normalized = (messageCode ?? "").Trim().ToUpperInvariant();
            if (normalized.IndexOf("INVALID_LOGIN_CREDENTIALS", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("EMAIL_NOT_FOUND", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("INVALID_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("이메일 또는 비밀번호가 올바르지 않습니다.", true, false);
            }
            if (normalized.IndexOf("USER_DISABLED", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("사용이 중지된 계정입니다. 판매자에게 문의해 주세요.", true, false);
            }
            if (normalized.IndexOf("TOO_MANY_ATTEMPTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("로그인 시도가 너무 많습니다. 잠시 후 다시 시도해 주세요.", false, false);
            }
            if (normalized.IndexOf("TOKEN_EXPIRED", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("INVALID_REFRESH_TOKEN", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("USER_NOT_FOUND", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("저장된 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.", true, true);
            }
            return new ProductAuthException("로그인 서버 응답을 확인하지 못했습니다. 잠시 후 다시 시도해 주세요.", false, false);
        }


        /// <summary>
        /// Maps accounts:update failures. WEAK_PASSWORD asks for a longer password. Expired or
        /// invalid ID tokens and missing users ask for a fresh login with the temporary password
        /// and set the second flag but not the third. Everything else is non-definitive.
        /// </summary>
        private static ProductAuthException CreatePasswordUpdateException(ProductHttpResponse response)
        {
            var messageCode = "";
            try
            {
                var root = DeserializeObject(response.Body);
                var error = GetDictionary(root, "error");
                messageCode = GetString(error, "message");
            }
            catch
            {
            }
            var normalized = (messageCode ?? "").Trim().ToUpperInvariant();
            if (normalized.IndexOf("WEAK_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("새 비밀번호가 너무 짧거나 안전하지 않습니다. 6자 이상으로 다시 입력해 주세요.", true, false);
            }
            if (normalized.IndexOf("TOKEN_EXPIRED", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("INVALID_ID_TOKEN", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("USER_NOT_FOUND", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("최초 로그인 세션이 만료되었습니다. 임시 비밀번호로 다시 로그인해 주세요.", true, false);
            }
            return new ProductAuthException("새 비밀번호를 저장하지 못했습니다. 잠시 후 다시 시도해 주세요.", false, false);
        }

        /// <summary>
        /// Sends one HTTP request and returns status, body and server time for any response the
        /// server sent, including 4xx and 5xx, which HttpWebRequest raises as WebException.
        /// Cancellation becomes OperationCanceledException, and connection failures become a
        /// non-definitive ProductAuthException. Connect and read timeouts are 15 seconds each.
        /// </summary>
        internal static async Task<ProductHttpResponse> SendAsync(string url, string method, string contentType,
            string body, Dictionary<string, string> headers, CancellationToken token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            request.UserAgent = "ItemManiaAutoRelist-LicenseClient/1.0";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.KeepAlive = true;
            if (!string.IsNullOrWhiteSpace(contentType))
            {
                request.ContentType = contentType;
            }
            if (headers != null)
            {
                foreach (var pair in headers)
                {
                    // Authorization is set through the HttpRequestHeader enum, and every other
                    // header by name. The comparison ignores case so callers may spell it either
                    // way.
                    if (string.Equals(pair.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Headers[HttpRequestHeader.Authorization] = pair.Value;
                    }
                    else
                    {
                        request.Headers[pair.Key] = pair.Value;
                    }
                }
            }
            byte[] payload = null;
            try
            {
                // A null body sends a bodyless request (GET/DELETE); an empty string is still written as a body.
                if (body != null)
                {
                    payload = Encoding.UTF8.GetBytes(body);
                    // ContentLength is set before the request stream is opened, because
                    // HttpWebRequest fixes the content length once writing begins.
                    request.ContentLength = payload.Length;
                    try
                    {
                        using (var requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await requestStream.WriteAsync(payload, 0, payload.Length, token)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (WebException) when (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(token);
                    }
                    catch (WebException)
                    {
                        throw new ProductAuthException("로그인 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요.", false, false);
                    }
                }
                // Registering Abort makes cancellation interrupt a pending GetResponseAsync. The
                // disposal at the end of the using removes the registration, so a later cancel no
                // longer affects this request.
                using (token.Register(request.Abort))
                {
                    try
                    {
                        var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                        try
                        {
                            return await ReadResponseAsync(response).ConfigureAwait(false);
                        }
                        finally
                        {
                            response?.Dispose();
                        }
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse failed)
                    {
                        try
                        {
                            return await ReadResponseAsync(failed).ConfigureAwait(false);
                        }
                        finally
                        {
                            failed.Dispose();
                        }
                    }
                    catch (WebException ex) when (token.IsCancellationRequested ||
                        ex.Status == WebExceptionStatus.RequestCanceled)
                    {
                        throw new OperationCanceledException(token);
                    }
                    catch (WebException)
                    {
                        throw new ProductAuthException("로그인 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요.", false, false);
                    }
                }
            }
            finally
            {
                if (payload != null)
                {
                    // The encoded body, which may contain a password or token, is zeroed on every
                    // exit path once the request no longer needs it.
                    Array.Clear(payload, 0, payload.Length);
                }
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 whatever charset the response declares, and a missing
        /// stream reads as empty. ServerUtc comes from the HTTP Date header and falls back to the
        /// local clock only when that header is missing or unparseable.
        /// </summary>
        private static async Task<ProductHttpResponse> ReadResponseAsync(HttpWebResponse response)
        {
            string body;
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
            var serverUtc = DateTime.UtcNow;
            if (DateTimeOffset.TryParse(response.Headers["Date"], CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsedDate))
            {
                serverUtc = parsedDate.UtcDateTime;
            }
            return new ProductHttpResponse
            {
                StatusCode = (int)response.StatusCode,
                Body = body ?? "",
                ServerUtc = serverUtc,
            };
        }

        /// <summary>
        /// A null body is treated as "", and a null result from the serializer becomes an empty
        /// dictionary, so callers always get a dictionary. Malformed JSON still throws from the
        /// serializer, which the error mappers catch.
        /// </summary>
        private static Dictionary<string, object> DeserializeObject(string json)
        {
            return Serializer.Deserialize<Dictionary<string, object>>(json ?? "") ??
                   new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null when the key is absent or its value is not a JSON object, and every caller
        /// copes with a null source.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            if (source != null && source.TryGetValue(key, out var value))
            {
                return value as Dictionary<string, object>;
            }
            return null;
        }

        /// <summary>
        /// Missing keys and JSON null read as "", so callers only check for blank. Non-string
        /// values are converted with invariant culture; for example, a boolean true reads as
        /// "True".
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key)
        {
            if (source != null && source.TryGetValue(key, out var value))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            return "";
        }

        /// <summary>
        /// Goes through GetString, so numbers sent as JSON strings parse too: "3600" gives 3600,
        /// and a missing or non-numeric value gives defaultValue.
        /// </summary>
        private static int GetInteger(Dictionary<string, object> source, string key, int defaultValue)
        {
            var value = GetString(source, key);
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : defaultValue;
        }

        private static string GetFirestoreString(Dictionary<string, object> fields, string fieldName)
        {
            var field = GetDictionary(fields, fieldName);
            return GetString(field, "stringValue");
        }

        /// <summary>
        /// Firestore sends integers as strings under "integerValue". A missing field, non-numeric
        /// text or a value outside the int range, such as "3000000000", reads as 0.
        /// </summary>
        private static int GetFirestoreInteger(Dictionary<string, object> fields, string fieldName)
        {
            var field = GetDictionary(fields, fieldName);
            var value = GetString(field, "integerValue");
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0;
        }

        /// <summary>
        /// Same as GetFirestoreInteger but with long, so package sizes beyond the int range parse;
        /// a failed parse reads as 0.
        /// </summary>
        private static long GetFirestoreLong(Dictionary<string, object> fields, string fieldName)
        {
            var field = GetDictionary(fields, fieldName);
            var value = GetString(field, "integerValue");
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0L;
        }

        /// <summary>
        /// A missing field reads as false. A JSON boolean is taken directly, and a string such as
        /// "true" is parsed, with anything unparseable read as false.
        /// </summary>
        private static bool GetFirestoreBoolean(Dictionary<string, object> fields, string fieldName)
        {
            var field = GetDictionary(fields, fieldName);
            if (field == null || !field.TryGetValue("booleanValue", out var value))
            {
                return false;
            }
            if (value is bool booleanValue)
            {
                return booleanValue;
            }
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                out var parsed) && parsed;
        }

        private static string GetFirestoreTimestamp(Dictionary<string, object> fields, string fieldName)
        {
            var field = GetDictionary(fields, fieldName);
            return GetString(field, "timestampValue");
        }

        /// <summary>
        /// Reads a Firestore array of strings. The values list may come as object[] or ArrayList.
        /// Entries that are not objects, have no "stringValue" or are blank are dropped, and
        /// duplicates are removed by ordinal comparison, keeping first-seen order. A missing field
        /// or an empty array yields an empty list.
        /// </summary>
        private static List<string> GetFirestoreStringArray(Dictionary<string, object> fields, string fieldName)
        {
            var field = GetDictionary(fields, fieldName);
            var arrayValue = GetDictionary(field, "arrayValue");
            if (arrayValue == null || !arrayValue.TryGetValue("values", out var rawValues))
            {
                return new List<string>();
            }
            var values = rawValues as object[];
            if (values == null && rawValues is ArrayList arrayList)
            {
                values = arrayList.Cast<object>().ToArray();
            }
            if (values == null)
            {
                return new List<string>();
            }
            return values
                .OfType<Dictionary<string, object>>()
                .Select(value => GetString(value, "stringValue"))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
}
