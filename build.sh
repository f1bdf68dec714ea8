#!/usr/bin/env bash
# BelroNia build and run commands. Usage: ./build.sh [build|test]
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-build}" in
  build) dotnet build BelroNia.sln ;;
  test) dotnet test BelroNia.sln ;;
  *) echo "usage: $0 [build|test]" >&2; exit 2 ;;
esac
