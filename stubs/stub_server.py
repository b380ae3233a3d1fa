#!/usr/bin/env python3
"""Stand-in, on 127.0.0.1, for two servers that can't be had here (standard library only):
- Aliyun OSS object storage: GET /<bucket>/<key> answers the bytes of DATA/oss/<bucket>/<key>; 404 when missing.
- The workstation's web API:
  GET /api/imgdata?key=<key> answers the files of DATA/imgdata/<key>/ joined in file-name order; 404 for an unknown key.
  POST /api/plotcontent keeps a JSON body in DATA/plotcontent/ and answers {"errCode": 0, "errMsg": ""};
  a body that is not JSON gets {"errCode": 1, "errMsg": <why>}.
Usage: stub_server.py [port] [data folder]   (defaults: 18080 /tmp/labelws-stubs)"""
import json, os, sys, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs, unquote

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 18080
DATA = sys.argv[2] if len(sys.argv) > 2 else "/tmp/labelws-stubs"


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/api/imgdata":
            folder = os.path.join(DATA, "imgdata", parse_qs(url.query).get("key", [""])[0])
            if not os.path.isdir(folder):
                return self.answer(404, b"unknown key")
            files = [os.path.join(folder, name) for name in sorted(os.listdir(folder))]
            return self.answer(200, b"".join(open(f, "rb").read() for f in files))
        path = os.path.join(DATA, "oss", unquote(url.path).lstrip("/"))
        if not os.path.isfile(path):
            return self.answer(404, b"NoSuchKey")
        self.answer(200, open(path, "rb").read())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if urlsplit(self.path).path != "/api/plotcontent":
            return self.answer(404, b"")
        try:
            json.loads(body)
        except ValueError as e:
            return self.answer(200, json.dumps({"errCode": 1, "errMsg": "not JSON: %s" % e}).encode())
        folder = os.path.join(DATA, "plotcontent")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, "%d.json" % time.time_ns()), "wb") as f:
            f.write(body)
        self.answer(200, b'{"errCode": 0, "errMsg": ""}')


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
