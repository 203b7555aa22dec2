#!/usr/bin/env python3
"""Stand-in for a Hikvision access terminal, for trying and testing only (not part of the program).

ISAPI over HTTP on --port with one account (digest authentication), and an SDK port (--sdk-port)
that the HCNetSDK stand-in (stubs/hcnetsdk.c) logs in to and forwards its ISAPI pass-through
requests to. Everything is held in memory and comes from what was written to it: persons, cards,
faces, fingerprints, door states and an access-event log.

A try presents a credential at a reader as a person would, which logs an access event and is what
the capture requests return:
  curl -X POST localhost:PORT/_try/present -d '{"kind":"card","value":"777001","reader":1}'
  (kind card, face or finger; value is the card number, or the employee number for face/finger;
   a face may carry "image", a base64 JPEG that a face capture then returns)

  python3 stubs/hikvision_terminal.py --port 8081 --sdk-port 8000 --user admin --password PASS
"""
import argparse, base64, email.parser, email.policy, hashlib, http.server, json, os, re, secrets, socketserver, threading, time
from datetime import datetime, timedelta, timezone

LOCK = threading.RLock()
STATE = {"persons": {}, "cards": {}, "faces": {}, "fingers": {}, "doors": {}, "events": [], "presented": [], "serial": 0}
SUCCESS = {"card": 1, "face": 75, "finger": 38}
DENIED = {"card": 9, "face": 76, "finger": 39}


def now():
    return datetime.now(timezone.utc).astimezone()


def stamp(t):
    return t.isoformat(timespec="seconds")


def parse(t):
    return datetime.fromisoformat(t)


def status(code, text, sub="ok", http=200):
    return http, {"statusCode": code, "statusString": text, "subStatusCode": sub}


def log_event(minor, reader, employee="", card="", major=5):
    STATE["serial"] += 1
    person = STATE["persons"].get(employee, {})
    STATE["events"].append({"major": major, "minor": minor, "time": stamp(now()), "cardNo": card, "employeeNoString": employee,
                            "name": person.get("name", ""), "doorNo": 1, "cardReaderNo": reader, "serialNo": STATE["serial"]})


def allowed(employee, door):
    p = STATE["persons"].get(employee)
    if not p or str(door) not in p.get("doorRight", "").split(","):
        return False
    valid = p.get("Valid", {})
    local = now().replace(tzinfo=None)
    return not valid.get("enable") or parse(valid["beginTime"]) <= local < parse(valid["endTime"])


def present(body):
    kind, value, reader = body.get("kind"), str(body.get("value", "")), int(body.get("reader", 0))
    if kind not in SUCCESS:
        return 400, {"error": "kind is card, face or finger"}
    employee = STATE["cards"].get(value, "") if kind == "card" else value
    known = employee in STATE["persons"] and (kind == "card" or employee in (STATE["faces"] if kind == "face" else {k[0] for k in STATE["fingers"]}))
    STATE["presented"].append(body)
    if reader > 0:
        log_event(SUCCESS[kind] if known and allowed(employee, 1) else DENIED[kind], reader, employee if known else "", value if kind == "card" else "")
    return 200, {"logged": reader > 0, "employeeNo": employee}


def take(kind):
    for i, p in enumerate(STATE["presented"]):
        if p.get("kind") == kind:
            return STATE["presented"].pop(i)
    return None


def search(cond, rows, key):
    wanted = [e["employeeNo"] for e in cond.get("EmployeeNoList", [])]
    if wanted:
        rows = [r for r in rows if r["employeeNo"] in wanted]
    pos, count = int(cond.get("searchResultPosition", 0)), int(cond.get("maxResults", 30))
    page = rows[pos:pos + count]
    return {"searchID": cond.get("searchID", ""), "responseStatusStrg": "MORE" if pos + count < len(rows) else ("OK" if rows else "NO MATCH"),
            "numOfMatches": len(page), "totalMatches": len(rows), key: page}


