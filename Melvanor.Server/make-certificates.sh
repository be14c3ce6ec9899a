#!/usr/bin/env bash
# Makes this machine's self-signed TLS certificates beside the server (no private key is committed):
#   melvanor.pfx         the listener's certificate, opened with the password in M9X509Certificate
#   pushproxyclient.pfx  the client certificate for the push proxies, password from clientProfile (empty)
# (3DES/SHA1 protection, which Mono reads.)
# Usage: Melvanor.Server/make-certificates.sh <server output folder>
set -euo pipefail
out=${1:?server output folder}
tmp=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=127.0.0.1" -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -name "Melvanor Server" -inkey "$tmp/key.pem" -in "$tmp/cert.pem" -passout 'pass:<PFX_PASSWORD>' -out "$out/melvanor.pfx"
openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -name "Push proxy client" -inkey "$tmp/key.pem" -in "$tmp/cert.pem" -passout 'pass:' -out "$out/pushproxyclient.pfx"
rm -rf "$tmp"
