#!/usr/bin/env bash
# Installs Debian's Mono packages where they are missing, then builds the service, the
# shared-library replacement and the tests (Release).
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-runtime mono-devel mono-4.0-service libmono-system-serviceprocess4.0-cil
  libmono-system-configuration-install4.0-cil libmono-microsoft-csharp4.0-cil iproute2"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi
dotnet build -c Release tests/IntegrateService.Tests/IntegrateService.Tests.csproj
