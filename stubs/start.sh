#!/usr/bin/env bash
# Start of the host example: builds it, lays out the instance folder (instance/, kept out of git)
# with the config that binds the server to 127.0.0.1 and the steamcmd stand-in with the srcds
# stand-in that it installs, and runs the host there.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$root/instance"
[ -f "$root/instance/SRCDSConfig.json" ] || cp "$root/stubs/Host/SRCDSConfig.json" "$root/instance/"
dotnet build "$root/stubs/Host" -v q -nologo >&2
dotnet build "$root/stubs/srcds" -v q -nologo -o "$root/instance/srcds/srcds-standin" >&2
cp "$root/stubs/steamcmd/steamcmd.sh" "$root/instance/srcds/"
cd "$root/instance"
exec dotnet "$root/stubs/Host/bin/Debug/net10.0/Host.dll"
