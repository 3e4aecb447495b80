#!/usr/bin/env python3
"""Stand-in for Nexus Mods (API and download servers) and the launcher's release site, not the
launcher's code: one HTTPS server on 127.0.0.1:443 answering what NexusClient and UpdateChecker
ask, from data.json and ZIPs made from the folders in files/. /etc/hosts points the real host
names here; the certificate is self-signed and trusted by Mono.

Usage: server.py CERT KEY [PORT]"""
import hashlib, io, json, os, re, ssl, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(os.path.join(HERE, "data.json")))
CDN = "files.nexus-cdn.com"


def make_zip(folder):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for base, _, names in sorted(os.walk(folder)):
            for name in sorted(names):
                path = os.path.join(base, name)
                info = zipfile.ZipInfo(os.path.relpath(path, folder).replace(os.sep, "/"), (2026, 1, 1, 0, 0, 0))
                archive.writestr(info, open(path, "rb").read(), zipfile.ZIP_DEFLATED)
    return buffer.getvalue()


ZIPS = {name + ".zip": make_zip(os.path.join(HERE, "files", name)) for name in os.listdir(os.path.join(HERE, "files"))}
BY_MD5 = {hashlib.md5(data).hexdigest(): name for name, data in ZIPS.items()}


def find_file(file_name):
    for mod_id, mod in DATA["mods"].items():
        for item in mod["files"]:
            if item["file_name"] == file_name:
                return int(mod_id), item
    return None, None


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json", headers=()):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for key, value in headers:
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if host == "www.launcher-maker.example" and url.path == "/mods/belvotix-launcher/release.json":
            return self.send(200, DATA["release"])
        if host == CDN:
            name = url.path.rsplit("/", 1)[-1]
            return self.send(200, ZIPS[name], "application/zip") if name in ZIPS else self.send(404, {"message": "Not found"})
        if host == "www.nexusmods.com":
            # The files page, as a browser's "Slow download" of the chosen file.
            route = re.fullmatch(r"/duneawakening/mods/(\d+)", url.path)
            mod = DATA["mods"].get(route.group(1)) if route else None
            item = next((f for f in mod["files"] if str(f["file_id"]) == query.get("file_id", [""])[0]), None) if mod else None
            if item and item["file_name"] in ZIPS:
                return self.send(200, ZIPS[item["file_name"]], "application/zip", [("Content-Disposition", 'attachment; filename="%s"' % item["file_name"])])
            return self.send(200, b"<html><body>Nexus Mods stand-in</body></html>", "text/html")
        if host != "api.nexusmods.com" or not url.path.startswith("/v1/"):
            return self.send(404, {"message": "Not found"})
        account = DATA["accounts"].get(self.headers.get("apikey") or "")
        if account is None:
            return self.send(401, {"message": "Please provide a valid API Key"})
        path = url.path[len("/v1/"):]
        if path == "users/validate.json":
            return self.send(200, dict(account, key=self.headers.get("apikey")))
        route = re.fullmatch(r"games/duneawakening/mods/md5_search/([0-9a-f]{32})\.json", path)
        if route:
            name = BY_MD5.get(route.group(1))
            mod_id, item = find_file(name) if name else (None, None)
            if item is None:
                return self.send(404, {"message": "No file found with this hash"})
            return self.send(200, [{"mod": {"mod_id": mod_id, "domain_name": "duneawakening"}, "file_details": dict(item, md5=route.group(1))}])
        route = re.fullmatch(r"games/duneawakening/mods/(\d+)/files\.json", path)
        if route and route.group(1) in DATA["mods"]:
            mod = DATA["mods"][route.group(1)]
            return self.send(200, {"files": mod["files"], "file_updates": mod["file_updates"]})
        route = re.fullmatch(r"games/duneawakening/mods/(\d+)/files/(\d+)/download_link\.json", path)
        if route and route.group(1) in DATA["mods"]:
            item = next((f for f in DATA["mods"][route.group(1)]["files"] if str(f["file_id"]) == route.group(2)), None)
            if item is None:
                return self.send(404, {"message": "File not found"})
            if not account["is_premium"] and "key" not in query:
                return self.send(403, {"message": "You don't have permission to get download links from the API without visting nexusmods.com"})
            uri = "https://%s/%s/%s/%s" % (CDN, route.group(1), route.group(2), item["file_name"])
            return self.send(200, [{"name": "Nexus CDN", "short_name": "Nexus CDN", "URI": uri}])
        return self.send(404, {"message": "Not found"})

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host"), format % args))


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