def isapi(method, url, body, args):
    """One ISAPI request; returns (http status, JSON-able dict or XML/text string)."""
    path = url.split("?")[0]
    data = {}
    if body and body.lstrip().startswith(b"{"):
        data = json.loads(body)
    with LOCK:
        if path == "/ISAPI/System/deviceInfo":
            return 200, ("<DeviceInfo version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><deviceName>%s</deviceName>"
                         "<model>%s</model><serialNumber>%s</serialNumber><firmwareVersion>%s</firmwareVersion></DeviceInfo>"
                         % (args.name, args.model, args.serial, args.firmware))
        if path in ("/ISAPI/AccessControl/UserInfo/SetUp", "/ISAPI/AccessControl/UserInfo/Record", "/ISAPI/AccessControl/UserInfo/Modify"):
            info = data.get("UserInfo") or {}
            if not info.get("employeeNo"):
                return status(6, "Invalid Content", "badParameters", 400)
            if path.endswith("Modify"):
                if info["employeeNo"] not in STATE["persons"]:
                    return status(6, "Invalid Content", "employeeNoNotExist", 400)
                STATE["persons"][info["employeeNo"]].update(info)
            else:
                STATE["persons"][info["employeeNo"]] = info
            return status(1, "OK")
        if path == "/ISAPI/AccessControl/UserInfo/Search":
            rows = [{k: v for k, v in p.items() if k != "password"} for p in STATE["persons"].values()]
            return 200, {"UserInfoSearch": search(data.get("UserInfoSearchCond", {}), rows, "UserInfo")}
        if path in ("/ISAPI/AccessControl/CardInfo/SetUp", "/ISAPI/AccessControl/CardInfo/Record"):
            info = data.get("CardInfo") or {}
            if info.get("employeeNo") not in STATE["persons"]:
                return status(6, "Invalid Content", "employeeNoNotExist", 400)
            for card in [c for c, e in STATE["cards"].items() if e == info["employeeNo"]]:
                del STATE["cards"][card]
            STATE["cards"][info["cardNo"]] = info["employeeNo"]
            return status(1, "OK")
        if path == "/ISAPI/AccessControl/CardInfo/Search":
            rows = [{"employeeNo": e, "cardNo": c, "cardType": "normalCard"} for c, e in STATE["cards"].items()]
            return 200, {"CardInfoSearch": search(data.get("CardInfoSearchCond", {}), rows, "CardInfo")}
        m = re.fullmatch(r"/ISAPI/AccessControl/RemoteControl/door/(\d+)", path)
        if m and method == "PUT":
            door = int(m.group(1))
            if door < 1 or door > args.doors or b"<cmd>open</cmd>" not in (body or b""):
                return 400, "<ResponseStatus><statusCode>6</statusCode><statusString>Invalid Content</statusString><subStatusCode>badParameters</subStatusCode></ResponseStatus>"
            STATE["doors"][door] = time.time() + 5
            log_event(0x400, 0, major=3)
            return 200, "<ResponseStatus><statusCode>1</statusCode><statusString>OK</statusString></ResponseStatus>"
        if path == "/ISAPI/AccessControl/AcsWorkStatus":
            open_ = [1 if STATE["doors"].get(d, 0) > time.time() else 0 for d in range(1, args.doors + 1)]
            return 200, {"AcsWorkStatus": {"doorLockStatus": open_, "magneticStatus": open_, "doorStatus": [4] * args.doors}}
        if path == "/ISAPI/AccessControl/AcsEvent":
            cond = data.get("AcsEventCond", {})
            start, end = parse(cond["startTime"]), parse(cond["endTime"])
            rows = [e for e in STATE["events"] if start <= parse(e["time"]) <= end
                    and (not cond.get("major") or e["major"] == cond["major"]) and (not cond.get("minor") or e["minor"] == cond["minor"])]
            pos, count = int(cond.get("searchResultPosition", 0)), int(cond.get("maxResults", 30))
            page = rows[pos:pos + count]
            return 200, {"AcsEvent": {"searchID": cond.get("searchID", ""), "totalMatches": len(rows), "numOfMatches": len(page),
                                      "responseStatusStrg": "MORE" if pos + count < len(rows) else ("OK" if rows else "NO MATCH"), "InfoList": page}}
        if path == "/ISAPI/AccessControl/capabilities":
            return 200, ("<AcsCap><isSupportCaptureCardInfo>true</isSupportCaptureCardInfo><isSupportCaptureFace>true</isSupportCaptureFace>"
                         "<isSupportCaptureFingerPrint>true</isSupportCaptureFingerPrint></AcsCap>")
        if path == "/ISAPI/AccessControl/CaptureCardInfo":
            card = take("card")
            return (200, {"CardInfo": {"cardNo": str(card["value"])}}) if card else status(6, "Invalid Content", "captureTimeout", 400)
        if path == "/ISAPI/AccessControl/CaptureFingerPrint":
            finger = take("finger")
            if not finger:
                return 400, "<ResponseStatus><statusCode>6</statusCode><statusString>Invalid Content</statusString><subStatusCode>captureTimeout</subStatusCode></ResponseStatus>"
            data = base64.b64encode(hashlib.sha256(str(finger.get("value")).encode()).digest()).decode()
            number = re.search(rb"<fingerNo>(\d+)</fingerNo>", body or b"")
            return 200, "<CaptureFingerPrint><fingerData>%s</fingerData><fingerNo>%s</fingerNo></CaptureFingerPrint>" % (data, number.group(1).decode() if number else "1")
        if path == "/ISAPI/AccessControl/FingerPrintUpload":
            cond = data.get("FingerPrintCond", {})
            held = (cond.get("employeeNo"), int(cond.get("fingerPrintID", 0))) in STATE["fingers"]
            return 200, {"FingerPrintInfo": {"searchID": cond.get("searchID", ""), "status": "OK" if held else "NoFP"}}
        if path == "/ISAPI/AccessControl/FingerPrintDownload":
            cfg = data.get("FingerPrintCfg", {})
            if cfg.get("employeeNo") not in STATE["persons"] or not 1 <= int(cfg.get("fingerPrintID", 0)) <= 10:
                return status(6, "Invalid Content", "badParameters", 400)
            STATE["fingers"][(cfg["employeeNo"], int(cfg["fingerPrintID"]))] = cfg.get("fingerData", "")
            return status(1, "OK")
        if path == "/ISAPI/AccessControl/CaptureFaceData":
            face = take("face")
            if not face:
                return 400, "<ResponseStatus><statusCode>6</statusCode><statusString>Invalid Content</statusString><subStatusCode>captureTimeout</subStatusCode></ResponseStatus>"
            return 200, "<CaptureFaceData><faceData>%s</faceData></CaptureFaceData>" % face.get("image", base64.b64encode(str(face.get("value")).encode()).decode())
        if path == "/ISAPI/Intelligent/FDLib/FDSearch":
            found = 1 if data.get("FPID") in STATE["faces"] else 0
            return 200, {"statusCode": 1, "statusString": "OK", "totalMatches": found, "numOfMatches": found}
        return status(4, "Invalid Operation", "notSupport", 404)


