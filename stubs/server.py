#!/usr/bin/env python3
"""Stand-in on 127.0.0.1 for the three web services the tool calls, for running it here.

  GET  .../data.enc   Google Drive: serves data.enc beside this file (the store list)
  GET  /ip            the public IP service: answers the caller's address as this server sees it
  POST any path       the Google Form: appends the fields it receives to FORM_FILE, prints them
                      and answers 200

Usage: python3 stubs/server.py PORT [FORM_FILE]   (FORM_FILE: form-received.txt beside this file)
"""
import http.server
import os
import sys
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
FORM_FILE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "form-received.txt")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path.endswith("data.enc"):
            with open(os.path.join(HERE, "data.enc"), "rb") as handle:
                self.answer(handle.read())
        elif path == "/ip":
            self.answer(self.client_address[0].encode())
        else:
            self.send_error(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        fields = urllib.parse.parse_qsl(body, keep_blank_values=True)
        text = "".join(f"{name}={value}\n" for name, value in fields) + "\n"
        with open(FORM_FILE, "a", encoding="utf-8") as handle:
            handle.write(text)
        print(text, flush=True)
        self.answer(b"OK")

    def answer(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
