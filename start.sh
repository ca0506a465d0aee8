#!/usr/bin/env bash
# Starts the device stand-in (stubs/ups_device.py) on a socat pty pair and the tool under Mono, on
# Xvfb where there is no display. Choose /tmp/ups-tool as the port; received images land in
# /tmp/ups-out. Closing the window stops the stand-in.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/pty_modem_lines.so stubs/pty_modem_lines.c -ldl
dotnet build src/fxSeriesUpdateTool
mkdir -p /tmp/ups-out
socat pty,raw,echo=0,link=/tmp/ups pty,raw,echo=0,link=/tmp/ups-tool &
trap 'kill $(jobs -p)' EXIT
sleep 1
python3 stubs/ups_device.py /tmp/ups /tmp/ups-out &
display=; [ -n "$DISPLAY" ] || display="xvfb-run -a"
LD_PRELOAD=$PWD/stubs/pty_modem_lines.so $display mono src/fxSeriesUpdateTool/bin/Debug/net48/fxSeriesUpdateTool.exe
