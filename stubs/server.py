#!/usr/bin/env python3
"""Stand-in for the cloud print server: the six agent endpoints that ApiService calls, plus the
job files' downloads. Usage: python3 stubs/server.py QUEUE.json [PORT]  (PORT 0 picks a free one)

QUEUE.json, re-read on each request, holds {"token": ..., "jobs": [...], "orders": [...]}; a
job's files name a "file" relative to QUEUE.json, served under /files/. The first stdout line
gives the address; then each request handled is one JSON line: method, path, status, the body
received and the JSON reply.
"""
import json, os, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

queue_path = os.path.abspath(sys.argv[1])
queue_dir = os.path.dirname(queue_path)
claimed, leases, decided = set(), {}, set()


def load_queue():
    with open(queue_path) as f:
        return json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_request()

    def do_POST(self):
        self.handle_request()

    def handle_request(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or "null")
        if self.path.startswith("/files/"):
            status, reply = self.serve_file(), None
        else:
            status, reply = self.route(body, load_queue())
            self.reply(status, b"" if reply is None else json.dumps(reply).encode())
        print(json.dumps({"method": self.command, "path": self.path, "status": status, "body": body, "reply": reply}), flush=True)

    def route(self, body, queue):
        if self.headers.get("Authorization") != "Bearer " + queue["token"]:
            return 401, {"error": "Invalid agent token"}
        parts = self.path.strip("/").split("/")[2:]
        if parts in (["heartbeat"], ["printers"]):
            return 200, {"ok": True}
        if parts == ["jobs", "claim"]:
            return 200, self.claim(queue)
        if len(parts) == 3 and parts[0] == "jobs" and parts[2] == "status":
            if body.get("leaseToken") != leases.get(parts[1]):
                return 409, {"error": "Lease token does not match"}
            return 200, {"ok": True}
        if parts == ["orders", "pending"]:
            pending = [o for o in queue.get("orders", []) if o["id"] not in decided]
            return 200, {"order": pending[0] if pending else None}
        if len(parts) == 3 and parts[0] == "orders" and parts[2] == "status":
            decided.add(parts[1])
            return 200, {"ok": True}
        return 404, {"error": "Not found"}

    def claim(self, queue):
        for job in queue.get("jobs", []):
            if job["jobId"] in claimed:
                continue
            claimed.add(job["jobId"])
            job["leaseToken"] = leases[job["jobId"]] = uuid.uuid4().hex
            base = "http://%s/files/" % self.headers["Host"]
            for item in [job] + job.get("files", []):
                if "file" in item:
                    item["downloadUrl"] = base + item["file"]
            job["totalFiles"] = len(job.get("files", [])) or 1
            return job
        return None

    def serve_file(self):
        path = os.path.join(queue_dir, self.path[len("/files/"):])
        if not os.path.isfile(path):
            self.reply(404, b"")
            return 404
        with open(path, "rb") as f:
            self.reply(200, f.read())
        return 200

    def reply(self, status, data):
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 3000), Handler)
print(json.dumps({"listening": "http://localhost:%d" % server.server_address[1]}), flush=True)
server.serve_forever()
