#!/usr/bin/env python3
# Stand-in for the update CDN (update signal files + download payloads), on 127.0.0.1 only.
# Usage: serve.py VERSION APP_DIR [PORT]. Zips APP_DIR as the archive's one top folder, answers
# GET */*.update_signal.txt with "VERSION\nURL\nSHA256" and GET /Autocam.zip with the archive,
# and prints its base URL (http://127.0.0.1:PORT) on stdout once listening.
import hashlib, http.server, io, os, sys, zipfile

version, app_dir = sys.argv[1], sys.argv[2]
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
    top = os.path.basename(os.path.normpath(app_dir))
    for root, _, files in os.walk(app_dir):
        for f in files:
            path = os.path.join(root, f)
            info = zipfile.ZipInfo.from_file(path, os.path.join(top, os.path.relpath(path, app_dir)))
            with open(path, "rb") as src:
                z.writestr(info, src.read(), zipfile.ZIP_DEFLATED)
payload = buf.getvalue()
sha = hashlib.sha256(payload).hexdigest()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        base = "http://127.0.0.1:%d" % self.server.server_port
        body = {"/Autocam.zip": payload}.get(self.path)
        if self.path.endswith(".update_signal.txt"):
            body = ("%s\n%s/Autocam.zip\n%s\n" % (version, base, sha)).encode()
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")

    def log_message(self, fmt, *args):
        sys.stderr.write("[update-server] " + fmt % args + "\n")

server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 0), Handler)
print("http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
