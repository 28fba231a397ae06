#!/usr/bin/env bash
# Installs what is missing (Debian's Mono packages), builds the service and its tests, and runs the
# tests under Mono inside a private network namespace (lo only), so their broadcasts and
# multicasts stay on this machine. The lifecycle tests run in a process of their own; a run that
# hangs (a crash in a worker thread can leave Mono hanging) is ended after 10 minutes.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
runner=$(dotnet msbuild tests/IntegrateService.Tests -getProperty:XunitConsole48Path)
cd tests/IntegrateService.Tests/bin/Release/net48
unshare -n bash -euo pipefail -c '
  ip link set lo up
  ip link set lo multicast on
  ip route add default dev lo
  timeout 600 mono "$0" IntegrateService.Tests.dll -noshadow -trait Run=Lifecycle -xml lifecycle.xml
  timeout 600 mono "$0" IntegrateService.Tests.dll -noshadow -notrait Run=Lifecycle -xml service.xml
' "$runner"
python3 - lifecycle.xml service.xml <<'PY'
import sys, xml.etree.ElementTree as ET
runs = [ET.parse(f).getroot().find("assembly").attrib for f in sys.argv[1:]]
print("%d passed, %d failed" % tuple(sum(int(r.get(k, 0)) for r in runs) for k in ("passed", "failed")))
PY
