#!/usr/bin/env python3
# Stands in for a FortiADC's REST API (stand-in, not FortiADC), answering what FortiAdcClient
# sends for the FortiADC executor, discovery service and connection test:
#   POST api/user/login -> token (401 for any other user or password); then, with that token:
#   GET  api/system_global, api/system_certificate_local, api/system_certificate_ca,
#        api/system_certificate_local_cert_group, ..._child_group_member?pkey=G,
#        api/load_balance_client_ssl_profile, api/load_balance_virtual_server -> {"payload": ...}
#   POST api/upload/certificate_local, api/upload/certificate_ca (multipart) -> stored; -15 if the
#        name is taken; -1 for a local certificate whose issuer is not in the CA store
#   PUT  api/system_global, ..._child_group_member?pkey=G&mkey=M -> stored; -1 for an unknown cert
# Everything lives in STATE (JSON: "global", "local", "ca", "groups" {group: {member: cert}},
# "profiles" [...], "vservers" [...]); an upload's subject, expiry and fingerprint come from the
# certificate itself.
#   python3 stubs/fortiadc/fortiadc.py PORT STATE USER PASSWORD
import email
import email.policy
import hashlib
import json
import os
import secrets
import ssl
import subprocess
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT, STATE, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
TOKENS = set()
LOCK = threading.Lock()


def load():
    with open(STATE) as f:
        return json.load(f)


def save(state):
    with open(STATE, "w") as f:
        json.dump(state, f, indent=1)


def describe(name, pem):
    """The row FortiADC lists for a certificate: its subject, expiry and SHA-1 fingerprint."""
    der = ssl.PEM_cert_to_DER_cert(pem)
    info = subprocess.run(["openssl", "x509", "-noout", "-subject", "-enddate"], input=pem.encode(),
                          capture_output=True, check=True).stdout.decode().splitlines()
    fp = hashlib.sha1(der).hexdigest().upper()
    return {"mkey": name, "subject": info[0].split("=", 1)[1].strip(), "validto": info[1].split("=", 1)[1],
            "fingerprint": ":".join(fp[i:i + 2] for i in range(0, len(fp), 2)), "pem": pem}


class Api(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def begin(self):
        url = urlsplit(self.path)
        self.route = url.path.strip("/")
        self.query = {k: v[0] for k, v in parse_qs(url.query).items()}
        self.body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        while self.headers.get("Transfer-Encoding") == "chunked":  # the client's JSON bodies come chunked
            size = int(self.rfile.readline(), 16)
            self.body += self.rfile.read(size + 2)[:size]
            if size == 0:
                break
        if self.route == "api/user/login":
            return True
        if self.headers.get("Authorization", "").removeprefix("Bearer ") not in TOKENS:
            self.reply(401, {"payload": -1, "error": "not logged in"})
            return False
        return True

    def do_GET(self):
        if not self.begin():
            return
        s = load()
        rows = {
            "api/system_global": s["global"],
            "api/system_certificate_local": [{k: v for k, v in c.items() if k != "pem"} for c in s["local"]],
            "api/system_certificate_ca": [{k: v for k, v in c.items() if k != "pem"} for c in s["ca"]],
            "api/system_certificate_local_cert_group": [{"mkey": g} for g in s["groups"]],
            "api/system_certificate_local_cert_group_child_group_member":
                [{"mkey": m, "local_cert": c} for m, c in s["groups"].get(self.query.get("pkey"), {}).items()],
            "api/load_balance_client_ssl_profile": s["profiles"],
            "api/load_balance_virtual_server": s["vservers"],
        }
        if self.route not in rows:
            return self.reply(404, {"payload": -1})
        self.reply(200, {"payload": rows[self.route]})

    def do_POST(self):
        if not self.begin():
            return
        if self.route == "api/user/login":
            creds = json.loads(self.body or b"{}")
            if (creds.get("username"), creds.get("password")) != (USER, PASSWORD):
                return self.reply(401, {"payload": -1, "error": "login failed"})
            token = secrets.token_hex(16)
            TOKENS.add(token)
            return self.reply(200, {"token": token})
        kind = {"api/upload/certificate_local": "local", "api/upload/certificate_ca": "ca"}.get(self.route)
        if kind is None:
            return self.reply(404, {"payload": -1})
        form = email.message_from_bytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + self.body, policy=email.policy.default)
        parts = {p.get_param("name", header="content-disposition"): p.get_payload(decode=True) for p in form.iter_parts()}
        name = parts["mkey"].decode()
        with LOCK:
            s = load()
            if any(c["mkey"] == name for c in s[kind]):
                return self.reply(200, {"payload": -15})
            try:
                row = describe(name, parts["cert"].decode())
                if kind == "local":
                    # The key must belong to the certificate, as the appliance checks on import.
                    with tempfile.NamedTemporaryFile("w", suffix=".pem") as f:
                        f.write(row["pem"] + "\n" + parts["key"].decode())
                        f.flush()
                        ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER).load_cert_chain(f.name)
                    # The chain is built at upload: the issuer must be the certificate itself or in the CA store.
                    issuer = subprocess.run(["openssl", "x509", "-noout", "-issuer"], input=row["pem"].encode(),
                                            capture_output=True, check=True).stdout.decode().split("=", 1)[1].strip()
                    if issuer not in {row["subject"]} | {c["subject"] for c in s["ca"]}:
                        return self.reply(200, {"payload": -1, "error": "Issuer Not found"})
            except (ValueError, KeyError, ssl.SSLError, subprocess.CalledProcessError):
                return self.reply(200, {"payload": -1})
            s[kind].append(row)
            save(s)
        self.reply(200, {"payload": 0})

    def do_PUT(self):
        if not self.begin():
            return
        body = json.loads(self.body or b"{}")
        with LOCK:
            s = load()
            known = {c["mkey"] for c in s["local"]}
            if self.route == "api/system_global":
                if body.get("https-server-cert", next(iter(known), None)) not in known:
                    return self.reply(200, {"payload": -1})
                s["global"].update(body)
            elif self.route == "api/system_certificate_local_cert_group_child_group_member":
                members = s["groups"].get(self.query.get("pkey"))
                if members is None or self.query.get("mkey") not in members or body.get("local_cert") not in known:
                    return self.reply(200, {"payload": -1})
                members[self.query["mkey"]] = body["local_cert"]
            else:
                return self.reply(404, {"payload": -1})
            save(s)
        self.reply(200, {"payload": 0, "status": "success"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    work = tempfile.mkdtemp()
    pem = os.path.join(work, "factory.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=FortiADC",
                    "-days", "2", "-keyout", pem, "-out", pem], check=True, capture_output=True)
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Api)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(pem)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
