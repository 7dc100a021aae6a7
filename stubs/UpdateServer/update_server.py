#!/usr/bin/env python3
"""Stand-in for the update server that Lanvedor's ServerUpdate asks (ServerUpdate.Server), for runs
and tests on this machine. It is not that server: it serves over HTTPS only the data it is given.

  GET /wp-json/lanvedor/v1/version?produkt=<kennung>  ->  <daten>/<kennung>.json, or {} when the
                                                          folder holds nothing for that product
  GET /<pfad>                                         ->  the file <daten>/<pfad> (a download), or 404

Start:  python3 update_server.py --daten <ordner> --zert zert.pem --schluessel schluessel.pem [--port 443]
The README says how the host name is pointed at 127.0.0.1 and how Mono is made to trust zert.pem.
"""
import argparse
import http.server
import os
import ssl
import urllib.parse


def handler(daten):
    class Anfrage(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            url = urllib.parse.urlsplit(self.path)
            if url.path == "/wp-json/lanvedor/v1/version":
                produkt = urllib.parse.parse_qs(url.query).get("produkt", [""])[0]
                datei = os.path.join(daten, os.path.basename(produkt) + ".json")
                inhalt = open(datei, "rb").read() if produkt and os.path.isfile(datei) else b"{}"
                return self.antworten(200, "application/json", inhalt)
            datei = os.path.realpath(os.path.join(daten, urllib.parse.unquote(url.path).lstrip("/")))
            if datei.startswith(os.path.realpath(daten) + os.sep) and os.path.isfile(datei):
                return self.antworten(200, "application/octet-stream", open(datei, "rb").read())
            self.antworten(404, "text/plain", b"not found")

        def antworten(self, code, art, inhalt):
            self.send_response(code)
            self.send_header("Content-Type", art)
            self.send_header("Content-Length", str(len(inhalt)))
            self.end_headers()
            self.wfile.write(inhalt)

    return Anfrage


def main():
    a = argparse.ArgumentParser()
    a.add_argument("--daten", required=True)
    a.add_argument("--zert", required=True)
    a.add_argument("--schluessel", required=True)
    a.add_argument("--port", type=int, default=443)
    a = a.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler(a.daten))
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(a.zert, a.schluessel)
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    print("bereit", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
