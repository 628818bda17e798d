#!/usr/bin/env bash
# Starts InstaladorBeldafen.exe under Mono with all its stand-ins (run as root, from a clean checkout):
# installs what is missing, builds, sets up the Windows host stand-ins and the receipt printer
# (setup.sh), builds and starts the release/download server stand-in on 127.0.0.1, starts Xvfb when
# there is no display, and passes its arguments on to the program (e.g. /uninstall).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"
source stubs/env.sh
bash stubs/setup.sh
port="${BELDAFEN_STUB_PORT:-8790}"

if ! command -v Xvfb >/dev/null; then
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends xvfb
fi
dotnet build -c Release InstaladorBeldafen.csproj -nologo -v q
out="$root/bin/Release/net48"

# Servidor de substituição: conteúdo de stubs/server/content, com os instaladores de substituição
# no lugar dos instaladores do .NET 8
rm -rf stubs/build/content
cp -r stubs/server/content stubs/build/content
for f in stubs/build/content/releases/*/*/*/netframe/DotNet8.0X86/*.exe; do cp stubs/build/StandInInstaller.exe "$f"; done
mcs -nologo -out:stubs/build/ReleaseServer.exe -r:"$out/InstaladorBeldafen.exe" -r:"$out/ICSharpCode.SharpZipLib.dll" -r:Facades/netstandard.dll stubs/server/ReleaseServer.cs
cp "$out/InstaladorBeldafen.exe" "$out/ICSharpCode.SharpZipLib.dll" "$out"/System.*.dll stubs/build/
[ -f "$BELDAFEN_STUB_STATE/server.pid" ] && kill "$(cat "$BELDAFEN_STUB_STATE/server.pid")" 2>/dev/null || true
mono stubs/build/ReleaseServer.exe stubs/build/content stubs/build/www "$port" > "$BELDAFEN_STUB_STATE/server.log" 2>&1 &
echo $! > "$BELDAFEN_STUB_STATE/server.pid"
trap 'kill $(cat "$BELDAFEN_STUB_STATE/server.pid") 2>/dev/null; rm -f "$BELDAFEN_STUB_STATE/server.pid"' EXIT
for _ in $(seq 50); do grep -q "A servir" "$BELDAFEN_STUB_STATE/server.log" && break; sleep 0.2; done

export BELDAFEN_GITHUB_API="http://127.0.0.1:$port"
export BELDAFEN_DOWNLOADS_URL="http://127.0.0.1:$port/AutoInstalador/"
# O servidor de substituição aceita qualquer token de leitura
export BELDAFEN_GITHUB_TOKEN="${BELDAFEN_GITHUB_TOKEN:-<GITHUB_TOKEN>}"

if [ -z "${DISPLAY:-}" ]; then
    Xvfb :77 -screen 0 1280x900x24 >/dev/null 2>&1 &
    export DISPLAY=:77
    sleep 1
fi

# O Mono não tem pasta Program Files: os caminhos do instalador que dela dependem ficam relativos,
# e o programa corre a partir de uma pasta da pasta de estado que faz esse papel.
mkdir -p "$BELDAFEN_STUB_STATE/ProgramFiles" "$HOME/Desktop"
cd "$BELDAFEN_STUB_STATE/ProgramFiles"
mono "$out/InstaladorBeldafen.exe" "$@"
