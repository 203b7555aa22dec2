#!/usr/bin/env python3
"""Stand-in for the maker's servers, for trying and testing only (not part of the program).

HTTPS on 127.0.0.1:443 for the maker's host names (stubs/setup-local-ca.sh makes the certificate
and maps the names to 127.0.0.1):
  license.vendor.example/desktop-recovery.php  the recovery relay: a fresh 6-digit code for each
      request, delivered by writing the message to the mail folder (and to stdout), then checked
  license.vendor.example/activation-api.php, /gym-assignment.php  always refused (403)
  updates.example/updates/...  the update feed: files of the feed folder

  python3 stubs/maker_servers.py [--port 443] [--mail DIR] [--feed DIR]
  python3 stubs/maker_servers.py feed INSTALLER VERSION [--feed DIR]   signs latest.json for a file
"""
import argparse, base64, hashlib, http.server, json, os, random, shutil, ssl, subprocess, sys, threading, time, uuid

HERE = os.path.dirname(os.path.abspath(__file__))
OUT = os.path.join(HERE, "out")


def make_feed(installer, version, feed):
    os.makedirs(feed, exist_ok=True)
    name = "Setup-" + version + ".exe"
    shutil.copyfile(installer, os.path.join(feed, name))
    data = open(installer, "rb").read()
    payload = json.dumps({"product": "braranix-gym", "version": version, "url": "https://updates.example/updates/" + name,
                          "sha256": hashlib.sha256(data).hexdigest(), "bytes": len(data)}).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "update-signing-key.pem")],
                               input=payload, capture_output=True, check=True).stdout
    with open(os.path.join(feed, "latest.json"), "w") as f:
        json.dump({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}, f)


class Handler(http.server.BaseHTTPRequestHandler):
    codes = {}
    lock = threading.Lock()

    def reply(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def host(self):
        return (self.headers.get("Host") or "").split(":")[0].lower()

    def do_GET(self):
        name = self.path.split("?")[0]
        if self.host() == "updates.example" and name.startswith("/updates/"):
            file = os.path.join(self.server.feed, os.path.basename(name))
            if os.path.isfile(file):
                return self.reply(200, open(file, "rb").read(), "application/octet-stream")
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self.reply(400, {"error": "invalid json"})
        name = self.path.split("?")[0]
        if self.host() != "license.vendor.example":
            return self.reply(404, {"error": "not found"})
        if name != "/desktop-recovery.php":
            return self.reply(403, {"error": "refused", "code": "refused"})
        if body.get("action") == "request":
            rid, code = uuid.uuid4().hex, "%06d" % random.SystemRandom().randrange(1000000)
            with self.lock:
                self.codes[rid] = (body.get("email"), body.get("purpose"), code, time.time() + 600)
            message = "To: %s\nSubject: verification code\n\nYour verification code is: %s\n" % (body.get("email"), code)
            os.makedirs(self.server.mail, exist_ok=True)
            with open(os.path.join(self.server.mail, rid + ".txt"), "w") as f:
                f.write(message)
            print(message, flush=True)
            return self.reply(200, {"id": rid})
        if body.get("action") == "verify":
            with self.lock:
                entry = self.codes.get(body.get("id"))
                ok = entry is not None and entry[3] > time.time() and entry[:3] == (body.get("email"), body.get("purpose"), body.get("code"))
                if ok:
                    del self.codes[body.get("id")]
            return self.reply(200, {"ok": True}) if ok else self.reply(403, {"error": "rejected"})
        self.reply(400, {"error": "unknown action"})


def main():
    if len(sys.argv) > 1 and sys.argv[1] == "feed":
        p = argparse.ArgumentParser()
        p.add_argument("cmd"); p.add_argument("installer"); p.add_argument("version")
        p.add_argument("--feed", default=os.path.join(OUT, "feed"))
        a = p.parse_args()
        return make_feed(a.installer, a.version, a.feed)
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=443)
    p.add_argument("--mail", default=os.path.join(OUT, "relay-mail"))
    p.add_argument("--feed", default=os.path.join(OUT, "feed"))
    a = p.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.mail, server.feed = a.mail, a.feed
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(OUT, "server.crt"), os.path.join(OUT, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("maker's servers stand-in on 127.0.0.1:%d" % a.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
