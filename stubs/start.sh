#!/usr/bin/env bash
# The one start command for every start of Program.Main under Mono: no argument (the tray),
# --starthelfer, --chat, --install-autostart, --uninstall-autostart. The tray and the chat window
# need an X display. It builds the Release exe when it is missing, sets the stand-in environment
# (each value only when not already set), runs the program from stubs/ and passes its exit code on.
set -u
STUBS=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$STUBS")
EXE="$ROOT/src/bin/Release/net48/DrameZo.exe"
[ -f "$EXE" ] || dotnet build "$ROOT/src/DrameZo.csproj" -c Release -nologo -v q >&2 || exit 1

BIN="$STUBS/bin"
# The first entry before ';' is what DockerVorhanden finds; the ':' entries are what the system uses.
case "$PATH" in "$BIN;"*) ;; *) export PATH="$BIN;:$BIN:$PATH" ;; esac
export MONO_IOMAP="${MONO_IOMAP:-all}"
export TORDENIA_REPO_DIR="${TORDENIA_REPO_DIR:-$STUBS/tordenia}"
export TORDENIA_DATA_ROOT="${TORDENIA_DATA_ROOT:-$STUBS/.run/data}"
export TORDENIA_LOGS_DIR="${TORDENIA_LOGS_DIR:-$TORDENIA_DATA_ROOT/logs}"

# Docker Desktop is looked up relative to the working directory under Mono (ProgramFiles is empty).
cd "$STUBS" || exit 1
mono "$EXE" "$@"
