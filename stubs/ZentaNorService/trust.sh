#!/bin/sh
# Stand-in for the ZentaNor sign-in service and REST API, written for this project:
# makes this machine trust the stand-in's certificate (localhost.crt) and resolve api.localhost
# to 127.0.0.1, so that https://localhost/ and https://api.localhost/ work without -k.
# Idempotent; needs root (uses sudo when not root and sudo exists).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
if [ "$(id -u)" -ne 0 ] && command -v sudo >/dev/null 2>&1; then
    exec sudo sh "$here/trust.sh" "$@"
fi

if ! command -v update-ca-certificates >/dev/null 2>&1; then
    apt-get update -qq && apt-get install -y -qq ca-certificates >/dev/null
fi

target=/usr/local/share/ca-certificates/zentanor-stand-in-localhost.crt
tmp=$(mktemp)
sed -n '/-----BEGIN CERTIFICATE-----/,/-----END CERTIFICATE-----/p' "$here/localhost.crt" > "$tmp"
mkdir -p /usr/local/share/ca-certificates
if ! cmp -s "$tmp" "$target" 2>/dev/null; then
    install -m 644 "$tmp" "$target"
    update-ca-certificates >/dev/null
fi
rm -f "$tmp"

if ! grep -Eq '^[[:space:]]*127\.0\.0\.1([[:space:]].*)?[[:space:]]api\.localhost([[:space:]]|$)' /etc/hosts; then
    if [ -s /etc/hosts ] && [ -n "$(tail -c 1 /etc/hosts)" ]; then echo >> /etc/hosts; fi
    echo '127.0.0.1 api.localhost' >> /etc/hosts
fi
echo "trust.sh: localhost.crt trusted, api.localhost -> 127.0.0.1"
