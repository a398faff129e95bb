#!/usr/bin/env python3
"""Stand-in for the Obrotro sites (ctxsym.obrotro.com and support.obrotro.com), which cannot be
reached here. It is an HTTP proxy on 127.0.0.1: the updater reaches it through its own proxy options
(/proxyhost 127.0.0.1 /proxyport PORT) or http_proxy. A CONNECT to host:443 is answered 200, then the
stand-in speaks TLS itself, with a certificate for both host names signed by a local test CA that Mono
trusts, and serves each GET from FOLDER/<host>/<path>. A NAME.zip that FOLDER lacks, where a folder
NAME stands, is served as that folder's contents zipped.

    python3 stubs/obrotro_site.py --port PORT --site FOLDER [--auth USER:PASSWORD]
"""
import argparse
import base64
import http.server
import io
import os
import ssl
import subprocess
import zipfile

HOSTS = ["ctxsym.obrotro.com", "support.obrotro.com"]
CERT_DIR = os.path.join(os.path.expanduser("~"), ".obrotro-stand-in")


def site_certificate():
    """Makes the test CA and the site certificate the first time, and has Mono trust the CA."""
    ca_key, ca_crt = os.path.join(CERT_DIR, "ca.key"), os.path.join(CERT_DIR, "ca.crt")
    key, csr, crt = (os.path.join(CERT_DIR, "site." + ext) for ext in ("key", "csr", "crt"))
    if not os.path.exists(crt):
        os.makedirs(CERT_DIR, exist_ok=True)
        run = lambda *args: subprocess.run(["openssl", *args], check=True, capture_output=True)
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-keyout", ca_key,
            "-out", ca_crt, "-subj", "/CN=Obrotro stand-in test CA",
            "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr, "-subj", "/CN=" + HOSTS[1])
        extensions = os.path.join(CERT_DIR, "site.ext")
        with open(extensions, "w") as f:
            f.write("subjectAltName=" + ",".join("DNS:" + host for host in HOSTS) + "\n"
                    "extendedKeyUsage=serverAuth\n")
        run("x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial",
            "-days", "3650", "-out", crt, "-extfile", extensions)
        subprocess.run(["cert-sync", "--quiet", "--user", ca_crt], check=True, capture_output=True)
    return crt, key


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        auth = self.server.auth
        if auth and self.headers.get("Proxy-Authorization", "") != "Basic " + base64.b64encode(auth.encode()).decode():
            self.send(407, headers=[("Proxy-Authenticate", 'Basic realm="obrotro stand-in"')])
            return
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        SiteHandler(tls, self.client_address, self.server, host)
        self.close_connection = True

    def log_message(self, format, *args):
        pass


class SiteHandler(Handler):
    """Serves the GETs that come through one tunnel to HOST, over TLS."""

    def __init__(self, request, client_address, server, host):
        self.host = host
        super().__init__(request, client_address, server)

    def do_GET(self):
        path = self.path.split("?", 1)[0].replace("&noAuth=true", "")
        local = os.path.normpath(os.path.join(self.server.site, self.host, path.lstrip("/")))
        if not local.startswith(self.server.site + os.sep):
            self.send(404)
        elif os.path.isdir(local):
            self.send(200)
        elif os.path.isfile(local):
            with open(local, "rb") as f:
                self.send(200, f.read())
        elif local.endswith(".zip") and os.path.isdir(local[:-4]):
            self.send(200, zip_folder(local[:-4]))
        else:
            self.send(404)


def zip_folder(folder):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in sorted(files):
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder))
    return data.getvalue()


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Obrotro sites, as an HTTP proxy.")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--site", required=True, help="folder that holds one folder a host name")
    parser.add_argument("--auth", help="USER:PASSWORD that the proxy asks for")
    args = parser.parse_args()

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.site = os.path.abspath(args.site)
    server.auth = args.auth
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(*site_certificate())
    print("Obrotro stand-in listening on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
