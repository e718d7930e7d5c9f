#!/usr/bin/env bash
# Stand-in for the system's clamd service: starts Debian's real clamd (package clamav-daemon) on
# 127.0.0.1:${CLAMD_PORT:-3310}, with DatabaseDirectory <TAV_DATA>/firmas holding stubs/prueba.ndb
# (the ClamAV databases can't be downloaded here). Waits until clamd answers; its pid is in
# <TAV_DATA>/clamd.pid. Usage: TAV_DATA=<folder> stubs/clamd.sh
set -euo pipefail
data="${TAV_DATA:?TAV_DATA sin definir}"
port="${CLAMD_PORT:-3310}"
mkdir -p "$data/firmas" "$data/logs"
cp "$(dirname "$0")/prueba.ndb" "$data/firmas/"
cat > "$data/clamd-prueba.conf" <<CONF
TCPAddr 127.0.0.1
TCPSocket $port
DatabaseDirectory $data/firmas
PidFile $data/clamd.pid
LogFile $data/logs/clamd.log
Foreground no
CONF
# Si clamd termina con error se sabrá abajo: responde o no.
clamd --config-file="$data/clamd-prueba.conf" || true
for _ in $(seq 1 300); do
  if [ -s "$data/clamd.pid" ] && printf 'zPING\0' | timeout 1 bash -c "exec 3<>/dev/tcp/127.0.0.1/$port; cat >&3; timeout 1 cat <&3" 2>/dev/null | grep -q PONG; then
    echo "clamd listo en 127.0.0.1:$port (pid $(cat "$data/clamd.pid"))"; exit 0
  fi
  sleep 0.2
done
echo "clamd no respondió" >&2; exit 1
