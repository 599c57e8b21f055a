#!/usr/bin/env python3
"""Stand-in for DeskGrid's update server (AppInfo.LatestJson), to try updates on this machine.

Publishes one real build on 127.0.0.1: /latest.json with the build's version (read from the exe),
its address and its SHA-256 (computed from the file), and /DeskGrid.exe itself.
Point DeskGrid at it with the line  UpdateAddress=http://127.0.0.1:PORT/latest.json  in settings.txt.

Usage: python3 stubs/updateserver.py EXE [PORT] [--bad-sha]
  --bad-sha publishes a fingerprint that does not match the file, to try the refusal.
"""
import hashlib, http.server, json, re, subprocess, sys

args = [a for a in sys.argv[1:] if not a.startswith("--")]
exe, port = args[0], int(args[1]) if len(args) > 1 else 8765
data = open(exe, "rb").read()
version = re.search(r"Version:\s*(\d+\.\d+\.\d+)", subprocess.run(["monodis", "--assembly", exe], capture_output=True, text=True).stdout).group(1)
sha = hashlib.sha256(data + (b"!" if "--bad-sha" in sys.argv else b"")).hexdigest().upper()
latest = json.dumps({"version": version, "exe": "http://127.0.0.1:%d/DeskGrid.exe" % port, "sha256": sha,
                     "notes": "DeskGrid %s, published by the local update server." % version}).encode()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = {"/latest.json": latest, "/DeskGrid.exe": data}.get(self.path.split("?")[0])
        if body is None:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass

http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
