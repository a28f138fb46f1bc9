#!/usr/bin/env bash
# Starts the hub stand-in and the agent, which starts the Kopia stand-in, for a try on this machine.
# Everything the try makes goes under TRY_DIR (default /tmp/kopiacentral-try); Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
try=${TRY_DIR:-/tmp/kopiacentral-try}

dotnet build KopiaCentral.sln -v quiet -nologo
mkdir -p "$try/repo" "$try/updates"
printf '{"storage":{"type":"filesystem","config":{"path":"%s"}}}\n' "$try/repo" > "$try/repository.config"

dotnet stubs/hub/bin/Debug/net10.0/hub.dll --urls http://127.0.0.1:5062 \
  --EnrollmentToken try-token --UpdatesFolder "$try/updates" &
hub=$!
trap 'kill $hub 2>/dev/null' EXIT

echo "Hub stand-in:  http://127.0.0.1:5062/admin/agents"
echo "Dashboard:     http://127.0.0.1:56720 (password: try-dashboard)"
Agent__HubUrl=http://127.0.0.1:5062 \
Agent__EnrollmentToken=try-token \
Agent__HeartbeatSeconds=10 \
Kopia__KopiaExecutablePath="$root/stubs/kopia/bin/Debug/net10.0/kopia" \
Kopia__ConfigFile="$try/repository.config" \
Kopia__RepositoryPassword=try-repository-password \
Kopia__ServerAddress=127.0.0.1:51515 \
Kopia__ControlPassword=try-control \
Kopia__UiPassword=try-ui \
DiskImage__ImageToolPath="$root/stubs/volume-image/bin/Debug/net10.0/volume-image" \
LocalDashboard__Enabled=true \
LocalDashboard__Url=http://127.0.0.1:56720 \
LocalDashboard__Password=try-dashboard \
KopiaCentral.Agent/bin/Debug/net10.0/KopiaCentral.Agent
