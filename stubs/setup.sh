#!/usr/bin/env bash
# Stand-in setup, run as root: installs what AlriLin needs from Debian (Mono, Xvfb, fonts), makes and
# trusts a self-signed certificate for branelin.example (kept out of git, made once per machine) and
# maps branelin.example to 127.0.0.1 in /etc/hosts, so BranelinApi.BaseUrl reaches branelin_server.py.
set -euo pipefail
need=""
for p in mono-devel ca-certificates-mono xvfb fonts-droid-fallback openssl; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
crt=/usr/local/share/ca-certificates/branelin.example.crt
key=/etc/ssl/private/branelin.example.key
if [ ! -s "$crt" ] || [ ! -s "$key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=branelin.example \
    -addext subjectAltName=DNS:branelin.example -keyout "$key" -out "$crt" 2>/dev/null
  update-ca-certificates >/dev/null
fi
grep -q ' branelin\.example$' /etc/hosts || echo '127.0.0.1 branelin.example' >> /etc/hosts
