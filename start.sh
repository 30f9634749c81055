#!/usr/bin/env bash
# Starts the installer window in its test mode: scratch hosts file, LocalAppData, desktop, Start
# Menu and search roots under $SCRATCH (default /tmp/lanvetro-try, kept between runs so that a
# later --undo finds the install), with the stand-in server (stubs/Server) on 127.0.0.1:18080
# serving stubs/mirror and a serveraddr.xml signed for $SERVER_ADDRESS (default 127.0.0.1).
# Further switches are passed on: ./start.sh --auto, ./start.sh --undo, ./start.sh --auto-ui ...
set -eu
top=$(cd "$(dirname "$0")" && pwd)
s=${SCRATCH:-/tmp/lanvetro-try}
dotnet build "$top/src/LanveTro-Installer.csproj" -nologo -v q -clp:NoSummary
dotnet build "$top/stubs/Server/Server.csproj" -nologo -v q -clp:NoSummary
mkdir -p "$s/lad" "$s/desktop" "$s/roots" "$s/games"
[ -f "$s/hosts" ] || printf '127.0.0.1 localhost\r\n' > "$s/hosts"
rm -f "$s/serveraddr-pub.xml"
mono "$top/stubs/Server/bin/Debug/net48/StandInServer.exe" 18080 "$top/stubs/mirror" "${SERVER_ADDRESS:-127.0.0.1}" "$s/serveraddr-pub.xml" > "$s/server.log" 2>&1 &
srv=$!
trap 'kill $srv 2>/dev/null; wait $srv 2>/dev/null || true' EXIT
for i in $(seq 50); do [ -s "$s/serveraddr-pub.xml" ] && break; sleep 0.2; done
echo "scratch folders in $s; log: $s/log.txt; route key: $s/serveraddr-pub.xml"
run=(mono "$top/src/bin/Debug/net48/LanveTro-Installer.exe" --test-hosts "$s/hosts" --test-localappdata "$s/lad"
     --test-desktop "$s/desktop" --test-roots "$s/roots" --test-log "$s/log.txt" --dir "$s/games/MxO Revived" "$@")
set +e
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${run[@]}"; else "${run[@]}"; fi
rc=$?
echo "exit code $rc"
exit $rc
