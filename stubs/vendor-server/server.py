#!/usr/bin/env python3
# Stand-in for the Zennerix vendor "online" server (appsettings Zennerix:FreeRenewal:Url), for local runs only.
# It holds no vendor key: every free-renewal or operator request is refused (403), and it deploys
# nothing (update feed and learning pack answer 204 "nothing deployed", the update package 404).
# Start: python3 stubs/vendor-server/server.py [port]   (listens on 127.0.0.1, default port 8480)
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "갱신 요청을 받지 않습니다 (로컬 시험 서버)".encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        # /api/v1/free/renew, /api/v1/license/request, /api/v1/license/answer and anything else
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(403)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    def do_GET(self):
        # /api/v1/update/feed and /api/v1/dist/pack: nothing deployed
        nothing = self.path in ("/api/v1/update/feed", "/api/v1/dist/pack")
        self.send_response(204 if nothing else 404)
        self.send_header("Content-Length", "0")
        self.end_headers()


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8480
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"vendor stand-in on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
