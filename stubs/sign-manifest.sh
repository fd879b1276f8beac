#!/bin/sh
# Stand-in for the publisher's manifest signing: signs DIR/guard.manifest with publisher-key.pem (the
# private half of GuardKeyData) into DIR/guard.manifest.sig, base64 of the PKCS#1 v1.5 SHA-256 signature.
set -e
openssl dgst -sha256 -sign "$(dirname "$0")/publisher-key.pem" "$1/guard.manifest" | base64 -w0 > "$1/guard.manifest.sig"
