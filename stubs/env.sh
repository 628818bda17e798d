# Environment of the stand-ins (source it): their shared state folder, the command stand-ins on PATH
# and the Windows API stand-in library on LD_LIBRARY_PATH.
stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export BELDAFEN_STUB_STATE="${BELDAFEN_STUB_STATE:-/var/lib/beldafen-stubs}"
export PATH="$stubs_dir/bin:$PATH"
export LD_LIBRARY_PATH="$stubs_dir/build/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
