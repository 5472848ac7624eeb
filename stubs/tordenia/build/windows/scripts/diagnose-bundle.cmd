#!/bin/sh
# Stand-in for the Windows installer's diagnose-bundle.cmd (started by the status page's
# "Diagnose erstellen"): packs the start helper's log folder, <TORDENIA_DATA_ROOT>/logs, into one
# archive on the desktop ($HOME/Desktop, created if missing) and prints the archive's path.
set -e
daten="${TORDENIA_DATA_ROOT:-/usr/share/Tordenia Local}"
mkdir -p "$HOME/Desktop"
archiv="$HOME/Desktop/tordenia-diagnose-$(date +%Y%m%d-%H%M%S).tar.gz"
tar -czf "$archiv" -C "$daten" logs
echo "$archiv"
