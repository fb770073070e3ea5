#!/bin/sh
# Stand-in for programs that jobs start and this machine lacks: Windows' shutdown.exe and
# SystemPropertiesProtection.exe, and the product's PELRAVEL.NotifyServer.exe. The build lays it
# out under each name; it appends its name and arguments to the file that the setting
# PELRAVEL_PROGRAM_RECORD names, and exits 0.
echo "$(basename "$0") $*" >> "${PELRAVEL_PROGRAM_RECORD:-/dev/null}"
