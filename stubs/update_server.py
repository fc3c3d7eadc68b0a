#!/usr/bin/env python3
"""Stand-in for the online version server that VersionChecker asks
(http://www.updates.example/version.xml), which can't be reached here.

It listens on 127.0.0.1 and answers a GET of any path ending in version.xml, also when asked as an
HTTP proxy with the full URL on the request line, with <version><component version="X"/></version>,
X given on the command line. Each request's query (id, current) is logged to standard output.

    python3 stubs/update_server.py PORT VERSION
    http_proxy=http://127.0.0.1:PORT mono Restreamer.exe
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class VersionHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        print("version check id=%s current=%s" % (query.get("id", [""])[0], query.get("current", [""])[0]), flush=True)
        if not url.path.endswith("version.xml"):
            self.send_error(404)
            return
        body = ('<version><component version="%s"/></version>' % self.server.version).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), VersionHandler)
    server.version = sys.argv[2]
    server.serve_forever()
