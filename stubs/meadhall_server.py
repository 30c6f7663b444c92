#!/usr/bin/env python3
"""Stand-in for the Mead Hall server and for Thunderstore, which can't be reached here.

It is an HTTP proxy: point the launcher at it with https_proxy=http://127.0.0.1:PORT. It answers
CONNECT to any host by speaking TLS itself, with a certificate it makes at its start (trust it with
`cert-sync --user <ca>`), and serves from a data folder:

  GET /api/v1/join/<token>/clientmods     plans/<token>.json (404 for an unknown token)
  GET /api/v1/player/latest               release/release.json's version, with a url and a signature
                                          made with a key of its own (404 when there is no release)
  GET /downloads/<file>                   release/<file>
  GET /package/download/<o>/<n>/<v>/      a zip of packages/<o>-<n>-<v>/ (404 when absent)
  GET /live/repository/packages/<o>-<n>-<v>.zip   the same, as Thunderstore's CDN serves it

Usage: python3 stubs/meadhall_server.py DATA [--port 8443] [--ca FILE] [--host NAME ...]
"""
import argparse, base64, io, json, os, re, ssl, subprocess, tempfile, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOSTS = ["thunderstore.io", "*.thunderstore.io", "gcdn.thunderstore.io", "ccdn.thunderstore.io",
         "invite-server.example", "pelnoria.example", "pelnoria.dev", "localhost"]


def openssl(*args, cwd):
    subprocess.run(["openssl", *args], cwd=cwd, check=True, capture_output=True)


def make_keys(work, hosts, ca_out):
    """A CA (named anew each start, so a trust store keeps each one), a certificate for the hosts
    signed by it, and a release-signing key."""
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=Mead Hall stand-in CA " + os.urandom(4).hex(),
            "-keyout", "ca.key", "-out", "ca.pem", cwd=work)
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + hosts[0], "-keyout", "server.key", "-out", "server.csr", cwd=work)
    with open(os.path.join(work, "san.ext"), "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in hosts) + "\nextendedKeyUsage=serverAuth\n")
    openssl("x509", "-req", "-in", "server.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial", "-days", "30",
            "-extfile", "san.ext", "-out", "server.pem", cwd=work)
    openssl("genrsa", "-out", "release.key", "2048", cwd=work)
    with open(os.path.join(work, "ca.pem"), "rb") as src, open(ca_out, "wb") as dst:
        dst.write(src.read())


def package_zip(folder):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        for top, _, files in os.walk(folder):
            for name in files:
                path = os.path.join(top, name)
                z.write(path, os.path.relpath(path, folder).replace(os.sep, "/"))
    return buf.getvalue()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keeps a tunnel open for the client's next request
    data = work = ""
    tls = None

    def do_CONNECT(self):
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = self.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def do_GET(self):
        path = self.path.split("?")[0]
        if m := re.fullmatch(r"/api/v1/join/([A-Za-z0-9_-]+)/clientmods", path):
            return self.file(os.path.join(self.data, "plans", m.group(1) + ".json"), "application/json")
        if path == "/api/v1/player/latest":
            return self.latest()
        if m := re.fullmatch(r"/downloads/([A-Za-z0-9_.-]+)", path):
            return self.file(os.path.join(self.data, "release", m.group(1)), "application/octet-stream")
        m = (re.fullmatch(r"/package/download/(\w+)/(\w+)/([0-9.]+)/?", path) or
             re.fullmatch(r"/live/repository/packages/(\w+)-(\w+)-([0-9.]+)\.zip", path))
        folder = m and os.path.join(self.data, "packages", "-".join(m.groups()))
        if folder and os.path.isdir(folder):
            return self.send(200, package_zip(folder), "application/zip")
        self.send(404, b"not found", "text/plain")

    def latest(self):
        try:
            with open(os.path.join(self.data, "release", "release.json")) as f:
                release = json.load(f)
        except FileNotFoundError:
            return self.send(404, b"no release", "text/plain")
        exe = os.path.join(self.data, "release", release["file"])
        sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(self.work, "release.key"), exe],
                             check=True, capture_output=True).stdout
        body = {"version": release["version"], "url": "https://" + self.headers["Host"].split(":")[0] + "/downloads/" + release["file"],
                "signature": base64.b64encode(sig).decode()}
        self.send(200, json.dumps(body).encode(), "application/json")

    def file(self, path, kind):
        if not os.path.isfile(path):
            return self.send(404, b"not found", "text/plain")
        with open(path, "rb") as f:
            self.send(200, f.read(), kind)

    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    p = argparse.ArgumentParser(description="Mead Hall server and Thunderstore stand-in (an HTTPS proxy)")
    p.add_argument("data")
    p.add_argument("--port", type=int, default=8443)
    p.add_argument("--ca", default=os.path.join(tempfile.gettempdir(), "meadhall-standin-ca.pem"))
    p.add_argument("--host", action="append", default=[], help="another host name to answer for (an invite's ?host=)")
    a = p.parse_args()
    Handler.data = os.path.abspath(a.data)
    Handler.work = tempfile.mkdtemp(prefix="meadhall-standin-")
    make_keys(Handler.work, HOSTS + a.host, a.ca)
    Handler.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    Handler.tls.load_cert_chain(os.path.join(Handler.work, "server.pem"), os.path.join(Handler.work, "server.key"))
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print(f"Mead Hall stand-in on 127.0.0.1:{server.server_address[1]}, CA {a.ca}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
