#!/usr/bin/env python3
"""Stand-in for the portal webhook: answers the posted {Licenses, Reports} JSON with an HTML report
built from it. Usage: portal.py [port] (default 8089), listening on 127.0.0.1."""
import html, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CAMPOS = ("Categoria", "SubCategoria", "Tipo", "Detalles", "Valor")


def informe(datos):
    licencias = "".join(f"<li>{html.escape(str(l))}</li>" for l in datos.get("Licenses", []))
    filas = "".join("<tr>" + "".join(f"<td>{html.escape(str(r.get(c, '')))}</td>" for c in CAMPOS) + "</tr>"
                    for r in datos["Reports"])
    cabecera = "".join(f"<th>{c}</th>" for c in CAMPOS)
    return (f"<html><head><meta charset=\"utf-8\"><title>Informe de salud</title></head><body>"
            f"<h1>Informe de salud</h1><h2>Licencias</h2><ul>{licencias}</ul>"
            f"<h2>Comprobaciones</h2><table border=\"1\"><tr>{cabecera}</tr>{filas}</table></body></html>")


class Portal(BaseHTTPRequestHandler):
    def do_POST(self):
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            datos = json.loads(cuerpo)
            pagina = informe(datos).encode()
        except (ValueError, KeyError, TypeError, AttributeError):
            self.send_error(400, "Expected JSON {Licenses, Reports}")
            return
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(pagina)))
        self.end_headers()
        self.wfile.write(pagina)


if __name__ == "__main__":
    puerto = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
    print(f"portal stand-in on http://127.0.0.1:{puerto}/webhook/guest/get_sys_health", flush=True)
    ThreadingHTTPServer(("127.0.0.1", puerto), Portal).serve_forever()
