#!/usr/bin/env bash
# Starts IntegrateService under mono-service with the stand-ins (stubs/): the cloud server, one
# integration tool (type pms, TCP 9100, site default) and one Enlighten player, all inside a private
# network namespace so that broadcasts and multicasts stay on this machine. With no settings file,
# stubs/Settings.json (server_url at the cloud stand-in) is put in its place first.
# Ctrl-C stops the service (OnStop) and the stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
bash build.sh >/dev/null
settings=/etc/mivabex/integrate/settings/Settings.json
if [ ! -f "$settings" ]; then
  install -D -m 644 stubs/Settings.json "$settings"
  echo "start: wrote $settings from stubs/Settings.json"
fi
exec unshare -n bash -euo pipefail -c '
  ip link set lo up
  ip link set lo multicast on
  ip route add default dev lo
  python3 stubs/integration_tool.py --type pms --port 9100 --sites default &
  python3 stubs/enlighten_player.py &
  # The cloud stand-in starts after the tool is discovered, so its first request finds the tool.
  (sleep 4; exec python3 stubs/cloud_server.py --port 8080 stubs/requests/doctors.json stubs/requests/triggercall.json) &
  mono-service --no-daemon -l:/tmp/IntegrateService.lock src/bin/Release/net48/IntegrateService.exe &
  service=$!
  trap "kill -TERM $service; wait $service; kill \$(jobs -p) 2>/dev/null" INT TERM
  wait $service
'
