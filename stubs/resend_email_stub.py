#!/usr/bin/env python3
# Stand-in for the Resend e-mail API (POST /emails) used by the directory's e-mail sign-in
# (IntentResendEmailSender). Tests start it on 127.0.0.1 and point IntentEmail__Endpoint at it.
# It accepts a Bearer key starting with "re_", prints each accepted message as one JSON line on
# stdout and answers {"id": "<uuid>"} like the provider. Usage: resend_email_stub.py [port]
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        ok = self.path == "/emails" and self.headers.get("Authorization", "").startswith("Bearer re_")
        reply = json.dumps({"id": str(uuid.uuid4())} if ok else {"message": "unauthorized"}).encode()
        if ok:
            print(json.dumps(json.loads(body)), flush=True)
        self.send_response(200 if ok else 401)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, *args):
        pass

server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
