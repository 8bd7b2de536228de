# Stand-in for the update download server that 012 EPNetUpdater's WalManagerDC talks to.
"""Usage: update-server.py [port] [folder]

Listens on localhost only (default port 8734). The folder (default update-files beside this file)
holds <Product>/<Version>/<file>: UpdateDefinition_N.cab files and the archives they name.
A POST on any path is the getMetaData SOAP request: it is answered with one MetaData element
(FileName, SHA1, DownloadURL) for each file held for the Product and Version it asks for, or with
an empty Body when there are none. A GET of /files/<Product>/<Version>/<file> sends that file.
"""
import hashlib
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8734
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-files")
ENVELOPE = ('<?xml version="1.0" encoding="UTF-8"?><soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/">'
            '<soapenv:Body>{}</soapenv:Body></soapenv:Envelope>')


def field(request, name):
    match = re.search(r"<(?:\w+:)?{0}>([^<]*)</(?:\w+:)?{0}>".format(name), request)
    return match.group(1) if match else ""


class DownloadServer(BaseHTTPRequestHandler):
    def do_POST(self):
        request = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        product, version = field(request, "Product"), field(request, "Version")
        folder = os.path.join(FOLDER, product, version)
        names = sorted(os.listdir(folder)) if product and version and os.path.isdir(folder) else []
        items = ""
        for name in names:
            with open(os.path.join(folder, name), "rb") as f:
                sha1 = hashlib.sha1(f.read()).hexdigest()
            url = "http://localhost:{}/files/{}/{}/{}".format(PORT, product, version, name)
            items += ("<ns1:MetaData><ns1:Product>{}</ns1:Product><ns1:Version>{}</ns1:Version><ns1:FileName>{}</ns1:FileName>"
                      "<ns1:SHA1>{}</ns1:SHA1><ns1:DownloadURL>{}</ns1:DownloadURL></ns1:MetaData>").format(
                          escape(product), escape(version), escape(name), sha1, escape(url))
        body = '<ns1:getMetaData xmlns:ns1="urn:downloadcenter">{}</ns1:getMetaData>'.format(items) if items else ""
        self.reply(200, ENVELOPE.format(body).encode("utf-8"), "text/xml; charset=utf-8")

    def do_GET(self):
        parts = self.path.split("/")
        path = os.path.join(FOLDER, *parts[2:]) if len(parts) == 5 and parts[1] == "files" and ".." not in parts else None
        if path is None or not os.path.isfile(path):
            self.reply(404, b"", "text/plain")
            return
        with open(path, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")

    def reply(self, code, data, content_type):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("update-server: " + fmt % args + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), DownloadServer).serve_forever()
