#!/bin/sh
# Stand-in setup for the HTTPS hosts the program calls, which cannot be had here (run as root).
# Maps the four names to 127.0.0.1 in /etc/hosts, makes a local CA and a server certificate for them
# in stubs/web/.certs and installs the CA for OpenSSL/curl/.NET (update-ca-certificates) and Mono (cert-sync).
set -eu
AQUI=$(cd "$(dirname "$0")" && pwd)
NOMES="updates.example updates.empresa.example updates.suporte.example viacep.com.br"
for n in $NOMES; do
  grep -Eq "^[^#]*[[:space:]]$(echo "$n" | sed 's/\./\\./g')([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done
C="$AQUI/.certs"; mkdir -p "$C"
if [ ! -s "$C/server.crt" ] || ! openssl verify -CAfile "$C/ca.crt" "$C/server.crt" >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=OFF stand-in local CA" \
    -keyout "$C/ca.key" -out "$C/ca.crt" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout "$C/server.key" -out "$C/server.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' \
    "$(echo $NOMES | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" > "$C/server.ext"
  openssl x509 -req -in "$C/server.csr" -CA "$C/ca.crt" -CAkey "$C/ca.key" -CAcreateserial \
    -days 825 -sha256 -extfile "$C/server.ext" -out "$C/server.crt" 2>/dev/null
fi
mkdir -p /usr/local/share/ca-certificates
cp "$C/ca.crt" /usr/local/share/ca-certificates/off-stand-in-ca.crt
update-ca-certificates >/dev/null 2>&1
if command -v cert-sync >/dev/null; then cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null; fi
echo "stand-in HTTPS: hosts, CA ($C/ca.crt) and certificate ready"
