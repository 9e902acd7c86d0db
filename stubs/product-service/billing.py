"""Stand-in for the product's payment cloud functions (https://functions.example/<fn>), as
src/ProductPaymentApi.cs calls them: paymentCatalog, createPurchaseOrder, purchaseOrderStatus,
promotionQuote, promotionUsageStats and deleteBuyerAccount.

It answers unpaid. The catalogue, discount code, trial coupon code and bank details come only
from what it is given (a JSON file at start, or POST /__test/catalog); with nothing given the
catalogue is refused. An order is created pending and stays pending (or becomes expired); it is
visible only to the bearer token that created it (tokens are not checked further). Only
POST /__test/mark-paid, which only tests call, marks it paid. Nothing here grants a licence:
redeemTrialCoupon is refused, there is no SMS gateway (createSmsGatewayPairing is refused), and
account-upgrade orders are refused because the licence (its current account count) is not
served.

Given JSON:
  {"catalog": <the paymentCatalog answer, as ProductPaymentApi.GetCatalogAsync reads it>,
   "discount_code": "...", "trial_coupon_code": "...",
   "bank_code_name": "...", "bank_account_no": "...", "account_holder": "...",
   "order_valid_hours": 24}
"""
import datetime
import secrets
import threading

MAXIMUM_ACCOUNTS = 30


class BillingError(Exception):
    def __init__(self, code, message):
        Exception.__init__(self, message)
        self.code = code


def utc_now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(value):
    return value.strftime("%Y-%m-%dT%H:%M:%SZ")


def parse_time(text):
    if not text:
        return None
    value = datetime.datetime.fromisoformat(str(text).replace("Z", "+00:00"))
    # A time without an offset is taken as UTC, as ProductPaymentApi reads it.
    return value if value.tzinfo else value.replace(tzinfo=datetime.timezone.utc)


