#!/usr/bin/env bash
# Starts the dictation program on this machine's X display, with what it needs from stubs/ and Debian:
# - the model hub: python3 -m http.server on 127.0.0.1:DIKTAT_HUB_PORT (default 8780) over DIKTAT_HUB_DIR
#   (default ~/.cache/diktat-hub), where the placeholder ggml-base-q5_1.bin ("lmgg", then zero bytes up to 57 MiB)
#   is made; DIKTAT_MODELL_URL points the program at it;
# - the mail server: Debian's aiosmtpd (Debian's /usr/bin/python3) on 127.0.0.1:DIKTAT_SMTP_PORT (default 8025), printing each mail;
# - the speech engine stand-in diktat-whisper.exe, linked beside Diktat.exe;
# - the microphone stand-in libwinmm.so (beside Diktat.exe), fed from the WAV that DIKTAT_MIKROFON names;
# - ALSA's null device as the speaker where there is no sound card (stubs/asound.conf).
set -u
here=$(cd "$(dirname "$0")" && pwd)
bin="$here/../src/Diktat/bin/Debug/net48"
hub=${DIKTAT_HUB_DIR:-$HOME/.cache/diktat-hub}
hub_port=${DIKTAT_HUB_PORT:-8780}
smtp_port=${DIKTAT_SMTP_PORT:-8025}
mkdir -p "$hub"
if [ ! -f "$hub/ggml-base-q5_1.bin" ]; then
  printf lmgg > "$hub/ggml-base-q5_1.bin"
  truncate -s 57M "$hub/ggml-base-q5_1.bin"
fi
python3 -m http.server "$hub_port" --bind 127.0.0.1 --directory "$hub" > /dev/null 2>&1 &
pids=$!
/usr/bin/python3 -u -m aiosmtpd -n -l "127.0.0.1:$smtp_port" &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
ln -sf "$here/diktat-whisper.exe" "$bin/diktat-whisper.exe"
export DIKTAT_MODELL_URL=${DIKTAT_MODELL_URL:-http://127.0.0.1:$hub_port/}
export DIKTAT_MIKROFON=${DIKTAT_MIKROFON:-}
[ -e /proc/asound/card0 ] || export ALSA_CONFIG_PATH="$here/asound.conf"
echo "Mail server: 127.0.0.1 port $smtp_port, STARTTLS off. Microphone: ${DIKTAT_MIKROFON:-(none)}"
cd "$bin" && mono Diktat.exe
