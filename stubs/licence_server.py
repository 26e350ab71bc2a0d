#!/usr/bin/env python3
# Stand-in for the activation server, which this project does not rebuild. It binds 127.0.0.1
# only, on the port given as its argument, takes the JSON POST that License.Call sends (code,
# deviceId, mode) and always refuses it: status 200 with {"ok": false, "message": ...}, the
# message made from the request. It never answers ok.
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            req = None
        if not isinstance(req, dict):
            req = {}
        missing = [k for k in ("code", "deviceId") if not req.get(k)]
        if missing:
            message = "Yêu cầu thiếu " + ", ".join(missing) + "."
        else:
            message = "Mã %s không hợp lệ (máy chủ thử không kích hoạt mã nào)." % req["code"]
        body = json.dumps({"ok": False, "message": message}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
