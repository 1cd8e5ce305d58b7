#!/usr/bin/env python3
"""Stand-in for the https hosts the program talks to: the update server (version file), the release
API, the revocation list and its mirror, and the licence server.

It is a local HTTP proxy. The program reaches it through the http_proxy variable: each CONNECT
host:443 is answered with TLS under a certificate for that host, signed by a CA made here in
STATE_DIR/ca.crt (trust it with `cert-sync --user STATE_DIR/ca.crt`). Requests are told apart by
path, so no host name is written here.

Files a tester edits in STATE_DIR:
  version.txt  the newest version, served as the version file and as the latest release's tag
  revoked.txt  the revocation list, served as it is
A missing file is answered with 404. The licence server refuses everything: an activation gets
HTTP 404, a validation gets "valid":false.

usage: hosts.py STATE_DIR PORT
"""
import http.server
import os
import socketserver
import ssl
import subprocess
import sys
import threading

STATE = os.path.abspath(sys.argv[1])
CERTS = os.path.join(STATE, "certs")
lock = threading.Lock()
contexts = {}


def openssl(*args):
    subprocess.run(["openssl"] + list(args), check=True, capture_output=True)


def make_ca():
    os.makedirs(CERTS, exist_ok=True)
    if not os.path.exists(os.path.join(STATE, "ca.crt")):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                "-subj", "/CN=Local stand-in CA",
                "-keyout", os.path.join(STATE, "ca.key"), "-out", os.path.join(STATE, "ca.crt"))


def context_for(host):
    """A TLS context with a certificate for host, made and signed on first use."""
    with lock:
        if host not in contexts:
            base = os.path.join(CERTS, host)
            if not os.path.exists(base + ".crt"):
                ext = base + ".ext"
                with open(ext, "w") as f:
                    f.write("subjectAltName=DNS:%s\n" % host)
                openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + host,
                        "-keyout", base + ".key", "-out", base + ".csr")
                openssl("x509", "-req", "-in", base + ".csr", "-days", "3650", "-extfile", ext,
                        "-CA", os.path.join(STATE, "ca.crt"), "-CAkey", os.path.join(STATE, "ca.key"),
                        "-CAcreateserial", "-out", base + ".crt")
            ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            ctx.load_cert_chain(base + ".crt", base + ".key")
            contexts[host] = ctx
        return contexts[host]


def read_state(name):
    path = os.path.join(STATE, name)
    if not os.path.exists(path):
        return None
    with open(path, encoding="utf-8", newline="") as f:
        return f.read()


class Site(http.server.BaseHTTPRequestHandler):
    """One https host behind the tunnel; answers by path."""
    protocol_version = "HTTP/1.0"

    def reply(self, status, body, kind="application/json"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path.endswith("/version.json") or path.endswith("/releases/latest"):
            version = read_state("version.txt")
            if version is None:
                return self.reply(404, '{"message":"Not Found"}')
            version = version.strip()
            if path.endswith("/version.json"):
                return self.reply(200, '{"version":"%s"}' % version)
            return self.reply(200, '{"tag_name":"v%s"}' % version)
        if path.endswith("/revoked.txt"):
            listed = read_state("revoked.txt")
            if listed is None:
                return self.reply(404, "not found", "text/plain")
            return self.reply(200, listed, "text/plain")
        self.reply(404, '{"message":"Not Found"}')

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.endswith("/licenses/validate"):
            return self.reply(200, '{"valid":false}')
        self.reply(404, '{"message":"license key not found"}')

    def log_message(self, fmt, *args):
        sys.stderr.write("hosts: %s %s\n" % (self.headers.get("Host", "") if self.headers else "", fmt % args))


class Proxy(socketserver.StreamRequestHandler):
    def handle(self):
        request = self.rfile.readline().decode("latin-1").split()
        while self.rfile.readline() not in (b"\r\n", b"\n", b""):
            pass
        if len(request) < 2 or request[0] != "CONNECT":
            self.wfile.write(b"HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n")
            return
        host = request[1].rsplit(":", 1)[0]
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        self.wfile.flush()
        try:
            with context_for(host).wrap_socket(self.connection, server_side=True) as tls:
                Site(tls, self.client_address, self.server)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write("hosts: %s: %s\n" % (host, e))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    make_ca()
    Server(("127.0.0.1", int(sys.argv[2])), Proxy).serve_forever()
