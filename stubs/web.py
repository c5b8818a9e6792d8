#!/usr/bin/env python3
"""Stand-in for the launcher's download web and the game's login server (neither can be had here).

  web.py publicar CONFIG.json SITIO [--version V] [--canal C] [--lanzador EXE:VERSION] [--firma CLAVE.xml]
      Publishes a game folder as a site: manifest.json as the launcher reads it, the chunks under
      obj/<sha256> (raw deflate when that is smaller), prerequisites, news and, with --firma, the
      manifest's RSA/SHA-256 signature (manifest.json.firma) made with that private key XML.
      Chunks already in the site are kept, so a second version reuses the first one's.
  web.py servir SITIO [--puerto N] [--juego N] [--clave usuario:clave]
      Serves SITIO on 127.0.0.1 with ranges, and opens the game server's TCP port; estado.json
      reports it up, with the open connections as players. With --clave (the lab), any other
      key gets 401. Prints "web PORT juego PORT" once both listen.
"""
import base64, hashlib, json, os, re, shutil, socket, sys, threading, zlib
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def opcion(args, nombre, defecto=None):
    return args[args.index(nombre) + 1] if nombre in args else defecto


def firmar(datos, xml):
    # RSA PKCS#1 v1.5 con SHA-256, como lo comprueba ManifiestoUE5.FirmaValida.
    clave = ET.parse(xml).getroot()
    num = lambda n: int.from_bytes(base64.b64decode(clave.find(n).text), 'big')
    n, d = num('Modulus'), num('D')
    k = (n.bit_length() + 7) // 8
    t = bytes.fromhex('3031300d060960864801650304020105000420') + hashlib.sha256(datos).digest()
    em = b'\x00\x01' + b'\xff' * (k - len(t) - 3) + b'\x00' + t
    return pow(int.from_bytes(em, 'big'), d, n).to_bytes(k, 'big')


def trocear(ruta, sitio, tam):
    datos = open(ruta, 'rb').read()
    trozos = []
    for i in range(0, len(datos), tam):
        plano = datos[i:i + tam]
        h = hashlib.sha256(plano).hexdigest()
        c = zlib.compressobj(9, zlib.DEFLATED, -15)
        z = c.compress(plano) + c.flush()
        servido = z if len(z) < len(plano) else plano
        obj = os.path.join(sitio, 'obj', h)
        if not os.path.exists(obj):
            with open(obj, 'wb') as f:
                f.write(servido)
        trozos.append({'h': h, 't': len(plano), 'z': len(z) if servido is z else 0})
    return {'tamano': len(datos), 'sha256': hashlib.sha256(datos).hexdigest(), 'trozos': trozos}


def publicar(args):
    conf = json.load(open(args[0], encoding='utf-8'))
    base, sitio = os.path.dirname(os.path.abspath(args[0])), args[1]
    juego = os.path.join(base, conf['juego'])
    os.makedirs(os.path.join(sitio, 'obj'), exist_ok=True)
    tam = conf.get('trozo', 4 * 1024 * 1024)
    extra = {conf['exe']: os.path.join(base, conf['exe_de'])} if conf.get('exe_de') else {}
    rutas = {}
    for raiz, _, nombres in os.walk(juego):
        for n in nombres:
            p = os.path.join(raiz, n)
            rutas[os.path.relpath(p, juego).replace(os.sep, '/')] = p
    rutas.update(extra)
    regiones = conf.get('regiones', [])
    archivos = []
    for ruta in sorted(rutas):
        a = {'ruta': ruta, 'region': next((r['id'] for r in regiones if ruta.startswith(r['prefijo'])), None)}
        a.update(trocear(rutas[ruta], sitio, tam))
        archivos.append(a)
    lanzador = opcion(args, '--lanzador')
    if lanzador:
        exe, version = lanzador.rsplit(':', 1)
        lanzador = dict(ruta='WelneLor.exe', version=version, **trocear(exe, sitio, tam))
    prerrequisitos = []
    for p in conf.get('prerrequisitos', []):
        destino = os.path.join(sitio, p['ruta'])
        os.makedirs(os.path.dirname(destino), exist_ok=True)
        shutil.copyfile(os.path.join(base, p['archivo']), destino)
        datos = open(destino, 'rb').read()
        prerrequisitos.append({'id': p['id'], 'ruta': p['ruta'], 'tamano': len(datos),
                               'sha256': hashlib.sha256(datos).hexdigest()})
    if conf.get('noticias'):
        shutil.copyfile(os.path.join(base, conf['noticias']), os.path.join(sitio, 'noticias.json'))
    m = {'version': opcion(args, '--version', conf['version']), 'canal': opcion(args, '--canal', conf.get('canal', 'beta')),
         'exe': conf['exe'], 'argumentos': conf.get('argumentos'), 'servidor': conf['servidor'],
         'lanzador': lanzador,
         'regiones': [{k: r[k] for k in ('id', 'nombre', 'en', 'obligatoria', 'defecto')} for r in regiones],
         'archivos': archivos, 'prerrequisitos': prerrequisitos}
    datos = json.dumps(m, ensure_ascii=False, indent=1).encode('utf-8')
    open(os.path.join(sitio, 'manifest.json'), 'wb').write(datos)
    if opcion(args, '--firma'):
        open(os.path.join(sitio, 'manifest.json.firma'), 'wb').write(firmar(datos, opcion(args, '--firma')))
    print('publicada', m['version'], 'en', sitio)


