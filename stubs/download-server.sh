#!/usr/bin/env bash
# Stand-in for the download server https://downloads.example/ (a reserved name), run in the
# foreground: bash stubs/download-server.sh STATE_FOLDER
# It serves the VNC server meta (tightvncmeta.json, and tightvncmeta-staging.json naming a newer
# version) and the installer, a copy of the WindowsTools stand-in whose SHA-1 both metas carry.
# Needs root: it adds downloads.example to /etc/hosts, trusts its own CA, kept for the machine in
# /var/lib/downloads-example (update-ca-certificates, which Mono's cert-sync follows), and
# listens on 127.0.0.1:443.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
state=$1
www=$state/www
ca=/var/lib/downloads-example
mkdir -p "$www" "$ca"

cp "$root/stubs/WindowsTools/bin/Debug/net48/WindowsTools.exe" "$www/tightvnc-setup.msi"
sha=$(sha1sum "$www/tightvnc-setup.msi" | cut -d' ' -f1)
meta() {
    printf '{"downloadUrl32":"https://downloads.example/tightvnc-setup.msi","downloadUrl64":"https://downloads.example/tightvnc-setup.msi","sha132":"%s","sha164":"%s","versionMajor":2,"versionMinor":8,"versionBuild":%s,"versionPrivate":0}\n' "$sha" "$sha" "$1"
}
meta 81 > "$www/tightvncmeta.json"
meta 85 > "$www/tightvncmeta-staging.json"

if [ ! -f "$ca/server.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in download CA $(date +%s)" \
        -keyout "$ca/ca.key" -out "$ca/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=downloads.example" \
        -keyout "$ca/server.key" -out "$ca/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:downloads.example\n' > "$ca/san.ext"
    openssl x509 -req -in "$ca/server.csr" -CA "$ca/ca.crt" -CAkey "$ca/ca.key" -CAcreateserial \
        -days 3650 -extfile "$ca/san.ext" -out "$ca/server.crt" 2>/dev/null
    cat "$ca/server.crt" "$ca/server.key" > "$ca/server.pem"
fi
if ! cmp -s "$ca/ca.crt" /usr/local/share/ca-certificates/downloads-example-ca.crt; then
    cp "$ca/ca.crt" /usr/local/share/ca-certificates/downloads-example-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
grep -q ' downloads.example$' /etc/hosts || echo '127.0.0.1 downloads.example' >> /etc/hosts

cd "$www"
exec python3 -c '
import http.server, ssl, sys
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), http.server.SimpleHTTPRequestHandler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
' "$ca/server.pem"
