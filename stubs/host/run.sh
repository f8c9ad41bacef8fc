#!/usr/bin/env bash
# Stand-in for the host application (openHistorian): on first use lays out, in MISO_HOST_DIR
# (default stubs/host/local, git-ignored), its install folder with openhistorian.exe (blank: the tool
# only checks that it exists), openhistorian.exe.config, its SQLite configuration database and its
# console program, plus its registry entry in Mono's file-backed registry; then runs the built tool
# (MISO_TOOL, default src/bin/Debug/net48/MisoLargeLoadStream.exe) under Mono with the arguments given.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
host=$(mkdir -p "${MISO_HOST_DIR:-$here/local}" && cd "${MISO_HOST_DIR:-$here/local}" && pwd)
install="$host/install"
key="$host/registry/LocalMachine/software/grid protection alliance/openhistorian"

if [ ! -f "$install/ConfigurationCache/openhistorian.db" ]; then
    mkdir -p "$install/ConfigurationCache" "$key"
    : > "$install/openhistorian.exe"
    sed "s|@INSTALL@|$install|" "$here/openhistorian.exe.config" > "$install/openhistorian.exe.config"
    mcs -nologo -out:"$install/openhistorianConsole.exe" "$here/openhistorianConsole.cs"
    echo "<values><value name=\"InstallPath\" type=\"string\">$install</value></values>" > "$key/values.xml"
    cat "$here/schema.sql" "$here/sample-data.sql" | sqlite3 "$install/ConfigurationCache/openhistorian.db.new"
    mv "$install/ConfigurationCache/openhistorian.db.new" "$install/ConfigurationCache/openhistorian.db"
fi

MONO_REGISTRY_PATH="$host/registry" exec mono "${MISO_TOOL:-$here/../../src/bin/Debug/net48/MisoLargeLoadStream.exe}" "$@"