class ServidorJuego:
    """El puerto del servidor de login: acepta conexiones y cuenta las abiertas."""

    def __init__(self, puerto):
        self.abiertas = 0
        self.s = socket.create_server(('127.0.0.1', puerto))
        threading.Thread(target=self.aceptar, daemon=True).start()

    def aceptar(self):
        while True:
            c, _ = self.s.accept()
            threading.Thread(target=self.atender, args=(c,), daemon=True).start()

    def atender(self, c):
        self.abiertas += 1
        try:
            while c.recv(4096):
                pass
        except OSError:
            pass
        finally:
            self.abiertas -= 1
            c.close()


def servir(args):
    sitio = os.path.abspath(args[0])
    clave = opcion(args, '--clave')
    juego = ServidorJuego(int(opcion(args, '--juego', '0')))

    class Web(BaseHTTPRequestHandler):
        def log_message(self, *a):
            pass

        def responder(self, codigo, cuerpo=b'', tipo='application/octet-stream', cabeceras=()):
            self.send_response(codigo)
            self.send_header('Content-Type', tipo)
            self.send_header('Content-Length', str(len(cuerpo)))
            for k, v in cabeceras:
                self.send_header(k, v)
            self.end_headers()
            self.wfile.write(cuerpo)

        def do_GET(self):
            if clave and self.headers.get('Authorization') != 'Basic ' + base64.b64encode(clave.encode()).decode():
                return self.responder(401, b'clave', 'text/plain', [('WWW-Authenticate', 'Basic realm="lab"')])
            ruta = self.path.split('?')[0].lstrip('/')
            if ruta == 'estado.json':
                cuerpo = json.dumps({'login': True, 'juego': True, 'jugadores': juego.abiertas}).encode()
                return self.responder(200, cuerpo, 'application/json')
            f = os.path.abspath(os.path.join(sitio, ruta))
            if not f.startswith(sitio + os.sep) or not os.path.isfile(f):
                return self.responder(404, b'no', 'text/plain')
            datos = open(f, 'rb').read()
            r = re.match(r'bytes=(\d+)-$', self.headers.get('Range', ''))
            if r and int(r.group(1)) < len(datos):
                n = int(r.group(1))
                return self.responder(206, datos[n:], cabeceras=[('Content-Range', 'bytes %d-%d/%d' % (n, len(datos) - 1, len(datos)))])
            self.responder(200, datos)

    web = ThreadingHTTPServer(('127.0.0.1', int(opcion(args, '--puerto', '0'))), Web)
    print('web', web.server_address[1], 'juego', juego.s.getsockname()[1], flush=True)
    web.serve_forever()


if __name__ == '__main__':
    {'publicar': publicar, 'servir': servir}[sys.argv[1]](sys.argv[2:])
