#!/usr/bin/env python3
# Stand-in for the OpenAI Responses API (POST /v1/responses) used by the directory's task
# assistant (OpenAiTaskInterpreter). Tests start it on 127.0.0.1 and point
# IntentAssistant__Endpoint at it. It accepts any Bearer key, prints each request body as one JSON
# line on stdout and answers one completed message whose structured reply asks one clarifying
# question about the user's input. Usage: openai_responses_stub.py [port]
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))))
        ok = self.path == "/v1/responses" and self.headers.get("Authorization", "").startswith("Bearer ")
        print(json.dumps(body), flush=True)
        user = json.loads(body["input"][1]["content"][0]["text"])["input"] if ok else ""
        reply = {"status": "clarify", "action": "discover", "summary": "Looking for: " + user[:200],
                 "parameters_json": "{}", "question": "Which output format do you need?"}
        answer = json.dumps({"id": "resp_stand_in", "object": "response", "status": "completed", "model": body.get("model"),
                             "output": [{"type": "message", "role": "assistant",
                                         "content": [{"type": "output_text", "text": json.dumps(reply)}]}]}).encode()
        self.send_response(200 if ok else 401)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def log_message(self, *args):
        pass

server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
