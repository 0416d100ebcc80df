#!/usr/bin/env python3
"""Stand-in for the community wallpaper backend (a Supabase project), for runs and tests here.

Not the real backend: it serves only the calls SupabaseWallpaperService makes, on 127.0.0.1,
and keeps rows and files for real in a data folder:
  GET    /rest/v1/wallpapers?select=…&order=created_at.desc   list rows, newest first
  POST   /rest/v1/wallpapers                                  insert rows (Prefer: return=representation)
  DELETE /rest/v1/wallpapers?id=eq.X&delete_token=eq.Y         delete matching rows, return them
  POST   /rest/v1/rpc/increment_downloads                     {"wallpaper_id": X} -> new count
  POST   /storage/v1/object/wallpapers/NAME                   store a file
  GET    /storage/v1/object/public/wallpapers/NAME            serve a stored file (no key needed)
  POST   /api/bug-report                                      keep a bug report (no key needed);
                                                              400 unless JSON with title and description
Every call but the public file read and the bug report needs the key in the apikey header.

  python3 stubs/supabase_stub.py --port 54321 --key local-key --data /tmp/wallpaper-stub
then start the app with UPTIME_SUPABASE_URL=http://127.0.0.1:54321 UPTIME_SUPABASE_KEY=local-key
UPTIME_BUG_REPORT_URL=http://127.0.0.1:54321/api/bug-report.
"""
import argparse
import json
import os
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

TABLE = "/rest/v1/wallpapers"
RPC = "/rest/v1/rpc/increment_downloads"
UPLOAD = "/storage/v1/object/wallpapers/"
PUBLIC = "/storage/v1/object/public/wallpapers/"
BUG_REPORT = "/api/bug-report"


class Store:
    def __init__(self, folder):
        self.folder = folder
        self.files = os.path.join(folder, "files")
        self.rows_path = os.path.join(folder, "rows.json")
        self.reports_path = os.path.join(folder, "bug-reports.json")
        self.lock = threading.Lock()
        os.makedirs(self.files, exist_ok=True)

    def rows(self, path=None):
        path = path or self.rows_path
        if not os.path.exists(path):
            return []
        with open(path, encoding="utf-8") as f:
            return json.load(f)

    def save(self, rows, path=None):
        path = path or self.rows_path
        tmp = path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(rows, f)
        os.replace(tmp, path)

    def file_path(self, name):
        name = os.path.basename(unquote(name))
        return os.path.join(self.files, name) if name else None


def eq_filters(query):
    """PostgREST filters of the form column=eq.value."""
    return {k: v[0][3:] for k, v in parse_qs(query).items() if v and v[0].startswith("eq.")}


class Handler(BaseHTTPRequestHandler):
    store = None
    key = None

    def log_message(self, *args):
        pass

    def reply(self, status, body=None, content_type="application/json"):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body).encode())
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        # The server closes each connection; saying so keeps HttpClient from reusing it.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def authorized(self):
        if self.headers.get("apikey") == self.key:
            return True
        self.reply(401, {"message": "Invalid API key"})
        return False

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.startswith(PUBLIC):
            path = self.store.file_path(url.path[len(PUBLIC):])
            if not path or not os.path.isfile(path):
                return self.reply(404, {"message": "Object not found"})
            with open(path, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        if url.path != TABLE:
            return self.reply(404, {"message": "Not found"})
        if not self.authorized():
            return
        params = parse_qs(url.query)
        columns = params.get("select", ["*"])[0].split(",")
        with self.store.lock:
            rows = self.store.rows()
        if params.get("order", [""])[0] == "created_at.desc":
            rows.sort(key=lambda r: r["created_at"], reverse=True)
        if columns != ["*"]:
            rows = [{c: r.get(c) for c in columns} for r in rows]
        self.reply(200, rows)

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path == BUG_REPORT:
            try:
                report = json.loads(self.body())
            except ValueError:
                report = None
            if not isinstance(report, dict) or not report.get("title") or not report.get("description"):
                return self.reply(400, {"message": "A report needs a title and a description"})
            report["received_at"] = datetime.now(timezone.utc).isoformat()
            with self.store.lock:
                self.store.save(self.store.rows(self.store.reports_path) + [report], self.store.reports_path)
            return self.reply(200, {"ok": True})
        if not self.authorized():
            return
        if url.path.startswith(UPLOAD):
            path = self.store.file_path(url.path[len(UPLOAD):])
            if not path:
                return self.reply(400, {"message": "Missing object name"})
            with open(path, "wb") as f:
                f.write(self.body())
            return self.reply(200, {"Key": "wallpapers/" + os.path.basename(path)})
        if url.path == TABLE:
            new_rows = json.loads(self.body() or b"[]")
            if isinstance(new_rows, dict):
                new_rows = [new_rows]
            now = datetime.now(timezone.utc).isoformat()
            with self.store.lock:
                rows = self.store.rows()
                for row in new_rows:
                    row.setdefault("id", str(uuid.uuid4()))
                    row.setdefault("downloads", 0)
                    row.setdefault("created_at", now)
                    rows.append(row)
                self.store.save(rows)
            wanted = "return=representation" in (self.headers.get("Prefer") or "")
            return self.reply(201, new_rows if wanted else None)
        if url.path == RPC:
            wallpaper_id = json.loads(self.body() or b"{}").get("wallpaper_id")
            with self.store.lock:
                rows = self.store.rows()
                for row in rows:
                    if row["id"] == wallpaper_id:
                        row["downloads"] = row.get("downloads", 0) + 1
                        self.store.save(rows)
                        return self.reply(200, row["downloads"])
            return self.reply(404, {"message": "No such wallpaper"})
        self.reply(404, {"message": "Not found"})

    def do_DELETE(self):
        url = urlsplit(self.path)
        if not self.authorized():
            return
        if url.path != TABLE:
            return self.reply(404, {"message": "Not found"})
        filters = eq_filters(url.query)
        if not filters:
            return self.reply(400, {"message": "DELETE needs a filter"})
        with self.store.lock:
            rows = self.store.rows()
            deleted = [r for r in rows if all(str(r.get(k)) == v for k, v in filters.items())]
            self.store.save([r for r in rows if r not in deleted])
        wanted = "return=representation" in (self.headers.get("Prefer") or "")
        self.reply(200, deleted if wanted else None)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=54321)
    parser.add_argument("--key", default="local-key")
    parser.add_argument("--data", default=os.path.join(os.getcwd(), "wallpaper-stub-data"))
    args = parser.parse_args()
    Handler.store = Store(args.data)
    Handler.key = args.key
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
