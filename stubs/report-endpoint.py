#!/usr/bin/env python3
# Stand-in for the back end's report endpoint (STYX_API_URL): listens on the loopback port given
# as its argument, prints the fields of each report that is posted to it and answers 200.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl


class Report(BaseHTTPRequestHandler):
    def do_POST(self):
        form = self.rfile.read(int(self.headers['Content-Length'])).decode()
        for name, value in parse_qsl(form, keep_blank_values=True):
            print(name + ': ' + value, flush=True)
        self.send_response(200)
        self.end_headers()


HTTPServer(('127.0.0.1', int(sys.argv[1])), Report).serve_forever()
