#!/usr/bin/env bash
# Stand-in runner: starts the stand-in Branelin server (branelin_server.py on 127.0.0.1:443) and, where
# there is no screen, Xvfb; runs the command given; waits while a widget it launched still runs
# (Program.Main relaunches itself from ~/.local/share/AlriLin), then stops what it started.
# Run stubs/setup.sh first, once per machine.
set -u
here=$(cd "$(dirname "$0")" && pwd)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
python3 "$here/branelin_server.py" /usr/local/share/ca-certificates/branelin.example.crt \
  /etc/ssl/private/branelin.example.key &
pids+=($!)
if [ -z "${DISPLAY:-}" ]; then
  n=99
  while [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=:$n
  for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
fi
for _ in $(seq 50); do (: </dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
"$@"
rc=$?
while pgrep -f "$HOME/.local/share/AlriLin/AlriLin.exe" >/dev/null; do sleep 1; done
exit $rc
