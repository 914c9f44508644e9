#!/usr/bin/env python3
"""Stand-in for the licence server (not reachable from this machine). It always refuses.

Serves on 127.0.0.1 the POST paths that LicenseManager calls: /activate answers 403 with
{"reason": "key_not_found"}, /refresh 403, and /trial/status and /trial/consume 403 too, so
the trial runs on the program's own signed local counter. Point the program at it with
MODBUS_SCANNER_API_URL=http://127.0.0.1:<port>.

  licence_server.py [port]      (default 8765)
"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REASONS = {"/activate": "key_not_found", "/refresh": "key_revoked",
           "/trial/status": "trial_refused", "/trial/consume": "trial_refused"}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        found = self.path in REASONS
        body = json.dumps({"reason": REASONS.get(self.path, "not_found")}).encode()
        self.send_response(403 if found else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        sys.stderr.write("licence stand-in: " + (args[0] % args[1:]) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
