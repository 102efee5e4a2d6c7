#!/usr/bin/env bash
# Starts the tray program on this machine's X display, with what it needs from stubs/: the paste service
# stand-in on 127.0.0.1 (port DIKTAT_PASTE_PORT, default 8765; one file a code in DIKTAT_PASTE_DIR,
# default ~/diktat-paste), Debian's trayer where no system tray runs yet, libuser32.so beside DiktatTray.exe,
# and ALSA's null device as the speaker where there is no sound card.
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${DIKTAT_PASTE_PORT:-8765}
folder=${DIKTAT_PASTE_DIR:-$HOME/diktat-paste}
mkdir -p "$folder"
python3 "$here/paste_service.py" "$port" "$folder" &
pids=$!
tray_owner=$(python3 -c 'import ctypes; x = ctypes.CDLL("libX11.so.6"); x.XOpenDisplay.restype = ctypes.c_void_p; d = ctypes.c_void_p(x.XOpenDisplay(None)); print(x.XGetSelectionOwner(d, x.XInternAtom(d, b"_NET_SYSTEM_TRAY_S0", 0)))')
if [ "$tray_owner" = 0 ]; then
  trayer --edge top --align right --widthtype request --height 32 &
  pids="$pids $!"
fi
trap 'kill $pids 2>/dev/null' EXIT
# Without a sound card, the beep plays into ALSA's null device (stubs/asound.conf).
[ -e /proc/asound/card0 ] || export ALSA_CONFIG_PATH="$here/asound.conf"
export DIKTAT_PASTE_URL=${DIKTAT_PASTE_URL:-http://127.0.0.1:$port/api/index.php}
cd "$here/../src/bin/Debug/net48" && mono DiktatTray.exe
