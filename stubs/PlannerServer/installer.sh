#!/bin/sh
# Stand-in for the Planner client installer that the server stand-in serves as the client package.
# It installs nothing: it waits for the client to close, then starts it again.
# Usage: installer.sh PATH-OF-THE-CLIENT [ARGUMENTS...]
sleep 2
echo "installer stand-in: starting $1 again"
exec "$@"
