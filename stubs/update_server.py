#!/usr/bin/env python3
"""Stand-in for the game's HTTP update server (not the real one).

Serves a folder of game files as an update site on 127.0.0.1, worked out from
the folder as it is on disk at each request:
  /manifest.json      {"version","files":[{p,s,h,b}],"dirs","delete","parts":[{i,name,size,md5}]}
  /parts.json         {"parts":[{i,name,size,md5}]}
  /part0.zip ...      the files zipped and split across --parts N parts
  /announcement.json  from --announcement (default stubs/announcement.json)
  /<path>             each game file, URL-escaped; Range "bytes=N-" gives 206, past the end 416
With --drop N the first answer for each part or file stops after N bytes and the connection
closes, as a dropped connection does.

  python3 stubs/update_server.py --root stubs/game --port 8765
"""
import argparse, hashlib, io, json, os, socket, struct, time, urllib.parse, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


def scan(root):
    files, dirs = [], []
    for d, sub, names in os.walk(root):
        sub.sort()
        rel = os.path.relpath(d, root).replace(os.sep, "/")
        if rel != ".":
            dirs.append(rel)
        for n in sorted(names):
            files.append(n if rel == "." else rel + "/" + n)
    return files, dirs


def site(opt):
    """manifest、parts 與各 part 的 zip 內容（固定時間戳，同樣的檔案得到同樣的位元組）"""
    names, dirs = scan(opt.root)
    n = max(1, opt.parts)
    zips = [io.BytesIO() for _ in range(n)]
    archives = [zipfile.ZipFile(z, "w", zipfile.ZIP_DEFLATED) for z in zips]
    files = []
    for k, p in enumerate(names):
        with open(os.path.join(opt.root, p), "rb") as f:
            data = f.read()
        b = k * n // len(names)
        archives[b].writestr(zipfile.ZipInfo(p, (1980, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)
        files.append({"p": p, "s": len(data), "h": hashlib.md5(data).hexdigest(), "b": b})
    for a in archives:
        a.close()
    blobs = {"part%d.zip" % i: z.getvalue() for i, z in enumerate(zips)}
    parts = [{"i": i, "name": "part%d.zip" % i, "size": len(blobs["part%d.zip" % i]),
              "md5": hashlib.md5(blobs["part%d.zip" % i]).hexdigest()} for i in range(n)]
    listed = [{k: v for k, v in p.items() if k != "md5"} for p in parts] if opt.no_part_md5 else parts
    manifest = {"version": opt.version, "files": files, "dirs": dirs, "delete": opt.delete, "parts": listed}
    return manifest, parts, blobs


class Handler(BaseHTTPRequestHandler):
    opt = None
    dropped = set()

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        if path == "manifest.json":
            return self.send(json.dumps(site(self.opt)[0], ensure_ascii=False).encode("utf-8"))
        if path == "parts.json":
            return self.send(json.dumps({"parts": site(self.opt)[1]}).encode("utf-8"))
        if path == "announcement.json":
            with open(self.opt.announcement, "rb") as f:
                return self.send(f.read())
        if path in ["part%d.zip" % i for i in range(max(1, self.opt.parts))]:
            return self.send(site(self.opt)[2][path], ranged=True)
        root = os.path.realpath(self.opt.root)
        full = os.path.realpath(os.path.join(root, path))
        if full.startswith(root + os.sep) and os.path.isfile(full):
            with open(full, "rb") as f:
                return self.send(f.read(), ranged=True)
        self.send_error(404)

    def send(self, data, ranged=False):
        rng = self.headers.get("Range", "") if ranged else ""
        start = 0
        if rng.startswith("bytes=") and rng.endswith("-"):
            start = int(rng[6:-1])
            if start >= len(data):
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % len(data))
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        if ranged and self.opt.drop and self.path not in self.dropped:
            self.dropped.add(self.path)
            self.wfile.write(data[start:start + self.opt.drop])
            self.wfile.flush()
            time.sleep(0.3)  # 讓對方先讀到這段，再以 RST 斷線
            self.connection.setsockopt(socket.SOL_SOCKET, socket.SO_LINGER, struct.pack("ii", 1, 0))
            self.connection.close()
            return
        self.wfile.write(data[start:])


def main():
    ap = argparse.ArgumentParser(description="stand-in update server")
    ap.add_argument("--root", default=os.path.join(HERE, "game"), help="folder of game files")
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--version", default="1.0")
    ap.add_argument("--parts", type=int, default=2)
    ap.add_argument("--delete", action="append", default=[], help="a path for delete[] (repeatable)")
    ap.add_argument("--no-part-md5", action="store_true", help="leave md5 out of the manifest's parts")
    ap.add_argument("--drop", type=int, default=0, help="cut each part's or file's first answer after N bytes")
    ap.add_argument("--announcement", default=os.path.join(HERE, "announcement.json"))
    Handler.opt = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", Handler.opt.port), Handler)
    print("update server on http://127.0.0.1:%d/ serving %s" % (server.server_port, Handler.opt.root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
