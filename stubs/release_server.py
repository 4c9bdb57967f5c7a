#!/usr/bin/env python3
"""Stand-in for the release server (the update API and its downloads), which can't be had here.

Usage: release_server.py RELEASES STATE

Serves HTTPS on 127.0.0.1 with a self-signed certificate for the name localhost, made at start:
  GET /api/v1/app/releases/latest?product=P&channel=stable[&current_version=V]
      the manifest of the highest-versioned P-<version>.zip in RELEASES, read anew on each request,
      signed with this server's own Ed25519 key over the canonical bytes that Installer.Canonical
      rebuilds (sorted keys, no spaces, non-ASCII escaped)
  GET /downloads/NAME  that zip
A release is published by putting its zip into RELEASES. Once it listens, it writes into STATE:
cert.pem, public_key (base64 of the raw Ed25519 public key) and api (the API base URL)."""
import base64, datetime, hashlib, http.server, json, os, re, ssl, sys, urllib.parse
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ed25519, rsa
from cryptography.x509.oid import NameOID

RELEASES, STATE = sys.argv[1], sys.argv[2]
SIGNING_KEY = ed25519.Ed25519PrivateKey.generate()


def latest(product):
    found = []
    for name in os.listdir(RELEASES):
        m = re.fullmatch(re.escape(product) + r"-(\d+(?:\.\d+){1,3})\.zip", name)
        if m:
            found.append((tuple(int(p) for p in m.group(1).split(".")), m.group(1), name))
    return max(found) if found else None


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        found = latest(query.get("product", "")) if url.path == "/api/v1/app/releases/latest" else None
        if found:
            _, version, name = found
            with open(os.path.join(RELEASES, name), "rb") as f:
                data = f.read()
            manifest = {"download_url": "https://localhost:%d/downloads/%s" % (self.server.server_port, name),
                        "product": query["product"], "sha256": hashlib.sha256(data).hexdigest(),
                        "size": len(data), "version": version}
            signed = json.dumps(manifest, sort_keys=True, separators=(",", ":")).encode("ascii")
            manifest["signature"] = base64.b64encode(SIGNING_KEY.sign(signed)).decode()
            return self.reply(200, "application/json", json.dumps(manifest).encode())
        name = url.path[len("/downloads/"):]
        if url.path.startswith("/downloads/") and name in os.listdir(RELEASES):
            with open(os.path.join(RELEASES, name), "rb") as f:
                return self.reply(200, "application/zip", f.read())
        self.reply(404, "text/plain", b"not found")

    def reply(self, code, kind, body):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def certificate():
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "localhost")])
    now = datetime.datetime.now(datetime.timezone.utc)
    cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(key.public_key())
            .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
            .not_valid_after(now + datetime.timedelta(days=30))
            .add_extension(x509.SubjectAlternativeName([x509.DNSName("localhost")]), critical=False)
            .add_extension(x509.BasicConstraints(ca=True, path_length=None), critical=True)
            .sign(key, hashes.SHA256()))
    with open(os.path.join(STATE, "cert.pem"), "wb") as f:
        f.write(cert.public_bytes(serialization.Encoding.PEM))
    with open(os.path.join(STATE, "key.pem"), "wb") as f:
        f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                  serialization.NoEncryption()))


def main():
    certificate()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "cert.pem"), os.path.join(STATE, "key.pem"))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    public = SIGNING_KEY.public_key().public_bytes(serialization.Encoding.Raw, serialization.PublicFormat.Raw)
    with open(os.path.join(STATE, "public_key"), "w") as f:
        f.write(base64.b64encode(public).decode())
    with open(os.path.join(STATE, "api.tmp"), "w") as f:
        f.write("https://localhost:%d/api/v1" % server.server_port)
    os.rename(os.path.join(STATE, "api.tmp"), os.path.join(STATE, "api"))
    server.serve_forever()


if __name__ == "__main__":
    main()
