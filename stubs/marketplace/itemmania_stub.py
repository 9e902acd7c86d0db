#!/usr/bin/env python3
# -*- coding: utf-8 -*-
"""Stand-in for the marketplace website https://www.itemmania.com, for tests and local runs.

The program drives that site through Chromium and downloads its server list from it; this
machine cannot reach it. This small server (Python 3 standard library only) answers for
www.itemmania.com over HTTPS with the pages, forms and endpoints the engine's injected scripts
use, kept in memory: login and a session cookie, the seller listing pages (rows, relist links,
hidden state, premium badges, paging, the in-trade count), /_json/gameserverlist.json, the
re-register form with its confirm layer and premium charge controls, new registration with its
completion page, deletion, unhide, sell_ing.html with purchase applications and trades, the
public premium list and its card pages, and the customer-centre inquiry form. Actions change
the state: a relist moves a listing to the top and answers with the site's alert text, a
registration adds a listing under a new trade number, a delete removes one.

Test-only control paths (plain JSON, this machine only):
  GET  /__test/state            whole state
  POST /__test/reset            back to the defaults below
  POST /__test/seed             {"credentials":{id:pw}, "catalog":{gamelist,serverlist},
                                 "listings":[...], "trades":[...], "premium_cards":[...],
                                 "settings":{...}}: replaces the sections given
  POST /__test/listing          {"id":..., field: value}: changes one listing (e.g. hidden)
  POST /__test/purchase         {"listing_id":...}: a buyer applies; returns the trade
  POST /__test/complete         {"trade_id":...}: the trade ends and leaves sell_ing
  POST /__test/expire_sessions  every session is logged out

Start (as root, after stubs/setup-machine.sh has mapped the host name and issued the
certificate):  python3 stubs/marketplace/itemmania_stub.py
Options: --host 127.0.0.3 --port 443 --cert FILE --key FILE
"""

import argparse
import copy
import html
import json
import os
import secrets
import ssl
import sys
import threading
import time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

ORIGIN = "https://www.itemmania.com"
SESSION_COOKIE = "IMSESSID"
PREMIUM_PRICE_PER_HOUR = 1000

DEFAULT_CATALOG = {
    "gamelist": [{"C": "5799", "N": "아이온2"}, {"C": "1234", "N": "리니지"}],
    "serverlist": [
        {"GC": "5799", "C": "1001", "N": "카이시넬", "BG": "1", "M": "", "CH": []},
        {"GC": "5799", "C": "1002", "N": "네자칸", "BG": "2", "M": "", "CH": []},
        {"GC": "5799", "C": "1003", "N": "지켈", "BG": "3", "M": "", "CH": []},
        {"GC": "5799", "C": "1004", "N": "바이젤", "BG": "4", "M": "",
         "CH": [{"C": "10041", "N": "1채널"}, {"C": "10042", "N": "2채널"}]},
        {"GC": "1234", "C": "2001", "N": "데포로쥬", "BG": "1", "M": "만", "CH": []},
    ],
}

DEFAULT_SETTINGS = {
    "page_size": 10,
    "relist_limit_per_hour": 150,   # per seller ID and server
    "ip_limit_per_hour": 170,       # per seller ID, all servers
    "blocked_servers": [],          # server codes answering "해당 서버에 아직 등록할 수 없습니다."
    "mileage": 1000000,             # balance the premium charge draws on
}


def default_listings():
    body = "<p>아이온2 기타 물품 판매합니다.</p><p>빠른 거래 원합니다.</p>"
    rows = [
        ("1001", "카이시넬", "카이시넬 기타 물품 팝니다", "판매캐릭A", 50000),
        ("1002", "네자칸", "네자칸 기타 물품 팝니다", "판매캐릭B", 42000),
        ("1003", "지켈", "지켈 기타 물품 팝니다", "판매캐릭C", 38000),
    ]
    result = []
    for index, (code, name, title, character, price) in enumerate(rows):
        result.append({
            "id": "2026072601%06d" % (index + 1), "server_code": code, "server_text": name,
            "title": title, "character": character, "price": str(price), "body": body,
        })
    return result


def korea_hour_key(now=None):
    return datetime.fromtimestamp(now or time.time()).strftime("%Y%m%d%H")


def esc(value):
    return html.escape("" if value is None else str(value), quote=True)


def js_string(value):
    return json.dumps("" if value is None else str(value), ensure_ascii=False)


