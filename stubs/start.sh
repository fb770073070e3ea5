#!/bin/sh
# Starts the host as this machine runs it: the stand-ins it needs, then the host itself in the
# foreground. Settings may be given beforehand: PELRAVEL_DEVICE (device description),
# PELRAVEL_PORT (command port), MONO_REGISTRY_PATH (registry folder).
here=$(cd "$(dirname "$0")/.." && pwd)
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$here/run/registry}"
export PELRAVEL_DEVICE="${PELRAVEL_DEVICE:-$here/stubs/device.ini}"
export PELRAVEL_TASK_SERVICE="TaskSchedulerStandIn.TaskService, TaskSchedulerStandIn"
mkdir -p "$MONO_REGISTRY_PATH"
pgrep -x explorer >/dev/null || { "$here/out/explorer" & }
# mono names a process after its runtime binary, and the host finds its running instance by the
# process name PELRAVEL.CentralServer: run it from a copy of the runtime under that name.
[ -x "$here/out/PELRAVEL.CentralServer" ] || cp "$(readlink -f "$(command -v mono)")" "$here/out/PELRAVEL.CentralServer"
exec "$here/out/PELRAVEL.CentralServer" "$here/out/PELRAVEL.CentralServer.exe" "$@"