class Billing:
    def __init__(self, firestore):
        self._firestore = firestore
        self._lock = threading.Lock()
        self._config = None
        self._orders = {}

    def load(self, config):
        if not isinstance(config, dict) or not isinstance(config.get("catalog"), dict):
            raise BillingError(400, "catalog is required")
        with self._lock:
            self._config = config

    def handle(self, method, path, headers, body):
        """Returns (status, json_object)."""
        try:
            name = path.strip("/")
            if name == "__test/catalog" and method == "POST":
                self.load(body)
                return 200, {"loaded": True}
            if name == "__test/mark-paid" and method == "POST":
                return 200, {"order": self._mark_paid((body or {}).get("order_id"))}
            if name == "paymentCatalog" and method == "GET":
                return 200, self._require_config()["catalog"]
            handlers = {
                ("POST", "createPurchaseOrder"): self._create_order,
                ("POST", "purchaseOrderStatus"): self._order_status,
                ("POST", "promotionQuote"): self._promotion_quote,
                ("GET", "promotionUsageStats"): self._usage_stats,
                ("POST", "deleteBuyerAccount"): self._delete_buyer,
                ("POST", "redeemTrialCoupon"): self._refuse_licence_grant,
                ("POST", "createSmsGatewayPairing"): self._refuse_sms_gateway,
            }
            handler = handlers.get((method, name))
            if handler is None:
                raise BillingError(404, "이 기능은 대체 서버에서 제공하지 않습니다.")
            token = self._bearer(headers)
            with self._lock:
                return 200, handler(token, body or {})
        except BillingError as error:
            return error.code, {"message": str(error)}

    # --- functions -----------------------------------------------------------------------

    def _create_order(self, token, body):
        config = self._require_config()
        catalog = config["catalog"]
        if not catalog.get("enabled"):
            raise BillingError(403, "현재 이용권 판매가 중지되어 있습니다.")
        if body.get("purchase_mode") == "account_upgrade":
            raise BillingError(409, "이용권 정보가 제공되지 않아 계정 추가 주문을 만들 수 없습니다.")
        billing_name = str(body.get("billing_name") or "").strip()
        if not billing_name:
            raise BillingError(400, "입금자명을 입력해 주세요.")
        plan, accounts, base = self._price(catalog, body.get("plan_code"), body.get("maximum_accounts"))
        amount = base
        code = str(body.get("discount_code") or "")
        if code:
            amount = self._discounted(config, plan["code"], code, base)
        now = utc_now()
        order_id = "ORD-" + now.strftime("%Y%m%d%H%M%S") + "-" + secrets.token_hex(4).upper()
        order = {
            "order_id": order_id,
            "status": "pending",
            "plan_name": plan.get("name", ""),
            "maximum_accounts": accounts,
            "amount": amount,
            "base_amount": base,
            "discount_amount": base - amount,
            "discount_applied": amount != base,
            "billing_name": billing_name,
            "buyer_name": str(body.get("buyer_name") or "").strip(),
            "bank_code_name": config.get("bank_code_name", ""),
            "bank_account_no": config.get("bank_account_no", ""),
            "account_holder": config.get("account_holder", ""),
            "expires_at": iso(now + datetime.timedelta(hours=float(config.get("order_valid_hours", 24)))),
        }
        self._orders[order_id] = {"owner": token, "order": order, "paid_at": None}
        return {"order": dict(order)}

    def _order_status(self, token, body):
        entry = self._orders.get(str(body.get("order_id") or ""))
        if entry is None or entry["owner"] != token:
            raise BillingError(404, "주문을 찾을 수 없습니다.")
        order = entry["order"]
        if order["status"] == "pending" and parse_time(order["expires_at"]) <= utc_now():
            order["status"] = "expired"
        return {"order": dict(order)}

    def _promotion_quote(self, token, body):
        config = self._require_config()
        catalog = config["catalog"]
        code = str(body.get("promotion_code") or "")
        if code and code == config.get("trial_coupon_code"):
            if not catalog.get("trial_coupon_available") or not self._in_window(
                    catalog, "trial_coupon_valid_from", "trial_coupon_valid_until"):
                raise BillingError(403, "지금은 무료쿠폰을 사용할 수 없습니다.")
            return {"promotion": {"kind": "trial",
                                  "duration_hours": catalog.get("trial_coupon_duration_hours"),
                                  "maximum_accounts": catalog.get("trial_coupon_maximum_accounts")}}
        plan, accounts, base = self._price(catalog, body.get("plan_code"), body.get("maximum_accounts"))
        amount = self._discounted(config, plan["code"], code, base)
        return {"promotion": {"kind": "discount", "plan_code": plan["code"], "maximum_accounts": accounts,
                              "base_amount": base, "amount": amount, "discount_amount": base - amount}}

    def _usage_stats(self, token, body):
        recent = []
        for entry in self._orders.values():
            order = entry["order"]
            if order["status"] == "paid" and order["discount_applied"]:
                recent.append({"order_id": order["order_id"], "user_id": "", "email": "",
                               "buyer_name": order["buyer_name"], "activated_at": entry["paid_at"],
                               "plan_name": order["plan_name"], "maximum_accounts": order["maximum_accounts"],
                               "base_amount": order["base_amount"], "final_amount": order["amount"],
                               "discount_amount": order["discount_amount"]})
        return {"discount": {"activated_count": len(recent), "recent": recent},
                "trial": {"activated_count": 0, "recent": []}}

    def _delete_buyer(self, token, body):
        user_id = str(body.get("buyer_user_id") or "").strip()
        if not user_id or "/" in user_id or len(user_id) > 128:
            raise BillingError(400, "삭제할 구매자 계정 정보가 올바르지 않습니다.")
        self._firestore.delete_user_data(user_id)
        return {"deleted": True}

    def _refuse_licence_grant(self, token, body):
        raise BillingError(403, "대체 서버는 무료 이용권을 활성화하지 않습니다.")

    def _refuse_sms_gateway(self, token, body):
        raise BillingError(403, "대체 서버에는 입금 문자 연동이 없습니다.")

    def _mark_paid(self, order_id):
        with self._lock:
            entry = self._orders.get(str(order_id or ""))
            if entry is None:
                raise BillingError(404, "주문을 찾을 수 없습니다.")
            entry["order"]["status"] = "paid"
            entry["paid_at"] = iso(utc_now())
            return dict(entry["order"])

    # --- helpers -------------------------------------------------------------------------

    def _require_config(self):
        if self._config is None:
            raise BillingError(503, "판매 정보가 설정되지 않았습니다.")
        return self._config

    @staticmethod
    def _bearer(headers):
        authorization = headers.get("Authorization") or ""
        if not authorization.startswith("Bearer ") or not authorization[7:].strip():
            raise BillingError(401, "구매 계정 인증 정보가 없습니다.")
        return authorization[7:].strip()

    @staticmethod
    def _price(catalog, plan_code, maximum_accounts):
        """The price table as the purchase dialog shows it: a one-account price plus the
        catalogue's increment per further account, else the listed price for that count."""
        plan = next((p for p in catalog.get("plans", []) if p.get("code") == plan_code), None)
        try:
            accounts = int(maximum_accounts)
        except (TypeError, ValueError):
            accounts = 0
        if plan is None or accounts < 1 or accounts > MAXIMUM_ACCOUNTS:
            raise BillingError(400, "선택한 이용권을 찾을 수 없습니다.")
        prices = dict((int(p.get("maximum_accounts", 0)), int(p.get("amount", 0))) for p in plan.get("prices", []))
        increment = int(catalog.get("additional_account_price_increment") or 5000)
        if prices.get(1, 0) > 0:
            return plan, accounts, prices[1] + (accounts - 1) * increment
        if prices.get(accounts, 0) > 0:
            return plan, accounts, prices[accounts]
        raise BillingError(400, "선택한 계정 수의 가격이 없습니다.")

    def _discounted(self, config, plan_code, code, base):
        catalog = config["catalog"]
        if not code or code != config.get("discount_code"):
            raise BillingError(404, "사용할 수 없는 쿠폰입니다.")
        if not catalog.get("discount_available") or not self._in_window(
                catalog, "discount_valid_from", "discount_valid_until"):
            raise BillingError(403, "지금은 할인코드를 사용할 수 없습니다.")
        if plan_code != catalog.get("discount_plan_code"):
            raise BillingError(400, "할인코드는 할인 대상 이용권에만 사용할 수 있습니다.")
        amount = base - int(catalog.get("discount_amount") or 0)
        if amount <= 0 or amount >= base:
            raise BillingError(400, "할인 금액이 올바르지 않습니다.")
        return amount

    @staticmethod
    def _in_window(catalog, start_key, end_key):
        now = utc_now()
        start, end = parse_time(catalog.get(start_key)), parse_time(catalog.get(end_key))
        return (start is None or start <= now) and (end is None or now < end)