def face_record(body, kind):
    """Stores the JPEG of a multipart FaceDataRecord request for the person it names."""
    parts = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(b"Content-Type: " + kind.encode() + b"\r\n\r\n" + body)
    record, image = {}, b""
    for part in parts.iter_parts():
        if part.get_param("name", header="content-disposition") == "FaceDataRecord":
            record = json.loads(part.get_payload(decode=True))
        elif part.get_param("name", header="content-disposition") == "img":
            image = part.get_payload(decode=True)
    with LOCK:
        if record.get("FPID") not in STATE["persons"] or not image.startswith(b"\xff\xd8"):
            return status(6, "Invalid Content", "badParameters", 400)
        STATE["faces"][record["FPID"]] = image
        return status(1, "OK")


def reply_bytes(result):
    return (result.encode(), "application/xml") if isinstance(result, str) else (json.dumps(result).encode(), "application/json")


class Isapi(http.server.BaseHTTPRequestHandler):
    nonces = set()

    def authorised(self):
        header = self.headers.get("Authorization", "")
        if not header.startswith("Digest "):
            return False
        fields = dict(re.findall(r'(\w+)="?([^",]*)"?', header[7:]))
        if fields.get("username") != self.server.args.user or fields.get("nonce") not in self.nonces:
            return False
        md5 = lambda s: hashlib.md5(s.encode()).hexdigest()
        ha1 = md5("%s:%s:%s" % (fields["username"], fields.get("realm"), self.server.args.password))
        ha2 = md5("%s:%s" % (self.command, fields.get("uri")))
        if fields.get("qop"):
            expected = md5(":".join([ha1, fields["nonce"], fields.get("nc", ""), fields.get("cnonce", ""), fields["qop"], ha2]))
        else:
            expected = md5("%s:%s:%s" % (ha1, fields["nonce"], ha2))
        return secrets.compare_digest(expected, fields.get("response", ""))

    def send(self, code, result):
        data, kind = reply_bytes(result)
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/_try/present":
            with LOCK:
                return self.send(*present(json.loads(body or b"{}")))
        if not self.authorised():
            nonce = secrets.token_hex(16)
            self.nonces.add(nonce)
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Digest realm="DS-terminal", qop="auth", nonce="%s"' % nonce)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        self.send(*handle(self.command, self.path, body, self.server.args, self.headers.get("Content-Type", "")))

    do_GET = do_POST = do_PUT = do_DELETE = handle_any

    def log_message(self, *a):
        pass


