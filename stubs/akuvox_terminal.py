#!/usr/bin/env python3
"""Stand-in for an Akuvox access terminal, for trying and testing only (not part of the program).

Serves the API profile, model and firmware it is started with, over HTTP or HTTPS (a fresh
self-signed certificate each start), with one account (basic authentication):
  new_api                      GET|POST /api/TARGET/ACTION   ({data} in, {retcode, message, data} out)
  x915-api, legacy-access      POST /api {target, action, data}; /api/TARGET/ACTION answers 404
Targets: system info; relay status, trig; user get, add, set; card last. An A05V2 also serves its
web API (/web login challenge and token cookie, user get and edit with face upload, config info).
In memory: users, relays and their state, the last card presented. A try presents a card:
  curl -X POST http://HOST:PORT/_try/card -d '{"code":"BDB29"}'

  python3 stubs/akuvox_terminal.py --port 8443 --https --profile legacy-access --model A05V2 \\
      --firmware 205.30.11.10 --user admin --password PASS --relays 1
"""
import argparse, base64, email.parser, email.policy, http.server, json, os, secrets, ssl, subprocess, tempfile, threading, time
from urllib.parse import parse_qs, urlsplit

LOCK = threading.Lock()
STATE = {"users": {}, "relays": {}, "card": "", "tokens": set(), "nonces": set(), "next": 1}


def ok(data=None):
    return 200, {"retcode": 0, "message": "OK", "data": data or {}}


def api(target, action, data, args):
    with LOCK:
        if (target, action) == ("system", "info"):
            return ok({"Status": {"Model": args.model, "FirmwareVersion": args.firmware, "MAC": "0C1105000001"}})
        if (target, action) == ("relay", "status"):
            return ok({"relays": [1 if STATE["relays"].get(n, 0) > time.time() else 0 for n in range(1, args.relays + 1)]})
        if (target, action) == ("relay", "trig"):
            num, delay = int(data.get("num", 0)), int(data.get("delay", 0))
            if not 1 <= num <= args.relays or not 1 <= delay <= 60:
                return 200, {"retcode": -1, "message": "invalid relay"}
            STATE["relays"][num] = time.time() + delay
            return ok()
        if (target, action) == ("user", "get"):
            wanted = (data or {}).get("UserID")
            return ok({"item": [u for u in STATE["users"].values() if wanted in (None, u["UserID"])]})
        if target == "user" and action in ("add", "set"):
            for item in (data or {}).get("item", []):
                exists = item.get("UserID") in STATE["users"]
                if not item.get("UserID") or exists != (action == "set"):
                    return 200, {"retcode": -1, "message": "user exists" if exists else "no such user"}
                user = STATE["users"].setdefault(item["UserID"], {"id": str(STATE["next"]), "faceID": "0"})
                if not exists:
                    STATE["next"] += 1
                user.update({k: str(v) for k, v in item.items()})
            return ok()
        if (target, action) == ("card", "last"):
            return ok({"CardCode": STATE["card"]})
    return 200, {"retcode": -1, "message": "unknown action"}


