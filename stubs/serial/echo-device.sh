#!/bin/sh
# Stand-in for a serial device: an echo device at the path given ($1). socat makes a pty linked
# at that path and sends every byte written to it back, as a device that answers would.
# Stop it by its process id (this script execs socat, so the id is the script's own).
exec socat pty,raw,echo=0,link="$1" exec:cat
