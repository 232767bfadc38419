#!/usr/bin/env bash
# Makes the stand-ins ready and runs the given command with them: an Xvfb display when there is no
# DISPLAY, the portal stand-in (stubs/portal.py) behind https_proxy with a certificate that Mono
# trusts, and stubs/bin (the powershell.exe stand-in) on PATH. Stops what it started.
# Usage: bash stubs/run.sh COMMAND [ARGS...]
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
port=${PORTAL_PORT:-3128}
started=()
stop() { for pid in "${started[@]}"; do kill "$pid" 2>/dev/null; done; }
trap stop EXIT
if [ -z "${DISPLAY:-}" ]; then
    display=$(mktemp)
    Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>"$display" 2>/dev/null & started+=($!)
    for i in $(seq 100); do [ -s "$display" ] && break; sleep 0.1; done
    export DISPLAY=:$(cat "$display"); rm -f "$display"
fi
if [ ! -f "$stubs/cert/cert.pem" ]; then
    mkdir -p "$stubs/cert"
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=pos-portal.example \
        -addext subjectAltName=DNS:pos-portal.example \
        -keyout "$stubs/cert/key.pem" -out "$stubs/cert/cert.pem" 2>/dev/null || exit 1
fi
# Mono's store keeps one file per subject, so the one of an earlier certificate goes first.
rm -f "${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$stubs/cert/cert.pem").0"
cert-sync --user "$stubs/cert/cert.pem" >/dev/null || exit 1
python3 "$stubs/portal.py" "$port" "$stubs/cert/cert.pem" "$stubs/cert/key.pem" & started+=($!)
for i in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export https_proxy=http://127.0.0.1:$port PATH="$stubs/bin:$PATH"
"$@"
