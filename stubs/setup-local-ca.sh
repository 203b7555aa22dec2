#!/usr/bin/env bash
# Test setup, not part of the program: makes a local certificate authority and one server
# certificate for the maker's host names and localhost (stubs/out/), makes the system and Mono
# trust the authority, and maps the maker's host names to 127.0.0.1 in /etc/hosts. Needs root.
set -euo pipefail
cd "$(dirname "$0")"; mkdir -p out; cd out
hosts="license.vendor.example updates.example"
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Gym test local CA $(openssl rand -hex 4)" -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=license.vendor.example" -keyout server.key -out server.csr 2>/dev/null
  san="subjectAltName=DNS:localhost,IP:127.0.0.1$(for h in $hosts; do printf ',DNS:%s' "$h"; done)"
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 -extfile <(echo "$san") -out server.crt 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/gym-test-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/gym-test-ca.crt
  update-ca-certificates --fresh >/dev/null 2>&1
fi
grep -q "license.vendor.example" /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts
