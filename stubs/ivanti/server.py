#!/usr/bin/env python3
# Stands in for an Ivanti Connect Secure appliance's REST API, for the IvantiConnectSecure
# deployment target (IvantiRestAuth, IvantiConnectSecureExecutor, IvantiDiscoveryService):
#   POST /api/v1/realm_auth                      Basic user:password + {"realm"} -> {"api_key"};
#                                                a wrong user or password 401, an unknown realm 403
#   then Basic api_key: on every call:
#   GET  /api/v1/system/system-information, /api/v1/configuration/system/network[/{port}/{node}]
#   GET  .../certificates/device-certificates, GET/PUT/DELETE .../device-certificate/{serial}
#   POST /api/v1/system/certificates/device-certificates   {"cert": base64 PFX, "password"}
#   GET  .../certificates/device-intermediate-certificates, POST .../device-intermediate-certificate/
# It keeps what it is sent: imported device certificates with their port assignments (a port one
# certificate holds is refused to another, a bound certificate cannot be deleted) and intermediate
# CAs. Its one node has an internal, external and management port, all on the listening address;
# the listener serves the device certificate assigned to "<External Port>" from the next TLS
# handshake on. At start that is a self-signed one of its own, assigned to every port.
# Start it on a loopback port with the admin and admin realm it accepts:
#   python3 stubs/ivanti/server.py 8443 admin 'admin-password' 'Admin Users'
import base64
import json
import os
import re
import secrets
import socket
import ssl
import subprocess
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

STATE = tempfile.mkdtemp(prefix="ivanti-")
LOCK = threading.Lock()
NODE = socket.gethostname()
CONFIG = "/api/v1/configuration/system"
DEVICE = CONFIG + "/configuration/certificates/device-certificates"
INTERMEDIATE = CONFIG + "/configuration/certificates/device-intermediate-certificates"
API_KEYS = set()
CERTS = {}          # serial -> {"doc": document as the API shows it, "key": private key PEM}
INTERMEDIATES = {}  # serial -> listing row
PHYSICAL = {"internal-ports": "<Internal Port>", "external-ports": "<External Port>"}


def openssl(*args, data=None, env=None):
    return subprocess.run(["openssl", *args], input=data, capture_output=True, check=True,
                          env={**os.environ, **(env or {})}).stdout


def identity(pem):
    """The certificate's serial as colon-joined octets and its SHA-256 fingerprint."""
    out = openssl("x509", "-noout", "-serial", "-fingerprint", "-sha256", data=pem.encode()).decode()
    serial = re.search(r"serial=(\w+)", out).group(1)
    return ":".join(re.findall("..", serial)), out.split("Fingerprint=")[1].strip()


def tls_context(cert_pem, key_pem):
    """A server context for the given certificate; raises ssl.SSLError if the key does not fit."""
    path = os.path.join(STATE, "tls.pem")
    with open(path, "w") as f:
        f.write(key_pem + "\n" + cert_pem)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(path)
    return ctx


def ports(doc):
    held = {name for holder, child in (("internal-ports", "internal-port"), ("external-ports", "external-port"))
            for name in ((doc.get(holder) or {}).get(child) or [])}
    return held | ({"management"} if str(doc.get("management-port")).lower() == "true" else set())


def add_certificate(cert_pem, key_pem):
    serial, _ = identity(cert_pem)
    if serial in CERTS:
        raise ValueError("Duplicate Device Certificate")
    tls_context(cert_pem, key_pem)
    CERTS[serial] = {"key": key_pem, "doc": {"cert-pem": cert_pem, "management-port": "false",
                                             "internal-ports": {"internal-port": None},
                                             "external-ports": {"external-port": None}}}
    return serial


