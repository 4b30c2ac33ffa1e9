"""Stand-in for the release server: `python3 stubs/releases.py PORT TAG FOLDER` serves on 127.0.0.1 the latest
release TAG with an asset per file in FOLDER. PORT 0 takes a free port, printed first."""
import http.server, json, os, sys

port, tag, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        names, name = os.listdir(folder), self.path.split("/")[-1]
        url = "http://127.0.0.1:%d/download/" % server.server_port
        if self.path.endswith("/releases/latest"):
            assets = [{"name": n, "browser_download_url": url + n} for n in names]
            body = json.dumps({"tag_name": tag, "assets": assets}).encode()
        elif self.path == "/download/" + name and name in names:
            body = open(os.path.join(folder, name), "rb").read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", port), Handler)
print("serving on port", server.server_port, flush=True)
server.serve_forever()
