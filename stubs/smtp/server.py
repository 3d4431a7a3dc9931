#!/usr/bin/env python3
"""Stand-in for the SMTP server the program mails through (MailKit, SmtpSsl=false), which cannot be
had here. Python 3 standard library only; no STARTTLS. Listens on 127.0.0.1, port from argv[1] or
OFF_SMTP_PORT (default 2525). Offers AUTH PLAIN and LOGIN: with OFF_SMTP_USER/OFF_SMTP_PASS set only
those credentials pass (and MAIL needs AUTH first), otherwise any. Each message is written as an .eml
file (with Return-Path and X-Envelope-To headers for the envelope) into OFF_SMTP_DIR (default ./smtpdata)."""
import base64, binascii, hmac, os, socket, socketserver, sys, uuid
from datetime import datetime

PASTA = os.path.abspath(os.environ.get("OFF_SMTP_DIR", "smtpdata"))
USUARIO, SENHA = os.environ.get("OFF_SMTP_USER"), os.environ.get("OFF_SMTP_PASS")


def credenciais_ok(usuario, senha):
    if USUARIO is None and SENHA is None:
        return True
    return hmac.compare_digest((USUARIO or "").encode(), usuario.encode()) and \
        hmac.compare_digest((SENHA or "").encode(), senha.encode())


def b64(texto):
    return base64.b64decode(texto.strip(), validate=True).decode("utf-8")


class Sessao(socketserver.StreamRequestHandler):
    timeout = 300

    def enviar(self, linha):
        self.wfile.write(linha.encode("utf-8") + b"\r\n")

    def ler(self):
        linha = self.rfile.readline(1 << 20)
        if not linha:
            raise ConnectionError()
        return linha.rstrip(b"\r\n").decode("utf-8", "replace")

    def reiniciar(self):
        self.remetente, self.destinatarios = None, []

    def handle(self):
        self.autenticado = False
        self.reiniciar()
        self.enviar(f"220 {socket.gethostname()} ESMTP stand-in")
        try:
            while self.comando(self.ler()):
                pass
        except (ConnectionError, socket.timeout, OSError):
            pass

    def comando(self, linha):
        verbo, _, arg = linha.partition(" ")
        verbo = verbo.upper()
        if verbo == "EHLO":
            self.reiniciar()
            for texto in (f"250-{socket.gethostname()}", "250-8BITMIME", "250-SMTPUTF8", "250 AUTH PLAIN LOGIN"):
                self.enviar(texto)
        elif verbo == "HELO":
            self.reiniciar()
            self.enviar(f"250 {socket.gethostname()}")
        elif verbo == "AUTH":
            self.auth(arg)
        elif verbo == "MAIL":
            if not arg.upper().startswith("FROM:"):
                self.enviar("501 5.5.4 Syntax: MAIL FROM:<address>")
            elif self.remetente is not None:
                self.enviar("503 5.5.1 Nested MAIL command")
            elif USUARIO is not None and not self.autenticado:
                self.enviar("530 5.7.0 Authentication required")
            else:
                self.remetente = endereco(arg[5:])
                self.enviar("250 2.1.0 Ok")
        elif verbo == "RCPT":
            if self.remetente is None:
                self.enviar("503 5.5.1 Need MAIL command")
            elif not arg.upper().startswith("TO:") or not endereco(arg[3:]):
                self.enviar("501 5.5.4 Syntax: RCPT TO:<address>")
            else:
                self.destinatarios.append(endereco(arg[3:]))
                self.enviar("250 2.1.5 Ok")
        elif verbo == "DATA":
            if not self.destinatarios:
                self.enviar("503 5.5.1 Need RCPT command")
            else:
                self.enviar("354 End data with <CR><LF>.<CR><LF>")
                self.enviar(f"250 2.0.0 Ok: queued as {self.dados()}")
                self.reiniciar()
        elif verbo == "RSET":
            self.reiniciar()
            self.enviar("250 2.0.0 Ok")
        elif verbo == "NOOP":
            self.enviar("250 2.0.0 Ok")
        elif verbo == "QUIT":
            self.enviar("221 2.0.0 Bye")
            return False
        else:
            self.enviar("502 5.5.2 Command not implemented")
        return True

    def auth(self, arg):
        mecanismo, _, inicial = arg.partition(" ")
        mecanismo = mecanismo.upper()
        if self.autenticado:
            return self.enviar("503 5.5.1 Already authenticated")
        try:
            if mecanismo == "PLAIN":
                if not inicial:
                    self.enviar("334 ")
                    inicial = self.ler()
                if inicial == "*":
                    return self.enviar("501 5.7.0 Authentication cancelled")
                _, usuario, senha = b64(inicial).split("\0")
            elif mecanismo == "LOGIN":
                if not inicial:
                    self.enviar("334 VXNlcm5hbWU6")
                    inicial = self.ler()
                if inicial == "*":
                    return self.enviar("501 5.7.0 Authentication cancelled")
                usuario = b64(inicial)
                self.enviar("334 UGFzc3dvcmQ6")
                resposta = self.ler()
                if resposta == "*":
                    return self.enviar("501 5.7.0 Authentication cancelled")
                senha = b64(resposta)
            else:
                return self.enviar("504 5.5.4 Unrecognized authentication type")
        except (ValueError, binascii.Error):
            return self.enviar("501 5.5.2 Cannot decode response")
        if not credenciais_ok(usuario, senha):
            return self.enviar("535 5.7.8 Authentication credentials invalid")
        self.autenticado = True
        self.enviar("235 2.7.0 Authentication successful")

    def dados(self):
        linhas = []
        while True:
            linha = self.rfile.readline(1 << 20)
            if not linha:
                raise ConnectionError()
            if linha.rstrip(b"\r\n") == b".":
                break
            if linha.startswith(b"."):
                linha = linha[1:]
            linhas.append(linha.rstrip(b"\r\n") + b"\r\n")
        envelope = f"Return-Path: <{self.remetente}>\r\nX-Envelope-To: " + \
            ", ".join(f"<{d}>" for d in self.destinatarios) + "\r\n"
        nome = datetime.now().strftime("%Y%m%d-%H%M%S-%f") + "-" + uuid.uuid4().hex[:8]
        os.makedirs(PASTA, exist_ok=True)
        caminho = os.path.join(PASTA, nome + ".eml")
        with open(caminho + ".tmp", "wb") as f:
            f.write(envelope.encode("utf-8") + b"".join(linhas))
        os.replace(caminho + ".tmp", caminho)
        return nome


def endereco(texto):
    """'<a@b> SIZE=1 BODY=8BITMIME' -> 'a@b' (parameters are accepted and ignored)."""
    texto = texto.strip()
    if texto.startswith("<"):
        return texto[1:texto.find(">")] if ">" in texto else ""
    return texto.split(" ")[0]


class Servidor(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    porta = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("OFF_SMTP_PORT", "2525"))
    with Servidor(("127.0.0.1", porta), Sessao) as servidor:
        print(f"stand-in SMTP em 127.0.0.1:{porta}, mensagens em {PASTA}", flush=True)
        servidor.serve_forever()
