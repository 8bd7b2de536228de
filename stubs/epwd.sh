#!/bin/sh
# Stand-in for the endpoint watchdog process EPWD, which 012 EPNetUpdater requires to be running
# (Engine.InstallerMonitor looks it up by name). It runs a copy of sleep named EPWD until it is ended.
# Usage: stubs/epwd.sh [folder for the copy]   (default: $TMPDIR or /tmp)
dir="${1:-${TMPDIR:-/tmp}}"
cp /bin/sleep "$dir/EPWD" && exec "$dir/EPWD" infinity
