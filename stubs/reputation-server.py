#!/usr/bin/env python3
# Stand-in for the cloud reputation service that 005's TC provider talks to: a token GET, then hash, URL and IP POSTs,
# answered from the reputation data file it is given. Listens on localhost only.
# Usage: python3 reputation-server.py [port] [data file]   (defaults: 8732, reputation-data.json beside this file)
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8732
DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'reputation-data.json')
tokens = set()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=b''):
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if not self.path.split('?')[0].endswith('/token') or not self.headers.get('Client-Key'):
            return self.reply(403)
        token = secrets.token_hex(16)
        tokens.add(token)
        self.reply(200, token.encode())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if self.headers.get('token') not in tokens:
            return self.reply(403)
        with open(DATA) as f:
            known = json.load(f)
        answers = []
        for request in json.loads(body)['request']:
            entry = known.get(request['resource'].lower())
            if entry is not None:
                answers.append(dict(entry, resource=request['resource'], status={'code': 'Success'}))
        self.reply(200, json.dumps({'response': answers}).encode() if answers else b'')

    def log_message(self, *args):
        pass


ThreadingHTTPServer(('localhost', PORT), Handler).serve_forever()
