#!/bin/sh
# Makes the protection server stand-in's self-signed certificate for localhost (localhost.pem and
# localhost.key beside this script) once, and has Mono trust it for the Https transport.
set -e
cd "$(dirname "$0")"
[ -f localhost.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
  -addext subjectAltName=DNS:localhost -keyout localhost.key -out localhost.pem 2>/dev/null
cert-sync --user localhost.pem >/dev/null
