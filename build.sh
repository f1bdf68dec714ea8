#!/usr/bin/env bash
# BelroNia build and run commands.
#   ./build.sh build      build every project
#   ./build.sh test       build and run the tests
#   ./build.sh start      start the desktop program (001) with the stand-ins from stubs/
#   ./build.sh autoscan   run the automatic scan (002) once
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
BELRONIA_HOME=${BELRONIA_HOME:-$HOME/.belronia}
export WINDOWS_REGISTRY_FILE=$BELRONIA_HOME/registry.json
APP=$ROOT/BelroNia.Electron/bin/Debug/net10.0

# What an installer does on Windows: the install folder with Shared/, and the registry keys
# (stubs/WindowsRegistry) that point at it and at the Noxturnal stand-in (stubs/Noxturnal).
install() {
  mkdir -p "$BELRONIA_HOME/install" "/usr/share/Lorvitor Medical/BelroNia"
  [ -d "$BELRONIA_HOME/install/Shared" ] || cp -r "$ROOT/BelroNia.Electron/Shared" "$BELRONIA_HOME/install/"
  cat > "$WINDOWS_REGISTRY_FILE" <<JSON
{
  "HKEY_LOCAL_MACHINE\\\\SOFTWARE\\\\WOW6432Node\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Uninstall\\\\{C4A3E306-1109-480E-AE93-42F126566EB0}_is1": { "InstallLocation": "$BELRONIA_HOME/install" },
  "HKEY_LOCAL_MACHINE\\\\Software\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Uninstall\\\\Noxturnal_is1": { "InstallLocation": "$ROOT/stubs/Noxturnal", "DisplayVersion": "6.3.1.34323" }
}
JSON
}

case "${1:-build}" in
  build) dotnet build BelroNia.sln ;;
  test)
    # The tests' database, BelroNiaTest, on the SQL Server stand-in (PostgreSQL).
    bash stubs/SqlServer/setup-db.sh "Data Source=localhost;Initial Catalog=BelroNiaTest;Integrated Security=True"
    dotnet test BelroNia.sln ;;
  start)
    dotnet build BelroNia.sln
    install
    bash stubs/SqlServer/setup-db.sh "$BELRONIA_HOME/install/Shared/appsettings.json"
    [ -d stubs/ElectronHost/node_modules ] || npm ci --prefix stubs/ElectronHost
    # The app folder is the output folder; 'c:\' in it stands in for the C: drive (NoxturnalCmdLogic).
    mkdir -p "$APP/c:\\"
    exec node stubs/ElectronHost/main.js --cwd "$APP" --web-port "${BELRONIA_WEB_PORT:-5000}" \
      --control-port "${BELRONIA_CONTROL_PORT:-5001}" -- dotnet BelroNia.Electron.dll ;;
  autoscan)
    dotnet build BelroNia.AutoScan
    install
    bash stubs/SqlServer/setup-db.sh "$BELRONIA_HOME/install/Shared/appsettings.json"
    cd BelroNia.AutoScan/bin/Debug/net10.0 && mkdir -p 'c:\'
    exec ./BelroNia.AutoScan ;;
  *) echo "usage: $0 [build|test|start|autoscan]" >&2; exit 2 ;;
esac
