#!/usr/bin/env bash
# Starts the Supervisor with the stand-ins it needs off Windows (see README.md, "Stand-ins").
set -euo pipefail
cd "$(dirname "$0")"
data="$PWD/src/DRADEREX.Eclipse/data"
programData="/usr/share/DRADEREX Controls"
pids=()
# Stops every stand-in with the Supervisor; Azurite may let the first TERM pass, so it is sent twice.
trap 'kill "${pids[@]}" 2>/dev/null; sleep 2; kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 130' INT TERM

# Windows services: the service control stand-in's table, and its sc.exe on the PATH.
export SERVICE_CONTROL_DIR="${SERVICE_CONTROL_DIR:-$data/services}"
export PATH="$PWD/stubs/ServiceControl:$PATH"

dotnet build -v q stubs/Portal/Portal.csproj >/dev/null
dotnet build -v q stubs/RavenDB/Server/RavenServer.csproj >/dev/null
dotnet build -v q stubs/ClassicSupervisor/ClassicSupervisor.csproj >/dev/null
dotnet build -v q src/DRADEREX.Eclipse.ClassicUpdateHelper/DRADEREX.Eclipse.ClassicUpdateHelper.csproj >/dev/null

# The DRADEREX portal stand-in (Supervisor:PortalBaseUrl).
PORTAL_DATA_DIR="${PORTAL_DATA_DIR:-$data/portal}" \
    dotnet stubs/Portal/bin/Debug/net10.0/Portal.dll --urls http://127.0.0.1:5090 &
pids+=($!)

# The RavenDB stand-in, named by Eclipse Server's ServerConfig.json as the backups read it.
RAVEN_DATA_DIR="${RAVEN_DATA_DIR:-$data/ravendb}" \
    dotnet stubs/RavenDB/Server/bin/Debug/net10.0/RavenServer.dll --urls http://127.0.0.1:58085 &
pids+=($!)
if [ ! -f "$programData/DRADEREX.Eclipse.Server/ServerConfig.json" ]; then
    mkdir -p "$programData/DRADEREX.Eclipse.Server"
    echo '{ "RavenUrl": "http://127.0.0.1:58085", "RavenDatabase": "Eclipse" }' > "$programData/DRADEREX.Eclipse.Server/ServerConfig.json"
fi

# The Classic Supervisor stand-in: starts the Classic update helper when the Supervisor's signal
# file appears in the Eclipse Classic folder (AgentConfig.json's EclipseDirectory).
dotnet stubs/ClassicSupervisor/bin/Debug/net10.0/ClassicSupervisor.dll &
pids+=($!)

# Azurite for Azure Blob storage (Supervisor:Backup:BlobServiceUri).
[ -d tools/azurite/node_modules ] || npm ci --prefix tools/azurite --no-audit --no-fund >/dev/null
tools/azurite/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$data/azurite" --silent --skipApiVersionCheck &
pids+=($!)

mkdir -p "$data/feed"
dotnet build -v q src/DRADEREX.Eclipse/DRADEREX.Eclipse.csproj >/dev/null
# Run from the project folder, where its settings and data/ live; stopping this script stops it.
(cd src/DRADEREX.Eclipse && exec dotnet bin/Debug/net10.0/DRADEREX.Eclipse.dll "$@") &
pids+=($!)
wait "${pids[-1]}"
