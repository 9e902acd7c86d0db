/*
 * Wraps the HTTP calls that a license purchase flow and its administrator screen make against
 * cloud functions, Firebase Authentication and a Firestore payment document, and checks replies
 * before handing back typed results. Buyer-side calls load the price catalog, check or create a
 * purchase account, preview and redeem coupons, and create or poll orders. The calls that take a
 * buyer identity send its ID token as a bearer header. Configuration, usage and pairing calls
 * first refresh the administrator session and confirm the administrator flag, then return the
 * refreshed session with their result so the caller can keep using it. Replies are parsed into
 * loose dictionaries by one shared serializer and read through tolerant getters that turn missing
 * or malformed values into empty strings, zero or null, so the range checks after parsing decide
 * what is accepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebJson = System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal static class ProductPaymentApi
    {
        /// <summary>
        /// Every function endpoint used here is built by appending a function name to this base.
        /// </summary>
        private const string FunctionBaseUrl = "https://functions.example/";
        /// <summary>
        /// Plan code the discount coupon is tied to. Catalog discounts for any other code are
        /// switched off, and promotion previews must report this plan.
        /// </summary>
        internal const string DiscountPlanCode = "30d";
        /// <summary>
        /// Used by ParseConfiguration when the stored discount amount is missing or not positive,
        /// and by the self-test fixtures.
        /// </summary>
        internal const long DefaultDiscountAmount = 5000;
        /// <summary>
        /// Inclusive lower bound for a discount amount, enforced both when saving configuration and
        /// when reading the catalog. ValidateConfiguration also uses it as the lowest allowed
        /// one-account plan price.
        /// </summary>
        internal const long MinimumDiscountAmount = 100;
        internal const long MaximumDiscountAmount = 99999999;
        /// <summary>
        /// Step added per account beyond the first by CalculateAccountPrice: with a one-account
        /// price of 10,000, three accounts cost 10,000 + 2 × 5,000 = 20,000.
        /// </summary>
        internal const long AdditionalAccountPriceIncrement = 5000;
        /// <summary>
        /// Largest account count a price tier can cover; catalog tiers for counts outside 1..30 are
        /// dropped.
        /// </summary>
        internal const int MaximumPurchasableAccounts = 30;
        /// <summary>
        /// Ceiling for the 30-account price of any plan in ValidateConfiguration.
        /// </summary>
        internal const long MaximumConfiguredPrice = 100000000;
        /// <summary>
        /// Equals MaximumConfiguredPrice minus 29 increments (100,000,000 − 145,000), the largest
        /// one-account price whose 30-account price stays within that ceiling.
        /// </summary>
        internal const long MaximumOneAccountPrice = 99855000;
        /// <summary>
        /// Default, lower and upper bounds in hours for a trial coupon; 720 hours is 30 days.
        /// </summary>
        internal const int DefaultTrialCouponDurationHours = 3;
        internal const int MinimumTrialCouponDurationHours = 1;
        internal const int MaximumTrialCouponDurationHours = 720;
        /// <summary>
        /// The catalog offers the trial coupon only when the server reports exactly this account
        /// limit.
        /// </summary>
        internal const int TrialCouponMaximumAccounts = 1;
        /// <summary>
        /// Shared by all parsing and serialization here. Bodies over 1 MiB make the serializer
        /// throw.
        /// </summary>
        private static readonly WebJson.JavaScriptSerializer Serializer = new WebJson.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Loads the public catalog without authentication, then builds plans and disables offers
        /// whose server values fall outside local limits, so the purchase screen never shows an
        /// offer the client would reject.
        /// </summary>
        internal static async Task<ProductPaymentCatalog> GetCatalogAsync(CancellationToken token)
        {
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(FunctionBaseUrl + "paymentCatalog", "GET", null, null, null, token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                // ReadMessage prefers the server's message field and falls back to the given text
                // when the body has none or is not JSON.
                throw new ProductAuthException(ReadMessage(response.Body, "자동 이용권 판매 정보를 불러오지 못했습니다."), false, false);
            }

            Dictionary<string, object> root = Deserialize(response.Body);
            ProductPaymentCatalog catalog = new ProductPaymentCatalog
            {
                Enabled = GetBoolean(root, "enabled"),
                DiscountAvailable = GetBoolean(root, "discount_available"),
                DiscountPlanCode = GetString(root, "discount_plan_code"),
                DiscountAmount = GetLong(root, "discount_amount"),
                DiscountValidFromUtc = GetUtcDate(root, "discount_valid_from"),
                DiscountValidUntilUtc = GetUtcDate(root, "discount_valid_until"),
                TrialCouponAvailable = GetBoolean(root, "trial_coupon_available"),
                TrialCouponDurationHours = GetInteger(root, "trial_coupon_duration_hours"),
                TrialCouponMaximumAccounts = GetInteger(root, "trial_coupon_maximum_accounts"),
                TrialCouponValidFromUtc = GetUtcDate(root, "trial_coupon_valid_from"),
                TrialCouponValidUntilUtc = GetUtcDate(root, "trial_coupon_valid_until"),
                AdditionalAccountPriceIncrement = GetLong(root, "additional_account_price_increment")
            };

            // A missing or non-positive increment falls back to the local constant.
            if (catalog.AdditionalAccountPriceIncrement <= 0)
            {
                catalog.AdditionalAccountPriceIncrement = AdditionalAccountPriceIncrement;
            }

            // Plans missing a code, or ending with no valid prices, are dropped below. Non-object
            // entries in the array are skipped by EnumerateObjects.
            foreach (Dictionary<string, object> planRaw in EnumerateObjects(root, "plans"))
            {
                ProductPaymentPlan plan = new ProductPaymentPlan
                {
                    Code = GetString(planRaw, "code"),
                    Name = GetString(planRaw, "name"),
                    Days = GetInteger(planRaw, "days")
                };

                foreach (Dictionary<string, object> priceRaw in EnumerateObjects(planRaw, "prices"))
                {
                    int maximumAccounts = GetInteger(priceRaw, "maximum_accounts");
                    long amount = GetLong(priceRaw, "amount");
                    // Tiers with an account count outside 1..30 or a non-positive amount are
                    // ignored. When a count repeats, the last amount wins.
                    if (maximumAccounts >= 1 && maximumAccounts <= MaximumPurchasableAccounts && amount > 0)
                    {
                        plan.Prices[maximumAccounts] = amount;
                    }
                }

                // When a positive one-account tier exists, tiers 1..30 are recomputed from it with
                // the fixed local increment, replacing whatever the server sent for higher counts.
                // The catalog's own AdditionalAccountPriceIncrement is not used in this step.
                // Without a one-account tier, the server's tiers are kept as sent.
                long oneAccountPrice;
                if (plan.Prices.TryGetValue(1, out oneAccountPrice) && oneAccountPrice > 0)
                {
                    for (int maximumAccounts = 1; maximumAccounts <= MaximumPurchasableAccounts; maximumAccounts++)
                    {
                        // 서버가 1계정 기준 가격과 5,000원 증가 기준만 내려주더라도
                        // 구매 화면은 항상 동일한 연속 가격표를 표시하도록 계산합니다.
                        plan.Prices[maximumAccounts] = CalculateAccountPrice(oneAccountPrice, maximumAccounts);
                    }
                }

                // GetString returns an empty string rather than null, so the length test also
                // covers a missing code.
                if (plan.Code.Length > 0 && plan.Prices.Count > 0)
                {
                    catalog.Plans.Add(plan);
                }
            }

            // The discount stays available only for the 30-day plan code with an amount in
            // 100..99,999,999. Otherwise DiscountAvailable is forced off even if the server set
            // it.
            if (!string.Equals(catalog.DiscountPlanCode, DiscountPlanCode, StringComparison.Ordinal)
                || catalog.DiscountAmount < MinimumDiscountAmount
                || catalog.DiscountAmount > MaximumDiscountAmount)
            {
                catalog.DiscountAvailable = false;
            }

            // A duration outside 1..720 hours, or an account limit other than 1, disables the
            // trial coupon. A missing duration parses as 0 and so disables it too.
            if (catalog.TrialCouponDurationHours < MinimumTrialCouponDurationHours
                || catalog.TrialCouponDurationHours > MaximumTrialCouponDurationHours
                || catalog.TrialCouponMaximumAccounts != TrialCouponMaximumAccounts)
            {
                catalog.TrialCouponAvailable = false;
            }

            return catalog;
        }

        /// <summary>
        /// Returns whether an email already has a purchase account. The answer comes from the
        /// registered field of the first reply that succeeds: the checkPurchaseEmail function or,
        /// as a fallback, the Identity Toolkit createAuthUri call.
        /// </summary>
        internal static async Task<bool> CheckEmailRegisteredAsync(string email, CancellationToken token)
        {
            // Trimming and lowercasing make the same address always produce the same payload.
            string normalizedEmail = (email ?? "").Trim().ToLowerInvariant();
            if (normalizedEmail.Length < 5
                || normalizedEmail.Length > 254
                || normalizedEmail.IndexOf('@') <= 0
                || normalizedEmail.EndsWith("@", StringComparison.Ordinal))
            {
                throw new ProductAuthException("확인할 이메일 형식을 정확히 입력해 주세요.", true, false);
            }

            Dictionary<string, object> payload = new Dictionary<string, object> { ["email"] = normalizedEmail };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + "checkPurchaseEmail",
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                null,
                token).ConfigureAwait(false);

            // Any non-2xx reply from the function triggers the fallback instead of failing at
            // once.
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                // createAuthUri takes a continue URI with the identifier; only the registered
                // field of its reply is used below.
                Dictionary<string, object> identityPayload = new Dictionary<string, object>
                {
                    ["identifier"] = normalizedEmail,
                    ["continueUri"] = "https://license.example/"
                };
                ProductHttpResponse identityResponse = await FirebaseProductAuthClient.SendAsync(
                    "https://identitytoolkit.googleapis.com/v1/accounts:createAuthUri?key=" + Uri.EscapeDataString("YOUR_FIREBASE_API_KEY"),
                    "POST",
                    "application/json; charset=utf-8",
                    Serializer.Serialize(identityPayload),
                    null,
                    token).ConfigureAwait(false);

                // When the fallback also fails, the message shown is read from the function's
                // body, not the fallback's.
                if (identityResponse.StatusCode < 200 || identityResponse.StatusCode >= 300)
                {
                    throw new ProductAuthException(ReadMessage(response.Body, "이메일 중복 여부를 확인하지 못했습니다."), false, false);
                }

                // From here the fallback reply is parsed exactly like a function reply.
                response = identityResponse;
            }

            object registered;
            // The flag may arrive as a JSON boolean or as text such as "true". Anything else, or a
            // missing field, ends in the exception below.
            if (Deserialize(response.Body).TryGetValue("registered", out registered))
            {
                bool value;
                if (registered is bool)
                {
                    return (bool)registered;
                }
                if (bool.TryParse(Convert.ToString(registered, CultureInfo.InvariantCulture), out value))
                {
                    return value;
                }
            }
            throw new ProductAuthException("이메일 중복 확인 결과를 받지 못했습니다. 잠시 후 다시 시도해 주세요.", false, false);
        }

        /// <summary>
        /// Signs up with email and password. When the address is taken, it signs in with the same
        /// credentials instead. Returns the account ID and tokens from whichever call succeeded.
        /// </summary>
        internal static async Task<ProductPurchaseIdentity> CreateOrSignInAsync(string email, string password, CancellationToken token)
        {
            string normalizedEmail = (email ?? "").Trim().ToLowerInvariant();
            // The six-character minimum is checked locally, before any request is sent.
            if (normalizedEmail.Length == 0 || string.IsNullOrEmpty(password) || password.Length < 6)
            {
                throw new ProductAuthException("이메일과 6자 이상의 비밀번호를 입력해 주세요.", true, false);
            }

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["email"] = normalizedEmail,
                ["password"] = password,
                ["returnSecureToken"] = true
            };

            // Both Identity Toolkit calls below use this same key.
            const string firebaseApiKey = "YOUR_FIREBASE_API_KEY";
            ProductHttpResponse response;
            try
            {
                response = await FirebaseProductAuthClient.SendAsync(
                    "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" + Uri.EscapeDataString(firebaseApiKey),
                    "POST",
                    "application/json; charset=utf-8",
                    Serializer.Serialize(payload),
                    null,
                    token).ConfigureAwait(false);

                if (response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    // The error code comes from error.message in the Identity Toolkit body. Only
                    // an EMAIL_EXISTS code leads to the sign-in retry; every other code is mapped
                    // to a user message.
                    string error = ReadFirebaseErrorCode(response.Body);
                    if (error.IndexOf("EMAIL_EXISTS", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        throw CreateAuthenticationException(error);
                    }

                    // The sign-in call reuses the same payload, including returnSecureToken, so
                    // its reply carries the same fields as a sign-up reply.
                    response = await FirebaseProductAuthClient.SendAsync(
                        "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=" + Uri.EscapeDataString(firebaseApiKey),
                        "POST",
                        "application/json; charset=utf-8",
                        Serializer.Serialize(payload),
                        null,
                        token).ConfigureAwait(false);

                    if (response.StatusCode < 200 || response.StatusCode >= 300)
                    {
                        throw CreateAuthenticationException(ReadFirebaseErrorCode(response.Body));
                    }
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, clearing the password from the
                // payload dictionary once both requests are done with it. The caller's string is
                // untouched.
                payload["password"] = "";
            }

            // Identity Toolkit replies carry localId, email, idToken and refreshToken. A missing
            // user ID or ID token is treated as a failed login.
            Dictionary<string, object> root = Deserialize(response.Body);
            ProductPurchaseIdentity identity = new ProductPurchaseIdentity
            {
                UserId = GetString(root, "localId"),
                Email = GetString(root, "email"),
                IdToken = GetString(root, "idToken"),
                RefreshToken = GetString(root, "refreshToken")
            };
            if (identity.UserId.Length == 0 || identity.IdToken.Length == 0)
            {
                throw new ProductAuthException("구매 계정 인증 결과를 확인하지 못했습니다.", false, false);
            }
            return identity;
        }

        /// <summary>
        /// Creates an order for a plan tier; purchase_mode selects an account upgrade or a new
        /// license. The identity check, bearer header, status check and order parsing all happen in
        /// SendAuthenticatedOrderRequestAsync.
        /// </summary>
        internal static async Task<ProductPurchaseOrder> CreateOrderAsync(
            ProductPurchaseIdentity identity,
            string planCode,
            int maximumAccounts,
            string buyerName,
            string billingName,
            string discountCode,
            bool accountUpgrade,
            CancellationToken token)
        {
            // The discount code is normalized the same way the configuration stores codes, so
            // full-width or lowercase input matches.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["plan_code"] = planCode,
                ["maximum_accounts"] = maximumAccounts,
                ["buyer_name"] = buyerName,
                ["billing_name"] = billingName,
                ["discount_code"] = NormalizeDiscountCode(discountCode),
                ["purchase_mode"] = accountUpgrade ? "account_upgrade" : "license"
            };
            return await SendAuthenticatedOrderRequestAsync("createPurchaseOrder", identity, payload, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Redeems a trial coupon for the current device. The reply is accepted only if it reports
        /// an activated redemption with numbers in range and a readable expiry.
        /// </summary>
        internal static async Task<ProductTrialCouponRedemption> RedeemTrialCouponAsync(
            ProductPurchaseIdentity identity,
            string buyerName,
            string couponCode,
            CancellationToken token)
        {
            // Checked before the payload is built, so no request is sent without a token.
            if (identity == null || string.IsNullOrWhiteSpace(identity.IdToken))
            {
                throw new ProductAuthException("구매 계정 인증 정보가 없습니다.", true, false);
            }

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["buyer_name"] = buyerName,
                ["coupon_code"] = NormalizeDiscountCode(couponCode),
                ["device_id"] = ProductDeviceIdentity.GetDeviceId()
            };
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + identity.IdToken
            };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + "redeemTrialCoupon",
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                headers,
                token).ConfigureAwait(false);

            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(ReadMessage(response.Body, "무료쿠폰을 적용하지 못했습니다."), false, false);
            }

            Dictionary<string, object> root = Deserialize(response.Body);
            // The redemption details sit under a redemption object; a reply without it is
            // rejected.
            Dictionary<string, object> redemption = GetDictionary(root, "redemption");
            if (redemption == null)
            {
                throw new ProductAuthException("무료 쿠폰 응답 형식이 올바르지 않습니다.", false, false);
            }

            ProductTrialCouponRedemption result = new ProductTrialCouponRedemption
            {
                Status = GetString(redemption, "status"),
                DurationHours = GetInteger(redemption, "duration_hours"),
                MaximumAccounts = GetInteger(redemption, "maximum_accounts")
            };

            DateTimeOffset expiresAt;
            // An expires_at value without an offset is read as UTC. A missing or unparsable value
            // leaves ExpiresAtUtc at its default, which the check below rejects.
            if (DateTimeOffset.TryParse(GetString(redemption, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiresAt))
            {
                result.ExpiresAtUtc = expiresAt.UtcDateTime;
            }

            // Status is compared case-insensitively. The duration must lie in 1..720 hours, and at
            // least one account must be granted.
            if (!string.Equals(result.Status, "activated", StringComparison.OrdinalIgnoreCase)
                || result.DurationHours < MinimumTrialCouponDurationHours
                || result.DurationHours > MaximumTrialCouponDurationHours
                || result.MaximumAccounts < 1
                || result.ExpiresAtUtc == default(DateTime))
            {
                throw new ProductAuthException("무료 이용권 활성화 결과를 확인하지 못했습니다.", false, false);
            }

            return result;
        }

        /// <summary>
        /// Asks the server to price a promotion code for a chosen plan and account count without
        /// redeeming it. The reply is accepted only as a consistent discount quote or a trial
        /// quote.
        /// </summary>
        internal static async Task<ProductPromotionPreview> GetPromotionPreviewAsync(
            ProductPurchaseIdentity identity,
            string planCode,
            int maximumAccounts,
            string promotionCode,
            CancellationToken token)
        {
            if (identity == null || string.IsNullOrWhiteSpace(identity.IdToken))
            {
                throw new ProductAuthException("구매 계정 인증 정보가 없습니다.", true, false);
            }

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["plan_code"] = planCode,
                ["maximum_accounts"] = maximumAccounts,
                ["promotion_code"] = NormalizeDiscountCode(promotionCode),
                ["device_id"] = ProductDeviceIdentity.GetDeviceId()
            };
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + identity.IdToken
            };

            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + "promotionQuote",
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                headers,
                token).ConfigureAwait(false);

            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(ReadMessage(response.Body, "쿠폰을 확인하지 못했습니다."), false, false);
            }

            Dictionary<string, object> promotion = GetDictionary(Deserialize(response.Body), "promotion");
            if (promotion == null)
            {
                throw new ProductAuthException("쿠폰 확인 응답 형식이 올바르지 않습니다.", false, false);
            }

            // Code echoes the locally normalized input rather than a server field.
            ProductPromotionPreview result = new ProductPromotionPreview
            {
                Kind = GetString(promotion, "kind"),
                Code = NormalizeDiscountCode(promotionCode),
                PlanCode = GetString(promotion, "plan_code"),
                MaximumAccounts = GetInteger(promotion, "maximum_accounts"),
                BaseAmount = GetLong(promotion, "base_amount"),
                Amount = GetLong(promotion, "amount"),
                DiscountAmount = GetLong(promotion, "discount_amount"),
                DurationHours = GetInteger(promotion, "duration_hours")
            };

            // A discount quote must be for the 30-day plan and the requested account count, and
            // its numbers must add up: base 20,000 and amount 15,000 need a discount of exactly
            // 5,000. The plan is compared with DiscountPlanCode, not with the planCode argument.
            bool discountResultIsValid = string.Equals(result.Kind, "discount", StringComparison.Ordinal)
                && result.PlanCode == DiscountPlanCode
                && result.MaximumAccounts == maximumAccounts
                && result.BaseAmount > result.Amount
                && result.Amount > 0
                && result.DiscountAmount == result.BaseAmount - result.Amount;
            // A trial quote is checked only on its duration; its amounts are not examined.
            bool trialResultIsValid = string.Equals(result.Kind, "trial", StringComparison.Ordinal)
                && result.DurationHours >= MinimumTrialCouponDurationHours
                && result.DurationHours <= MaximumTrialCouponDurationHours;

            // Replies of any other kind, or failing the check for their kind, are rejected.
            if (!discountResultIsValid && !trialResultIsValid)
            {
                throw new ProductAuthException("쿠폰 확인 결과가 올바르지 않습니다.", false, false);
            }

            return result;
        }

        /// <summary>
        /// Polls an existing order by ID through the same authenticated path as order creation, so
        /// it returns the same order shape.
        /// </summary>
        internal static async Task<ProductPurchaseOrder> GetOrderStatusAsync(ProductPurchaseIdentity identity, string orderId, CancellationToken token)
        {
            Dictionary<string, object> payload = new Dictionary<string, object> { ["order_id"] = orderId };
            return await SendAuthenticatedOrderRequestAsync("purchaseOrderStatus", identity, payload, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by order creation and status polling. Posts the payload with the buyer's bearer
        /// token and reads the order object from the reply.
        /// </summary>
        private static async Task<ProductPurchaseOrder> SendAuthenticatedOrderRequestAsync(
            string functionName,
            ProductPurchaseIdentity identity,
            Dictionary<string, object> payload,
            CancellationToken token)
        {
            if (identity == null || string.IsNullOrWhiteSpace(identity.IdToken))
            {
                throw new ProductAuthException("구매 계정 인증 정보가 없습니다.", true, false);
            }

            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + identity.IdToken
            };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + functionName,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                headers,
                token).ConfigureAwait(false);

            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(ReadMessage(response.Body, "구매 주문을 처리하지 못했습니다."), false, false);
            }

            Dictionary<string, object> root = Deserialize(response.Body);
            Dictionary<string, object> order = GetDictionary(root, "order");
            if (order == null)
            {
                throw new ProductAuthException("구매 주문 응답 형식이 올바르지 않습니다.", false, false);
            }

            ProductPurchaseOrder result = new ProductPurchaseOrder
            {
                OrderId = GetString(order, "order_id"),
                Status = GetString(order, "status"),
                PlanName = GetString(order, "plan_name"),
                MaximumAccounts = GetInteger(order, "maximum_accounts"),
                Amount = GetLong(order, "amount"),
                BaseAmount = GetLong(order, "base_amount"),
                DiscountAmount = GetLong(order, "discount_amount"),
                DiscountApplied = GetBoolean(order, "discount_applied"),
                BillingName = GetString(order, "billing_name"),
                BankCodeName = GetString(order, "bank_code_name"),
                BankAccountNo = GetString(order, "bank_account_no"),
                AccountHolder = GetString(order, "account_holder")
            };
            // A reply without a positive base amount takes the charged amount as its base, so base
            // minus amount reads as no discount.
            if (result.BaseAmount <= 0)
            {
                result.BaseAmount = result.Amount;
            }

            DateTimeOffset expiresAt;
            // expires_at is optional here. When it is missing or unparsable, ExpiresAtUtc stays at
            // its default value.
            if (DateTimeOffset.TryParse(GetString(order, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiresAt))
            {
                result.ExpiresAtUtc = expiresAt.UtcDateTime;
            }
            return result;
        }

        /// <summary>
        /// Reads the payment document from Firestore with a freshly validated administrator
        /// session. The refreshed session is returned alongside the configuration and should
        /// replace the one passed in.
        /// </summary>
        internal static async Task<ProductPaymentConfigurationResult> GetConfigurationAsync(
            FirebaseProductAuthClient client,
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            ProductAuthSession refreshed = await RefreshAdministratorAsync(client, administratorSession, token).ConfigureAwait(false);
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                BuildPaymentDocumentUrl(),
                "GET",
                null,
                null,
                AuthorizationHeaders(refreshed),
                token).ConfigureAwait(false);

            // A 404 means the document does not exist yet, so an empty configuration is returned
            // instead of an error. This check must run before EnsureAdminResponse, which would
            // throw on it.
            if (response.StatusCode == 404)
            {
                return new ProductPaymentConfigurationResult
                {
                    AdministratorSession = refreshed,
                    Configuration = new ProductPaymentConfiguration()
                };
            }

            EnsureAdminResponse(response, "결제 설정을 불러오지 못했습니다.");
            return new ProductPaymentConfigurationResult
            {
                AdministratorSession = refreshed,
                Configuration = ParseConfiguration(response.Body)
            };
        }

        /// <summary>
        /// Validates and normalizes the configuration, refreshes the administrator session, writes
        /// every field of the payment document and returns the document as stored.
        /// </summary>
        internal static async Task<ProductPaymentConfigurationResult> SaveConfigurationAsync(
            FirebaseProductAuthClient client,
            ProductAuthSession administratorSession,
            ProductPaymentConfiguration configuration,
            CancellationToken token)
        {
            // Validation runs first and rewrites the object (codes, dates and account number).
            // Invalid input therefore fails without a network call, and the normalized values are
            // what get written.
            ValidateConfiguration(configuration);
            ProductAuthSession refreshed = await RefreshAdministratorAsync(client, administratorSession, token).ConfigureAwait(false);

            // Prices are flattened into one JSON string field keyed like "30d_1";
            // ParseConfiguration reads them back from that string.
            Dictionary<string, object> prices = configuration.Prices.ToDictionary(
                entry => entry.Key,
                entry => (object)entry.Value,
                StringComparer.Ordinal);

            // Each value is wrapped in a Firestore REST typed value. Integers travel as decimal
            // strings in integerValue, and unset dates become nullValue.
            Dictionary<string, object> fields = new Dictionary<string, object>
            {
                ["enabled"] = new Dictionary<string, object> { ["booleanValue"] = configuration.Enabled },
                ["provider"] = StringField("sms"),
                ["bankCodeName"] = StringField(configuration.BankCodeName.Trim()),
                ["bankAccountNo"] = StringField(NormalizeAccountNumber(configuration.BankAccountNo)),
                ["accountHolder"] = StringField(configuration.AccountHolder.Trim()),
                ["priceJson"] = StringField(Serializer.Serialize(prices)),
                ["discountCode"] = StringField(configuration.DiscountCode),
                ["discountAmount"] = IntegerField(configuration.DiscountAmount),
                ["discountValidFrom"] = TimestampField(configuration.DiscountValidFromUtc),
                ["discountValidUntil"] = TimestampField(configuration.DiscountValidUntilUtc),
                ["trialCouponCode"] = StringField(configuration.TrialCouponCode),
                ["trialCouponDurationHours"] = IntegerField(configuration.TrialCouponDurationHours),
                ["trialCouponValidFrom"] = TimestampField(configuration.TrialCouponValidFromUtc),
                ["trialCouponValidUntil"] = TimestampField(configuration.TrialCouponValidUntilUtc),
                ["updatedAt"] = new Dictionary<string, object>
                {
                    ["timestampValue"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                }
            };

            // The PATCH carries no update mask, so under the Firestore REST API it replaces the
            // document's fields with exactly this set.
            Dictionary<string, object> payload = new Dictionary<string, object> { ["fields"] = fields };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                BuildPaymentDocumentUrl(),
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                AuthorizationHeaders(refreshed),
                token).ConfigureAwait(false);

            EnsureAdminResponse(response, "결제 설정을 저장하지 못했습니다.");
            // The PATCH reply is the written document, parsed back so the caller sees what was
            // stored.
            return new ProductPaymentConfigurationResult
            {
                AdministratorSession = refreshed,
                Configuration = ParseConfiguration(response.Body)
            };
        }

        /// <summary>
        /// Fetches activation counts for discount and trial coupons plus recent activations of
        /// each, and merges both lists into one, newest first.
        /// </summary>
        internal static async Task<ProductPromotionUsageResult> GetPromotionUsageStatsAsync(
            FirebaseProductAuthClient client,
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            ProductAuthSession refreshed = await RefreshAdministratorAsync(client, administratorSession, token).ConfigureAwait(false);
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + "promotionUsageStats",
                "GET",
                null,
                null,
                AuthorizationHeaders(refreshed),
                token).ConfigureAwait(false);

            EnsureAdminResponse(response, "쿠폰 실제 활성화 현황을 불러오지 못했습니다.");
            Dictionary<string, object> root = Deserialize(response.Body);
            Dictionary<string, object> discount = GetDictionary(root, "discount");
            Dictionary<string, object> trial = GetDictionary(root, "trial");
            // Both sections are required; an empty recent list is accepted, but a missing section
            // is not.
            if (discount == null || trial == null)
            {
                throw new ProductAuthException("쿠폰 사용 현황 응답 형식이 올바르지 않습니다.", false, false);
            }

            ProductPromotionUsageResult result = new ProductPromotionUsageResult
            {
                AdministratorSession = refreshed,
                DiscountActivatedCount = GetInteger(discount, "activated_count"),
                TrialActivatedCount = GetInteger(trial, "activated_count")
            };

            // Discount entries are referenced by order ID and carry price figures. Trial entries
            // below are referenced by user ID and carry duration and expiry instead.
            foreach (Dictionary<string, object> entry in EnumerateObjects(discount, "recent"))
            {
                result.Entries.Add(new ProductPromotionUsageEntry
                {
                    PromotionType = "30일 할인",
                    ReferenceId = GetString(entry, "order_id"),
                    UserId = GetString(entry, "user_id"),
                    Email = GetString(entry, "email"),
                    BuyerName = GetString(entry, "buyer_name"),
                    ActivatedAtUtc = GetUtcDate(entry, "activated_at") ?? DateTime.MinValue,
                    PlanName = GetString(entry, "plan_name"),
                    MaximumAccounts = GetInteger(entry, "maximum_accounts"),
                    BaseAmount = GetLong(entry, "base_amount"),
                    FinalAmount = GetLong(entry, "final_amount"),
                    DiscountAmount = GetLong(entry, "discount_amount")
                });
            }

            foreach (Dictionary<string, object> entry in EnumerateObjects(trial, "recent"))
            {
                result.Entries.Add(new ProductPromotionUsageEntry
                {
                    PromotionType = "무료쿠폰",
                    ReferenceId = GetString(entry, "user_id"),
                    UserId = GetString(entry, "user_id"),
                    Email = GetString(entry, "email"),
                    BuyerName = GetString(entry, "buyer_name"),
                    ActivatedAtUtc = GetUtcDate(entry, "activated_at") ?? DateTime.MinValue,
                    ExpiresAtUtc = GetUtcDate(entry, "expires_at") ?? DateTime.MinValue,
                    DurationHours = GetInteger(entry, "duration_hours"),
                    MaximumAccounts = GetInteger(entry, "maximum_accounts")
                });
            }

            // Entries without a readable activation time were given DateTime.MinValue, so they
            // sort to the end.
            result.Entries = result.Entries
                .OrderByDescending(entry => entry.ActivatedAtUtc)
                .ToList();
            return result;
        }

        /// <summary>
        /// Asks the server to delete a buyer account. Unlike the configuration calls, it does not
        /// refresh the session; it uses the given ID token as is and reports failures with the
        /// server message rather than EnsureAdminResponse.
        /// </summary>
        internal static async Task DeleteBuyerAccountAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            if (administratorSession == null || string.IsNullOrWhiteSpace(administratorSession.IdToken))
            {
                throw new ProductAuthException("관리자 로그인 세션이 없습니다.", true, false);
            }

            string sanitized = (buyerUserId ?? "").Trim();
            // The trimmed ID must be 1..128 characters long and contain no slash.
            if (sanitized.Length == 0 || sanitized.Length > 128 || sanitized.IndexOf('/') >= 0)
            {
                throw new ProductAuthException("삭제할 구매자 계정 정보가 올바르지 않습니다.", true, false);
            }

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["buyer_user_id"] = sanitized
            };
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + administratorSession.IdToken
            };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + "deleteBuyerAccount",
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                headers,
                token).ConfigureAwait(false);

            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(ReadMessage(response.Body, "구매자 관련 정보를 완전히 삭제하지 못했습니다."), false, false);
            }
        }

        /// <summary>
        /// Requests a pairing code from the createSmsGatewayPairing function, sending an empty JSON
        /// object as body with a refreshed administrator token.
        /// </summary>
        internal static async Task<ProductSmsGatewayPairingResult> CreateSmsGatewayPairingAsync(
            FirebaseProductAuthClient client,
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            ProductAuthSession refreshed = await RefreshAdministratorAsync(client, administratorSession, token).ConfigureAwait(false);
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(
                FunctionBaseUrl + "createSmsGatewayPairing",
                "POST",
                "application/json; charset=utf-8",
                "{}",
                AuthorizationHeaders(refreshed),
                token).ConfigureAwait(false);

            EnsureAdminResponse(response, "휴대폰 연결 코드를 만들지 못했습니다.");
            Dictionary<string, object> root = Deserialize(response.Body);
            ProductSmsGatewayPairingResult result = new ProductSmsGatewayPairingResult
            {
                AdministratorSession = refreshed,
                PairingCode = GetString(root, "pairing_code"),
                Endpoint = GetString(root, "endpoint")
            };

            DateTimeOffset expiresAt;
            if (DateTimeOffset.TryParse(GetString(root, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiresAt))
            {
                result.ExpiresAtUtc = expiresAt.UtcDateTime;
            }
            // Endpoint and expiry are taken as given; only a blank pairing code is treated as a
            // failed reply.
            if (string.IsNullOrWhiteSpace(result.PairingCode))
            {
                throw new ProductAuthException("서버가 휴대폰 연결 코드를 반환하지 않았습니다.", false, false);
            }
            return result;
        }

        /// <summary>
        /// The configuration, usage and pairing calls go through here first. The session is
        /// refreshed and validated, and a missing license or one without the administrator flag is
        /// refused before any admin request is sent.
        /// </summary>
        private static async Task<ProductAuthSession> RefreshAdministratorAsync(
            FirebaseProductAuthClient client,
            ProductAuthSession session,
            CancellationToken token)
        {
            ProductAuthSession refreshed = await client.RefreshAndValidateAsync(session, token).ConfigureAwait(false);
            if (refreshed.License == null || !refreshed.License.IsAdministrator)
            {
                throw new ProductAuthException("결제 설정은 관리자 계정에서만 사용할 수 있습니다.", true, false);
            }
            return refreshed;
        }

        /// <summary>
        /// Reads a Firestore document body, whose values sit under fields as typed wrappers, back
        /// into a configuration.
        /// </summary>
        private static ProductPaymentConfiguration ParseConfiguration(string json)
        {
            Dictionary<string, object> fields = GetDictionary(Deserialize(json), "fields");
            if (fields == null)
            {
                throw new ProductAuthException("결제 설정 형식이 올바르지 않습니다.", false, false);
            }

            // Zero, negative or missing values become 5,000 and 3 hours below, so a freshly read
            // configuration passes the range checks in ValidateConfiguration.
            long discountAmount = GetFirestoreLong(fields, "discountAmount");
            int trialCouponDurationHours = GetFirestoreInteger(fields, "trialCouponDurationHours");
            ProductPaymentConfiguration configuration = new ProductPaymentConfiguration
            {
                Enabled = GetFirestoreBoolean(fields, "enabled"),
                BankCodeName = GetFirestoreString(fields, "bankCodeName"),
                BankAccountNo = GetFirestoreString(fields, "bankAccountNo"),
                AccountHolder = GetFirestoreString(fields, "accountHolder"),
                DiscountCode = GetFirestoreString(fields, "discountCode"),
                DiscountAmount = discountAmount > 0 ? discountAmount : DefaultDiscountAmount,
                DiscountValidFromUtc = GetFirestoreUtcDate(fields, "discountValidFrom"),
                DiscountValidUntilUtc = GetFirestoreUtcDate(fields, "discountValidUntil"),
                TrialCouponCode = GetFirestoreString(fields, "trialCouponCode"),
                TrialCouponDurationHours = trialCouponDurationHours > 0 ? trialCouponDurationHours : DefaultTrialCouponDurationHours,
                TrialCouponValidFromUtc = GetFirestoreUtcDate(fields, "trialCouponValidFrom"),
                TrialCouponValidUntilUtc = GetFirestoreUtcDate(fields, "trialCouponValidUntil")
            };

            // Prices come from the JSON string written by SaveConfigurationAsync. Entries whose
            // value is not a whole number, such as 1.5, are skipped.
            string priceJson = GetFirestoreString(fields, "priceJson");
            if (!string.IsNullOrWhiteSpace(priceJson))
            {
                Dictionary<string, object> prices = Deserialize(priceJson);
                foreach (KeyValuePair<string, object> pair in prices)
                {
                    long amount;
                    if (long.TryParse(Convert.ToString(pair.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                    {
                        configuration.Prices[pair.Key] = amount;
                    }
                }
            }
            return configuration;
        }

        /// <summary>
        /// Builds the price map key; for example, plan "7d" with 1 account gives "7d_1".
        /// </summary>
        internal static string GetPriceKey(string planCode, int maximumAccounts)
        {
            return planCode + "_" + maximumAccounts.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Derives a tier price from the one-account price. Counts outside 1..30 throw
        /// ArgumentOutOfRangeException, and the checked arithmetic throws OverflowException instead
        /// of wrapping. Example: 10,000 for 30 accounts gives 10,000 + 29 × 5,000 = 155,000.
        /// </summary>
        internal static long CalculateAccountPrice(long oneAccountPrice, int maximumAccounts)
        {
            if (maximumAccounts < 1 || maximumAccounts > MaximumPurchasableAccounts)
            {
                throw new ArgumentOutOfRangeException("maximumAccounts");
            }

            return checked(oneAccountPrice + (maximumAccounts - 1) * AdditionalAccountPriceIncrement);
        }

        /// <summary>
        /// Returns a new array on each call, so callers cannot change a shared list.
        /// ValidateConfiguration requires a one-account price for each of these four codes.
        /// </summary>
        internal static string[] PlanCodes
        {
            get { return new[] { "1d", "3d", "7d", DiscountPlanCode }; }
        }

        /// <summary>
        /// Unknown codes are returned unchanged as their own display name.
        /// </summary>
        internal static string GetPlanDisplayName(string planCode)
        {
            if (planCode == "1d") return "1일 이용권";
            if (planCode == "3d") return "3일 이용권";
            if (planCode == "7d") return "7일 이용권";
            if (planCode == DiscountPlanCode) return "30일 이용권";
            return planCode;
        }

        /// <summary>
        /// Trims the input, applies compatibility normalization so full-width letters and digits
        /// become ASCII, then uppercases; null becomes an empty string. For example, " ＳＡＶＥ５０００ "
        /// becomes "SAVE5000".
        /// </summary>
        internal static string NormalizeDiscountCode(string discountCode)
        {
            string sanitized = (discountCode ?? "").Trim();
            try
            {
                sanitized = sanitized.Normalize(NormalizationForm.FormKC);
            }
            catch
            {
                // .NET Framework 참조 어셈블리 환경에서 정규화 데이터가 누락되어도 ASCII 검증으로 계속 진행합니다.
            }
            return sanitized.ToUpperInvariant();
        }

        /// <summary>
        /// Checks the normalized form, so lowercase input passes: "save_code1" becomes
        /// "SAVE_CODE1", ten allowed characters.
        /// </summary>
        internal static bool IsValidDiscountCode(string discountCode)
        {
            string normalized = NormalizeDiscountCode(discountCode);
            return normalized.Length >= 8
                && normalized.Length <= 32
                && normalized.All(character =>
                    character >= 'A' && character <= 'Z'
                    || character >= '0' && character <= '9'
                    || character == '-' || character == '_');
        }

        /// <summary>
        /// Throws a ProductAuthException with a user-facing message on the first rule that fails,
        /// and normalizes the object in place as it goes. Codes and dates are rewritten before the
        /// range checks, while the digits-only account number is stored only after every check
        /// passes.
        /// </summary>
        internal static void ValidateConfiguration(ProductPaymentConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ProductAuthException("결제 설정이 없습니다.", true, false);
            }
            if (string.IsNullOrWhiteSpace(configuration.BankCodeName) || configuration.BankCodeName.Trim().Length > 40)
            {
                throw new ProductAuthException("은행명을 1~40자로 입력해 주세요.", true, false);
            }

            // Non-digits such as dashes and spaces are stripped before the length check, so
            // "123-456-78" counts as eight digits.
            string account = NormalizeAccountNumber(configuration.BankAccountNo);
            if (account.Length < 8 || account.Length > 24 || !account.All(char.IsDigit))
            {
                throw new ProductAuthException("계좌번호를 숫자 8~24자리로 입력해 주세요.", true, false);
            }
            if (string.IsNullOrWhiteSpace(configuration.AccountHolder) || configuration.AccountHolder.Trim().Length > 50)
            {
                throw new ProductAuthException("예금주를 1~50자로 입력해 주세요.", true, false);
            }
            configuration.DiscountCode = NormalizeDiscountCode(configuration.DiscountCode);
            configuration.TrialCouponCode = NormalizeDiscountCode(configuration.TrialCouponCode);
            configuration.DiscountValidFromUtc = NormalizeUtcDate(configuration.DiscountValidFromUtc);
            configuration.DiscountValidUntilUtc = NormalizeUtcDate(configuration.DiscountValidUntilUtc);
            configuration.TrialCouponValidFromUtc = NormalizeUtcDate(configuration.TrialCouponValidFromUtc);
            configuration.TrialCouponValidUntilUtc = NormalizeUtcDate(configuration.TrialCouponValidUntilUtc);

            if (configuration.DiscountAmount < MinimumDiscountAmount
                || configuration.DiscountAmount > MaximumDiscountAmount)
            {
                throw new ProductAuthException("할인금액은 100원 이상 99,999,999원 이하로 입력해 주세요.", true, false);
            }

            if (configuration.TrialCouponDurationHours < MinimumTrialCouponDurationHours
                || configuration.TrialCouponDurationHours > MaximumTrialCouponDurationHours)
            {
                throw new ProductAuthException("무료쿠폰 적용시간은 1~720시간으로 입력해 주세요.", true, false);
            }

            // Either end of a validity window may be left open. Only when both ends are set must
            // the end be strictly later, so equal times are rejected.
            if (configuration.DiscountValidFromUtc.HasValue
                && configuration.DiscountValidUntilUtc.HasValue
                && configuration.DiscountValidUntilUtc.Value <= configuration.DiscountValidFromUtc.Value)
            {
                throw new ProductAuthException("할인코드 종료일은 시작일보다 뒤로 설정해 주세요.", true, false);
            }

            if (configuration.TrialCouponValidFromUtc.HasValue
                && configuration.TrialCouponValidUntilUtc.HasValue
                && configuration.TrialCouponValidUntilUtc.Value <= configuration.TrialCouponValidFromUtc.Value)
            {
                throw new ProductAuthException("무료쿠폰 종료일은 시작일보다 뒤로 설정해 주세요.", true, false);
            }

            // An empty code is allowed; only a non-empty code has to meet the format.
            if (configuration.DiscountCode.Length > 0 && !IsValidDiscountCode(configuration.DiscountCode))
            {
                throw new ProductAuthException("할인코드는 영문, 숫자, -, _ 조합 8~32자로 입력해 주세요.", true, false);
            }
            if (configuration.TrialCouponCode.Length > 0 && !IsValidDiscountCode(configuration.TrialCouponCode))
            {
                throw new ProductAuthException("무료쿠폰 코드는 영문, 숫자, -, _ 조합 8~32자로 입력해 주세요.", true, false);
            }
            // Two empty codes do not count as a clash, but a non-empty discount code may not equal
            // the trial code.
            if (configuration.DiscountCode.Length > 0
                && string.Equals(configuration.DiscountCode, configuration.TrialCouponCode, StringComparison.Ordinal))
            {
                throw new ProductAuthException("할인코드와 무료쿠폰 코드는 서로 다르게 입력해 주세요.", true, false);
            }

            // Each plan needs a one-account price of at least 100 whose 30-account price stays
            // within 100,000,000, which means at most 99,855,000. A missing key fails here.
            foreach (string planCode in PlanCodes)
            {
                string key = GetPriceKey(planCode, 1);
                long amount;
                if (!configuration.Prices.TryGetValue(key, out amount)
                    || amount < MinimumDiscountAmount || CalculateAccountPrice(amount, MaximumPurchasableAccounts) > MaximumConfiguredPrice)
                {
                    throw new ProductAuthException(GetPlanDisplayName(planCode) + "의 1계정 기준 가격을 100원 이상으로 입력해 주세요. 2~" + MaximumPurchasableAccounts.ToString() + "계정은 계정당 5,000원씩 자동 추가됩니다.", true, false);
                }
            }

            // The indexer cannot miss, because the loop above confirmed the 30-day one-account
            // key. The rule keeps the discounted price above zero; for example, a price of 5,000
            // with a discount of 5,000 is rejected.
            if (configuration.DiscountCode.Length > 0
                && configuration.Prices[GetPriceKey(DiscountPlanCode, 1)] <= configuration.DiscountAmount)
            {
                throw new ProductAuthException("30일 이용권의 1계정 기준 금액은 할인금액보다 크게 입력해 주세요.", true, false);
            }
            configuration.BankAccountNo = account;
        }

        /// <summary>
        /// Runs the validation rules against fixed configurations. Returns true only if a valid one
        /// passes with the expected normalization and price math, and each of eight invalid ones is
        /// rejected with a ProductAuthException.
        /// </summary>
        internal static bool VerifyDiscountPolicyForSelfTest()
        {
            // Full-width codes with surrounding spaces check that normalization yields plain ASCII
            // codes.
            ProductPaymentConfiguration valid = CreateDiscountConfigurationForSelfTest(" ＳＡＶＥ５０００ ", 10000, " ＦＲＥＥ３ＨＯＵＲ ");
            valid.DiscountAmount = 2500;
            valid.TrialCouponDurationHours = 6;
            valid.DiscountValidFromUtc = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc);
            valid.DiscountValidUntilUtc = new DateTime(2026, 8, 31, 0, 0, 0, DateTimeKind.Utc);
            valid.TrialCouponValidFromUtc = new DateTime(2026, 8, 2, 0, 0, 0, DateTimeKind.Utc);
            valid.TrialCouponValidUntilUtc = new DateTime(2026, 8, 30, 0, 0, 0, DateTimeKind.Utc);
            try
            {
                ValidateConfiguration(valid);
            }
            catch
            {
                return false;
            }
            // When Normalize throws and is skipped, the full-width characters survive uppercasing,
            // and this comparison makes the self-test return false.
            if (valid.DiscountCode != "SAVE5000"
                || valid.TrialCouponCode != "FREE3HOUR"
                || !IsValidDiscountCode(valid.DiscountCode)
                || !IsValidDiscountCode(valid.TrialCouponCode)
                || valid.DiscountAmount != 2500
                || CalculateAccountPrice(10000, MaximumPurchasableAccounts) != 155000
                || valid.TrialCouponDurationHours != 6
                || !valid.DiscountValidFromUtc.HasValue
                || valid.DiscountValidFromUtc.Value.Kind != DateTimeKind.Utc)
            {
                return false;
            }

            // Each flag is set only by a ProductAuthException; any other exception escapes the
            // method.
            bool rejectedShort = false;
            bool rejectedInvalidAmount = false;
            bool rejectedTooExpensive = false;
            bool rejectedDuplicateCoupon = false;
            bool rejectedReversedDates = false;
            bool rejectedReversedCouponDates = false;
            bool rejectedTooSmall = false;
            bool rejectedInvalidTrialDuration = false;
            try
            {
                // Five characters is below the eight-character minimum.
                ValidateConfiguration(CreateDiscountConfigurationForSelfTest("SHORT", 10000));
            }
            catch (ProductAuthException)
            {
                rejectedShort = true;
            }
            try
            {
                // A price of 5,000 equals the default discount of 5,000, so it fails the rule that
                // the 30-day price must exceed the discount.
                ValidateConfiguration(CreateDiscountConfigurationForSelfTest("SAVE5000", 5000));
            }
            catch (ProductAuthException)
            {
                rejectedInvalidAmount = true;
            }
            try
            {
                // Rejected because the trial coupon code has only five characters.
                ValidateConfiguration(CreateDiscountConfigurationForSelfTest("SAVE5000", 10000, "SHORT"));
            }
            catch (ProductAuthException)
            {
                rejectedTooExpensive = true;
            }
            try
            {
                // Rejected because the discount and trial codes are the same.
                ValidateConfiguration(CreateDiscountConfigurationForSelfTest("SAVE5000", 10000, "SAVE5000"));
            }
            catch (ProductAuthException)
            {
                rejectedDuplicateCoupon = true;
            }
            try
            {
                // The discount window ends before it starts.
                ProductPaymentConfiguration invalidDates = CreateDiscountConfigurationForSelfTest("SAVE5000", 10000, "FREE3HOUR");
                invalidDates.DiscountValidFromUtc = new DateTime(2026, 8, 2, 0, 0, 0, DateTimeKind.Utc);
                invalidDates.DiscountValidUntilUtc = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc);
                ValidateConfiguration(invalidDates);
            }
            catch (ProductAuthException)
            {
                rejectedReversedDates = true;
            }
            try
            {
                // The trial window has equal start and end times, which the strict comparison
                // rejects.
                ProductPaymentConfiguration invalidCouponDates = CreateDiscountConfigurationForSelfTest("SAVE5000", 10000, "FREE3HOUR");
                invalidCouponDates.TrialCouponValidFromUtc = new DateTime(2026, 8, 2, 0, 0, 0, DateTimeKind.Utc);
                invalidCouponDates.TrialCouponValidUntilUtc = new DateTime(2026, 8, 2, 0, 0, 0, DateTimeKind.Utc);
                ValidateConfiguration(invalidCouponDates);
            }
            catch (ProductAuthException)
            {
                rejectedReversedCouponDates = true;
            }
            try
            {
                // An empty trial code keeps this case on the amount check: 99 is below the minimum
                // of 100.
                ProductPaymentConfiguration invalidAmount = CreateDiscountConfigurationForSelfTest("SAVE5000", 10000, "");
                invalidAmount.DiscountAmount = 99;
                ValidateConfiguration(invalidAmount);
            }
            catch (ProductAuthException)
            {
                rejectedTooSmall = true;
            }
            try
            {
                // 721 hours is one over the maximum.
                ProductPaymentConfiguration invalidDuration = CreateDiscountConfigurationForSelfTest("SAVE5000", 10000, "FREE3HOUR");
                invalidDuration.TrialCouponDurationHours = 721;
                ValidateConfiguration(invalidDuration);
            }
            catch (ProductAuthException)
            {
                rejectedInvalidTrialDuration = true;
            }
            return rejectedShort && rejectedInvalidAmount && rejectedTooExpensive && rejectedDuplicateCoupon
                && rejectedReversedDates && rejectedReversedCouponDates && rejectedTooSmall
                && rejectedInvalidTrialDuration;
        }

        /// <summary>
        /// Builds a configuration that passes the bank and account checks, with the same
        /// one-account price for every plan and the default discount amount and trial duration.
        /// Callers then vary single fields.
        /// </summary>
        private static ProductPaymentConfiguration CreateDiscountConfigurationForSelfTest(string discountCode, long price, string trialCouponCode = "")
        {
            ProductPaymentConfiguration configuration = new ProductPaymentConfiguration
            {
                Enabled = true,
                BankCodeName = "테스트은행",
                BankAccountNo = "12345678",
                AccountHolder = "테스트",
                DiscountCode = discountCode,
                DiscountAmount = DefaultDiscountAmount,
                TrialCouponCode = trialCouponCode,
                TrialCouponDurationHours = DefaultTrialCouponDurationHours
            };
            foreach (string planCode in PlanCodes)
            {
                configuration.Prices[GetPriceKey(planCode, 1)] = price;
            }
            return configuration;
        }

        /// <summary>
        /// Maps Identity Toolkit error codes to user messages by substring match, since a code may
        /// be followed by extra text. Unknown codes get a generic message.
        /// </summary>
        private static ProductAuthException CreateAuthenticationException(string code)
        {
            string normalized = (code ?? "").ToUpperInvariant();
            if (normalized.IndexOf("EMAIL_EXISTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("이미 가입된 이메일입니다. 기존 비밀번호를 입력해 주세요.", true, false);
            }
            if (normalized.IndexOf("INVALID_LOGIN_CREDENTIALS", StringComparison.Ordinal) >= 0
                || normalized.IndexOf("INVALID_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("이메일 또는 비밀번호가 올바르지 않습니다.", true, false);
            }
            if (normalized.IndexOf("EMAIL_NOT_FOUND", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("가입할 이메일을 다시 확인해 주세요.", true, false);
            }
            if (normalized.IndexOf("WEAK_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("비밀번호는 6자 이상으로 입력해 주세요.", true, false);
            }
            if (normalized.IndexOf("INVALID_EMAIL", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException("이메일 형식이 올바르지 않습니다.", true, false);
            }
            return new ProductAuthException("구매 계정 인증을 완료하지 못했습니다.", false, false);
        }

        /// <summary>
        /// Returns error.message from an Identity Toolkit error body, or an empty string when the
        /// body is missing, not JSON or lacks the field.
        /// </summary>
        private static string ReadFirebaseErrorCode(string json)
        {
            try
            {
                Dictionary<string, object> root = Deserialize(json);
                Dictionary<string, object> error = GetDictionary(root, "error");
                return GetString(error, "message");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Any parsing failure is swallowed, so building an error message never throws.
        /// </summary>
        private static string ReadMessage(string json, string fallback)
        {
            try
            {
                string message = GetString(Deserialize(json), "message");
                return string.IsNullOrWhiteSpace(message) ? fallback : message;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Expects a non-null session; callers pass the refreshed session returned by
        /// RefreshAdministratorAsync.
        /// </summary>
        private static Dictionary<string, string> AuthorizationHeaders(ProductAuthSession session)
        {
            return new Dictionary<string, string> { ["Authorization"] = "Bearer " + session.IdToken };
        }

        /// <summary>
        /// Points at the single app_config/payment document in the project's default database, used
        /// by both read and save.
        /// </summary>
        private static string BuildPaymentDocumentUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" + Uri.EscapeDataString("YOUR_FIREBASE_PROJECT_ID")
                + "/databases/(default)/documents/app_config/payment";
        }

        /// <summary>
        /// Null becomes an empty string, so the field is always written as a string.
        /// </summary>
        private static Dictionary<string, object> StringField(string value)
        {
            return new Dictionary<string, object> { ["stringValue"] = value ?? "" };
        }

        private static Dictionary<string, object> IntegerField(long value)
        {
            return new Dictionary<string, object> { ["integerValue"] = value.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// Values are converted to UTC first, and the round-trip format keeps the UTC marker, so
        /// the stored text ends in Z.
        /// </summary>
        private static Dictionary<string, object> TimestampField(DateTime? value)
        {
            DateTime? normalized = NormalizeUtcDate(value);
            if (!normalized.HasValue)
            {
                return new Dictionary<string, object> { ["nullValue"] = null };
            }
            return new Dictionary<string, object>
            {
                ["timestampValue"] = normalized.Value.ToString("O", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// UTC values pass through unchanged. Unspecified values are taken as local time before
        /// conversion, so an Unspecified 09:00 on a machine at UTC+9 becomes 00:00 UTC.
        /// </summary>
        private static DateTime? NormalizeUtcDate(DateTime? value)
        {
            if (!value.HasValue)
            {
                return null;
            }
            DateTime date = value.Value;
            if (date.Kind == DateTimeKind.Utc)
            {
                return date;
            }
            if (date.Kind == DateTimeKind.Unspecified)
            {
                date = DateTime.SpecifyKind(date, DateTimeKind.Local);
            }
            return date.ToUniversalTime();
        }

        /// <summary>
        /// A 401 or 403 reply gets its own message, and any other non-2xx status gets the given
        /// fallback; a 2xx reply returns normally.
        /// </summary>
        private static void EnsureAdminResponse(ProductHttpResponse response, string fallback)
        {
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException("관리자 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.", true, true);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException("결제 설정 권한이 없습니다. 최신 Firestore 규칙을 적용해 주세요.", true, false);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(fallback, false, false);
            }
        }

        /// <summary>
        /// Keeps only digit characters; null yields an empty string.
        /// </summary>
        private static string NormalizeAccountNumber(string value)
        {
            return new string((value ?? "").Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// A null result from the serializer becomes an empty dictionary, so callers see missing
        /// keys rather than null. Malformed JSON still throws.
        /// </summary>
        private static Dictionary<string, object> Deserialize(string json)
        {
            return Serializer.Deserialize<Dictionary<string, object>>(json ?? "") ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null when the source is null, the key is missing, or the value is not a JSON
        /// object.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : null;
        }

        /// <summary>
        /// Yields the object elements of the JSON array under key and skips non-object elements.
        /// The array may come back as object[] or ArrayList, so both are handled; a missing key or
        /// any other value yields nothing.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> EnumerateObjects(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value))
            {
                yield break;
            }

            object[] array = value as object[];
            if (array != null)
            {
                foreach (Dictionary<string, object> entry in array.OfType<Dictionary<string, object>>())
                {
                    yield return entry;
                }
                yield break;
            }

            ArrayList list = value as ArrayList;
            if (list != null)
            {
                foreach (Dictionary<string, object> entry in list.Cast<object>().OfType<Dictionary<string, object>>())
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// A present value is converted with the invariant culture, so numbers keep a dot as
        /// decimal separator. A missing key or null source gives an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "") : "";
        }

        /// <summary>
        /// Anything that does not parse as a whole int, including missing keys, decimals and
        /// out-of-range numbers, reads as 0, which the range checks then reject.
        /// </summary>
        private static int GetInteger(Dictionary<string, object> source, string key)
        {
            int value;
            return int.TryParse(GetString(source, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Same as GetInteger, over the 64-bit range.
        /// </summary>
        private static long GetLong(Dictionary<string, object> source, string key)
        {
            long value;
            return long.TryParse(GetString(source, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Times without an offset are taken as UTC, and results are returned in UTC. Missing or
        /// unparsable text gives null.
        /// </summary>
        private static DateTime? GetUtcDate(Dictionary<string, object> source, string key)
        {
            DateTimeOffset value;
            return DateTimeOffset.TryParse(GetString(source, key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value) ? value.UtcDateTime : (DateTime?)null;
        }

        /// <summary>
        /// Accepts a JSON boolean, or text that bool.TryParse understands such as "true" or
        /// "False"; anything else is false.
        /// </summary>
        private static bool GetBoolean(Dictionary<string, object> source, string key)
        {
            object value;
            bool parsed;
            return source != null && source.TryGetValue(key, out value) && value is bool ? (bool)value : (source != null && source.TryGetValue(key, out value) && bool.TryParse(Convert.ToString(value), out parsed) && parsed);
        }

        private static string GetFirestoreString(Dictionary<string, object> fields, string key)
        {
            Dictionary<string, object> item = GetDictionary(fields, key);
            return GetString(item, "stringValue");
        }

        private static long GetFirestoreLong(Dictionary<string, object> fields, string key)
        {
            Dictionary<string, object> item = GetDictionary(fields, key);
            return GetLong(item, "integerValue");
        }

        /// <summary>
        /// Values outside the int range read as 0, which ParseConfiguration then replaces with the
        /// default.
        /// </summary>
        private static int GetFirestoreInteger(Dictionary<string, object> fields, string key)
        {
            long value = GetFirestoreLong(fields, key);
            if (value < int.MinValue || value > int.MaxValue)
            {
                return 0;
            }
            return (int)value;
        }

        /// <summary>
        /// Same rules as GetBoolean, applied to the booleanValue inside a Firestore wrapper.
        /// </summary>
        private static bool GetFirestoreBoolean(Dictionary<string, object> fields, string key)
        {
            Dictionary<string, object> item = GetDictionary(fields, key);
            object value;
            bool parsed;
            return item != null && item.TryGetValue("booleanValue", out value) && value is bool ? (bool)value : (item != null && item.TryGetValue("booleanValue", out value) && bool.TryParse(Convert.ToString(value), out parsed) && parsed);
        }

        /// <summary>
        /// Reads a timestampValue wrapper. A nullValue wrapper or a missing field gives null, which
        /// leaves that end of the validity window open.
        /// </summary>
        private static DateTime? GetFirestoreUtcDate(Dictionary<string, object> fields, string key)
        {
            Dictionary<string, object> item = GetDictionary(fields, key);
            return GetUtcDate(item, "timestampValue");
        }
    }
}
