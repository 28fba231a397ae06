#!/usr/bin/env python3
"""Stand-in for the cloud server that commands IntegrateService; not the real server.

Serves HTTP on 127.0.0.1 and prints every POST body. An "alive" callHome is answered with the next
request file named on the command line, wrapped as a fresh request; every other POST, and an alive
call once the files are used up, gets an idle parentalNagging.
"""
import argparse
import json
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

IDLE = {"parentalNagging": {"request_type": "idle", "request_id": ""}}


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("requests", nargs="*", help="request files, one handed out per alive call")
    args = parser.parse_args()
    pending = list(args.requests)

    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"  # answers Mono's "Expect: 100-continue"

        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
            print(body, flush=True)
            reply = IDLE
            try:
                alive = json.loads(body).get("callHome", {}).get("request_type") == "alive"
            except ValueError:
                alive = False
            if alive and pending:
                with open(pending.pop(0)) as request_file:
                    request = json.load(request_file)
                request_id = "%08x%s" % (int(time.time()), uuid.uuid4().hex[:8])
                reply = {"parentalNagging": {"request_type": "yourMomWantsHelpWithTheVCR",
                                             "request_id": request_id},
                         "request": request}
            data = json.dumps(reply).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, *_):
            pass

    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
