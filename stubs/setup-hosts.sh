#!/usr/bin/env bash
# Machine setting for the stand-ins (not the real hosts): points the fixed host names that the
# programs call at 127.0.0.1 in /etc/hosts, and makes a local CA and a server certificate for those
# names in stubs/.tls, with the CA trusted by the system (update-ca-certificates; Debian's hook
# feeds Mono's store too). Run as root; run it again any time, it keeps what it made.
set -euo pipefail
cd "$(dirname "$0")"
names=(launcher.example cdn.launcher.example zenbetra.net)
for name in "${names[@]}"; do
    grep -qE "^127\.0\.0\.1\s+$name\s*$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
command -v openssl >/dev/null || { apt-get update; apt-get install -y openssl; }
mkdir -p .tls && cd .tls
if [ ! -f ca.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in local CA" -keyout ca.key -out ca.pem
fi
if [ ! -f server.pem ]; then
    san=$(printf 'DNS:%s,' "${names[@]}")
    openssl req -newkey rsa:2048 -nodes -subj "/CN=launcher.example" -keyout server.key -out server.csr
    printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "${san%,}" > server.ext
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.pem
fi
if ! cmp -s ca.pem /usr/local/share/ca-certificates/stand-in-local-ca.crt; then
    cp ca.pem /usr/local/share/ca-certificates/stand-in-local-ca.crt
    update-ca-certificates
fi
