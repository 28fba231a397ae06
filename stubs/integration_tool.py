#!/usr/bin/env python3
"""Stand-in for a local integration tool; not a real one.

Announces {"type","port","sites"} by UDP to IntegrateService's port 31337 every few seconds and
answers each TCP request {"integrations":[...],"request":[...]} with [[...]]: one record for each
request item and integration it was sent.
"""
import argparse
import json
import socket
import socketserver
import threading
import time


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--type", default="pms")
    parser.add_argument("--port", type=int, default=9100)
    parser.add_argument("--sites", nargs="+", default=["default"])
    parser.add_argument("--service-host", default="127.0.0.1")
    parser.add_argument("--interval", type=float, default=3)
    args = parser.parse_args()

    def announce():
        message = json.dumps({"type": args.type, "port": args.port, "sites": args.sites}).encode()
        with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as udp:
            while True:
                udp.sendto(message, (args.service_host, 31337))
                time.sleep(args.interval)

    class Handler(socketserver.BaseRequestHandler):
        def handle(self):
            data = self.request.recv(65536)
            self.request.settimeout(0.05)
            try:
                while chunk := self.request.recv(65536):
                    data += chunk
            except socket.timeout:
                pass
            print(data.decode(), flush=True)
            request = json.loads(data)
            records = [{"tool": args.type, "integration_id": integration.get("id"),
                        "site": integration.get("name"), "request_type": item.get("type"),
                        "answered_at": time.strftime("%Y-%m-%dT%H:%M:%S")}
                       for integration in request["integrations"] for item in request["request"]]
            self.request.sendall(json.dumps([records]).encode())

    threading.Thread(target=announce, daemon=True).start()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
