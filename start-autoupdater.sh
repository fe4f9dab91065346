#!/usr/bin/env bash
# Builds the licence auto-updater's console server (005) and starts it under Mono from its build
# folder, together with what it needs here: the Kernel32 stand-in (built beside the exe by the build)
# and the licence-server stand-in (stubs/LicenseServer) on http://127.0.0.1:8780/; the build puts the
# Flexera tools' stand-ins lmutil.exe and lmhostid.exe beside the exe.
# Ctrl+C, or SIGTERM to the server's mono process, stops the server; the stand-in stops with it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q Pribedex.License.AutoUpdater.ConsoleServer/Pribedex.License.AutoUpdater.ConsoleServer.csproj
dotnet build -nologo -v q stubs/LicenseServer/LicenseServer.csproj
mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe http://127.0.0.1:8780/ &
standin=$!
trap 'kill $standin' EXIT
cd Pribedex.License.AutoUpdater.ConsoleServer/bin/Debug/net48
# The usage tracker runs lmutil in the folder C:\ (Tracker.RunStatCmd), which off Windows is the
# relative folder C: this folder holds one.
mkdir -p C
mono Pribedex.License.AutoUpdater.ConsoleServer.exe
