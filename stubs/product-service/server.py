#!/usr/bin/env python3
"""Stand-in for the product's remote service, for the jobs behind the product login: one HTTPS
server for the host names the program's clients name (pointed at this machine by
stubs/setup-machine.sh).

  firestore.googleapis.com        Firestore REST documents, held in memory (firestore.py)
  functions.example               the payment cloud functions, answering unpaid (billing.py)
  identitytoolkit.googleapis.com  always refused: sign-in is not served
  securetoken.googleapis.com      always refused: token refresh is not served

So no start passes the product login window: there is no sign-in, no token refresh and no
licence document here.

  python3 stubs/product-service/server.py [--bind 127.0.0.2] [--port 443]
      [--cert /var/lib/itemmania-stubs/server.crt] [--key /var/lib/itemmania-stubs/server.key]
      [--catalog FILE]

Prints "ready <address>:<port>" on standard output once it listens; stops on SIGTERM/SIGINT.
"""
import argparse
import http.server
import json
import os
import signal
import ssl
import sys
import urllib.parse

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from billing import Billing  # noqa: E402
from firestore import FirestoreStore  # noqa: E402

REFUSED_AUTH_HOSTS = ("identitytoolkit.googleapis.com", "securetoken.googleapis.com")


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self._serve()

    def do_POST(self):
        self._serve()

    def do_PATCH(self):
        self._serve()

    def do_DELETE(self):
        self._serve()

    def _serve(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        if host in REFUSED_AUTH_HOSTS:
            return self._reply(403, {"error": {"code": 403, "status": "PERMISSION_DENIED",
                                               "message": "PERMISSION_DENIED: sign-in is not served by the stand-in"}})
        try:
            body = json.loads(raw.decode("utf-8")) if raw.strip() else None
        except ValueError:
            return self._reply(400, {"error": {"code": 400, "message": "Invalid JSON payload.",
                                               "status": "INVALID_ARGUMENT"}, "message": "Invalid JSON payload."})
        if host == "firestore.googleapis.com":
            query = urllib.parse.parse_qs(url.query)
            status, answer = self.server.firestore.handle(self.command, url.path, query, self.headers, body)
        elif host == "functions.example":
            status, answer = self.server.billing.handle(self.command, url.path, self.headers, body)
        else:
            status, answer = 421, {"error": {"code": 421, "message": "Unknown host: " + host}}
        self._reply(status, answer)

    def _reply(self, status, answer):
        data = json.dumps(answer, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        if not self.server.quiet:
            http.server.BaseHTTPRequestHandler.log_message(self, format, *args)


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, address, context, quiet):
        http.server.ThreadingHTTPServer.__init__(self, address, Handler)
        self.context = context
        self.quiet = quiet
        self.firestore = FirestoreStore()
        self.billing = Billing(self.firestore)

    def finish_request(self, request, client_address):
        # The TLS handshake runs in the connection's own thread, so a slow client holds up no one.
        with self.context.wrap_socket(request, server_side=True) as secured:
            http.server.ThreadingHTTPServer.finish_request(self, secured, client_address)

    def handle_error(self, request, client_address):
        error = sys.exc_info()[1]
        if not isinstance(error, (ssl.SSLError, ConnectionError, TimeoutError)):
            http.server.ThreadingHTTPServer.handle_error(self, request, client_address)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the product's remote service.")
    parser.add_argument("--bind", default="127.0.0.2")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", default="/var/lib/itemmania-stubs/server.crt")
    parser.add_argument("--key", default="/var/lib/itemmania-stubs/server.key")
    parser.add_argument("--catalog", help="JSON file with the catalogue the billing stand-in serves")
    parser.add_argument("--quiet", action="store_true", help="do not log requests")
    options = parser.parse_args()

    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    server = Server((options.bind, options.port), context, options.quiet)
    if options.catalog:
        with open(options.catalog, encoding="utf-8") as stream:
            server.billing.load(json.load(stream))
    signal.signal(signal.SIGTERM, lambda number, frame: sys.exit(0))
    print("ready %s:%d" % (options.bind, options.port), flush=True)
    try:
        server.serve_forever()
    except (KeyboardInterrupt, SystemExit):
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