def web_row(u):
    row = {"userID": u["UserID"], "name": u.get("Name", ""), "privatePIN": u.get("PrivatePIN", ""), "card": u.get("CardCode", ""), "Floor": "",
           "webRelay": "0", "id": u["id"], "faceID": u["faceID"], "Phone": "", "Group": "Default", "Priority": "0", "DialAccount": "0",
           "Schedule": u.get("Schedule", ""), "Schedule_SRelay": "", "sources": "0"}
    row.update({"HttpUrl%d" % i: "" for i in range(1, 11)})
    return row


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, code, body, headers=()):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        for h in headers:
            self.send_header(*h)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def basic(self):
        expected = base64.b64encode(("%s:%s" % (self.server.args.user, self.server.args.password)).encode()).decode()
        return secrets.compare_digest(self.headers.get("Authorization", ""), "Basic " + expected)

    def handle_any(self):
        args, url = self.server.args, urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if url.path == "/_try/card":
            with LOCK:
                STATE["card"] = json.loads(body or b"{}").get("code", "")
            return self.send(200, {"presented": STATE["card"]})
        if url.path == "/web" or url.path.startswith("/web/"):
            return self.web(url, body) if args.model.upper() == "A05V2" else self.send(404, {"retcode": -1})
        if not self.basic():
            return self.send(401, {"retcode": -1, "message": "unauthorized"}, [("WWW-Authenticate", 'Basic realm="Akuvox"')])
        data = json.loads(body) if body else {}
        if url.path == "/api" and self.command == "POST" and args.profile != "new_api":
            return self.send(*api(data.get("target"), data.get("action"), data.get("data"), args))
        parts = url.path.strip("/").split("/")
        if args.profile == "new_api" and len(parts) == 3 and parts[0] == "api":
            return self.send(*api(parts[1], parts[2], data.get("data"), args))
        self.send(404, {"retcode": -1, "message": "not found"})

    def web(self, url, body):
        args = self.server.args
        cookie = dict(c.strip().split("=", 1) for c in (self.headers.get("Cookie") or "").split(";") if "=" in c)
        signed_in = cookie.get("token") in STATE["tokens"]
        with LOCK:
            if url.path == "/web":
                req = json.loads(body or b"{}")
                if (req.get("target"), req.get("action")) == ("login", "set"):
                    nonce = secrets.token_hex(8)
                    STATE["nonces"].add(nonce)
                    return self.send(200, {"retcode": "0", "data": {"encrypt": nonce}})
                if (req.get("target"), req.get("action")) == ("login", "login"):
                    d = req.get("data", {})
                    good = any(d.get("password") == base64.b64encode((n + args.password).encode()).decode() for n in STATE["nonces"])
                    if d.get("userName") != args.user or not good:
                        return self.send(200, {"retcode": "-1", "message": "login failed"})
                    STATE["nonces"].clear()
                    token = secrets.token_hex(16)
                    STATE["tokens"].add(token)
                    return self.send(200, {"retcode": "0", "data": {"token": token}})
                if not signed_in:
                    return self.send(200, {"retcode": "-2", "message": "not signed in"})
                if (req.get("target"), req.get("action")) == ("login", "logout"):
                    STATE["tokens"].discard(cookie.get("token"))
                    return self.send(200, {"retcode": "0"})
                if (req.get("target"), req.get("action")) == ("config", "info"):
                    return self.send(200, {"retcode": "0", "data": {"RelayStatus": "Open" if STATE["relays"].get(1, 0) > time.time() else "Closed"}})
                return self.send(200, {"retcode": "-1"})
            if not signed_in:
                return self.send(200, {"retcode": "-2", "message": "not signed in"})
            query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
            if url.path == "/web/user/get":
                rows = [web_row(u) for u in STATE["users"].values() if query.get("search", "") in u["UserID"]]
                return self.send(200, {"retcode": "0", "data": {"sum": str(len(rows)), "userList": rows}})
            if url.path == "/web/user/edit":
                user = STATE["users"].get(query.get("UserID"))
                kind = self.headers.get("Content-Type", "")
                parts = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(b"Content-Type: " + kind.encode() + b"\r\n\r\n" + body)
                image = next((p.get_payload(decode=True) for p in parts.iter_parts() if p.get_param("name", header="content-disposition") == "file"), b"") if parts.is_multipart() else b""
                if not user or user["id"] != query.get("id") or not image.startswith(b"\xff\xd8"):
                    return self.send(200, {"retcode": "-100", "message": "face upload rejected"})
                user["faceID"] = str(STATE["next"])
                STATE["next"] += 1
                return self.send(200, {"retcode": "0"})
        self.send(200, {"retcode": "-1"})

    do_GET = do_POST = handle_any

    def log_message(self, *a):
        pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--https", action="store_true")
    p.add_argument("--profile", choices=["new_api", "x915-api", "legacy-access"], default="new_api")
    p.add_argument("--model", default="R29C")
    p.add_argument("--firmware", default="29.30.1.1")
    p.add_argument("--user", default="admin")
    p.add_argument("--password", required=True)
    p.add_argument("--relays", type=int, default=2)
    args = p.parse_args()
    server = http.server.ThreadingHTTPServer((args.host, args.port), Handler)
    server.args = args
    if args.https:
        folder = tempfile.mkdtemp()
        key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=akuvox-terminal",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Akuvox terminal stand-in: %s %s %s on %s:%d (%s)" % (args.profile, args.model, args.firmware, args.host, args.port,
                                                               "https" if args.https else "http"), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
