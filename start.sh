#!/usr/bin/env bash
# Starts the Supervisor with the stand-ins it needs off Windows (see README.md, "Stand-ins").
set -euo pipefail
cd "$(dirname "$0")"

# Windows services: the service control stand-in's table, and its sc.exe on the PATH.
export SERVICE_CONTROL_DIR="${SERVICE_CONTROL_DIR:-$PWD/002_DRADEREXEclipse/src/data/services}"
export PATH="$PWD/stubs/ServiceControl:$PATH"

exec dotnet run --project 002_DRADEREXEclipse/src "$@"
