#!/usr/bin/env python3
# Stands in for a Kemp LoadMaster (stand-in, not a LoadMaster), answering what KempClient sends for
# the LoadMaster executor, discovery service and connection test, with HTTP Basic auth (401 for any
# other user or password):
#   /access/get?param=P, /access/set?param=P&value=V, /access/listvs, /access/modvs?vs=I&certfile=IDS,
#   /access/listcert, POST /access/addcert?cert=ID&replace=0|1&password=PW (PKCS#12 body),
#   /access/delcert?cert=ID  -> <Response stat="200">…</Response>, or stat 422 with an <Error>;
#   POST /accessv2 {"cmd": "listintermediate" | "addintermediate"} -> {"code": 200, …}.
# Everything lives in STATE (JSON: "params" such as version/serialnumber/hostname/admincert,
# "vs" [{Index, VSAddress, VSPort, Protocol, NickName, SSLAcceleration, CertFile, Status,
# MasterVSID}], "certs" {id: PEM}, "intermediates" {name: PEM}). Like the appliance, the management
# port serves the certificate admincert names, and each Virtual Service listens on its own
# address:port with the first certificate its CertFile names (self-signed ones until then).
#   python3 stubs/kemp/loadmaster.py PORT STATE USER PASSWORD
import base64
import json
import os
import socket
import ssl
import subprocess
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

PORT, STATE, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
LOCK = threading.Lock()
WORK = tempfile.mkdtemp()
FACTORY = os.path.join(WORK, "factory.pem")


def load():
    with open(STATE) as f:
        return json.load(f)


def save(state):
    with open(STATE, "w") as f:
        json.dump(state, f, indent=1)


def context(cert_id):
    """A TLS server context with the named certificate and key, or the factory one."""
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    pem = load()["certs"].get(cert_id or "")
    if not pem:
        ctx.load_cert_chain(FACTORY)
        return ctx
    with tempfile.NamedTemporaryFile("w", dir=WORK, suffix=".pem") as f:
        f.write(pem)
        f.flush()
        ctx.load_cert_chain(f.name)
    return ctx


def xml(body="", stat="200"):
    return f'<Response stat="{stat}" code="{"ok" if stat == "200" else "fail"}">{body}</Response>'


def fail(message):
    return xml(f"<Error>{escape(message)}</Error>", "422")


def vs_xml(vs):
    return "<VS>" + "".join(f"<{k}>{escape(str(v))}</{k}>" for k, v in vs.items()) + "</VS>"


class Api(BaseHTTPRequestHandler):
    def reply(self, code, text, kind="text/xml"):
        data = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        expected = "Basic " + base64.b64encode(f"{USER}:{PASSWORD}".encode()).decode()
        if self.headers.get("Authorization") != expected:
            return self.reply(401, "Unauthorized", "text/plain")
        with LOCK:
            s = load()
            if url.path == "/accessv2":
                text = self.v2(s, json.loads(body or b"{}"))
                kind = "application/json"
            else:
                text = self.v1(s, url.path.removeprefix("/access/"), q, body)
                kind = "text/xml"
            save(s)
        self.reply(200, text, kind)

    do_GET = do_POST = handle_any

    def v1(self, s, cmd, q, body):
        certs, params = s["certs"], s["params"]
        if cmd == "get":
            if q.get("param") not in params:
                return fail(f"Unknown parameter {q.get('param')}")
            p = q["param"]
            return xml(f"<Success><Data><{p}>{escape(params[p])}</{p}></Data></Success>")
        if cmd == "set":
            if q.get("param") == "admincert" and q.get("value") not in certs:
                return fail(f"Certificate {q.get('value')} not found")
            params[q["param"]] = q.get("value", "")
            return xml("<Success>Command completed ok</Success>")
        if cmd == "listvs":
            return xml("<Success><Data>" + "".join(vs_xml(v) for v in s["vs"]) + "</Data></Success>")
        if cmd == "listcert":
            return xml("<Success><Data>" + "".join(f"<cert><name>{escape(c)}</name></cert>" for c in certs) + "</Data></Success>")
        if cmd == "addcert":
            name = q.get("cert", "")
            if name in certs and q.get("replace") != "1":
                return fail(f"Certificate {name} already exists")
            pfx = os.path.join(WORK, "upload.pfx")
            with open(pfx, "wb") as f:
                f.write(body)
            out = subprocess.run(["openssl", "pkcs12", "-in", pfx, "-nodes", "-clcerts", "-passin", "pass:" + q.get("password", "")],
                                 capture_output=True)
            if out.returncode != 0 or b"PRIVATE KEY" not in out.stdout:
                return fail("Invalid certificate or password")
            certs[name] = out.stdout.decode()
            return xml("<Success>Command completed ok</Success>")
        if cmd == "modvs":
            vs = next((v for v in s["vs"] if str(v["Index"]) == q.get("vs")), None)
            if vs is None:
                return fail("Unknown VS")
            ids = q.get("certfile", "").split()
            if any(i not in certs for i in ids):
                return fail("Certificate not found")
            vs["CertFile"] = " ".join(ids)
            return xml("<Success><Data>" + vs_xml(vs) + "</Data></Success>")
        if cmd == "delcert":
            name = q.get("cert", "")
            if any(name in v["CertFile"].split() for v in s["vs"]) or params.get("admincert") == name:
                return fail(f"Certificate {name} is still associated with a Virtual Service")
            if certs.pop(name, None) is None:
                return fail(f"Certificate {name} not found")
            return xml("<Success>Command completed ok</Success>")
        return fail(f"Unknown command {cmd}")

    def v2(self, s, req):
        inter = s["intermediates"]
        if req.get("cmd") == "listintermediate":
            return json.dumps({"code": 200, "message": "OK", "data": list(inter)})
        if req.get("cmd") == "addintermediate":
            if req.get("cert") in inter:
                return json.dumps({"code": 422, "message": "Certificate already exists"})
            inter[req["cert"]] = base64.b64decode(req.get("data", "")).decode()
            return json.dumps({"code": 200, "message": "OK"})
        return json.dumps({"code": 400, "message": "Unknown command"})

    def log_message(self, *args):
        pass


class Management(ThreadingHTTPServer):
    # The handshake runs in the request's thread, with the admin certificate in force then.
    def get_request(self):
        conn, addr = self.socket.accept()
        return context(load()["params"].get("admincert")).wrap_socket(
            conn, server_side=True, do_handshake_on_connect=False), addr


def virtual_service(vs):
    listener = socket.create_server((vs["VSAddress"], int(vs["VSPort"])))

    def handle(conn):
        current = next(v for v in load()["vs"] if v["Index"] == vs["Index"])
        try:
            with context((current["CertFile"].split() or [""])[0]).wrap_socket(conn, server_side=True) as tls:
                tls.sendall(b"HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
        except (ssl.SSLError, OSError):
            conn.close()

    while True:
        conn, _ = listener.accept()
        threading.Thread(target=handle, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=LoadMaster",
                    "-days", "2", "-keyout", FACTORY, "-out", FACTORY], check=True, capture_output=True)
    for v in load()["vs"]:
        threading.Thread(target=virtual_service, args=(v,), daemon=True).start()
    Management(("127.0.0.1", PORT), Api).serve_forever()
