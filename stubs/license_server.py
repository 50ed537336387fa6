#!/usr/bin/env python3
"""Stand-in for MiriLia's licence server (the vendor's, which cannot be had here).

Listens on 127.0.0.1 at the port given on the command line and answers every request with
403 Forbidden: the refusal that LicenseService.ActivateOnline and StartTrial read. It always
refuses. Point MiriLia at it with MIRILIA_LICENSE_SERVER=http://127.0.0.1:<port>.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(403)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_GET = do_POST = do_PUT = do_DELETE = refuse


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
