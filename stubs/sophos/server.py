#!/usr/bin/env python3
# Stands in for a Sophos Firewall (SFOS) XML API on its WebAdmin port, for the SophosFirewall
# deployment target (SophosApiClient: POST /webconsole/APIController, multipart "reqxml" plus one
# part per PEM file it names). Every request carries a Login, answered "Authentication Successful"
# or "Authentication Failure"; then it keeps what it is sent: Set add/update Certificate (PEM,
# with or without a private key), Set add CertificateAuthority, Get AdminSettings and Set update
# AdminSettings/WebAdminSettings. The WebAdmin port serves the certificate named in
# WebAdminSettings from the next TLS handshake on; at start that is a self-signed one of its own,
# "ApplianceCertificate". Start it on a loopback port with the admin it accepts:
#   python3 stubs/sophos/server.py 4444 admin 'admin-password'
import email
import os
import ssl
import subprocess
import sys
import tempfile
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

STATE = tempfile.mkdtemp(prefix="sophos-")
LOCK = threading.Lock()
CERTS, CAS = {}, {}  # name -> (cert PEM, key PEM or None); name -> CA PEM
WEBADMIN = {}


def tls_context(cert_pem, key_pem):
    """A server context for the given certificate; raises ssl.SSLError if the key does not fit."""
    path = os.path.join(STATE, "tls.pem")
    with open(path, "w") as f:
        f.write(key_pem + "\n" + cert_pem)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(path)
    return ctx


class Firewall(ThreadingHTTPServer):
    def get_request(self):
        # Each connection takes the context current when it is accepted.
        sock, addr = self.socket.accept()
        return self.context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr


def status(tag, code, text):
    return f'<{tag} transactionid=""><Status code="{code}">{escape(text)}</Status></{tag}>'


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/webconsole/APIController":
            return self.reply(404, "<Response><Error>not found</Error></Response>")
        form = email.message_from_bytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        parts = {p.get_param("name", header="content-disposition"): p.get_payload(decode=True).decode()
                 for p in form.get_payload()}
        request = ET.fromstring(parts["reqxml"])
        if (request.findtext("Login/Username"), request.findtext("Login/Password")) != (USER, PASSWORD):
            return self.reply(200, "<Response><Login><status>Authentication Failure</status></Login></Response>")
        out = ["<Login><status>Authentication Successful</status></Login>"]
        with LOCK:
            for op in request:
                for entity in (op if op.tag in ("Get", "Set") else []):
                    out.append(self.apply(op, entity, parts))
        self.reply(200, "<Response>" + "".join(out) + "</Response>")

    def apply(self, op, entity, files):
        name = entity.findtext("Name") or ""
        adding = op.get("operation") == "add"
        if op.tag == "Get" and entity.tag == "AdminSettings":
            fields = "".join(f"<{k}>{escape(str(v))}</{k}>" for k, v in WEBADMIN.items())
            return f"<AdminSettings><WebAdminSettings>{fields}</WebAdminSettings></AdminSettings>"
        if entity.tag == "Certificate":
            if adding == (name in CERTS):
                return status("Certificate", 502, "Certificate already exists." if adding else "Certificate not found.")
            cert, key = files.get(entity.findtext("CertificateFile")), files.get(entity.findtext("PrivateKeyFile") or "")
            try:
                if key is not None:
                    tls_context(cert, key)
                ssl.PEM_cert_to_DER_cert(cert)
            except (ssl.SSLError, ValueError, TypeError):
                return status("Certificate", 500, "Invalid certificate or private key.")
            CERTS[name] = (cert, key)
            return status("Certificate", 200, "Configuration applied successfully.")
        if entity.tag == "CertificateAuthority":
            if name in CAS:
                return status("CertificateAuthority", 502, "CertificateAuthority already exists.")
            CAS[name] = files.get(entity.findtext("CACertFile"))
            return status("CertificateAuthority", 200, "Configuration applied successfully.")
        if entity.tag == "AdminSettings" and (web := entity.find("WebAdminSettings")) is not None:
            cert = CERTS.get(web.findtext("Certificate"), (None, None))
            if cert[1] is None:
                return status("AdminSettings", 500, "The certificate does not exist or has no private key.")
            self.server.context = tls_context(*cert)
            WEBADMIN.update({child.tag: child.text for child in web})
            return status("AdminSettings", 200, "Configuration applied successfully.")
        return status(entity.tag, 500, "Operation not supported.")

    def reply(self, code, xml):
        data = xml.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=sophos-firewall", "-keyout", f"{STATE}/own.key", "-out", f"{STATE}/own.pem"],
                   check=True, capture_output=True)
    CERTS["ApplianceCertificate"] = (open(f"{STATE}/own.pem").read(), open(f"{STATE}/own.key").read())
    WEBADMIN.update(Certificate="ApplianceCertificate", HTTPSport=port, UserPortalHTTPSPort=443, VPNPortalHTTPSPort=443)
    server = Firewall(("127.0.0.1", port), Handler)
    server.context = tls_context(*CERTS["ApplianceCertificate"])
    server.serve_forever()
