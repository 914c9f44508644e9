#!/usr/bin/env bash
# Builds the program and starts it under Mono with the stand-ins from stubs/ running:
# the licence server (always refuses) and a serial Modbus device on /dev/ttyUSB0
# (19200-8E1, slaves 5 and 17). Extra arguments go to stubs/modbus_device.py.
set -e
cd "$(dirname "$0")"
dotnet build src/ModbusScanner.csproj -c Release -v q -nologo
gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
export PTY_LINE_DIR=$(mktemp -d) MODBUS_SCANNER_API_URL=http://127.0.0.1:8765 no_proxy=127.0.0.1,localhost MONO_IOMAP=all
python3 stubs/licence_server.py 8765 & server=$!
python3 stubs/modbus_device.py --link /dev/ttyUSB0 --baud 19200 --parity E --slave 5:plc --slave 17:sensor "$@" & device=$!
trap 'kill $server $device 2>/dev/null' EXIT
sleep 1
run="env LD_PRELOAD=$PWD/stubs/ptyserial.so mono src/bin/Release/net48/ModbusScanner.exe"
if [ -n "$DISPLAY" ]; then $run; else xvfb-run -a -s "-screen 0 1024x768x24" $run; fi
