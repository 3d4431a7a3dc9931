#!/usr/bin/env python3
"""Stand-in for the HTTPS hosts the program calls, which cannot be had here:
updates.example (backup-nuvem, fotos-produtos, auxiliares), updates.empresa.example (anexos),
updates.suporte.example (telegram-alertas) and viacep.com.br. Python 3 standard library only.
Run stubs/web/setup.sh first (hosts, CA, certificate). Env: OFF_WEB_DIR (data folder, default
./webdata), OFF_WEB_CHAVE_BACKUP_ADMIN, OFF_WEB_CHAVE_ANEXOS, OFF_WEB_CHAVE_ADMIN_PDFS (keys; an
unset key accepts nothing), OFF_WEB_CEP_FILE (JSON dict cep -> record), OFF_WEB_CERT/OFF_WEB_KEY,
OFF_WEB_PORT (default 443)."""
import hashlib, hmac, json, mimetypes, os, re, ssl, sys, time, uuid
from datetime import datetime
from email.parser import BytesHeaderParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

AQUI = os.path.dirname(os.path.abspath(__file__))
DADOS = os.path.abspath(os.environ.get("OFF_WEB_DIR", "webdata"))


def pasta(*partes):
    caminho = os.path.join(DADOS, *partes)
    os.makedirs(caminho, exist_ok=True)
    return caminho


def gravar(caminho, dados):
    tmp = caminho + ".tmp"
    with open(tmp, "wb") as f:
        f.write(dados)
    os.replace(tmp, caminho)


def agora_iso():
    return datetime.now().astimezone().isoformat(timespec="seconds")


def chave_ok(nome, chave):
    esperada = os.environ.get(nome, "")
    return bool(esperada) and hmac.compare_digest(esperada.encode(), (chave or "").encode())


def multipart(tipo, corpo):
    """Splits a multipart/form-data body into {name: (bytes, filename or None)}."""
    cab = BytesHeaderParser().parsebytes(b"Content-Type: " + tipo.encode("latin-1") + b"\r\n\r\n")
    limite = cab.get_param("boundary")
    if not cab.get_content_type() == "multipart/form-data" or not limite:
        raise ValueError("Corpo multipart/form-data esperado.")
    campos = {}
    for parte in (b"\r\n" + corpo).split(b"\r\n--" + limite.encode("latin-1"))[1:]:
        if parte.startswith(b"--"):
            break
        cabecalho, _, conteudo = parte.partition(b"\r\n\r\n")
        h = BytesHeaderParser().parsebytes(cabecalho.lstrip(b" \t").split(b"\r\n", 1)[-1] + b"\r\n\r\n")
        nome = h.get_param("name", header="content-disposition")
        if nome:
            campos[nome] = (conteudo, h.get_filename())
    return campos


