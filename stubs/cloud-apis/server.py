#!/usr/bin/env python3
# Stands in for the cloud APIs with fixed host names that the server calls: Cloudflare
# (api.cloudflare.com), AWS Route 53 (route53.amazonaws.com), Azure DNS and Microsoft Entra
# (login.microsoftonline.com, management.azure.com), Gmail (oauth2.googleapis.com,
# gmail.googleapis.com) and Microsoft Graph mail (graph.microsoft.com). It is an HTTPS CONNECT proxy
# on loopback that terminates TLS for those names with its own CA and answers the calls of
# CloudflareDnsProvider, Route53DnsProvider, AzureDnsProvider and the OAuth mail senders from its
# state: the accounts of its config file, the TXT records it is sent, the tokens it handed out and
# the mails it was given. With --challtestsrv it feeds each TXT change to pebble-challtestsrv's
# management API, so a resolver serves the records to an ACME CA (pebble -dnsserver).
#
#   python3 stubs/cloud-apis/server.py --dir DIR                 # makes DIR/ca.pem and DIR/bundle.pem
#   python3 stubs/cloud-apis/server.py --dir DIR --port 8089 --config accounts.json [--challtestsrv http://127.0.0.1:8055]
#   HTTPS_PROXY=http://127.0.0.1:8089 NO_PROXY=localhost,127.0.0.1 SSL_CERT_FILE=DIR/bundle.pem bash scripts/start-server.sh
#
# accounts.json: {"zones": {"corp.test": "Z1CORP"}, "cloudflareToken": "...",
#   "aws": {"accessKeyId": "...", "secretAccessKey": "..."},
#   "entra": {"tenant": "...", "clientId": "...", "clientSecret": "..."},   (Azure DNS and Graph mail)
#   "azure": {"subscription": "...", "resourceGroup": "..."},
#   "google": {"clientId": "...", "clientSecret": "...", "refreshToken": "..."}}
# Zones map a zone name to its id (Cloudflare zone id, Route 53 hosted zone id). Plain GET /records
# and GET /mail on the proxy port read back the TXT records and the mails.
import argparse, base64, email, email.policy, hashlib, hmac, http.client, json, os, secrets, ssl
import subprocess, sys, threading, time, urllib.parse, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOSTS = ["api.cloudflare.com", "route53.amazonaws.com", "login.microsoftonline.com", "management.azure.com",
         "oauth2.googleapis.com", "gmail.googleapis.com", "graph.microsoft.com"]
R53 = "https://route53.amazonaws.com/doc/2013-04-01/"
lock = threading.Lock()
config, records, tokens, mails = {}, [], {}, []  # records: {id, name, value}; tokens: token -> audience
challtestsrv = None


def make_certs(d):
    """The CA (kept across starts), one leaf for every host name, and the system bundle plus the CA."""
    os.makedirs(d, exist_ok=True)
    p = lambda n: os.path.join(d, n)
    if os.path.exists(p("bundle.pem")):
        return
    with open(p("openssl.cnf"), "w") as f:
        f.write("[req]\ndistinguished_name=dn\n[dn]\n[ca]\nbasicConstraints=critical,CA:TRUE\n"
                "keyUsage=critical,keyCertSign,cRLSign\nsubjectKeyIdentifier=hash\n"
                "[leaf]\nbasicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature\n"
                "extendedKeyUsage=serverAuth\nsubjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\n")
    new = ["openssl", "req", "-x509", "-config", p("openssl.cnf"), "-newkey", "ec", "-pkeyopt",
           "ec_paramgen_curve:P-256", "-nodes", "-days", "825"]
    run = lambda *a: subprocess.run([*new, *a], check=True, capture_output=True)
    run("-extensions", "ca", "-subj", "/CN=cloud-apis stand-in CA", "-keyout", p("ca.key"), "-out", p("ca.pem"))
    run("-extensions", "leaf", "-subj", "/CN=cloud-apis stand-in", "-CA", p("ca.pem"), "-CAkey", p("ca.key"),
        "-keyout", p("leaf.key"), "-out", p("leaf.pem"))
    system = ssl.get_default_verify_paths().openssl_cafile
    with open(system) as s, open(p("ca.pem")) as c, open(p("bundle.pem"), "w") as b:
        b.write(s.read().rstrip("\n") + "\n" + c.read())


# ── TXT records, shared by the three DNS APIs ────────────────────────────────
def fqdn(name):
    return name.rstrip(".").lower()


