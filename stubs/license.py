# Stand-in for spurger's licence server, for tests and tries only: on 127.0.0.1:14331 it refuses every user (HTTP 403).
import http.server


class Refuse(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_error(403, "No licence for this user")


http.server.HTTPServer(("127.0.0.1", 14331), Refuse).serve_forever()