class Appliance(ThreadingHTTPServer):
    def get_request(self):
        # Each connection takes the context current when it is accepted.
        sock, addr = self.socket.accept()
        return self.context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr

    def serve_bound(self):
        served = next((c for c in CERTS.values() if PHYSICAL["external-ports"] in ports(c["doc"])), OWN)
        self.context = tls_context(served["doc"]["cert-pem"], served["key"])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self): self.handle_api()
    def do_POST(self): self.handle_api()
    def do_PUT(self): self.handle_api()
    def do_DELETE(self): self.handle_api()

    def handle_api(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urlsplit(self.path).path.rstrip("/")
        try:
            user, _, password = base64.b64decode(self.headers["Authorization"].split()[1]).decode().partition(":")
        except (AttributeError, IndexError, ValueError):
            user = password = None
        if path == "/api/v1/realm_auth" and self.command == "POST":
            if (user, password) != (USER, PASSWORD):
                return self.reply(401, {"errors": [{"message": "Invalid username or password"}]})
            if json.loads(body or b"{}").get("realm") != REALM:
                return self.reply(403, {"errors": [{"message": "Realm not allowed"}]})
            key = secrets.token_hex(16)
            API_KEYS.add(key)
            return self.reply(200, {"api_key": key})
        if user not in API_KEYS or password:
            return self.reply(401, {"errors": [{"message": "Invalid API key"}]})
        with LOCK:
            code, reply = self.route(path, json.loads(body) if body else None)
        self.reply(code, reply)

    def route(self, path, sent):
        verb = self.command
        if verb == "GET" and path == "/api/v1/system/system-information":
            return 200, {"software-inventory": {"software": {"version": "stand-in"}},
                         "system-information": {"host-name": NODE, "hardware-model": "stand-in"}}
        if verb == "GET" and path == CONFIG + "/network":
            return 200, {p: [{"node": NODE}] for p in ("internal-port", "external-port", "management-port")}
        if verb == "GET" and (m := re.fullmatch(CONFIG + r"/network/(internal|external|management)-port/([^/]+)", path)):
            if unquote(m.group(2)) != NODE:
                return 404, {"errors": [{"message": "No such node"}]}
            return 200, {"settings": {"ip-address": self.server.server_address[0], "is-enabled": "enabled"},
                         "virtual-ports": {"virtual-port": []}}
        if verb == "POST" and path == "/api/v1/system/certificates/device-certificates":
            pfx, env = base64.b64decode(sent["cert"]), {"PFX_PASSWORD": sent.get("password") or ""}
            try:
                cert = openssl("pkcs12", "-clcerts", "-nokeys", "-passin", "env:PFX_PASSWORD", data=pfx, env=env).decode()
                key = openssl("pkcs12", "-nocerts", "-nodes", "-passin", "env:PFX_PASSWORD", data=pfx, env=env).decode()
                serial = add_certificate(cert[cert.index("-----BEGIN"):], key[key.index("-----BEGIN"):])
            except (subprocess.CalledProcessError, ssl.SSLError, ValueError) as e:
                return 400, {"errors": [{"message": str(e) if isinstance(e, ValueError) else "Invalid PFX or password"}]}
            return 200, {"serial-number": serial}
        if verb == "GET" and path == DEVICE:
            return 200, {"device-certificate": [{"href": f"{DEVICE}/device-certificate/{s}"} for s in CERTS]}
        if m := re.fullmatch(DEVICE + "/device-certificate/([^/]+)", path):
            return self.device_certificate(unquote(m.group(1)), sent)
        if verb == "GET" and path == INTERMEDIATE:
            return 200, {"device-intermediate-certificate": list(INTERMEDIATES.values())}
        if verb == "POST" and path == INTERMEDIATE + "/device-intermediate-certificate":
            pem = base64.b64decode(sent["cert-pem"]).decode()
            try:
                serial, sha256 = identity(pem)
            except subprocess.CalledProcessError:
                return 400, {"errors": [{"message": "Invalid certificate"}]}
            if serial in INTERMEDIATES:
                return 400, {"errors": [{"message": "Duplicate intermediate certificate"}]}
            INTERMEDIATES[serial] = {"href": f"{INTERMEDIATE}/device-intermediate-certificate/{serial}",
                                     "serial-number": serial, "thumb-print": sha256}
            return 200, INTERMEDIATES[serial]
        return 404, {"errors": [{"message": "Not found"}]}

    def device_certificate(self, serial, sent):
        if serial not in CERTS:
            return 404, {"errors": [{"message": f"Device certificate {serial} not found"}]}
        doc = CERTS[serial]["doc"]
        if self.command == "GET":
            return 200, doc
        if self.command == "DELETE":
            if ports(doc):
                return 400, {"errors": [{"message": "The certificate is in use by an interface"}]}
            del CERTS[serial]
            return 200, {}
        if self.command != "PUT":
            return 405, {"errors": [{"message": "Method not allowed"}]}
        wanted = {k: sent.get(k) for k in ("management-port", "internal-ports", "external-ports")}
        for holder, physical in PHYSICAL.items():
            if unknown := ports({holder: wanted[holder]}) - {physical}:
                return 400, {"errors": [{"message": f"Invalid interfaces: no port {', '.join(unknown)} in {holder}"}]}
        taken = ports(wanted) & set().union(*(ports(c["doc"]) for s, c in CERTS.items() if s != serial))
        if taken:
            return 400, {"errors": [{"message": f"Invalid interfaces: {', '.join(sorted(taken))} already in use"}]}
        doc.update(wanted)
        self.server.serve_bound()
        return 200, doc

    def reply(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port, USER, PASSWORD, REALM = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", f"/CN={NODE}",
            "-keyout", f"{STATE}/own.key", "-out", f"{STATE}/own.pem")
    own = add_certificate(open(f"{STATE}/own.pem").read(), open(f"{STATE}/own.key").read())
    OWN = CERTS[own]
    OWN["doc"].update({"management-port": "true", "internal-ports": {"internal-port": ["<Internal Port>"]},
                       "external-ports": {"external-port": ["<External Port>"]}})
    server = Appliance(("127.0.0.1", port), Handler)
    server.serve_bound()
    server.serve_forever()
