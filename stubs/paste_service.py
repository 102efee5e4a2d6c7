#!/usr/bin/env python3
"""Stand-in for the tray program's paste service, on 127.0.0.1.

Usage: paste_service.py PORT FOLDER
GET /api/index.php?action=read&id=ID answers {"text": <content of the file FOLDER/ID>}; an unknown id answers 404.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        ident = query.get("id", [""])[0]
        path = os.path.join(FOLDER, ident)
        if url.path != "/api/index.php" or query.get("action") != ["read"] or not ident \
                or os.path.basename(ident) != ident or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, encoding="utf-8") as f:
            body = json.dumps({"text": f.read()}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