class Site:
    """The in-memory marketplace. Request handlers use it while holding its lock."""

    def __init__(self):
        self.lock = threading.RLock()
        self.reset()

    # ----- state -----
    def reset(self):
        with self.lock:
            self.credentials = {"seller01": "pass1234"}
            self.catalog = copy.deepcopy(DEFAULT_CATALOG)
            self.settings = copy.deepcopy(DEFAULT_SETTINGS)
            self.sessions = {}
            self.listings = []
            self.trades = []
            self.premium_cards = []
            self.inquiries = []
            self.uploads = {}
            self.relist_counts = {}
            self.events = []
            self.sequence = 0
            self.id_counter = 0
            self.trade_counter = 0
            for item in default_listings():
                self.add_listing(item)

    def next_sequence(self):
        self.sequence += 1
        return self.sequence

    def new_listing_id(self):
        self.id_counter += 1
        return datetime.now().strftime("%Y%m%d") + "%08d" % (50000000 + self.id_counter)

    def new_trade_id(self):
        self.trade_counter += 1
        return datetime.now().strftime("%Y%m%d") + "%07d" % (3000000 + self.trade_counter)

    def server_name(self, game_code, server_code):
        """Display text of a server code, "{server} {channel}" for a channel code; "" if unknown."""
        for server in self.catalog.get("serverlist", []):
            if str(server.get("GC")) != str(game_code):
                continue
            if str(server.get("C")) == str(server_code):
                return str(server.get("N", ""))
            for channel in server.get("CH") or []:
                if str(channel.get("C")) == str(server_code):
                    return (str(server.get("N", "")) + " " + str(channel.get("N", ""))).strip()
        return ""

    def game_name(self, game_code):
        for game in self.catalog.get("gamelist", []):
            if str(game.get("C")) == str(game_code):
                return str(game.get("N", ""))
        return ""

    def add_listing(self, fields):
        owner = fields.get("owner") or next(iter(self.credentials), "seller01")
        game_code = str(fields.get("game_code") or "5799")
        server_code = str(fields.get("server_code") or "")
        listing = {
            "id": str(fields.get("id") or self.new_listing_id()),
            "owner": owner,
            "game_code": game_code,
            "game_text": fields.get("game_text") or self.game_name(game_code),
            "server_code": server_code,
            "server_text": fields.get("server_text") or self.server_name(game_code, server_code),
            "goods": fields.get("goods") or "etc",
            "goods_type": fields.get("goods_type") or "general",
            "unit": str(fields.get("unit") or ""),
            "quantity": str(fields.get("quantity") or ""),
            "price": str(fields.get("price") or "10000"),
            "quantity_min": str(fields.get("quantity_min") or ""),
            "quantity_max": str(fields.get("quantity_max") or ""),
            "division_unit": str(fields.get("division_unit") or ""),
            "division_price": str(fields.get("division_price") or ""),
            "discount_use": bool(fields.get("discount_use")),
            "discount_quantity": str(fields.get("discount_quantity") or ""),
            "discount_quantity_cnt": str(fields.get("discount_quantity_cnt") or ""),
            "discount_price": str(fields.get("discount_price") or ""),
            "character": fields.get("character") or "",
            "title": fields.get("title") or "",
            "fixed_title": bool(fields.get("fixed_title")),
            "use_flag": str(fields.get("use_flag") or "1"),
            "body": fields.get("body") or "<p></p>",
            "font_bold": bool(fields.get("font_bold")),
            "font_blue": bool(fields.get("font_blue")),
            "hidden": bool(fields.get("hidden")),
            "premium_until": float(fields.get("premium_until") or 0),
            "relist_count": int(fields.get("relist_count") or 0),
            "seq": self.next_sequence(),
        }
        self.listings = [item for item in self.listings if item["id"] != listing["id"]]
        self.listings.append(listing)
        return listing

    def find_listing(self, owner, listing_id):
        for item in self.listings:
            if item["id"] == str(listing_id) and (owner is None or item["owner"] == owner):
                return item
        return None

    def owned(self, owner):
        return sorted((item for item in self.listings if item["owner"] == owner),
                      key=lambda item: item["seq"], reverse=True)

    def premium_active(self, listing):
        return listing["premium_until"] > time.time()

    def log(self, kind, **details):
        entry = {"at": time.time(), "kind": kind}
        entry.update(details)
        self.events.append(entry)
        del self.events[:-500]

    # ----- seller actions -----
    def relist(self, owner, listing_id):
        """A relist: the listing moves to the top. Returns the site's alert text."""
        listing = self.find_listing(owner, listing_id)
        if listing is None:
            return "존재하지 않는 물품입니다."
        if listing["hidden"]:
            return "숨김 상태의 물품은 재등록할 수 없습니다. 숨김 해제 후 이용해 주세요."
        if listing["server_code"] in [str(code) for code in self.settings.get("blocked_servers", [])]:
            return "해당 서버에 아직 등록할 수 없습니다."
        hour = korea_hour_key()
        server_key = (owner, listing["server_code"], hour)
        ip_key = (owner, "*", hour)
        server_used = self.relist_counts.get(server_key, 0)
        ip_used = self.relist_counts.get(ip_key, 0)
        server_limit = int(self.settings.get("relist_limit_per_hour", 150))
        ip_limit = int(self.settings.get("ip_limit_per_hour", 170))
        if server_used >= server_limit or ip_used >= ip_limit:
            return "시간당 재등록 가능 횟수를 모두 사용했습니다. (해당 ID로 0개 / IP에서 %d개 재등록 가능)" % max(0, ip_limit - ip_used)
        self.relist_counts[server_key] = server_used + 1
        self.relist_counts[ip_key] = ip_used + 1
        listing["seq"] = self.next_sequence()
        listing["relist_count"] += 1
        self.log("relist", id=listing["id"], server=listing["server_text"])
        return "정상적으로 등록되었습니다. (해당 ID로 %d개 / IP에서 %d개 재등록 가능)" % (
            max(0, server_limit - server_used - 1), max(0, ip_limit - ip_used - 1))

    def delete(self, owner, listing_id):
        listing = self.find_listing(owner, listing_id)
        if listing is None:
            return False
        self.listings.remove(listing)
        self.log("delete", id=listing["id"])
        return True

    def unhide(self, owner, listing_id):
        listing = self.find_listing(owner, listing_id)
        if listing is None:
            return "존재하지 않는 물품입니다."
        if not listing["hidden"]:
            return "숨김 상태가 아닌 물품입니다."
        listing["hidden"] = False
        self.log("unhide", id=listing["id"])
        return "숨김이 해제되었습니다."

    def apply_form(self, listing, form, registering):
        """Copies the sell form's fields onto a listing; returns an error text or ""."""
        def get(name, default=""):
            values = form.get(name)
            return values[-1] if values else default

        def checked(name):
            return name in form and get(name) not in ("", "0", "N", "n", "false")

        game_code = get("game_code", listing.get("game_code", ""))
        server_code = get("server_code", listing.get("server_code", ""))
        if registering:
            if not self.game_name(game_code):
                return "게임을 선택해 주세요."
            if not self.server_name(game_code, server_code):
                return "서버를 선택해 주세요."
        goods = get("user_goods", listing.get("goods", "etc")) or "etc"
        goods_type = get("user_goods_type", listing.get("goods_type", "general")) or "general"
        title = get("user_title", listing.get("title", "")).strip()
        if not title:
            return "물품제목을 입력해 주세요."
        if goods_type == "division":
            if not get("user_division_price"):
                return "분할 가격을 입력해 주세요."
        elif not get("user_price"):
            return "판매금액을 입력해 주세요."
        listing["game_code"] = game_code
        listing["game_text"] = self.game_name(game_code) or get("game_code_text") or get("game_text")
        listing["server_code"] = server_code
        listing["server_text"] = self.server_name(game_code, server_code) or get("server_code_text")
        listing["goods"] = goods
        listing["goods_type"] = goods_type
        listing["unit"] = get("gamemoney_unit", "")
        for key, field in (("quantity", "user_quantity"), ("price", "user_price"),
                           ("quantity_min", "user_quantity_min"), ("quantity_max", "user_quantity_max"),
                           ("division_unit", "user_division_unit"), ("division_price", "user_division_price"),
                           ("discount_quantity", "discount_quantity"),
                           ("discount_quantity_cnt", "discount_quantity_cnt"),
                           ("discount_price", "discount_price")):
            listing[key] = get(field, "")
        listing["discount_use"] = checked("discount_use")
        listing["character"] = get("user_character", "").strip()
        listing["title"] = title
        listing["fixed_title"] = checked("fixed_trade_subject")
        listing["use_flag"] = get("use_flag", "1")
        listing["body"] = get("user_text", "")
        listing["font_bold"] = checked("font_bold")
        listing["font_blue"] = checked("font_blue")
        return ""

    def charge_premium(self, listing, form):
        """Applies the premium hours chosen in the charge controls; returns an error or ""."""
        try:
            hours = int(float((form.get("user_premium_time") or ["0"])[-1] or 0))
            use = int(float((form.get("user_premium_use") or ["0"])[-1] or 0))
        except ValueError:
            return "프리미엄 시간이 올바르지 않습니다."
        if hours <= 0 or use <= 0:
            return ""
        cost = hours * PREMIUM_PRICE_PER_HOUR
        if self.settings.get("mileage", 0) < cost:
            return "마일리지 잔액이 부족합니다."
        self.settings["mileage"] = self.settings.get("mileage", 0) - cost
        start = max(time.time(), listing["premium_until"])
        listing["premium_until"] = start + hours * 3600
        self.log("premium", id=listing["id"], hours=hours)
        return ""

    def purchase(self, listing_id, buyer="buyer01"):
        listing = self.find_listing(None, listing_id)
        if listing is None:
            return None
        trade = {"trade_id": self.new_trade_id(), "listing_id": listing["id"], "owner": listing["owner"],
                 "subject": listing["title"], "buyer": buyer, "status": "구매신청"}
        self.trades.append(trade)
        self.log("purchase", trade_id=trade["trade_id"], id=listing["id"])
        return trade

    def snapshot(self):
        def hour_counts():
            return {"|".join(key): value for key, value in self.relist_counts.items()}
        listings = []
        for item in sorted(self.listings, key=lambda value: value["seq"], reverse=True):
            copy_item = dict(item)
            copy_item["premium"] = self.premium_active(item)
            listings.append(copy_item)
        return {
            "credentials": dict(self.credentials), "catalog": self.catalog, "settings": self.settings,
            "sessions": len(self.sessions), "listings": listings, "trades": self.trades,
            "premium_cards": self.premium_cards, "inquiries": self.inquiries,
            "relist_counts": hour_counts(), "events": self.events,
        }

    def seed(self, data):
        if "credentials" in data:
            self.credentials = {str(k): str(v) for k, v in data["credentials"].items()}
            self.sessions = {}
        if "catalog" in data:
            self.catalog = data["catalog"]
        if "settings" in data:
            self.settings.update(data["settings"])
        if "listings" in data:
            self.listings = []
            for item in data["listings"]:
                self.add_listing(item)
        if "trades" in data:
            self.trades = []
            for trade in data["trades"]:
                entry = {"trade_id": str(trade.get("trade_id") or self.new_trade_id()),
                         "listing_id": str(trade.get("listing_id", "")),
                         "owner": trade.get("owner") or next(iter(self.credentials), "seller01"),
                         "subject": trade.get("subject", ""), "buyer": trade.get("buyer", "buyer01"),
                         "status": trade.get("status", "구매신청")}
                self.trades.append(entry)
        if "premium_cards" in data:
            self.premium_cards = [dict(card) for card in data["premium_cards"]]


