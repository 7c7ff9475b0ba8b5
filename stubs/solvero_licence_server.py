#!/usr/bin/env python3
# A stand-in for the SOLVERO licence server, which cannot be had here. It ALWAYS REFUSES:
# every request (the gate's check call with account_code/product_id/installed_version/
# machine_code/app_version, the Etsy order call with order_number/product_id/machine_code/
# activate, any other path, GET or POST) gets HTTP 200 and {"ok": false, "message": ...},
# the two fields SolveroLicenseGate reads first. Nothing changes that.
# Usage: python3 stubs/solvero_licence_server.py [HOST] [PORT]   (default 127.0.0.1 8765)
# then point the gate at it: <ApiUrl>http://127.0.0.1:8765/check.php</ApiUrl> and
# <EtsyOrderApiUrl>http://127.0.0.1:8765/etsy_order.php</EtsyOrderApiUrl> in solvero-online.xml.
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({"ok": False, "message": "Refused: this is a stand-in for the SOLVERO licence server; it activates nothing."}).encode()

class Refuse(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.do_GET()

if __name__ == "__main__":
    host = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
    ThreadingHTTPServer((host, port), Refuse).serve_forever()
