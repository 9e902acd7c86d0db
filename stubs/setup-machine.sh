#!/usr/bin/env bash
# Machine setting for the stand-ins in stubs/ (run as root; safe to run again).
#
# The program's clients name fixed host names. This script points those names at loopback
# addresses of this machine and makes a local certificate authority that Mono and Chromium
# trust, so the stand-ins can answer on port 443 with the clients' URLs left as they are:
#   127.0.0.2  firestore.googleapis.com identitytoolkit.googleapis.com
#              securetoken.googleapis.com functions.example   (stubs/product-service)
#   127.0.0.3  www.itemmania.com                              (stubs/marketplace)
# One server certificate carries every name. It and its key are kept in $STATE_DIR, outside
# git; the stand-ins read them from there.
set -euo pipefail

STATE_DIR=/var/lib/itemmania-stubs
CA_NAME=itemmania-stubs-ca
HOSTS_BEGIN="# itemmania-stubs begin"
HOSTS_END="# itemmania-stubs end"
SERVICE_HOSTS="firestore.googleapis.com identitytoolkit.googleapis.com securetoken.googleapis.com functions.example"
MARKETPLACE_HOSTS="www.itemmania.com"

if [ "$(id -u)" -ne 0 ]; then
    echo "setup-machine.sh: run as root" >&2
    exit 1
fi

# Debian packages: openssl makes the certificates, libnss3-tools gives certutil for
# Chromium's NSS store, ca-certificates-mono gives cert-sync for Mono, python3 runs the
# stand-ins.
missing=""
for package in openssl ca-certificates libnss3-tools ca-certificates-mono python3; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

# /etc/hosts: one marked block, replaced on every run.
hosts_block="$HOSTS_BEGIN
127.0.0.2 $SERVICE_HOSTS
127.0.0.3 $MARKETPLACE_HOSTS
$HOSTS_END"
current_hosts=$(sed "/^$HOSTS_BEGIN\$/,/^$HOSTS_END\$/d" /etc/hosts)
# /etc/hosts may be a bind mount, so it is rewritten in place rather than replaced.
printf '%s\n%s\n' "$current_hosts" "$hosts_block" > /etc/hosts

# Certificate authority: made once, kept while its files exist.
mkdir -p "$STATE_DIR"
chmod 755 "$STATE_DIR"
if [ ! -s "$STATE_DIR/ca.key" ] || [ ! -s "$STATE_DIR/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -subj "/CN=ItemManiaAutoRelist stand-ins local CA" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$STATE_DIR/ca.key" -out "$STATE_DIR/ca.crt" 2>/dev/null
    rm -f "$STATE_DIR/server.crt"
fi
chmod 600 "$STATE_DIR/ca.key"
chmod 644 "$STATE_DIR/ca.crt"

# Server certificate: remade when missing, when its names change, when its CA changed, or
# within 30 days of expiry.
san=""
for host in $SERVICE_HOSTS $MARKETPLACE_HOSTS; do
    san="${san:+$san,}DNS:$host"
done
if [ ! -s "$STATE_DIR/server.crt" ] || [ ! -s "$STATE_DIR/server.key" ] ||
    [ "$(cat "$STATE_DIR/server.san" 2>/dev/null)" != "$san" ] ||
    ! openssl verify -CAfile "$STATE_DIR/ca.crt" "$STATE_DIR/server.crt" >/dev/null 2>&1 ||
    ! openssl x509 -checkend 2592000 -noout -in "$STATE_DIR/server.crt" >/dev/null; then
    openssl req -new -newkey rsa:2048 -nodes -sha256 \
        -subj "/CN=ItemManiaAutoRelist stand-ins" \
        -keyout "$STATE_DIR/server.key" -out "$STATE_DIR/server.csr" 2>/dev/null
    extensions=$(mktemp)
    printf '%s\n' \
        "basicConstraints=critical,CA:FALSE" \
        "keyUsage=critical,digitalSignature,keyEncipherment" \
        "extendedKeyUsage=serverAuth" \
        "subjectAltName=$san" > "$extensions"
    openssl x509 -req -sha256 -days 397 -in "$STATE_DIR/server.csr" \
        -CA "$STATE_DIR/ca.crt" -CAkey "$STATE_DIR/ca.key" -CAcreateserial \
        -extfile "$extensions" -out "$STATE_DIR/server.crt" 2>/dev/null
    rm -f "$extensions" "$STATE_DIR/server.csr"
    printf '%s\n' "$san" > "$STATE_DIR/server.san"
fi
# The stand-ins may run as any local user, so the server key (a test-only key for loopback
# names) is readable; the CA key stays root's.
chmod 644 "$STATE_DIR/server.crt" "$STATE_DIR/server.key"

# Debian's store (curl, OpenSSL, Python).
install -m 644 "$STATE_DIR/ca.crt" "/usr/local/share/ca-certificates/$CA_NAME.crt"
update-ca-certificates >/dev/null

# Mono's machine store (HttpWebRequest validates against it).
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null

# Chromium's NSS store, for root and for the user who called sudo, if any.
homes="${HOME:-/root}"
if [ -n "${SUDO_USER:-}" ] && [ "$SUDO_USER" != root ]; then
    homes="$homes $(getent passwd "$SUDO_USER" | cut -d: -f6)"
fi
for home in $homes; do
    owner=$(stat -c %U "$home")
    database="$home/.pki/nssdb"
    if [ ! -f "$database/cert9.db" ]; then
        mkdir -p "$database"
        certutil -N -d "sql:$database" --empty-password
    fi
    certutil -D -d "sql:$database" -n "$CA_NAME" >/dev/null 2>&1 || true
    certutil -A -d "sql:$database" -n "$CA_NAME" -t "C,," -i "$STATE_DIR/ca.crt"
    chown -R "$owner" "$home/.pki"
done

echo "stand-in hosts and certificates ready in $STATE_DIR"
