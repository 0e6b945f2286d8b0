#!/usr/bin/env python3
"""Stand-in for the CineAtlas download server, which can't be had here.

Zips the files of an app folder (paths relative to it), splits the archive into parts, writes
manifest.json with their real sizes and SHA-256 sums, and serves those files on 127.0.0.1.
Pass the printed base URL to the installer as --base.

    python3 stubs/download_server.py APP_DIR [--port 0] [--parts 3] [--version 1.0.0] [--exe CineAtlas.exe] [--out DIR]
"""
import argparse, hashlib, http.server, io, json, os, tempfile, zipfile


def build(app, out, parts, version, exe):
    data, unpacked = io.BytesIO(), 0
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(app):
            for f in sorted(files):
                path = os.path.join(root, f)
                z.write(path, os.path.relpath(path, app).replace(os.sep, "/"))
                unpacked += os.path.getsize(path)
    archive = data.getvalue()
    chunk = max(1, -(-len(archive) // parts))
    listed = []
    for i in range(0, len(archive), chunk):
        name = "CineAtlas.part%d" % (len(listed) + 1)
        piece = archive[i:i + chunk]
        with open(os.path.join(out, name), "wb") as f:
            f.write(piece)
        listed.append({"name": name, "size": len(piece), "sha256": hashlib.sha256(piece).hexdigest()})
    manifest = {"version": version, "exe": exe, "size": len(archive), "unpacked": unpacked,
                "sha256": hashlib.sha256(archive).hexdigest(), "parts": listed}
    with open(os.path.join(out, "manifest.json"), "w") as f:
        json.dump(manifest, f)
    return {"manifest.json"} | {p["name"] for p in listed}


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the CineAtlas download server")
    ap.add_argument("app")
    ap.add_argument("--port", type=int, default=0, help="0 picks a free port")
    ap.add_argument("--parts", type=int, default=3)
    ap.add_argument("--version", default="1.0.0")
    ap.add_argument("--exe", default="CineAtlas.exe")
    ap.add_argument("--out", help="where manifest and parts are written (default: a new temp folder)")
    a = ap.parse_args()
    out = a.out or tempfile.mkdtemp(prefix="cineatlas-server-")
    os.makedirs(out, exist_ok=True)
    served = build(a.app, out, a.parts, a.version, a.exe)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            name = self.path.split("?", 1)[0].lstrip("/")
            if name not in served:
                self.send_error(404)
                return
            with open(os.path.join(out, name), "rb") as f:
                body = f.read()
            self.send_response(200)
            self.send_header("Content-Type", "application/json" if name.endswith(".json") else "application/octet-stream")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
