#!/usr/bin/env bash
# Starts the Supervisor with the stand-ins it needs off Windows (see README.md, "Stand-ins").
set -euo pipefail
cd "$(dirname "$0")"
data="$PWD/002_DRADEREXEclipse/src/data"

# Windows services: the service control stand-in's table, and its sc.exe on the PATH.
export SERVICE_CONTROL_DIR="${SERVICE_CONTROL_DIR:-$data/services}"
export PATH="$PWD/stubs/ServiceControl:$PATH"

# The DRADEREX portal stand-in on loopback (Supervisor:PortalBaseUrl), stopped with the Supervisor.
export PORTAL_DATA_DIR="${PORTAL_DATA_DIR:-$data/portal}"
dotnet build -v q stubs/Portal/Portal.csproj >/dev/null
dotnet stubs/Portal/bin/Debug/net10.0/Portal.dll --urls http://127.0.0.1:5090 &
portal=$!
trap 'kill $portal 2>/dev/null' EXIT

mkdir -p "$data/feed"
dotnet run --project 002_DRADEREXEclipse/src "$@"
