#!/usr/bin/env bash
# Stand-in for the user's ID-card certificate: makes a self-signed signing certificate with its key and puts it
# into Mono's store "MY" of the current user, trusted, so that signTools can find and use it.
# Usage: XDG_CONFIG_HOME=/a/private/folder stubs/add-test-signer.sh ["Common Name"]
set -euo pipefail
if [ -z "${XDG_CONFIG_HOME:-}" ]; then
  echo "add-test-signer.sh: set XDG_CONFIG_HOME to a private folder first (Mono keeps the user's stores there)" >&2
  exit 1
fi
name=${1:-PersonalID Test Signer}
password=test
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT

# keyCertSign too: Mono's chain check refuses a self-signed trusted certificate without it
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" \
  -addext "keyUsage=digitalSignature,keyCertSign" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
# certmgr cannot read OpenSSL 3's default pfx encryption
openssl pkcs12 -export -in "$work/cert.pem" -inkey "$work/key.pem" -passout "pass:$password" \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$work/cert.pfx"

certmgr -add -c -p "$password" My "$work/cert.pfx" >/dev/null
cert-sync --user "$work/cert.pem" >/dev/null
# the code opens "MY", Windows' name for the store; Mono's store folders are case-sensitive
ln -sfn My "$XDG_CONFIG_HOME/.mono/certs/MY"
echo "added $name to the store MY"
