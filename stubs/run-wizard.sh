#!/usr/bin/env bash
# Starts the setup wizard (JumpWizard.exe) on the stand-ins, after a build:
#   bash stubs/run-wizard.sh
# Everything the stand-ins keep lives in $JUMP_STANDINS (default ~/.jump-standins) and stays for
# the next run: the registry (MONO_REGISTRY_PATH), %SystemRoot% with the Windows programs,
# %ProgramFiles% with what was installed, and the shared config. JUMPSTAGING=1 picks the staging
# meta, which names a newer VNC server version.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
state=${JUMP_STANDINS:-$HOME/.jump-standins}
tools=$root/stubs/WindowsTools/bin/Debug/net48/WindowsTools.exe

mkdir -p "$state/SystemRoot/system32" "$state/ProgramFiles" "$state/Temp"
ln -sfn system32 "$state/SystemRoot/SYSTEM32"
for tool in msiexec sc netsh; do
    cp "$tools" "$state/SystemRoot/system32/$tool.exe"
done
export SystemRoot=$state/SystemRoot ProgramFiles=$state/ProgramFiles TEMP=$state/Temp/
export MONO_IOMAP=all MONO_REGISTRY_PATH=$state/registry JUMPCORD_CONFIG=$state/SharedConfig.txt

bash "$root/stubs/download-server.sh" "$state" &
server=$!
trap 'kill $server 2>/dev/null' EXIT

mono "$root/003_Wizard/src/JumpWizard/bin/Debug/net48/JumpWizard.exe"
