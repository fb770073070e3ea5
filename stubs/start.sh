#!/bin/sh
# Starts the host as this machine runs it: the stand-ins it needs, then the host itself in the
# foreground. Settings may be given beforehand: PELRAVEL_DEVICE (device description),
# PELRAVEL_PORT (command port), MONO_REGISTRY_PATH (registry folder), PELRAVEL_WEBSITE (update
# site; unset, the update server stand-in is started on PELRAVEL_WEB_PORT, default 8765, and its
# HTTPS side on the next port),
# PELRAVEL_RESTORE_STORE (restore point store), PELRAVEL_WMI_EVENTS (folder of told WMI events),
# PELRAVEL_PROGRAM_RECORD (where the stand-ins of the programs that jobs start record their runs).
# The stand-ins that it starts end with the host.
here=$(cd "$(dirname "$0")/.." && pwd)
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$here/run/registry}"
export PELRAVEL_DEVICE="${PELRAVEL_DEVICE:-$here/stubs/device.ini}"
export PELRAVEL_TASK_SERVICE="TaskSchedulerStandIn.TaskService, TaskSchedulerStandIn"
export PELRAVEL_RESTORE_STORE="${PELRAVEL_RESTORE_STORE:-$here/run/restore-points.txt}"
export PELRAVEL_WMI_EVENTS="${PELRAVEL_WMI_EVENTS:-$here/run/events}"
export PELRAVEL_PROGRAM_RECORD="${PELRAVEL_PROGRAM_RECORD:-$here/run/programs.txt}"
# Windows' own programs that jobs start: their stand-ins in the run's Windows folder.
export windir="$here/out/Windows"
export PATH="$windir/System32:$PATH"
mkdir -p "$MONO_REGISTRY_PATH" "$PELRAVEL_WMI_EVENTS"
standins=""
trap 'kill $standins 2>/dev/null' EXIT INT TERM
if [ $# -eq 0 ]; then
    # The update server stand-in, unless PELRAVEL_WEBSITE points elsewhere, and the installers'.
    if [ -z "$PELRAVEL_WEBSITE" ]; then
        port=${PELRAVEL_WEB_PORT:-8765}
        # Its HTTPS side, for the cloud posts, has a certificate of its own that mono trusts
        # through the user store of the HOME the host runs with.
        export HOME="$here/run/home"
        mkdir -p "$HOME"
        [ -f "$HOME/cert.pem" ] || { openssl req -x509 -newkey rsa:2048 -nodes -keyout "$HOME/key.pem" -out "$HOME/cert.pem" \
            -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -days 365 2>/dev/null && cert-sync --quiet --user "$HOME/cert.pem"; }
        python3 "$here/stubs/update-server/server.py" "$port" "$here/run/posts" "" $((port + 1)) "$HOME/cert.pem" "$HOME/key.pem" &
        standins="$standins $!"
        export PELRAVEL_WEBSITE="http://127.0.0.1:$port/liveupdate.example"
    fi
    mono "$here/out/Install.exe"
    # The product's privileged service.
    mono "$here/out/PipeService.exe" &
    standins="$standins $!"
fi
pgrep -x explorer >/dev/null || { "$here/out/explorer" & standins="$standins $!"; }
# mono names a process after its runtime binary, and the host finds its running instance by the
# process name PELRAVEL.CentralServer: run it from a copy of the runtime under that name.
[ -x "$here/out/PELRAVEL.CentralServer" ] || cp "$(readlink -f "$(command -v mono)")" "$here/out/PELRAVEL.CentralServer"
"$here/out/PELRAVEL.CentralServer" "$here/out/PELRAVEL.CentralServer.exe" "$@"
