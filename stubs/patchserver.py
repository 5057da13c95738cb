#!/usr/bin/env python3
# Stand-in for the game's patch server, for tries and tests: python3 stubs/patchserver.py ROOT PORT
# Listens on 127.0.0.1. manifest.json is computed from ROOT/files at each request (version from
# ROOT/version.txt, gz where gzip makes a file smaller); files/<path>.gz is packed on request;
# Range: bytes=N- is answered with 206; anything else (announcement.json) is served from ROOT as it lies.
import gzip, hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

ROOT = os.path.abspath(sys.argv[1])
FILES = os.path.join(ROOT, "files")


def pack(data):
    return gzip.compress(data, mtime=0)


def manifest():
    files = []
    for top, _, names in os.walk(FILES):
        for name in sorted(names):
            full = os.path.join(top, name)
            with open(full, "rb") as f:
                data = f.read()
            files.append({"path": os.path.relpath(full, FILES).replace(os.sep, "/"), "size": len(data),
                          "md5": hashlib.md5(data).hexdigest(), "gz": len(pack(data)) < len(data)})
    with open(os.path.join(ROOT, "version.txt")) as f:
        version = f.read().strip()
    return json.dumps({"version": version, "files": files}).encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(urlsplit(self.path).path).lstrip("/")
        full = os.path.join(ROOT, path)
        if path == "manifest.json":
            data = manifest()
        elif os.path.isfile(full):
            with open(full, "rb") as f:
                data = f.read()
        elif path.startswith("files/") and path.endswith(".gz") and os.path.isfile(full[:-3]):
            with open(full[:-3], "rb") as f:
                data = pack(f.read())
        else:
            return self.send_error(404)
        start = 0
        rng = self.headers.get("Range", "")
        if rng.startswith("bytes=") and rng.endswith("-"):
            start = int(rng[6:-1])
            if start >= len(data):
                return self.send_error(416)
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        self.wfile.write(data[start:])


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
