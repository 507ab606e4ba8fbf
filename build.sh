#!/usr/bin/env bash
# Construye dist/ tal como queda la carpeta de IxroTo en Windows: IxroTo.exe,
# runtime/node.exe y app/ (los dos últimos, los stand-ins de stubs/).
#   ./build.sh              solo construye
#   ./build.sh test         construye y pasa las pruebas (hace falta una pantalla X)
#   ./build.sh start [...]  construye y abre IxroTo.exe con esas opciones
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/IxroTo.csproj -c Release -nologo -v q >&2
dotnet build stubs/runtime/node.csproj -c Release -nologo -v q >&2
rm -rf dist
mkdir -p dist/runtime
cp src/bin/Release/net48/IxroTo.exe dist/
cp stubs/runtime/bin/Release/net48/node.exe dist/runtime/
cp -r stubs/app dist/app

case "${1:-}" in
  test) dotnet test tests -nologo ;;
  # stubs/ va en el PATH para que «Abrir la carpeta de datos» encuentre explorer.exe.
  start) shift; PATH="$PWD/stubs:$PATH" MONO_IOMAP=all exec mono dist/IxroTo.exe "$@" ;;
esac
