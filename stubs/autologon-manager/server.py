#!/usr/bin/env python3
# Stands in for a Syvanex Autologon Manager host's management API, for the SyvanexAutologonManager
# deployment target (SyvanexAutologonManagerExecutor: PUT /api/admin/console-certificate with
# header X-Admin-Token and JSON {certPem, keyPem, chainPem}). A wrong token is answered 401, a key
# that does not fit the certificate 400; otherwise the console serves the new certificate from the
# next TLS handshake on and the reply carries its SHA-1 thumbprint. Until then it serves a
# self-signed one of its own. Start it on a loopback port with the admin token it accepts:
#   python3 stubs/autologon-manager/server.py 8443 my-admin-token
import hashlib
import json
import os
import ssl
import subprocess
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATE = tempfile.mkdtemp(prefix="autologon-")
LOCK = threading.Lock()


def tls_context(cert_pem, key_pem):
    """A server context for the given certificate; raises ssl.SSLError if the key does not fit."""
    with LOCK:
        path = os.path.join(STATE, "tls.pem")
        with open(path, "w") as f:
            f.write(key_pem + "\n" + cert_pem)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(path)
        return ctx


class Console(ThreadingHTTPServer):
    def get_request(self):
        # Each connection takes the context current when it is accepted.
        sock, addr = self.socket.accept()
        return self.context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr


class Handler(BaseHTTPRequestHandler):
    def do_PUT(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/admin/console-certificate":
            return self.reply(404, {"error": "not found"})
        if self.headers.get("X-Admin-Token") != TOKEN:
            return self.reply(401, {"error": "invalid admin token"})
        try:
            sent = json.loads(body)
            self.server.context = tls_context(sent["certPem"] + "\n" + sent.get("chainPem", ""), sent["keyPem"])
        except (ValueError, KeyError, ssl.SSLError) as e:
            return self.reply(400, {"error": f"certificate material rejected: {e}"})
        der = ssl.PEM_cert_to_DER_cert(sent["certPem"])
        self.reply(200, {"thumbprint": hashlib.sha1(der).hexdigest().upper()})

    def reply(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port, TOKEN = int(sys.argv[1]), sys.argv[2]
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=autologon-manager", "-keyout", f"{STATE}/own.key", "-out", f"{STATE}/own.pem"],
                   check=True, capture_output=True)
    server = Console(("127.0.0.1", port), Handler)
    server.context = tls_context(open(f"{STATE}/own.pem").read(), open(f"{STATE}/own.key").read())
    server.serve_forever()