SITE = Site()

STYLE = """
body{font-family:sans-serif;font-size:13px;margin:0;color:#222}
#header{background:#1f4e9c;color:#fff;padding:8px 16px;display:flex;justify-content:space-between}
#header a{color:#fff;margin-left:10px}
#wrap{padding:12px 16px}
table{border-collapse:collapse;width:100%}
td,th{border:1px solid #ccc;padding:4px 6px;text-align:left}
.g_btn{display:inline-block;border:1px solid #888;padding:2px 6px;background:#f4f4f4;color:#222;text-decoration:none;cursor:pointer}
.list_icon.reregist{background:#e8f0ff}
.premium_on{background:#f5b400;color:#fff;padding:1px 4px}
.hidden_state{color:#c00}
.paging a{margin:0 4px}
.layer{position:fixed;left:30%;top:25%;width:40%;background:#fff;border:2px solid #1f4e9c;padding:16px;z-index:10}
.charge_item{border:1px solid #ddd;padding:6px;margin:6px 0}
#editor .ql-editor{min-height:120px;border:1px solid #ccc;padding:6px}
.search_list_premium{list-style:none;padding:0}
.search_list_premium li{border:1px solid #ddd;margin:4px 0;padding:6px}
.tab_bx.selected{font-weight:bold}
"""


def page(title, body, user=None, script=""):
    links = ('<span>%s님</span><a href="/myroom/sell/sell_regist.html?page=1&amp;strRelationType=">판매관리</a>'
             '<a href="/portal/user/logout.php">로그아웃</a>' % esc(user)) if user else \
        '<a href="/portal/user/p_login_form.html?returnUrl=">로그인</a>'
    return ('<!DOCTYPE html><html lang="ko"><head><meta charset="utf-8"><title>%s - 아이템매니아</title>'
            '<link rel="icon" href="data:,"><style>%s</style></head><body>'
            '<div id="header"><a href="/" style="margin:0;font-weight:bold">아이템매니아</a><div>%s</div></div>'
            '<div id="wrap">%s</div><script>%s</script></body></html>') % (esc(title), STYLE, links, body, script)


def alert_then(message, location=None, back=False):
    target = "history.back();" if back else "location.href=%s;" % js_string(location or "/")
    return ('<!DOCTYPE html><html lang="ko"><head><meta charset="utf-8"></head><body>'
            '<script>alert(%s);%s</script></body></html>') % (js_string(message), target)


LIST_URL = "/myroom/sell/sell_regist.html?page=1&strRelationType="


