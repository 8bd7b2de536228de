# Stand-in for the telemetry collector that Telemetry (EPTelemetryAPI) POSTs its XML reports to.
"""Usage: telemetry-collector.py [port] [received-file]

Listens on localhost only (default port 8733). Each POST, on any path, is appended to the
received file (default telemetry-received.jsonl) as one JSON line {"path": ..., "body": ...},
and is answered with the reply that EPTelemetryAPI.HandleResponse reads as success: a
DataContract <response> with <status>SUCCESS</status>.
"""
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8733
RECEIVED = sys.argv[2] if len(sys.argv) > 2 else "telemetry-received.jsonl"
REPLY = b"<response><status>SUCCESS</status></response>"
lock = threading.Lock()


class Collector(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        with lock, open(RECEIVED, "a", encoding="utf-8") as f:
            f.write(json.dumps({"path": self.path, "body": body}) + "\n")
        self.send_response(200)
        self.send_header("Content-Type", "application/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(REPLY)))
        self.end_headers()
        self.wfile.write(REPLY)

    def log_message(self, fmt, *args):
        sys.stderr.write("telemetry-collector: " + fmt % args + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Collector).serve_forever()
