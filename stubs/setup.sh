#!/usr/bin/env bash
# Sets up the stand-ins for the Windows host (run as root): installs what is missing, builds the
# Windows API stand-in library and the stand-in installers, packs the card-reader driver package that
# the installer embeds (stubs/build/LeitorPasses.zip), starts CUPS and adds the 80 mm receipt queue.
set -euo pipefail
cd "$(dirname "$0")"
source ./env.sh

need=()
command -v gcc >/dev/null     || need+=(gcc libc6-dev)
command -v mcs >/dev/null     || need+=(mono-complete)
command -v cupsd >/dev/null   || need+=(cups)
[ -x /usr/lib/cups/backend/cups-pdf ] || need+=(printer-driver-cups-pdf)
command -v zip >/dev/null     || need+=(zip)
if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q --no-install-recommends "${need[@]}" libgdiplus
fi

mkdir -p build/lib build/LeitorPasses "$BELDAFEN_STUB_STATE"

# Biblioteca da API Windows, com cada nome que o Mono procura para winspool.drv, shell32.dll, ...
gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o build/lib/libwinapi-standin.so winapi.c
for name in winspool.drv shell32.dll user32.dll dwmapi.dll shell32 user32 dwmapi; do
    ln -sf libwinapi-standin.so "build/lib/lib$name.so"
done

# Instaladores de substituição e o pacote do driver do Leitor de Passes
mcs -nologo -out:build/StandInInstaller.exe installer/StandInInstaller.cs
cp build/StandInInstaller.exe build/LeitorPasses/DriverInstaller.exe
cp build/StandInInstaller.exe build/LeitorPasses/DriverInstaller64.exe
rm -f build/LeitorPasses.zip
(cd build/LeitorPasses && zip -q -X ../LeitorPasses.zip DriverInstaller.exe DriverInstaller64.exe)

# CUPS e a fila da impressora de recibos (imprime para PDF)
mkdir -p /run/cups
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    /usr/sbin/cupsd
    for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
lpstat -v Recibos80 >/dev/null 2>&1 ||
    lpadmin -p Recibos80 -E -v cups-pdf:/ -P recibos80.ppd -D "Impressora de recibos 80 mm" 2>/dev/null