class Handler(BaseHTTPRequestHandler):
    server_version = "ItemmaniaStub/1.0"
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if os.environ.get("ITEMMANIA_STUB_VERBOSE"):
            sys.stderr.write("%s %s %s\n" % (datetime.now().strftime("%H:%M:%S.%f")[:-3], self.address_string(), fmt % args))

    # ----- plumbing -----
    # A stalled client must not hold a thread for ever.
    timeout = 30

    def send(self, status, body, content_type="text/html; charset=utf-8", headers=None):
        """Keeps the response; dispatch writes it once the site lock is released."""
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self._response = (status, content_type, list(headers or []), data)

    def flush_response(self):
        status, content_type, headers, data = self._response
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        for key, value in headers:
            self.send_header(key, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def send_json(self, value, status=200, headers=None):
        self.send(status, json.dumps(value, ensure_ascii=False), "application/json; charset=utf-8", headers)

    def redirect(self, location, headers=None):
        self.send(302, "", headers=[("Location", location)] + list(headers or []))

    def read_body(self):
        return self._body

    def read_form(self):
        return parse_qs(self.read_body().decode("utf-8", "replace"), keep_blank_values=True)

    def read_json(self):
        raw = self.read_body()
        return json.loads(raw.decode("utf-8")) if raw else {}

    def session_user(self):
        cookie = self.headers.get("Cookie") or ""
        for part in cookie.split(";"):
            name, _, value = part.strip().partition("=")
            if name == SESSION_COOKIE:
                return SITE.sessions.get(value)
        return None

    def require_login(self, url):
        user = self.session_user()
        if user is None:
            self.redirect("/portal/user/p_login_form.html?returnUrl=" + quote(ORIGIN + url, safe=""))
        return user

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        # The body is read before the site lock is taken, and the response written after it is
        # released, so a slow client never holds up the others.
        length = int(self.headers.get("Content-Length") or 0)
        self._body = self.rfile.read(length) if length > 0 else b""
        parts = urlsplit(self.path)
        query = parse_qs(parts.query, keep_blank_values=True)
        route = ROUTES.get((method, parts.path.lower()))
        if route is None and method == "HEAD":
            route = ROUTES.get(("GET", parts.path.lower()))
        with SITE.lock:
            if route is not None:
                route(self, query)
            elif method == "GET" and parts.path.startswith("/upload/"):
                self.upload_file(parts.path)
            else:
                self.send(404, page("페이지 없음", "<p>요청하신 페이지를 찾을 수 없습니다.</p>"))
        try:
            self.flush_response()
        except (BrokenPipeError, ConnectionResetError):
            self.close_connection = True

    def q(self, query, name, default=""):
        values = query.get(name)
        return values[0] if values else default

    # ----- public pages -----
    def home(self, query):
        user = self.session_user()
        self.send(200, page("메인", '<h1>아이템매니아</h1><ul>'
                                 '<li><a href="/sell/list.html?search_game=5799&amp;search_goods=etc">팝니다 목록</a></li>'
                                 '<li><a href="/sell/?type=general">판매등록</a></li>'
                                 '<li><a href="/customer/qna/qna_write.html">고객센터 기타문의</a></li></ul>', user))

    def favicon(self, query):
        self.send(204, b"", "image/x-icon")

    def catalog_json(self, query):
        self.send_json(SITE.catalog)

    # ----- login -----
    def login_form(self, query):
        return_url = self.q(query, "returnUrl")
        user = self.session_user()
        if user is not None:
            return self.redirect(self.safe_return(return_url))
        body = ('<h2>로그인</h2>'
                '<form name="g_LOGIN_FORM" id="g_LOGIN_FORM" method="post" action="/portal/user/p_login_ok.php">'
                '<input type="hidden" name="returnUrl" value="%s">'
                '<p><label>아이디 <input type="text" id="user_id" name="user_id" autocomplete="username"></label></p>'
                '<p><label>비밀번호 <input type="password" id="user_password" name="user_password" autocomplete="current-password"></label></p>'
                '<p><button type="submit" id="login_btn" class="g_btn">로그인</button></p></form>') % esc(return_url)
        self.send(200, page("로그인", body))

    def safe_return(self, return_url):
        if return_url.startswith(ORIGIN + "/"):
            return return_url[len(ORIGIN):]
        if return_url.startswith("/") and not return_url.startswith("//"):
            return return_url
        return LIST_URL

    def login_submit(self, query):
        form = self.read_form()
        user_id = (form.get("user_id") or [""])[-1].strip()
        password = (form.get("user_password") or [""])[-1]
        return_url = (form.get("returnUrl") or [""])[-1]
        if not user_id or not password:
            return self.send(200, alert_then("아이디와 비밀번호를 입력해 주세요.", back=True))
        if SITE.credentials.get(user_id) != password:
            SITE.log("login-failed", user=user_id)
            return self.send(200, alert_then(
                "아이디 또는 비밀번호가 일치하지 않습니다.",
                "/portal/user/p_login_form.html?returnUrl=" + quote(return_url, safe="")))
        token = secrets.token_hex(16)
        SITE.sessions[token] = user_id
        SITE.log("login", user=user_id)
        self.redirect(self.safe_return(return_url), headers=[
            ("Set-Cookie", "%s=%s; Path=/; Secure; HttpOnly; SameSite=Lax" % (SESSION_COOKIE, token))])

    def logout(self, query):
        cookie = self.headers.get("Cookie") or ""
        for part in cookie.split(";"):
            name, _, value = part.strip().partition("=")
            if name == SESSION_COOKIE:
                SITE.sessions.pop(value, None)
        self.redirect("/portal/user/p_login_form.html?returnUrl=", headers=[
            ("Set-Cookie", "%s=; Path=/; Max-Age=0; Secure; HttpOnly" % SESSION_COOKIE)])

    # ----- seller listing -----
    def seller_nav(self, user):
        trades = [trade for trade in SITE.trades if trade["owner"] == user]
        return ('<ul class="myroom_tab">'
                '<li><a href="/myroom/sell/sell_regist.html?strRelationType=">판매등록물품</a></li>'
                '<li><a href="/myroom/sell/sell_ing.html?strRelationType=ing">판매중 (%d)</a></li>'
                '<li><a href="/sell/?type=general">신규 판매등록</a></li></ul>') % len(trades)

    def listing_page(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        try:
            number = max(1, int(self.q(query, "page", "1") or 1))
        except ValueError:
            number = 1
        size = max(1, int(SITE.settings.get("page_size", 10)))
        items = SITE.owned(user)
        pages = max(1, (len(items) + size - 1) // size)
        rows = []
        for item in items[(number - 1) * size:number * size]:
            rows.append(self.listing_row(item))
        if not rows:
            rows.append('<tr><td colspan="6" class="no_data">등록된 물품이 없습니다.</td></tr>')
        paging = "".join('<a href="/myroom/sell/sell_regist.html?page=%d&amp;strRelationType=">%d</a>' % (n, n)
                         for n in range(1, pages + 1))
        body = ('%s<h2>판매등록물품</h2><p>등록물품 %d건</p>'
                '<table class="g_list"><thead><tr><th>게임/서버</th><th>선택</th><th>물품제목</th>'
                '<th>판매금액</th><th>상태</th><th>관리</th></tr></thead><tbody>%s</tbody></table>'
                '<div class="paging">%s</div>') % (self.seller_nav(user), len(items), "".join(rows), paging)
        self.send(200, page("판매등록물품", body, user, LIST_SCRIPT))

    def listing_row(self, item):
        goods_label = {"money": "게임머니", "item": "아이템"}.get(item["goods"], "기타")
        premium = '<span class="premium_on">프리미엄</span> ' if SITE.premium_active(item) else ""
        state = '<span class="hidden_state">숨김상태</span> <a href="javascript:;" class="g_btn btn_unhide" ' \
                'onclick="unhideSell(\'%s\')">숨김해제</a>' % item["id"] if item["hidden"] else "판매대기"
        return ('<tr><td class="game"><span data-game-code="%s" data-goods="%s"></span>%s<p>%s</p></td>'
                '<td><input type="checkbox" name="check[]" value="%s"></td>'
                '<td>%s<a href="/myroom/sell/sell_regist_view.html?id=%s" title="%s">%s</a> <em>%s</em></td>'
                '<td>%s원</td><td>%s</td>'
                '<td><a href="javascript:;" class="list_icon reregist" onclick="reRegist(\'%s\')">재등록</a> '
                '<a href="/myroom/sell/sell_re_reg.html?id=%s" class="g_btn">수정</a> '
                '<a href="javascript:;" class="g_btn btn_delete" onclick="delSell(\'%s\')">삭제</a></td></tr>') % (
            esc(item["game_code"]), esc(item["goods"]), esc(item["game_text"]), esc(item["server_text"]),
            esc(item["id"]), premium, esc(item["id"]), esc(item["title"]), esc(item["title"]), goods_label,
            esc(item["price"] or item["division_price"]), state, esc(item["id"]), esc(item["id"]), esc(item["id"]))

    def listing_view(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        item = SITE.find_listing(user, self.q(query, "id"))
        if item is None:
            return self.send(200, alert_then("존재하지 않는 물품입니다.", LIST_URL))
        body = '<h2>%s</h2><p>거래번호 #%s</p><p>%s %s</p><div class="view_text">%s</div>' % (
            esc(item["title"]), esc(item["id"]), esc(item["game_text"]), esc(item["server_text"]), item["body"])
        self.send(200, page("물품 상세", body, user))

    def ajax_action(self, action):
        user = self.session_user()
        if user is None:
            return self.send_json({"result": "login", "message": "로그인이 필요합니다."}, 401)
        listing_id = (self.read_form().get("id") or [""])[-1]
        if action == "relist":
            message = SITE.relist(user, listing_id)
        elif action == "delete":
            message = "삭제되었습니다." if SITE.delete(user, listing_id) else "존재하지 않는 물품입니다."
        else:
            message = SITE.unhide(user, listing_id)
        self.send_json({"result": "ok", "message": message})

    def relist_action(self, query):
        self.ajax_action("relist")

    def delete_action(self, query):
        self.ajax_action("delete")

    def unhide_action(self, query):
        self.ajax_action("unhide")

    # ----- re-register / edit form -----
    def edit_form(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        item = SITE.find_listing(user, self.q(query, "id"))
        if item is None:
            return self.send(200, alert_then("존재하지 않는 물품입니다.", LIST_URL))
        body = sell_form_html(item, "/myroom/sell/sell_re_reg_ok.php", registering=False)
        self.send(200, page("물품 재등록", "<h2>물품 재등록</h2>" + body, user, FORM_SCRIPT))

    def edit_submit(self, query):
        user = self.session_user()
        if user is None:
            return self.send(200, alert_then("로그인이 필요합니다.", "/portal/user/p_login_form.html?returnUrl="))
        form = self.read_form()
        item = SITE.find_listing(user, (form.get("id") or [""])[-1])
        if item is None:
            return self.send(200, alert_then("존재하지 않는 물품입니다.", LIST_URL))
        if item["hidden"]:
            return self.send(200, alert_then("숨김 상태의 물품은 재등록할 수 없습니다. 숨김 해제 후 이용해 주세요.", LIST_URL))
        candidate = dict(item)
        error = SITE.apply_form(candidate, form, registering=False)
        if not error:
            error = SITE.charge_premium(candidate, form)
        if error:
            return self.send(200, alert_then(error, back=True))
        message = SITE.relist(user, item["id"])
        if "정상적으로 등록" not in message:
            return self.send(200, alert_then(message, LIST_URL))
        premium_bought = candidate["premium_until"] != item["premium_until"]
        candidate["seq"] = item["seq"]
        candidate["relist_count"] = item["relist_count"]
        item.update(candidate)
        if premium_bought:
            message = "프리미엄 등록이 완료되었습니다. " + message
        self.send(200, alert_then(message, LIST_URL))

    # ----- new registration -----
    def registration_form(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        blank = {"id": "", "game_code": "", "game_text": "", "server_code": "", "server_text": "",
                 "goods": "", "goods_type": "general", "unit": "", "quantity": "", "price": "",
                 "quantity_min": "", "quantity_max": "", "division_unit": "", "division_price": "",
                 "discount_use": False, "discount_quantity": "", "discount_quantity_cnt": "",
                 "discount_price": "", "character": "", "title": "", "fixed_title": False, "use_flag": "1",
                 "body": "<p><br></p>", "font_bold": False, "font_blue": False}
        body = sell_form_html(blank, "/sell/regist_ok.php", registering=True)
        self.send(200, page("판매등록", "<h2>판매등록</h2>" + body, user, FORM_SCRIPT))

    def registration_submit(self, query):
        user = self.session_user()
        if user is None:
            return self.send(200, alert_then("로그인이 필요합니다.", "/portal/user/p_login_form.html?returnUrl="))
        form = self.read_form()
        listing = {"owner": user, "hidden": False, "premium_until": 0, "relist_count": 0}
        error = SITE.apply_form(listing, form, registering=True)
        if error:
            return self.send(200, alert_then(error, back=True))
        listing = SITE.add_listing(listing)
        SITE.log("register", id=listing["id"], server=listing["server_text"])
        self.redirect("/sell/regist_complete.html?id=" + listing["id"])

    def registration_complete(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        item = SITE.find_listing(user, self.q(query, "id"))
        if item is None:
            return self.send(200, alert_then("존재하지 않는 물품입니다.", LIST_URL))
        body = ('<div class="complete"><h2>상품이 정상적으로 등록되었습니다.</h2>'
                '<h3>상품정보</h3><dl><dt>거래번호</dt><dd>#%s</dd><dt>게임/서버</dt><dd>%s %s</dd>'
                '<dt>물품제목</dt><dd>%s</dd></dl>'
                '<p><a href="%s">판매등록물품 보기</a></p></div>') % (
            esc(item["id"]), esc(item["game_text"]), esc(item["server_text"]), esc(item["title"]), esc(LIST_URL))
        self.send(200, page("등록 완료", body, user))

    def upload(self, query):
        if self.session_user() is None:
            return self.send_json({"result": "login"}, 401)
        data = self.read_body()
        content_type = (self.headers.get("Content-Type") or "image/png").split(";")[0].strip()
        extension = {"image/jpeg": "jpg", "image/jpg": "jpg", "image/gif": "gif"}.get(content_type, "png")
        name = "%d.%s" % (len(SITE.uploads) + 1, extension)
        SITE.uploads[name] = (content_type, data)
        self.send_json({"result": "ok", "url": ORIGIN + "/upload/" + name})

    def upload_file(self, path):
        stored = SITE.uploads.get(path[len("/upload/"):])
        if stored is None:
            return self.send(404, b"", "text/plain")
        self.send(200, stored[1], stored[0])

    # ----- trades -----
    def sell_ing(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        try:
            number = max(1, int(self.q(query, "page", "1") or 1))
        except ValueError:
            number = 1
        size = 10
        trades = [trade for trade in SITE.trades if trade["owner"] == user]
        shown = trades[(number - 1) * size:number * size]
        rows = "".join('<tr><td>%s</td><td><a href="/myroom/sell/sell_ing_view.html?id=%s">%s</a></td>'
                       '<td>%s</td></tr>' % (esc(t["trade_id"]), esc(t["trade_id"]), esc(t["subject"]), esc(t["status"]))
                       for t in shown) or '<tr><td colspan="3">진행중인 거래가 없습니다.</td></tr>'
        pages = max(1, (len(trades) + size - 1) // size)
        paging = "".join('<a href="/myroom/sell/sell_ing.html?strRelationType=ing&amp;page=%d">%d</a>' % (n, n)
                         for n in range(1, pages + 1))
        body = ('%s<h2>판매중인 물품</h2><table><thead><tr><th>거래번호</th><th>물품제목</th><th>상태</th></tr></thead>'
                '<tbody>%s</tbody></table><div class="paging">%s</div>') % (self.seller_nav(user), rows, paging)
        self.send(200, page("판매중인 물품", body, user))

    def sell_ing_view(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        trade_id = self.q(query, "id")
        for trade in SITE.trades:
            if trade["trade_id"] == trade_id and trade["owner"] == user:
                body = ('<h2>거래 상세</h2><p>거래번호 #%s</p><p>%s</p><p>구매자 %s · %s</p>') % (
                    esc(trade["trade_id"]), esc(trade["subject"]), esc(trade["buyer"]), esc(trade["status"]))
                return self.send(200, page("거래 상세", body, user))
        self.send(200, alert_then("존재하지 않는 거래입니다.", "/myroom/sell/sell_ing.html?strRelationType=ing"))

    # ----- public premium list -----
    def premium_cards(self, game_code):
        cards = []
        for item in sorted(SITE.listings, key=lambda value: value["seq"], reverse=True):
            if item["game_code"] == game_code and SITE.premium_active(item) and not item["hidden"]:
                cards.append({"tid": item["id"], "title": item["title"], "goods": item["goods"],
                              "server": item["server_text"], "price": item["price"]})
        for card in SITE.premium_cards:
            if str(card.get("game_code", game_code)) == game_code:
                cards.append({"tid": str(card.get("tid", "")), "title": card.get("title", ""),
                              "goods": card.get("goods", "etc"), "server": card.get("server", ""),
                              "price": str(card.get("price", ""))})
        return cards

    def public_list(self, query):
        user = self.session_user()
        game_code = self.q(query, "search_game", "5799")
        goods = self.q(query, "search_goods", "")
        items = "".join(('<li class="list_item" data-tid="%s" data-goods="%s"><div class="subject">'
                         '<span class="kind_title">%s</span></div><span class="server">%s</span> '
                         '<span class="price">%s원</span> <a href="/sell/application.html?id=%s&amp;pinit=2">구매하기</a></li>')
                        % (esc(c["tid"]), esc(c["goods"]), esc(c["title"]), esc(c["server"]), esc(c["price"]), esc(c["tid"]))
                        for c in self.premium_cards(game_code))
        tabs = "".join('<button type="button" class="tab_bx%s" data-value="%s">%s</button>' % (
            " selected" if value == goods else "", value, label)
            for value, label in (("", "전체"), ("money", "게임머니"), ("item", "아이템"), ("etc", "기타")))
        body = ('<h2>%s 팝니다</h2><div class="list_premium_wrap"><h3>프리미엄</h3><div class="tabs">%s</div>'
                '<ul class="search_list_premium">%s</ul></div>') % (esc(SITE.game_name(game_code)), tabs, items)
        self.send(200, page("팝니다", body, user, PUBLIC_LIST_SCRIPT))

    def application(self, query):
        user = self.session_user()
        tid = self.q(query, "id")
        card = None
        for entry in self.premium_cards(self.q(query, "search_game", "5799")) + \
                [{"tid": item["id"], "title": item["title"], "server": item["server_text"], "price": item["price"]}
                 for item in SITE.listings]:
            if entry["tid"] == tid:
                card = entry
                break
        if card is None:
            return self.send(200, alert_then("판매가 종료된 물품입니다.", "/sell/list.html?search_game=5799"))
        body = ('<div class="goods_info" data-product-no="%s"><h2>%s</h2><p>물품번호 : %s</p>'
                '<p>%s · %s원</p></div>') % (esc(tid), esc(card["title"]), esc(tid), esc(card["server"]), esc(card["price"]))
        self.send(200, page("구매신청", body, user))

    # ----- customer centre -----
    def inquiry_form(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        body = ('<h2>고객센터 기타문의</h2><form name="frmInquiry" id="frmInquiry" method="post" action="/customer/qna/qna_write_ok.php">'
                '<p><label>문의유형 <select id="inquiry_type" name="inquiry_type"><option value="etc" selected>기타문의</option>'
                '</select></label></p>'
                '<p><label>제목 <input type="text" id="subject" name="subject" size="60"></label></p>'
                '<p><label>내용<br><textarea id="contents" name="contents" rows="12" cols="70"></textarea></label></p>'
                '<p><button type="submit" id="inquiry_submit" class="g_btn">문의 접수</button></p></form>')
        self.send(200, page("고객센터 기타문의", body, user))

    def inquiry_submit(self, query):
        user = self.session_user()
        if user is None:
            return self.send(200, alert_then("로그인이 필요합니다.", "/portal/user/p_login_form.html?returnUrl="))
        form = self.read_form()
        contents = (form.get("contents") or [""])[-1].strip()
        if not contents:
            return self.send(200, alert_then("문의 내용을 입력해 주세요.", back=True))
        SITE.inquiries.append({"user": user, "type": (form.get("inquiry_type") or ["etc"])[-1],
                               "subject": (form.get("subject") or [""])[-1], "contents": contents,
                               "at": time.time()})
        self.send(200, alert_then("문의가 정상적으로 접수되었습니다.", "/customer/qna/qna_list.html"))

    def inquiry_list(self, query):
        user = self.require_login(self.path)
        if user is None:
            return
        rows = "".join("<tr><td>%d</td><td>%s</td><td>접수완료</td></tr>" % (index + 1, esc(entry["subject"] or "기타문의"))
                       for index, entry in enumerate(SITE.inquiries) if entry["user"] == user)
        self.send(200, page("나의 문의내역", "<h2>나의 문의내역</h2><table>%s</table>" % rows, user))

    # ----- test control -----
    def test_state(self, query):
        self.send_json(SITE.snapshot())

    def test_reset(self, query):
        self.read_body()
        SITE.reset()
        self.send_json({"ok": True})

    def test_seed(self, query):
        SITE.seed(self.read_json())
        self.send_json(SITE.snapshot())

    def test_listing(self, query):
        data = self.read_json()
        item = SITE.find_listing(None, data.get("id", ""))
        if item is None:
            return self.send_json({"ok": False}, 404)
        for key, value in data.items():
            if key != "id" and key in item:
                item[key] = value
        self.send_json({"ok": True, "listing": item})

    def test_purchase(self, query):
        trade = SITE.purchase(self.read_json().get("listing_id", ""))
        self.send_json({"ok": trade is not None, "trade": trade}, 200 if trade else 404)

    def test_complete(self, query):
        trade_id = str(self.read_json().get("trade_id", ""))
        before = len(SITE.trades)
        SITE.trades = [trade for trade in SITE.trades if trade["trade_id"] != trade_id]
        self.send_json({"ok": len(SITE.trades) < before})

    def test_expire_sessions(self, query):
        self.read_body()
        SITE.sessions.clear()
        self.send_json({"ok": True})


def checkbox(name, on, element_id=True):
    return '<input type="checkbox" %sname="%s" value="Y"%s>' % (
        'id="%s" ' % name if element_id else "", name, " checked" if on else "")


def goods_template_html(item):
    """The #d_template fields for the listing's goods type (rebuilt by the page on a type change)."""
    if item["goods_type"] == "division":
        return ('<p>최소 <input type="text" id="user_quantity_min_tmp" value="%s"><input type="hidden" id="user_quantity_min" name="user_quantity_min" value="%s">'
                ' 최대 <input type="text" id="user_quantity_max_tmp" value="%s"><input type="hidden" id="user_quantity_max" name="user_quantity_max" value="%s"></p>'
                '<p>분할단위 <input type="text" id="user_division_unit_tmp" value="%s"><input type="hidden" id="user_division_unit" name="user_division_unit" value="%s">'
                ' 단위가격 <input type="text" id="user_division_price" name="user_division_price" value="%s">원</p>'
                '<p>%s 복수구매 할인 <input type="text" id="discount_quantity" name="discount_quantity" value="%s">'
                ' <input type="text" id="discount_quantity_cnt" name="discount_quantity_cnt" value="%s">'
                ' <input type="text" id="discount_price" name="discount_price" value="%s"></p>') % (
            esc(item["quantity_min"]), esc(item["quantity_min"]), esc(item["quantity_max"]), esc(item["quantity_max"]),
            esc(item["division_unit"]), esc(item["division_unit"]), esc(item["division_price"]),
            checkbox("discount_use", item["discount_use"]), esc(item["discount_quantity"]),
            esc(item["discount_quantity_cnt"]), esc(item["discount_price"]))
    return ('<p>수량 <input type="text" id="user_quantity_tmp" value="%s"><input type="hidden" id="user_quantity" name="user_quantity" value="%s">'
            ' 판매금액 <input type="text" id="user_price" name="user_price" value="%s">원</p>') % (
        esc(item["quantity"]), esc(item["quantity"]), esc(item["price"]))


def sell_form_html(item, action, registering):
    goods_type = item["goods_type"] or "general"
    radios = "".join('<label><input type="radio" name="user_goods_type" value="%s"%s> %s</label> ' % (
        value, " checked" if goods_type == value else "", label) for value, label in (("general", "일반"), ("division", "분할")))
    game_text_field = "game_code_text" if registering else "game_text"
    charge = ('<div class="charge_item"><strong>프리미엄</strong> '
              '<input type="text" id="user_premium_time" name="user_premium_time" value="0" readonly size="3">시간 '
              '<input type="hidden" id="user_premium_use" name="user_premium_use" value="0">'
              '<button type="button" name="set_amount" value="1">1</button>'
              '<button type="button" name="set_amount" value="6">6</button>'
              '<button type="button" name="set_amount" value="12">12</button>'
              '<button type="button" name="set_amount" value="24">24</button>'
              '<button type="button" name="reset">초기화</button> (시간당 %d원)</div>'
              '<div class="charge_item"><strong>하이라이트</strong> '
              '<input type="text" id="user_highlight_time" name="user_highlight_time" value="0" readonly size="3">시간 '
              '<input type="hidden" id="user_quickicon_use" name="user_quickicon_use" value="0"></div>') % PREMIUM_PRICE_PER_HOUR
    return ('<form name="frmSell" id="frmSell" method="post" action="%s" onsubmit="return false;">'
            '<input type="hidden" name="id" id="inptType" value="%s">'
            '<input type="hidden" id="game_code" name="game_code" value="%s">'
            '<input type="hidden" id="%s" name="%s" value="%s">'
            '<input type="hidden" id="server_code" name="server_code" value="%s">'
            '<input type="hidden" id="server_code_text" name="server_code_text" value="%s">'
            '<input type="hidden" id="user_goods" name="user_goods" value="%s">'
            '<input type="hidden" id="gamemoney_unit" name="gamemoney_unit" value="%s">'
            '<input type="hidden" id="gamemoney_unit1" value="%s"><input type="hidden" id="gamemoney_unit2" value="%s">'
            '<input type="hidden" id="rereg_count" name="rereg_count" value="0">'
            '<p class="target_info">%s %s</p>'
            '<p>판매유형 %s</p><div id="d_template">%s</div>'
            '<p>캐릭터명 <input type="text" id="user_character" name="user_character" value="%s"></p>'
            '<p>물품제목 <input type="text" id="user_title" name="user_title" size="60" value="%s"> '
            '<label>%s 제목고정</label> <label>%s 굵게</label> <label>%s 파랑</label>'
            '<input type="hidden" name="use_flag" value="%s"></p>'
            '<div id="editor"><div class="ql-toolbar"><label>사진첨부 <input type="file" accept="image/*"></label></div>'
            '<div class="ql-container"><div class="ql-editor" contenteditable="true">%s</div></div></div>'
            '<input type="hidden" id="user_text" name="user_text" value="%s">'
            '%s<p><label>%s 보상제도 이용</label></p>'
            '<p><button type="button" id="ok_btn" class="g_btn" onclick="createLayerContent()">확인</button></p>'
            '<div id="premium_notice" class="layer premium_notice" style="display:none"><strong>프리미엄 등록안내</strong>'
            '<p>선택한 시간만큼 마일리지가 차감됩니다.</p><button type="button" id="premium_btn" onclick="showRegLayer()">확인</button></div>'
            '<div id="reg_layer" class="layer" style="display:none"><strong>등록 확인</strong>'
            '<p>입력하신 내용으로 등록하시겠습니까?</p><p><label><input type="checkbox" id="market_price_agree"> 시세 안내를 확인했습니다.</label></p>'
            '<button type="button" id="reg_submit" class="g_btn" onclick="submitSell()">등록</button> '
            '<button type="button" class="g_btn" onclick="closeLayer()">취소</button></div>'
            '</form>') % (
        action, esc(item["id"]), esc(item["game_code"]), game_text_field, game_text_field, esc(item["game_text"]),
        esc(item["server_code"]), esc(item["server_text"]), esc(item["goods"]), esc(item["unit"]),
        esc(item["unit"]), esc(item["unit"]), esc(item["game_text"]), esc(item["server_text"]), radios,
        goods_template_html(item), esc(item["character"]), esc(item["title"]),
        checkbox("fixed_trade_subject", item["fixed_title"]), checkbox("font_bold", item["font_bold"], False),
        checkbox("font_blue", item["font_blue"], False), esc(item["use_flag"]), item["body"], esc(item["body"]),
        charge, checkbox("use_compensation", False))


LIST_SCRIPT = r"""
function post(url, id) {
  return fetch(url, {method: 'POST', credentials: 'same-origin',
    headers: {'Content-Type': 'application/x-www-form-urlencoded'}, body: 'id=' + encodeURIComponent(id)})
    .then(function (r) { return r.json(); });
}
function reRegist(id) {
  post('/myroom/sell/ajax_re_regist.php', id).then(function (r) { alert(r.message); location.reload(); });
}
function delSell(id) {
  if (!confirm('선택한 물품을 삭제하시겠습니까?')) return;
  post('/myroom/sell/ajax_delete.php', id).then(function (r) { alert(r.message); location.reload(); });
}
function unhideSell(id) {
  post('/myroom/sell/ajax_unhide.php', id).then(function (r) { alert(r.message); location.reload(); });
}
"""

FORM_SCRIPT = r"""
function byId(id) { return document.getElementById(id); }
function val(id) { var e = byId(id); return e ? String(e.value || '').trim() : ''; }
function setUnit(unit, type) { ['gamemoney_unit', 'gamemoney_unit1', 'gamemoney_unit2'].forEach(function (id) { if (byId(id)) byId(id).value = unit; }); }
function qtyStreamSetValue(value, kind) {
  var map = {general: 'user_quantity', min: 'user_quantity_min', max: 'user_quantity_max', unit: 'user_division_unit'};
  if (byId(map[kind] + '_tmp')) byId(map[kind] + '_tmp').value = value;
  if (byId(map[kind])) byId(map[kind]).value = value;
}
function renderTemplate(type) {
  var html;
  if (type === 'division') {
    html = '<p>최소 <input type="text" id="user_quantity_min_tmp"><input type="hidden" id="user_quantity_min" name="user_quantity_min">' +
      ' 최대 <input type="text" id="user_quantity_max_tmp"><input type="hidden" id="user_quantity_max" name="user_quantity_max"></p>' +
      '<p>분할단위 <input type="text" id="user_division_unit_tmp"><input type="hidden" id="user_division_unit" name="user_division_unit">' +
      ' 단위가격 <input type="text" id="user_division_price" name="user_division_price">원</p>' +
      '<p><input type="checkbox" id="discount_use" name="discount_use" value="Y"> 복수구매 할인 <input type="text" id="discount_quantity" name="discount_quantity">' +
      ' <input type="text" id="discount_quantity_cnt" name="discount_quantity_cnt"> <input type="text" id="discount_price" name="discount_price"></p>';
  } else {
    html = '<p>수량 <input type="text" id="user_quantity_tmp"><input type="hidden" id="user_quantity" name="user_quantity">' +
      ' 판매금액 <input type="text" id="user_price" name="user_price">원</p>';
  }
  byId('d_template').innerHTML = html;
  bindTemporaryFields();
}
function bindTemporaryFields() {
  ['user_quantity', 'user_quantity_min', 'user_quantity_max', 'user_division_unit'].forEach(function (name) {
    var shown = byId(name + '_tmp');
    if (shown) shown.addEventListener('input', function () { byId(name).value = shown.value.replace(/[^0-9.]/g, ''); });
  });
}
Array.prototype.forEach.call(document.querySelectorAll('input[name="user_goods_type"]'), function (radio) {
  radio.addEventListener('click', function () { renderTemplate(radio.value); });
});
bindTemporaryFields();
var editorRoot = document.querySelector('#editor .ql-editor');
function syncEditor() { byId('user_text').value = editorRoot.innerHTML; }
editorRoot.addEventListener('input', syncEditor);
document.querySelector('#editor input[type="file"]').addEventListener('change', function (event) {
  var file = event.target.files && event.target.files[0];
  if (!file) return;
  fetch('/upload/image.php', {method: 'POST', credentials: 'same-origin', headers: {'Content-Type': file.type || 'image/png'}, body: file})
    .then(function (r) { return r.json(); })
    .then(function (r) {
      if (!r.url) { alert('사진 업로드에 실패했습니다.'); return; }
      var paragraph = document.createElement('p');
      var image = document.createElement('img');
      image.src = r.url;
      paragraph.appendChild(image);
      var empty = editorRoot.textContent.trim() === '' && !editorRoot.querySelector('img');
      if (empty) editorRoot.innerHTML = '';
      editorRoot.insertBefore(paragraph, editorRoot.firstChild);
      syncEditor();
    });
});
var charge = byId('user_premium_time').closest('.charge_item');
Array.prototype.forEach.call(charge.querySelectorAll('button[name="set_amount"]'), function (button) {
  button.addEventListener('click', function () {
    byId('user_premium_time').value = String(Number(byId('user_premium_time').value || 0) + Number(button.value));
    byId('user_premium_use').value = '1';
  });
});
charge.querySelector('button[name="reset"]').addEventListener('click', function () {
  byId('user_premium_time').value = '0';
  byId('user_premium_use').value = '0';
});
function closeLayer() { byId('reg_layer').style.display = 'none'; byId('premium_notice').style.display = 'none'; }
function showRegLayer() { byId('premium_notice').style.display = 'none'; byId('reg_layer').style.display = 'block'; }
function createLayerContent() {
  if (!val('user_title')) { alert('물품제목을 입력해 주세요.'); return; }
  var division = (document.querySelector('input[name="user_goods_type"]:checked') || {}).value === 'division';
  if (division ? !val('user_division_price') : !val('user_price')) { alert('판매금액을 입력해 주세요.'); return; }
  if (Number(val('user_premium_time') || 0) > 0 && Number(val('user_premium_use') || 0) > 0) {
    byId('reg_layer').style.display = 'none';
    byId('premium_notice').style.display = 'block';
    return;
  }
  showRegLayer();
}
function submitSell() {
  if (!byId('market_price_agree').checked) { alert('시세 안내 확인에 동의해 주세요.'); return; }
  syncEditor();
  var form = document.forms['frmSell'];
  form.onsubmit = null;
  form.submit();
}
"""

PUBLIC_LIST_SCRIPT = r"""
Array.prototype.forEach.call(document.querySelectorAll('button.tab_bx'), function (tab) {
  tab.addEventListener('click', function () {
    Array.prototype.forEach.call(document.querySelectorAll('button.tab_bx'), function (other) { other.classList.remove('selected'); });
    tab.classList.add('selected');
    var value = tab.getAttribute('data-value');
    Array.prototype.forEach.call(document.querySelectorAll('ul.search_list_premium > li.list_item'), function (card) {
      card.style.display = !value || card.getAttribute('data-goods') === value ? '' : 'none';
    });
  });
});
var selectedTab = document.querySelector('button.tab_bx.selected');
if (selectedTab) selectedTab.click();
"""

ROUTES = {
    ("GET", "/"): Handler.home,
    ("GET", "/favicon.ico"): Handler.favicon,
    ("GET", "/_json/gameserverlist.json"): Handler.catalog_json,
    ("GET", "/portal/user/p_login_form.html"): Handler.login_form,
    ("POST", "/portal/user/p_login_ok.php"): Handler.login_submit,
    ("GET", "/portal/user/logout.php"): Handler.logout,
    ("GET", "/myroom/sell/sell_regist.html"): Handler.listing_page,
    ("GET", "/myroom/sell/sell_regist_view.html"): Handler.listing_view,
    ("POST", "/myroom/sell/ajax_re_regist.php"): Handler.relist_action,
    ("POST", "/myroom/sell/ajax_delete.php"): Handler.delete_action,
    ("POST", "/myroom/sell/ajax_unhide.php"): Handler.unhide_action,
    ("GET", "/myroom/sell/sell_re_reg.html"): Handler.edit_form,
    ("POST", "/myroom/sell/sell_re_reg_ok.php"): Handler.edit_submit,
    ("GET", "/myroom/sell/sell_ing.html"): Handler.sell_ing,
    ("GET", "/myroom/sell/sell_ing_view.html"): Handler.sell_ing_view,
    ("GET", "/sell/"): Handler.registration_form,
    ("POST", "/sell/regist_ok.php"): Handler.registration_submit,
    ("GET", "/sell/regist_complete.html"): Handler.registration_complete,
    ("POST", "/upload/image.php"): Handler.upload,
    ("GET", "/sell/list.html"): Handler.public_list,
    ("GET", "/sell/application.html"): Handler.application,
    ("GET", "/customer/qna/qna_write.html"): Handler.inquiry_form,
    ("POST", "/customer/qna/qna_write_ok.php"): Handler.inquiry_submit,
    ("GET", "/customer/qna/qna_list.html"): Handler.inquiry_list,
    ("GET", "/__test/state"): Handler.test_state,
    ("POST", "/__test/reset"): Handler.test_reset,
    ("POST", "/__test/seed"): Handler.test_seed,
    ("POST", "/__test/listing"): Handler.test_listing,
    ("POST", "/__test/purchase"): Handler.test_purchase,
    ("POST", "/__test/complete"): Handler.test_complete,
    ("POST", "/__test/expire_sessions"): Handler.test_expire_sessions,
}


class TlsServer(ThreadingHTTPServer):
    """Each connection's TLS handshake runs on its own thread, so a slow client blocks no other."""
    daemon_threads = True

    def __init__(self, address, handler, context):
        self.context = context
        super().__init__(address, handler)

    def finish_request(self, request, client_address):
        try:
            request.settimeout(Handler.timeout)
            request = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError):
            return
        try:
            self.RequestHandlerClass(request, client_address, self)
        finally:
            request.close()

    def handle_error(self, request, client_address):
        if os.environ.get("ITEMMANIA_STUB_VERBOSE"):
            super().handle_error(request, client_address)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for https://www.itemmania.com")
    parser.add_argument("--host", default="127.0.0.3")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", default="/var/lib/itemmania-stubs/server.crt")
    parser.add_argument("--key", default="/var/lib/itemmania-stubs/server.key")
    args = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server = TlsServer((args.host, args.port), Handler, context)
    print("itemmania stand-in listening on https://%s:%d" % (args.host, args.port), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
