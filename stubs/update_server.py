#!/usr/bin/env python3
"""Stand-in for the checker's update server (this machine only, 127.0.0.1).

Serves from one folder:
  GET /latest.txt  -> the latest version's description, made from the folder's newest file:
                      version=<--version>, file=<name>, sha256=<its hash>, notes=<--notes>
  GET /<name>      -> that file's bytes
Usage: update_server.py --dir FOLDER --version X.Y.Z [--port 8765] [--notes TEXT]
Prints "listening http://127.0.0.1:PORT/latest.txt" once it serves.
"""
import argparse, hashlib, http.server, os, urllib.parse

ap = argparse.ArgumentParser()
ap.add_argument("--dir", required=True)
ap.add_argument("--version", required=True)
ap.add_argument("--port", type=int, default=8765)
ap.add_argument("--notes", default="")
opt = ap.parse_args()


def newest():
    files = [f for f in os.listdir(opt.dir) if os.path.isfile(os.path.join(opt.dir, f))]
    return max(files, key=lambda f: os.path.getmtime(os.path.join(opt.dir, f))) if files else None


class H(http.server.BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def send(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        name = urllib.parse.unquote(self.path.lstrip("/"))
        latest = newest()
        if name == "latest.txt" and latest:
            with open(os.path.join(opt.dir, latest), "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            text = "version=%s\nfile=%s\nsha256=%s\nnotes=%s\n" % (opt.version, urllib.parse.quote(latest), sha, opt.notes)
            return self.send(200, text.encode("utf-8"), "text/plain; charset=utf-8")
        path = os.path.join(opt.dir, os.path.basename(name))
        if name and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b"not found", "text/plain")


srv = http.server.ThreadingHTTPServer(("127.0.0.1", opt.port), H)
print("listening http://127.0.0.1:%d/latest.txt" % srv.server_address[1], flush=True)
srv.serve_forever()
