#!/usr/bin/env bash
# Starts the client (JumpWinClient.exe) on the stand-ins, after a build:
#   bash stubs/run-client.sh
# Sign in as "demo" with the password "demo-password". The stand-in XMPP server's settings are
# written once to $JUMP_STANDINS/xmpp.txt (default ~/.jump-standins) and can be edited there: two
# computers, office-pc (rdp and vnc.tls) and lab-pc (rdp), each a RemoteComputer stand-in on
# loopback ports; office-pc's vnc.tls certificate and its SHA-1 come from a PFX made here.
# Stopping one (pkill -f "RemoteComputer.exe lab-pc") takes it offline. What this starts is
# stopped when the client exits.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
state=${JUMP_STANDINS:-$HOME/.jump-standins}
tools=$root/stubs/WindowsTools/bin/Debug/net48/WindowsTools.exe
client=$root/002_JumpWinClient/src/bin/Debug/net48

mkdir -p "$state/SystemRoot/system32"
ln -sfn system32 "$state/SystemRoot/SYSTEM32"
cp "$tools" "$state/SystemRoot/system32/mstsc.exe"
cp "$tools" "$client/vncviewer.exe"
cp "$tools" "$client/JumpViewerUpdater.exe"

if [ ! -f "$state/remote.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=office-pc" \
        -keyout "$state/remote.key" -out "$state/remote.crt" 2>/dev/null
    openssl pkcs12 -export -in "$state/remote.crt" -inkey "$state/remote.key" -out "$state/remote.pfx" \
        -passout pass:standin -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
sha=$(openssl x509 -in "$state/remote.crt" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g')
if [ ! -f "$state/xmpp.txt" ]; then
    printf 'account\tdemo\tdemo-password\n' > "$state/xmpp.txt"
    printf 'computer\tdemo\toffice-pc@standin\toffice-pc\trdp\t127.0.0.1:47011\n' >> "$state/xmpp.txt"
    printf 'computer\tdemo\toffice-pc@standin\toffice-pc\tvnc.tls\t127.0.0.1:47012\t%s\n' "$sha" >> "$state/xmpp.txt"
    printf 'computer\tdemo\tlab-pc@standin\tlab-pc\trdp\t127.0.0.1:47021\n' >> "$state/xmpp.txt"
fi
echo "office-pc certificate SHA-1: $sha"

export SystemRoot=$state/SystemRoot MONO_IOMAP=all XMPP_STANDIN_SETTINGS=$state/xmpp.txt
remote=$root/stubs/RemoteComputer/bin/Debug/net48/RemoteComputer.exe
mono "$remote" office-pc 47011 47012 "$state/remote.pfx" standin &
office=$!
mono "$remote" lab-pc 47021 47022 "$state/remote.pfx" standin &
lab=$!
trap "kill $office $lab 2>/dev/null; pkill -f 'mstsc.exe /v:'; pkill -f 'vncviewer.exe -disablesponsor'" EXIT

mono "$client/JumpWinClient.exe"
