#!/usr/bin/env python3
# Stand-in for the app's local server, which is not part of this project: on 127.0.0.1:8765 it
# answers /api/health and a plain page with two new-window links. NFSE_APP_BUILD names another
# build, which is how an outdated server is started by hand.
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer

BUILD = os.environ.get("NFSE_APP_BUILD", "2026.06.07.1310")
PAGE = """<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Coleta NFS-e Nacional</title></head>
<body>
<h1>Coleta NFS-e Nacional</h1>
<p><a href="mailto:suporte@localhost" target="_blank">Suporte por e-mail</a></p>
<p><a href="https://www.nfse.gov.br/" target="_blank">Portal NFS-e Nacional</a></p>
</body></html>
"""


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/health":
            self.reply("application/json", json.dumps({"ok": True, "build": BUILD}))
        elif self.path == "/":
            self.reply("text/html; charset=utf-8", PAGE)
        else:
            self.send_error(404)

    def reply(self, content_type, text):
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        # The server outlives the launcher that pumps its stderr; a closed pipe must not end it.
        try:
            super().log_message(format, *args)
        except OSError:
            pass


HTTPServer(("127.0.0.1", 8765), Handler).serve_forever()
