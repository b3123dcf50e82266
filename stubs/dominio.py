#!/usr/bin/env python3
"""Sustituto de la aplicación web del gimnasio (el "Dominio" de appsettings.json), un servidor que no
se puede tener aquí. Guarda los clientes en un archivo JSON: [{"id": 1, "name": "...", "fingerprint": "..."}].

Uso: python3 stubs/dominio.py clientes.json 8001
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

archivo = sys.argv[1]


def leer_clientes():
    if not os.path.exists(archivo):
        return []
    with open(archivo) as f:
        return json.load(f)


class Dominio(BaseHTTPRequestHandler):
    def responder(self, codigo, datos):
        cuerpo = json.dumps(datos).encode()
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)

    def do_GET(self):
        clientes = leer_clientes()
        if self.path == "/clients/get-external-client-ids/":
            self.responder(200, [c["id"] for c in clientes])
        elif self.path == "/clients/get-clients-turnstile/":
            self.responder(200, [{"id": c["id"], "name": c.get("name"), "fingerprint": c["fingerprint"]}
                                 for c in clientes if c.get("fingerprint")])
        else:
            self.responder(404, {"error": "no encontrado"})

    def do_POST(self):
        # Huella nueva de un cliente: {"id": N, "fingerprint": "<base64>"}
        datos = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        clientes = leer_clientes()
        cliente = next((c for c in clientes if c["id"] == datos["id"]), None)
        if cliente is None:
            cliente = {"id": datos["id"], "name": ""}
            clientes.append(cliente)
        cliente["fingerprint"] = datos["fingerprint"]
        with open(archivo, "w") as f:
            json.dump(clientes, f, indent=2)
        self.responder(200, {"status": "ok"})


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Dominio).serve_forever()
