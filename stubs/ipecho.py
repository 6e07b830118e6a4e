#!/usr/bin/env python3
# Stand-in for the public-IP lookup service (api.ipify.org) that the nenevpn client asks for its
# current IP: an HTTP server on 127.0.0.1, on the port given as its argument, that answers each GET
# with the address the request came from, as plain text.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