def values(name):
    return [r["value"] for r in records if r["name"] == fqdn(name)]


def sync(name):
    """Hands the record set of a name to pebble-challtestsrv (clear, then set each value)."""
    if not challtestsrv:
        return
    for path, body in [("/clear-txt", {"host": fqdn(name) + "."})] + \
                      [("/set-txt", {"host": fqdn(name) + ".", "value": v}) for v in values(name)]:
        c = http.client.HTTPConnection(challtestsrv.hostname, challtestsrv.port, timeout=10)
        c.request("POST", path, json.dumps(body))
        c.getresponse().read()
        c.close()


def add(name, value):
    r = {"id": secrets.token_hex(16), "name": fqdn(name), "value": value}
    records.append(r)
    sync(name)
    return r


def replace(name, vals):
    records[:] = [r for r in records if r["name"] != fqdn(name)]
    for v in vals:
        records.append({"id": secrets.token_hex(16), "name": fqdn(name), "value": v})
    sync(name)


def zone_of(zone_id):
    return next((n for n, i in config.get("zones", {}).items() if i == zone_id), None)


def in_zone(name, zone):
    return fqdn(name) == zone or fqdn(name).endswith("." + zone)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = None

    def log_message(self, fmt, *args):
        sys.stderr.write("cloud-apis: %s %s\n" % (self.tunnel or "-", fmt % args))

    # ── proxy ────────────────────────────────────────────────────────────────
    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        if host not in HOSTS or port != "443":
            return self.reply(403, b"not a host this stand-in answers", "text/plain")
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.tunnel, self.close_connection = host, False

    def do_GET(self): self.dispatch("GET")
    def do_POST(self): self.dispatch("POST")
    def do_PUT(self): self.dispatch("PUT")
    def do_DELETE(self): self.dispatch("DELETE")

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                data += self.rfile.read(size)
                self.rfile.readline()
            while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                pass
            return data
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def reply(self, status, data=b"", ctype="application/json"):
        if not isinstance(data, bytes):
            data = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def dispatch(self, method):
        url = urllib.parse.urlsplit(self.path)
        self.query = dict(urllib.parse.parse_qsl(url.query))
        self.data = self.body()
        route = {None: self.readback, "api.cloudflare.com": self.cloudflare, "route53.amazonaws.com": self.route53,
                 "login.microsoftonline.com": self.entra_token, "management.azure.com": self.azure,
                 "oauth2.googleapis.com": self.google_token, "gmail.googleapis.com": self.gmail,
                 "graph.microsoft.com": self.graph}[self.tunnel]
        with lock:
            route(method, url.path.rstrip("/").split("/")[1:])

    def readback(self, method, parts):
        if parts == ["records"]:
            return self.reply(200, records)
        if parts == ["mail"]:
            return self.reply(200, mails)
        self.reply(404)

    def bearer(self, audience):
        return tokens.get(self.headers.get("Authorization", "")[7:]) == audience

    # ── Cloudflare v4 ────────────────────────────────────────────────────────
    def cloudflare(self, method, p):
        ok = lambda result: self.reply(200, {"success": True, "errors": [], "messages": [], "result": result})
        fail = lambda status, code, msg: self.reply(status, {"success": False, "errors": [{"code": code, "message": msg}], "result": None})
        p = p[2:]  # client/v4
        if self.headers.get("Authorization") != "Bearer " + config.get("cloudflareToken", ""):
            return fail(401, 1000, "Invalid API Token")
        if p[-2:] == ["tokens", "verify"]:
            return ok({"id": hashlib.sha256(config["cloudflareToken"].encode()).hexdigest()[:32], "status": "active"})
        if p == ["zones"]:
            return ok([{"id": i, "name": n, "status": "active"} for n, i in config.get("zones", {}).items()
                       if n == self.query.get("name")])
        zone = zone_of(p[1]) if len(p) > 1 and p[0] == "zones" else None
        if zone is None:
            return fail(404, 7003, "Could not route to /%s, perhaps your object identifier is invalid?" % "/".join(p))
        if len(p) == 2:
            return ok({"id": p[1], "name": zone, "status": "active"})
        shape = lambda r: {"id": r["id"], "type": "TXT", "name": r["name"], "content": r["value"], "ttl": 60}
        if p[2:] == ["dns_records"] and method == "GET":
            return ok([shape(r) for r in records if in_zone(r["name"], zone) and r["name"] == fqdn(self.query.get("name", r["name"]))])
        if p[2:] == ["dns_records"] and method == "POST":
            rec = json.loads(self.data)
            if rec.get("type") != "TXT" or not in_zone(rec["name"], zone):
                return fail(400, 9005, "Content for TXT record in zone %s is invalid" % zone)
            return ok(shape(add(rec["name"], rec["content"])))
        if len(p) == 4 and p[2] == "dns_records" and method == "DELETE":
            rec = next((r for r in records if r["id"] == p[3] and in_zone(r["name"], zone)), None)
            if rec is None:
                return fail(404, 81044, "Record does not exist.")
            records.remove(rec)
            sync(rec["name"])
            return ok({"id": rec["id"]})
        fail(404, 7000, "No route for that URI")

    # ── Route 53 (SigV4) ─────────────────────────────────────────────────────
    def aws_error(self, status, code, msg):
        self.reply(status, ('<?xml version="1.0"?>\n<ErrorResponse xmlns="%s"><Error><Type>Sender</Type><Code>%s</Code>'
                            '<Message>%s</Message></Error><RequestId>%s</RequestId></ErrorResponse>'
                            % (R53, code, msg, secrets.token_hex(8))).encode(), "text/xml")

    def signature_ok(self):
        """Checks the AWS4-HMAC-SHA256 signature against the configured secret."""
        fields = dict(f.strip().split("=", 1) for f in self.headers.get("Authorization", "").partition(" ")[2].split(",") if "=" in f)
        key_id, date, region, service, _ = fields.get("Credential", "////").split("/")
        if key_id != config.get("aws", {}).get("accessKeyId"):
            return self.aws_error(403, "InvalidClientTokenId", "The security token included in the request is invalid.")
        path, _, query = self.path.partition("?")
        enc = lambda s: urllib.parse.quote(urllib.parse.unquote(s), safe="-_.~")
        pairs = sorted((enc(k), enc(v)) for k, _, v in (q.partition("=") for q in query.split("&") if q))
        signed = fields["SignedHeaders"].split(";")
        canonical = "\n".join([self.command, path or "/", "&".join(k + "=" + v for k, v in pairs),
                               "".join(h + ":" + self.headers[h].strip() + "\n" for h in signed),
                               ";".join(signed), hashlib.sha256(self.data).hexdigest()])
        scope = "/".join([date, region, service, "aws4_request"])
        to_sign = "\n".join(["AWS4-HMAC-SHA256", self.headers["x-amz-date"], scope, hashlib.sha256(canonical.encode()).hexdigest()])
        k = ("AWS4" + config["aws"]["secretAccessKey"]).encode()
        for part in (date, region, service, "aws4_request"):
            k = hmac.new(k, part.encode(), hashlib.sha256).digest()
        if not hmac.compare_digest(hmac.new(k, to_sign.encode(), hashlib.sha256).hexdigest(), fields.get("Signature", "")):
            return self.aws_error(403, "SignatureDoesNotMatch", "The request signature we calculated does not match "
                                  "the signature you provided. Check your AWS Secret Access Key and signing method.")
        return True

    def route53(self, method, p):
        if not self.signature_ok():
            return
        zones = sorted(config.get("zones", {}).items())
        xml = lambda root, inner: self.reply(200, ('<?xml version="1.0" encoding="UTF-8"?>\n<%s xmlns="%s">%s</%s>'
                                                    % (root, R53, inner, root)).encode(), "text/xml")
        hz = lambda n, i: ("<HostedZone><Id>/hostedzone/%s</Id><Name>%s.</Name><CallerReference>%s</CallerReference>"
                           "<ResourceRecordSetCount>%d</ResourceRecordSetCount></HostedZone>"
                           % (i, n, i, len({r["name"] for r in records if in_zone(r["name"], n)})))
        if p in (["2013-04-01", "hostedzone"], ["2013-04-01", "hostedzonesbyname"]):
            # ListHostedZones ignores dnsname; ListHostedZonesByName lists in name order (labels reversed) from dnsname on.
            by_name = p[1] == "hostedzonesbyname"
            if by_name:
                key = lambda n: n.lower().rstrip(".").split(".")[::-1]
                zones = [z for z in sorted(zones, key=lambda z: key(z[0])) if key(z[0]) >= key(self.query.get("dnsname", ""))]
            n = int(self.query.get("maxitems", 100))
            return xml("ListHostedZones%sResponse" % ("ByName" if by_name else ""), "<HostedZones>%s</HostedZones><IsTruncated>%s</IsTruncated>"
                       "<MaxItems>%d</MaxItems>" % ("".join(hz(*z) for z in zones[:n]), str(len(zones) > n).lower(), n))
        zone = zone_of(p[2]) if len(p) > 2 else None
        if zone is None:
            return self.aws_error(404, "NoSuchHostedZone", "No hosted zone found with ID: %s" % "/".join(p[2:3]))
        if len(p) == 3:  # GetHostedZone
            return xml("GetHostedZoneResponse", hz(zone, p[2]))
        rrset = lambda name, vals: ("<ResourceRecordSet><Name>%s.</Name><Type>TXT</Type><TTL>60</TTL><ResourceRecords>%s"
                                    "</ResourceRecords></ResourceRecordSet>"
                                    % (name, "".join('<ResourceRecord><Value>"%s"</Value></ResourceRecord>' % v for v in vals)))
        if method == "GET":  # ListResourceRecordSets, from the given name on
            names = sorted({r["name"] for r in records if in_zone(r["name"], zone) and r["name"] >= fqdn(self.query.get("name", ""))})
            n = int(self.query.get("maxitems", 100))
            return xml("ListResourceRecordSetsResponse", "<ResourceRecordSets>%s</ResourceRecordSets><IsTruncated>%s</IsTruncated>"
                       "<MaxItems>%d</MaxItems>" % ("".join(rrset(x, values(x)) for x in names[:n]), str(len(names) > n).lower(), n))
        changes = []  # ChangeResourceRecordSets: checked as a whole, then applied
        for c in ET.fromstring(self.data).iter("{%s}Change" % R53):
            action, name = c.findtext("{%s}Action" % R53), c.findtext(".//{%s}Name" % R53)
            vals = [v.text.strip('"') for v in c.iter("{%s}Value" % R53)]
            if not in_zone(name, zone):
                return self.aws_error(400, "InvalidChangeBatch", "RRSet with DNS name %s is not permitted in zone %s." % (name, zone))
            if action == "DELETE" and sorted(values(name)) != sorted(vals):
                return self.aws_error(400, "InvalidChangeBatch", "Tried to delete resource record set [name='%s.', type='TXT'] "
                                      "but it was not found" % fqdn(name))
            if action == "CREATE" and values(name):
                return self.aws_error(400, "InvalidChangeBatch", "Tried to create resource record set [name='%s.', type='TXT'] "
                                      "but it already exists" % fqdn(name))
            changes.append((name, [] if action == "DELETE" else vals))
        for name, vals in changes:
            replace(name, vals)
        xml("ChangeResourceRecordSetsResponse", "<ChangeInfo><Id>/change/C%s</Id><Status>INSYNC</Status><SubmittedAt>%s</SubmittedAt></ChangeInfo>"
            % (secrets.token_hex(6).upper(), time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())))

    # ── OAuth token endpoints ────────────────────────────────────────────────
    def grant(self, audience):
        token = secrets.token_urlsafe(32)
        tokens[token] = audience
        self.reply(200, {"token_type": "Bearer", "expires_in": 3599, "access_token": token})

    def entra_token(self, method, p):
        form, app = dict(urllib.parse.parse_qsl(self.data.decode())), config.get("entra", {})
        if p != [app.get("tenant"), "oauth2", "v2.0", "token"]:
            return self.reply(400, {"error": "invalid_request", "error_description": "AADSTS90002: Tenant '%s' not found." % p[0]})
        if form.get("grant_type") != "client_credentials" or form.get("client_id") != app.get("clientId") \
                or form.get("client_secret") != app.get("clientSecret"):
            return self.reply(401, {"error": "invalid_client", "error_description": "AADSTS7000215: Invalid client secret provided."})
        self.grant(form.get("scope", "").removesuffix("/.default"))

    def google_token(self, method, p):
        form, app = dict(urllib.parse.parse_qsl(self.data.decode())), config.get("google", {})
        if form.get("client_id") != app.get("clientId") or form.get("client_secret") != app.get("clientSecret"):
            return self.reply(401, {"error": "invalid_client", "error_description": "Unauthorized"})
        if form.get("grant_type") != "refresh_token" or form.get("refresh_token") != app.get("refreshToken"):
            return self.reply(400, {"error": "invalid_grant", "error_description": "Bad Request"})
        self.grant("gmail")

    # ── Azure Resource Manager: DNS zone and TXT record sets ─────────────────
    def azure(self, method, p):
        if not self.bearer("https://management.azure.com"):
            return self.reply(401, {"error": {"code": "InvalidAuthenticationToken", "message": "The access token is invalid."}})
        az = config.get("azure", {})
        zone = p[7].lower() if len(p) > 7 else None
        if p[:7] != ["subscriptions", az.get("subscription"), "resourceGroups", az.get("resourceGroup"), "providers",
                     "Microsoft.Network", "dnsZones"] or zone not in config.get("zones", {}):
            return self.reply(404, {"error": {"code": "ResourceNotFound", "message": "The Resource 'Microsoft.Network/dnsZones/%s' "
                                              "under resource group '%s' was not found." % (zone, az.get("resourceGroup"))}})
        base = "/" + "/".join(p[:8])
        if len(p) == 8:
            return self.reply(200, {"id": base, "name": zone, "type": "Microsoft.Network/dnszones", "location": "global",
                                    "properties": {"numberOfRecordSets": len({r["name"] for r in records if in_zone(r["name"], zone)})}})
        rel = urllib.parse.unquote(p[9]) if len(p) == 10 and p[8] == "TXT" else None
        name = "%s.%s" % (rel, zone)
        if rel is None or (method == "GET" and not values(name)):
            return self.reply(404, {"error": {"code": "NotFound", "message": "The resource record '%s' does not exist." % rel}})
        existed = bool(values(name))
        if method == "PUT":
            replace(name, ["".join(r["value"]) for r in json.loads(self.data)["properties"]["TXTRecords"]])
        elif method == "DELETE":
            replace(name, [])
            return self.reply(200 if existed else 204)
        self.reply(201 if method == "PUT" and not existed else 200,
                   {"id": "%s/TXT/%s" % (base, rel), "name": rel, "type": "Microsoft.Network/dnszones/TXT",
                    "properties": {"TTL": 60, "fqdn": name + ".", "TXTRecords": [{"value": [v]} for v in values(name)]}})

    # ── Gmail and Graph send ─────────────────────────────────────────────────
    def gmail(self, method, p):
        if not self.bearer("gmail"):
            return self.reply(401, {"error": {"code": 401, "message": "Request had invalid authentication credentials.", "status": "UNAUTHENTICATED"}})
        if p != ["gmail", "v1", "users", "me", "messages", "send"]:
            return self.reply(404, {"error": {"code": 404, "message": "Not Found"}})
        raw = json.loads(self.data)["raw"]
        msg = email.message_from_bytes(base64.urlsafe_b64decode(raw + "=" * (-len(raw) % 4)), policy=email.policy.default)
        mid = secrets.token_hex(8)
        mails.append({"provider": "google", "id": mid, "from": str(msg["From"]), "to": [a.addr_spec for a in msg["To"].addresses],
                      "subject": str(msg["Subject"])})
        self.reply(200, {"id": mid, "threadId": mid, "labelIds": ["SENT"]})

    def graph(self, method, p):
        if not self.bearer("https://graph.microsoft.com"):
            return self.reply(401, {"error": {"code": "InvalidAuthenticationToken", "message": "Access token validation failure."}})
        if len(p) != 4 or p[:2] != ["v1.0", "users"] or p[3] != "sendMail":
            return self.reply(404, {"error": {"code": "BadRequest", "message": "Resource not found for the segment."}})
        m = json.loads(self.data)["message"]
        mails.append({"provider": "microsoft", "id": secrets.token_hex(8), "from": urllib.parse.unquote(p[2]),
                      "to": [r["emailAddress"]["address"] for r in m["toRecipients"]], "subject": m["subject"]})
        self.reply(202)


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--dir", required=True)
    a.add_argument("--port", type=int)
    a.add_argument("--config")
    a.add_argument("--challtestsrv")
    args = a.parse_args()
    make_certs(args.dir)
    if args.port:
        with open(args.config) as f:
            config.update(json.load(f))
        challtestsrv = urllib.parse.urlsplit(args.challtestsrv) if args.challtestsrv else None
        server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
        server.handle_error = lambda request, address: sys.stderr.write("cloud-apis: %r\n" % (sys.exc_info()[1],))
        server.daemon_threads = True
        server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        server.tls.load_cert_chain(os.path.join(args.dir, "leaf.pem"), os.path.join(args.dir, "leaf.key"))
        print("cloud-apis: HTTPS_PROXY=http://127.0.0.1:%d SSL_CERT_FILE=%s" % (args.port, os.path.join(args.dir, "bundle.pem")), flush=True)
        server.serve_forever()
