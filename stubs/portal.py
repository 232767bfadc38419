#!/usr/bin/env python3
"""Stand-in for the portal at https://pos-portal.example: the POS web app, its sign-in, the licence
server and the update downloads. It listens on 127.0.0.1 as an HTTP proxy (the program's
https_proxy setting points at it); a CONNECT to pos-portal.example:443 is served over TLS with the
certificate that stubs/run.sh makes, a CONNECT anywhere else is refused.

Usage: portal.py PORT CERT KEY
"""
import hashlib, http.server, json, os, re, secrets, ssl, sys, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
PAGE = os.path.join(HERE, "pos.html")
DOWNLOADS = os.path.join(HERE, "downloads")
INSTALLER = re.compile(r"\AAscendPOS-Setup-(.+)-x64\.exe\Z")
COOKIE = "__Host-pos_admin"
state = {"token": None, "cashier": False}


class Portal(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path != "pos-portal.example:443":
            self.send_error(403, "Only pos-portal.example:443 is served here")
            return
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()
        tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        Portal(tls, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if url.path == "/pos":
            who = "administrator" if self.role() == "admin" else "cashier" if state["cashier"] else "nobody"
            with open(PAGE, encoding="utf-8") as f:
                self.reply(200, f.read().replace("{who}", who), "text/html; charset=utf-8")
        elif url.path == "/api/login":
            role = query.get("role", [""])[0]
            if role == "admin":
                state["token"] = secrets.token_hex(32)
                self.reply(303, "", cookie=f"{COOKIE}={state['token']}; Secure; HttpOnly; Path=/")
            elif role == "cashier":
                state["cashier"] = True
                self.reply(303, "")
            else:
                self.reply(400, json.dumps({"error": "Unknown role."}))
        elif url.path == "/api/logout":
            state["token"], state["cashier"] = None, False
            self.reply(303, "", cookie=f"{COOKIE}=; Max-Age=0; Expires=Thu, 01 Jan 1970 00:00:00 GMT; Secure; HttpOnly; Path=/")
        elif url.path == "/api/desktop-session":
            with open(PAGE, "rb") as f:
                revision = hashlib.sha256(f.read()).hexdigest()
            self.reply(200, json.dumps({"role": self.role(), "revision": revision}))
        elif url.path == "/downloads/latest.json":
            found = [n for n in os.listdir(DOWNLOADS) if INSTALLER.match(n)] if os.path.isdir(DOWNLOADS) else []
            if not found:
                self.reply(404, "")
                return
            name = max(found, key=lambda n: os.path.getmtime(os.path.join(DOWNLOADS, n)))
            with open(os.path.join(DOWNLOADS, name), "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            self.reply(200, json.dumps({"version": INSTALLER.match(name).group(1),
                                        "url": "https://pos-portal.example/downloads/" + name, "sha256": digest}))
        elif url.path.startswith("/downloads/") and os.path.isfile(os.path.join(DOWNLOADS, os.path.basename(url.path))):
            with open(os.path.join(DOWNLOADS, os.path.basename(url.path)), "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
        else:
            self.reply(404, "")

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if urllib.parse.urlsplit(self.path).path == "/api/license/activate":
            self.reply(403, json.dumps({"error": "This activation key is not valid."}))
        else:
            self.reply(404, "")

    def role(self):
        cookies = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
        if state["token"] and secrets.compare_digest(cookies.get(COOKIE, ""), state["token"]):
            return "admin"
        return "cashier" if state["cashier"] else "signed-out"

    def reply(self, code, body, kind="application/json", cookie=None):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        if code == 303:
            self.send_header("Location", "/pos")
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Portal)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(sys.argv[2], sys.argv[3])
    server.serve_forever()
