#!/usr/bin/env python3
"""Stand-in for PrismLoupe's update server, which can't be had here.

Serves the latest published version as JSON ({"version": "1.2.3"}) on 127.0.0.1 for any GET.
The version is read on each request from the file given by --version-file, or else taken from
--version. Usage: python3 stubs/update_server.py --port 8765 --version 1.2.3
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    source = parser.add_mutually_exclusive_group(required=True)
    source.add_argument("--version", help="version to publish")
    source.add_argument("--version-file", help="file whose first line is the version to publish")
    args = parser.parse_args()

    def latest():
        if args.version_file:
            with open(args.version_file, encoding="utf-8") as file:
                return file.readline().strip()
        return args.version

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            body = json.dumps({"version": latest()}).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"update server stand-in on http://127.0.0.1:{args.port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
