#!/usr/bin/env bash
# Compila o instalador e os testes e corre-os com o xunit.runner.console sob Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
# Os stand-ins do anfitrião Windows (stubs/), com uma pasta de estado própria dos testes
export BELDAFEN_STUB_STATE="${BELDAFEN_STUB_STATE:-$(mktemp -d)}"
source stubs/env.sh
bash stubs/setup.sh
dotnet build -c Release tests/InstaladorBeldafen.Tests -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$(mktemp)
rc=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/InstaladorBeldafen.Tests/bin/Release/net48/InstaladorBeldafen.Tests.dll -parallel none -noappdomain "$@" \
    | tee "$out" || rc=$?
# Linha final simples: "N passed, N failed"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
    awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
rm -f "$out"
exit $rc