def handle(method, url, body, args, kind=""):
    if url.split("?")[0] == "/ISAPI/Intelligent/FDLib/FaceDataRecord" and kind.startswith("multipart/"):
        return face_record(body, kind)
    return isapi(method, url, body, args)


class Sdk(socketserver.StreamRequestHandler):
    """Line protocol of the HCNetSDK stand-in: LOGIN user password, then REQ session method url length + body."""
    sessions = set()

    def handle(self):
        args = self.server.args
        words = self.rfile.readline().decode().split(" ")
        if words[0] == "LOGIN":
            if len(words) == 3 and words[1] == args.user and words[2].rstrip("\n") == args.password:
                session = secrets.token_hex(8)
                self.sessions.add(session)
                self.wfile.write(("OK %s\n" % session).encode())
            else:
                self.wfile.write(b"ERR 1\n")
        elif words[0] == "REQ" and len(words) == 5:
            body = self.rfile.read(int(words[4]))
            if words[1] not in self.sessions:
                self.wfile.write(b"ERR 47\n")
                return
            code, result = handle(words[2], words[3], body, args)
            data, _ = reply_bytes(result)
            self.wfile.write(("RES %d %d\n" % (code, len(data))).encode() + data)


socketserver.ThreadingTCPServer.allow_reuse_address = True


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--sdk-port", type=int)
    p.add_argument("--user", default="admin")
    p.add_argument("--password", required=True)
    p.add_argument("--model", default="DS-K1T320MFWX")
    p.add_argument("--name", default="Access terminal")
    p.add_argument("--serial", default="DS-K1T320MFWX20260101V010000")
    p.add_argument("--firmware", default="V3.2.30 build 230101")
    p.add_argument("--doors", type=int, default=2)
    args = p.parse_args()
    if args.sdk_port:
        sdk = socketserver.ThreadingTCPServer((args.host, args.sdk_port), Sdk)
        sdk.args = args
        threading.Thread(target=sdk.serve_forever, daemon=True).start()
    server = http.server.ThreadingHTTPServer((args.host, args.port), Isapi)
    server.args = args
    print("Hikvision terminal stand-in: ISAPI on %s:%d, SDK on %s" % (args.host, args.port, args.sdk_port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
