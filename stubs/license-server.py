#!/usr/bin/env python3
# STAND-IN: lisans sunucusunun (LicenseServerSettings.RenewUrl) yerine geçen küçük HTTP sunucusu.
# Her yenileme isteğini reddeder: hiçbir lisansı yenilemez, hiçbirini iptal etmez, yanıtı da
# imzalamaz (ürünün imza anahtarı bu projede yoktur).
#   python3 stubs/license-server.py [PORT]      (varsayılan 8765, yalnız 127.0.0.1)
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        request = self.rfile.read(length).decode("utf-8", "replace")
        print("yenileme isteği:", request, flush=True)
        body = json.dumps({"Status": "Refused", "Message": "Lisans sunucusu stand-in'i: yenileme yapılmaz."}, ensure_ascii=False).encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST

if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    print(f"Lisans sunucusu stand-in'i http://127.0.0.1:{port}/ adresinde (her isteği reddeder)", flush=True)
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
