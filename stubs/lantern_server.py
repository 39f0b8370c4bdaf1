#!/usr/bin/env python3
"""Stand-in for the Lantern server, for running the bootstrapper on this machine.

It answers the enrolment preflight from server/tokens.txt and serves the
agent's packages from server/updates/. Usage: python3 stubs/lantern_server.py [PORT]
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "server")
PREFLIGHT = "/api/v1/agent/enrollments/preflight.txt"


def load_tokens():
    """token -> (shop, status, uuids), from lines 'token|shop|status|uuid,uuid'."""
    tokens = {}
    with open(os.path.join(HERE, "tokens.txt"), encoding="utf-8") as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                token, shop, status, uuids = (part.strip() for part in line.split("|"))
                tokens[token] = (shop, status, {u.strip() for u in uuids.split(",") if u.strip()})
    return tokens


def preflight(authorization, uuid):
    """(status, body) by the protocol in EnrollmentPreflight.cs."""
    tokens = load_tokens()
    token = authorization[len("Bearer "):] if authorization.startswith("Bearer ") else ""
    if token not in tokens:
        return 401, "unknown token\n"
    shop, status, _ = tokens[token]
    if status != "active":
        return 200, f"refused\n{status}\nThis installer from {shop} is {status}. Please ask {shop} for a new one.\n{shop}\n"
    if uuid and any(uuid in uuids and other != shop for other, _, uuids in tokens.values()):
        return 200, (f"refused\ndevice_enrolled_elsewhere\nThis computer is already set up by another shop. "
                     f"Please contact that shop before {shop} can set it up.\n{shop}\n")
    return 200, f"ok\n\n\n{shop}\n"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == PREFLIGHT:
            uuid = parse_qs(url.query).get("uuid", [""])[0]
            status, body = preflight(self.headers.get("Authorization", ""), uuid)
            self.reply(status, body.encode("utf-8"), "text/plain; charset=utf-8")
            return
        name = url.path[len("/updates/"):]
        path = os.path.join(HERE, "updates", name)
        if url.path.startswith("/updates/") and name == os.path.basename(name) and os.path.isfile(path):
            with open(path, "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
            return
        self.reply(404, b"not found\n", "text/plain")

    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 3000
    print(f"Lantern server stand-in on http://127.0.0.1:{port}", flush=True)
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
