#!/usr/bin/env python3
"""Stand-in for GitHub's releases: an HTTPS proxy on 127.0.0.1 that answers for api.github.com
and github.com from a folder stubs/gamegen wrote (releases.json, <tag>/<asset>).

    python3 stubs/github/proxy.py /tmp/uc/releases [port]

The launcher reaches it through HTTPS_PROXY=http://127.0.0.1:<port> and SSL_CERT_FILE=<the
certificate authority this makes, kept in <folder>/.proxy/ca.pem>, as printed at the start.
Served: /repos/<owner>/<repo>/releases, .../releases/latest, and the asset downloads
/<owner>/<repo>/releases/download/<tag>/<name>. Every other host is refused.
"""
import datetime
import http.server
import json
import os
import re
import socketserver
import ssl
import sys

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.x509.oid import NameOID

HOSTS = ("api.github.com", "github.com")
folder = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
certs = os.path.join(folder, ".proxy")


def make_certificates():
    """A certificate authority, and a server certificate it signs for HOSTS; kept, so the
    SSL_CERT_FILE a launcher was given stays good across restarts."""
    os.makedirs(certs, exist_ok=True)
    now = datetime.datetime.now(datetime.timezone.utc)

    def certificate(name, key, issuer, issuer_key, ca):
        b = (x509.CertificateBuilder().subject_name(name).issuer_name(issuer).public_key(key.public_key())
             .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
             .not_valid_after(now + datetime.timedelta(days=3650))
             .add_extension(x509.BasicConstraints(ca=ca, path_length=None), critical=True))
        if not ca:
            b = b.add_extension(x509.SubjectAlternativeName([x509.DNSName(h) for h in HOSTS]), critical=False)
        return b.sign(issuer_key, hashes.SHA256())

    ca_key, key = ec.generate_private_key(ec.SECP256R1()), ec.generate_private_key(ec.SECP256R1())
    ca_name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "GitHub stand-in CA")])
    ca = certificate(ca_name, ca_key, ca_name, ca_key, True)
    server = certificate(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, HOSTS[0])]), key, ca_name, ca_key, False)
    pem = serialization.Encoding.PEM
    with open(os.path.join(certs, "server.pem"), "wb") as f:
        f.write(server.public_bytes(pem) + ca.public_bytes(pem))
    with open(os.path.join(certs, "server.key"), "wb") as f:
        f.write(key.private_bytes(pem, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
    with open(os.path.join(certs, "ca.pem"), "wb") as f:
        f.write(ca.public_bytes(pem))


class GitHub(http.server.BaseHTTPRequestHandler):
    """The requests that arrive inside the tunnel, as GitHub would answer them."""
    protocol_version = "HTTP/1.1"

    def send(self, code, body, kind="application/json; charset=utf-8", length=None):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body) if length is None else length))
        self.end_headers()
        if isinstance(body, bytes):
            self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        api = self.headers.get("Host", "").split(":")[0] == "api.github.com"
        listing = re.fullmatch(r"/repos/[^/]+/[^/]+/releases(/latest)?", path)
        download = re.fullmatch(r"/[^/]+/[^/]+/releases/download/([\w.-]+)/([\w.-]+)", path)
        if api and listing:
            with open(os.path.join(folder, "releases.json"), encoding="utf-8") as f:
                releases = json.load(f)
            if listing.group(1):
                # The latest: the newest release that is neither a draft nor a test build.
                releases = next((r for r in releases if not r["draft"] and not r["prerelease"]), None)
            if releases is None:
                return self.send(404, b'{"message":"Not Found"}')
            return self.send(200, json.dumps(releases).encode())
        if not api and download and not download.group(1).startswith(".") and not download.group(2).startswith("."):
            file = os.path.join(folder, download.group(1), download.group(2))
            if os.path.isfile(file):
                self.send(200, None, "application/octet-stream", os.path.getsize(file))
                with open(file, "rb") as f:
                    while chunk := f.read(1 << 16):
                        self.wfile.write(chunk)
                return
        self.send(404, b'{"message":"Not Found"}')


class Proxy(http.server.BaseHTTPRequestHandler):
    """CONNECT api.github.com:443 or github.com:443: the tunnel ends here in TLS."""

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in HOSTS:
            self.send_error(403, "only GitHub is served here")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tls = context.wrap_socket(self.connection, server_side=True)
            GitHub(tls, self.client_address, self.server)
        except (ssl.SSLError, OSError) as e:
            self.log_message("tunnel to %s ended: %s", host, e)
        self.close_connection = True


if not os.path.exists(os.path.join(certs, "ca.pem")):
    make_certificates()
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(os.path.join(certs, "server.pem"), os.path.join(certs, "server.key"))
socketserver.ThreadingTCPServer.allow_reuse_address = True
server = socketserver.ThreadingTCPServer(("127.0.0.1", port), Proxy)
server.daemon_threads = True
print(f"HTTPS_PROXY=http://127.0.0.1:{port} SSL_CERT_FILE={os.path.join(certs, 'ca.pem')}", flush=True)
server.serve_forever()
