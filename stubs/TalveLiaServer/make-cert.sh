#!/usr/bin/env bash
# Makes the self-signed loopback certificate (CN/SAN localhost) the stand-in server and the tests use.
# One certificate and key per machine, outside any checkout, in /usr/local/share/talvelia-stub
# (TALVELIA_STUB_CERT_DIR overrides it), so every clone and its tests share what one run trusted.
# Needs root to write there and to trust it system-wide. Safe to run again: a valid certificate is
# kept and the trust store is only updated when its copy differs.
set -euo pipefail
dir="${TALVELIA_STUB_CERT_DIR:-/usr/local/share/talvelia-stub}"
command -v openssl >/dev/null || { apt-get update -qq && apt-get install -y -qq openssl; }
mkdir -p "$dir"
if ! openssl x509 -in "$dir/localhost.crt" -noout -checkend 86400 >/dev/null 2>&1 || [ ! -f "$dir/localhost.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:FALSE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
  # A loopback-only test key: the tests and the server may run as another user than the one who made it.
  chmod 644 "$dir/localhost.key"
fi
trusted=/usr/local/share/ca-certificates/talvelia-stub-localhost.crt
if [ "$(id -u)" -ne 0 ]; then
  cmp -s "$dir/localhost.crt" "$trusted" || echo "Run as root to trust $dir/localhost.crt (or add it to the trust store by hand)." >&2
elif ! cmp -s "$dir/localhost.crt" "$trusted"; then
  command -v update-ca-certificates >/dev/null || { apt-get update -qq && apt-get install -y -qq ca-certificates; }
  mkdir -p "$(dirname "$trusted")"
  cp "$dir/localhost.crt" "$trusted"
  update-ca-certificates >/dev/null
fi
