#!/usr/bin/env python3
"""Stand-in for the product's update web server, on 127.0.0.1 only.

GET /<site>/<path> serves www/<path>, where <site> is liveupdate.example or liveupdate-cn.example
(the host's regional swap); any other path is served from www/ as it is. In the definition files
(*.dat under www/, not downloads) {{SERVER}} stands for this server's own address and
{{SERVER_TLS}} for host:port of its HTTPS side, which the cloud posts of the host use. Each POST
body is kept as a numbered file in the posts folder, with its path in a .path file beside it.

usage: server.py PORT POSTS_FOLDER [WWW_FOLDER [TLS_PORT CERT_PEM KEY_PEM]]
(WWW_FOLDER "" or missing: www beside this file)
"""
import http.server
import os
import ssl
import sys
import threading

WWW = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
SITES = ("liveupdate.example", "liveupdate-cn.example")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split("?")[0].lstrip("/").split("/")
        if parts and parts[0] in SITES:
            parts = parts[1:]
        www = self.server.www
        path = os.path.normpath(os.path.join(www, *parts))
        if not path.startswith(www) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        if path.endswith(".dat") and os.path.basename(os.path.dirname(path)) != "files":
            body = body.replace(b"{{SERVER}}", ("http://127.0.0.1:%d" % self.server.server_port).encode())
            body = body.replace(b"{{SERVER_TLS}}", ("127.0.0.1:%s" % self.server.tls_port).encode())
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        posts = self.server.posts
        n = len([x for x in os.listdir(posts) if x.endswith(".body")])
        with open(os.path.join(posts, "%04d.body" % n), "wb") as f:
            f.write(body)
        with open(os.path.join(posts, "%04d.path" % n), "w") as f:
            f.write(self.path)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, *args):
        pass


def serve(port, tls_port, www, posts, tls=None):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.posts, server.www, server.tls_port = posts, www, tls_port
    if tls:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*tls)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    return server


if __name__ == "__main__":
    args = sys.argv[1:]
    www = os.path.abspath(args[2]) if len(args) > 2 and args[2] else WWW
    tls_port = int(args[3]) if len(args) > 5 else 0
    os.makedirs(args[1], exist_ok=True)
    if tls_port:
        tls = serve(tls_port, tls_port, www, args[1], (args[4], args[5]))
        threading.Thread(target=tls.serve_forever, daemon=True).start()
    serve(int(args[0]), tls_port, www, args[1]).serve_forever()
