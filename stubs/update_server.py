#!/usr/bin/env python3
# Stand-in for the vendor's update web service (which can't be had here), used by
# Brareza.Diagnostics.AutoUpdate.UpdateService. Listens on 127.0.0.1 and serves, from a folder:
#   GET /updates?product=P&version=V  -> <updates><update product= version= url=>description</update>...</updates>
#     listing each file "P-<version>.<ext>" (not .txt) whose version is newer than V; the description
#     is the text of "P-<version>.txt" when that file exists;
#   GET /files/<name>                 -> the file itself.
# Usage: python3 stubs/update_server.py <folder> [port]   (default port 8731)
# Point the programs at it with: export BRAREZA_UPDATE_URL=http://127.0.0.1:8731/
import os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, quote, unquote
from xml.sax.saxutils import escape, quoteattr

FOLDER = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else ".")
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8731


def version_key(text):
    return tuple(int(p) for p in text.split("."))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/updates":
            query = parse_qs(url.query)
            product = query.get("product", [""])[0]
            current = version_key(query.get("version", ["0"])[0])
            pattern = re.compile(re.escape(product) + r"-(\d+(?:\.\d+){0,3})\.(\w+)$")
            found = []
            for name in os.listdir(FOLDER):
                m = pattern.match(name)
                if m and m.group(2).lower() != "txt" and version_key(m.group(1)) > current:
                    found.append((version_key(m.group(1)), m.group(1), name))
            parts = ["<updates>"]
            for _, version, name in sorted(found):
                text_path = os.path.join(FOLDER, product + "-" + version + ".txt")
                description = open(text_path, encoding="utf-8").read().strip() if os.path.exists(text_path) else ""
                link = "http://127.0.0.1:%d/files/%s" % (PORT, quote(name))
                parts.append("<update product=%s version=%s url=%s>%s</update>"
                             % (quoteattr(product), quoteattr(version), quoteattr(link), escape(description)))
            parts.append("</updates>")
            self.reply(200, "text/xml; charset=utf-8", "".join(parts).encode("utf-8"))
        elif url.path.startswith("/files/"):
            path = os.path.join(FOLDER, os.path.basename(unquote(url.path[7:])))
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    self.reply(200, "application/octet-stream", f.read())
            else:
                self.reply(404, "text/plain", b"not found")
        else:
            self.reply(404, "text/plain", b"not found")

    def reply(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