class Erro(Exception):
    def __init__(self, status, mensagem):
        super().__init__(mensagem)
        self.status = status


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers Expect: 100-continue, which .NET/Mono sends on POST
    timeout = 60

    def setup(self):
        super().setup()
        self.request.do_handshake()  # in the worker thread, so a slow client never blocks accept()

    def responder(self, status, corpo, tipo="application/json; charset=utf-8"):
        if not isinstance(corpo, bytes):
            corpo = json.dumps(corpo, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def ler_corpo(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            partes = []
            while True:
                tamanho = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if tamanho == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return b"".join(partes)
                partes.append(self.rfile.read(tamanho))
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def form(self):
        return multipart(self.headers.get("Content-Type", ""), self.corpo)

    def do_GET(self):
        self.tratar("GET")

    def do_POST(self):
        self.tratar("POST")

    def tratar(self, metodo):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        rota = ROTAS.get((host, url.path))
        self.corpo = self.ler_corpo()  # always read, so an error reply leaves the connection usable
        try:
            if rota is None:
                rota = next((f for (h, p), f in PREFIXOS.items() if h == host and url.path.startswith(p)), None)
                if rota is None:
                    raise Erro(404, "Não encontrado.")
            rota(self, metodo, url)
        except Erro as e:
            self.responder(e.status, {"ok": False, "erro": str(e)})
        except ValueError as e:
            self.responder(400, {"ok": False, "erro": str(e)})
        except Exception as e:
            self.responder(500, {"ok": False, "erro": f"{type(e).__name__}: {e}"})

    # --- updates.example/off/backup-nuvem ---
    def backup_enviar(self, metodo, url):
        so_post(metodo)
        f = self.form()
        nomes = ("representante", "usuario", "computador", "instalacaoUid", "sha256", "criadoEm")
        faltando = [n for n in nomes + ("backup",) if n not in f]
        if faltando:
            raise Erro(400, "Campos ausentes: " + ", ".join(faltando))
        texto = {n: f[n][0].decode("utf-8") for n in nomes}
        if not re.fullmatch(r"\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?(Z|[+-]\d\d:\d\d)?", texto["criadoEm"]):
            raise Erro(400, "criadoEm inválido.")
        dados, arquivo = f["backup"]
        sha = hashlib.sha256(dados).hexdigest().upper()
        if sha != texto["sha256"].strip().upper():
            raise Erro(422, "O SHA-256 do backup recebido não confere com o informado.")
        ident = datetime.now().strftime("%Y%m%d%H%M%S") + "-" + uuid.uuid4().hex[:12]
        gravar(os.path.join(pasta("backups"), ident + ".offbackup"), dados)
        meta = {"id": ident, "representante": texto["representante"], "computador": texto["computador"],
                "usuario": texto["usuario"], "instalacaoUid": texto["instalacaoUid"], "sha256": sha,
                "criadoEm": texto["criadoEm"], "recebidoEm": agora_iso(), "tamanho": len(dados),
                "arquivo": os.path.basename(arquivo or ident + ".offbackup")}
        gravar(os.path.join(pasta("backups"), ident + ".json"), json.dumps(meta, ensure_ascii=False).encode())
        self.responder(200, {"ok": True, "id": ident, "sha256": sha})

    def backup_admin(self, metodo, url):
        so_post(metodo)
        f = self.form()
        if not chave_ok("OFF_WEB_CHAVE_BACKUP_ADMIN", texto_campo(f, "chave")):
            raise Erro(403, "Chave administrativa inválida.")
        acao = texto_campo(f, "acao")
        if acao == "listar":
            lista = []
            for nome in os.listdir(pasta("backups")):
                if nome.endswith(".json"):
                    with open(os.path.join(pasta("backups"), nome), encoding="utf-8") as arq:
                        m = json.load(arq)
                    lista.append({k: m[k] for k in ("id", "representante", "computador", "usuario",
                                                    "criadoEm", "recebidoEm", "tamanho", "arquivo")})
            lista.sort(key=lambda m: m["id"], reverse=True)
            self.responder(200, {"ok": True, "backups": lista})
        elif acao == "baixar":
            ident = texto_campo(f, "id")
            caminho = os.path.join(pasta("backups"), ident + ".offbackup")
            if not re.fullmatch(r"[\w-]+", ident) or not os.path.isfile(caminho):
                raise Erro(404, "Backup não encontrado.")
            with open(caminho, "rb") as arq:
                self.responder(200, arq.read(), "application/octet-stream")
        else:
            raise Erro(400, "Ação inválida.")

    # --- updates.empresa.example/off/anexos ---
    def anexos(self, metodo, url):
        so_post(metodo)
        f = self.form()
        acao, chave = texto_campo(f, "acao"), texto_campo(f, "chave")
        if acao not in ("enviar", "listar", "baixar"):
            raise Erro(400, "Ação inválida.")
        if not chave_ok("OFF_WEB_CHAVE_ANEXOS" if acao == "enviar" else "OFF_WEB_CHAVE_ADMIN_PDFS", chave):
            raise Erro(403, "Chave não autorizada.")
        if acao == "listar":
            desde = texto_campo(f, "desde")
            if desde and not desde.isdigit():
                raise Erro(400, "desde inválido.")
            pedidos = []
            for nome in sorted(os.listdir(pasta("anexos"))):
                if nome.endswith(".json"):
                    with open(os.path.join(pasta("anexos"), nome), encoding="utf-8") as arq:
                        m = json.load(arq)
                    if not desde or m["recebido"] >= int(desde):
                        pedidos.append({"numero": m["numero"], "recebido": m["recebido"]})
            self.responder(200, {"ok": True, "agora": int(time.time()), "pedidos": pedidos})
            return
        numero = texto_campo(f, "numero")
        if not re.fullmatch(r"\d{1,12}", numero):
            raise Erro(400, "Número web inválido.")
        numero = numero.zfill(12)
        caminho = os.path.join(pasta("anexos"), numero + ".pdf")
        if acao == "baixar":
            if not os.path.isfile(caminho):
                raise Erro(404, "PDF não encontrado.")
            with open(caminho, "rb") as arq:
                self.responder(200, arq.read(), "application/pdf")
            return
        if "pdf" not in f:
            raise Erro(400, "Arquivo pdf ausente.")
        dados = f["pdf"][0]
        sha = hashlib.sha256(dados).hexdigest().upper()
        gravar(caminho, dados)
        meta = {"numero": numero, "recebido": int(time.time()), "sha256": sha,
                "sha256Informado": texto_campo(f, "sha256")}
        gravar(caminho[:-4] + ".json", json.dumps(meta).encode())
        self.responder(200, {"ok": True, "numero": numero, "sha256": sha})

    # --- updates.suporte.example/off/telegram-alertas ---
    def alerta(self, metodo, url):
        so_post(metodo)
        try:
            alerta = json.loads(self.corpo.decode("utf-8"))
        except ValueError:
            raise Erro(400, "JSON inválido.")
        if not isinstance(alerta, dict):
            raise Erro(400, "JSON inválido.")
        protocolo = str(alerta.get("protocolo") or "")
        nome = protocolo if re.fullmatch(r"[\w-]+", protocolo) else uuid.uuid4().hex
        gravar(os.path.join(pasta("alertas"), nome + ".json"), json.dumps(alerta, ensure_ascii=False).encode())
        self.responder(200, {"ok": True, "protocolo": protocolo})

    # --- updates.example/off/fotos-produtos ---
    def foto(self, metodo, url):
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        item, marca = q.get("item", ""), q.get("marca", "").strip().upper()
        if not re.fullmatch(r"\d{6}", item) or not re.fullmatch(r"[A-Z0-9 ]+", marca):
            self.responder(200, {"ok": False, "encontrado": False, "url": None})
            return
        base = os.path.join(pasta("fotos"), marca)
        achados = sorted(n for n in os.listdir(base) if os.path.splitext(n)[0] == item) if os.path.isdir(base) else []
        link = f"https://updates.example/off/fotos-produtos/imagens/{quote(marca)}/{quote(achados[0])}" if achados else None
        self.responder(200, {"ok": True, "encontrado": bool(achados), "url": link})

    def foto_imagem(self, metodo, url):
        partes = [unquote(p) for p in url.path[len("/off/fotos-produtos/imagens/"):].split("/")]
        if len(partes) != 2 or any(p in ("", ".", "..") for p in partes):
            raise Erro(404, "Não encontrado.")
        caminho = os.path.join(pasta("fotos"), *partes)
        servir(self, caminho, mimetypes.guess_type(caminho)[0] or "application/octet-stream")

    # --- updates.example/off/auxiliares ---
    def catalogo(self, metodo, url):
        caminho = os.path.join(pasta("auxiliares"), "ProdutosAuxiliares.pdf")
        if not os.path.isfile(caminho):
            raise Erro(404, "Nenhum catálogo publicado.")
        with open(caminho, "rb") as arq:
            self.responder(200, {"sha256": hashlib.sha256(arq.read()).hexdigest()})

    def catalogo_pdf(self, metodo, url):
        servir(self, os.path.join(pasta("auxiliares"), "ProdutosAuxiliares.pdf"), "application/pdf")

    # --- viacep.com.br ---
    def viacep(self, metodo, url):
        m = re.fullmatch(r"/ws/([^/]*)/json/?", url.path)
        if not m or not re.fullmatch(r"\d{8}", m.group(1)):
            raise Erro(400, "CEP inválido.")
        registros = {}
        arquivo = os.environ.get("OFF_WEB_CEP_FILE")
        if arquivo:
            with open(arquivo, encoding="utf-8") as arq:
                registros = {re.sub(r"\D", "", k): v for k, v in json.load(arq).items()}
        self.responder(200, registros.get(m.group(1), {"erro": True}))


def so_post(metodo):
    if metodo != "POST":
        raise Erro(405, "Use POST.")


def texto_campo(f, nome):
    return f[nome][0].decode("utf-8") if nome in f else ""


def servir(handler, caminho, tipo):
    if not os.path.isfile(caminho):
        raise Erro(404, "Não encontrado.")
    with open(caminho, "rb") as arq:
        handler.responder(200, arq.read(), tipo)


H = Handler
ROTAS = {
    ("updates.example", "/off/backup-nuvem/index.php"): H.backup_enviar,
    ("updates.example", "/off/backup-nuvem/admin.php"): H.backup_admin,
    ("updates.example", "/off/fotos-produtos/index.php"): H.foto,
    ("updates.example", "/off/auxiliares/catalogo.json"): H.catalogo,
    ("updates.example", "/off/auxiliares/ProdutosAuxiliares.pdf"): H.catalogo_pdf,
    ("updates.empresa.example", "/off/anexos/index.php"): H.anexos,
    ("updates.suporte.example", "/off/telegram-alertas/erro.php"): H.alerta,
}
PREFIXOS = {
    ("updates.example", "/off/fotos-produtos/imagens/"): H.foto_imagem,
    ("viacep.com.br", "/ws/"): H.viacep,
}

if __name__ == "__main__":
    porta = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("OFF_WEB_PORT", "443"))
    certs = os.path.join(AQUI, ".certs")
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.load_cert_chain(os.environ.get("OFF_WEB_CERT", os.path.join(certs, "server.crt")),
                             os.environ.get("OFF_WEB_KEY", os.path.join(certs, "server.key")))
    servidor = ThreadingHTTPServer(("127.0.0.1", porta), Handler)
    servidor.socket = contexto.wrap_socket(servidor.socket, server_side=True, do_handshake_on_connect=False)
    print(f"stand-in HTTPS em 127.0.0.1:{porta}, dados em {DADOS}", flush=True)
    servidor.serve_forever()
