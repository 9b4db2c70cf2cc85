#!/usr/bin/env python3
# STAND-IN for SOLMEVIO's Ratchet service (update checks), which can't be had here. It listens on
# 127.0.0.1, answers every update check with the version it is started with, and takes "add to
# Ratchet" requests, printing each one. Point GpoLedger at it with GPOLEDGER_RATCHET_URL:
#   python3 stubs/ratchet/ratchet.py 9.9.0 8765
#   GPOLEDGER_RATCHET_URL=http://127.0.0.1:8765 mono ../GpoLedger.UI/bin/Debug/net48/GpoLedger.exe
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

LATEST = sys.argv[1] if len(sys.argv) > 1 else "1.0.0"
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


class Ratchet(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        parts = urlparse(self.path).path.strip("/").split("/")
        if len(parts) != 2 or parts[0] != "check":
            return self.answer(404, {"error": "unknown path"})
        self.answer(200, {"version": LATEST, "url": "https://www.vendor.example/products_services",
                          "releaseNotes": f"https://www.vendor.example/{parts[1].lower()}/releases/{LATEST}"})

    def do_POST(self):
        if urlparse(self.path).path != "/add":
            return self.answer(404, {"error": "unknown path"})
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if not request.get("product"):
            return self.answer(400, {"error": "no product"})
        print(f"added {request['product']} {request.get('version', '')}", flush=True)
        self.answer(200, {"added": request["product"]})


HTTPServer(("127.0.0.1", PORT), Ratchet).serve_forever()
