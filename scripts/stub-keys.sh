#!/usr/bin/env bash
# Makes the test keys of the GP webpay stand-in in DIR (when they are missing): the merchant's key
# (client.pfx for the site's MUZOClientCert, client.cer for the gateway) and the gateway's key
# (muzo.pfx for the stand-in, muzo.signing_test.cer for the site's MUZOPublicCert).
# PKCS#12 with legacy PBE and a SHA-1 MAC, the only kind Mono reads. Password: webpay-test.
#   bash scripts/stub-keys.sh DIR
set -euo pipefail
dir=$1
mkdir -p "$dir"
make_key() { # make_key NAME CN CERTFILE
  [ -s "$dir/$1.pfx" ] && [ -s "$dir/$3" ] && return 0
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$2" \
    -keyout "$dir/$1.key" -out "$dir/$3" 2>/dev/null
  openssl pkcs12 -export -in "$dir/$3" -inkey "$dir/$1.key" -out "$dir/$1.pfx" -passout pass:webpay-test \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  rm -f "$dir/$1.key"
}
make_key client "StormCMS test merchant" client.cer
make_key muzo "GP webpay stand-in" muzo.signing_test.cer
