#!/bin/sh
# Prepares this machine for the stand-ins: host names of src/Config.cs pointed at this machine,
# a self-signed certificate for the website that Mono trusts, client.exe and libuser32.so built.
set -e
cd "$(dirname "$0")"
mkdir -p out
for h in play.game-server.example game-server.example; do
	grep -q " $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
if [ ! -f out/strona.key ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=game-server.example \
		-addext subjectAltName=DNS:game-server.example -keyout out/strona.key -out out/strona.crt 2>/dev/null
fi
if ! cmp -s out/strona.crt /usr/local/share/ca-certificates/stub-strona.crt; then
	cp out/strona.crt /usr/local/share/ca-certificates/stub-strona.crt
	update-ca-certificates >/dev/null 2>&1
	cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
mcs -nologo -out:out/client.exe Client.cs
gcc -shared -fPIC -o out/libuser32.so user32.c
