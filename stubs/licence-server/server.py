#!/usr/bin/env python3
# Stands in for the licence server (LicenseGateClient: POST api/v1/activate, api/v1/heartbeat,
# api/v1/deactivate). It never grants: every POST is answered 403 with error "revoked", so the
# server stays on the free tier. Point the server at it with Licensing:ServerUrl, e.g.
#   python3 stubs/licence-server/server.py 5099 &
#   Licensing__ServerUrl=http://127.0.0.1:5099 ...
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({
    "error": "revoked",
    "message": "This licence is not valid (local licence-server stand-in; it refuses every request).",
}).encode()


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5099
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
