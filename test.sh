#!/usr/bin/env bash
# Builds the program, the tests and the serial-driver stand-in, then runs every test under Mono
# and Xvfb, as root in a private mount namespace so that each run starts as a fresh machine
# (its own HOME, registry and shared trial store). Tests marked FreshMachine get a run of their own.
set -e
cd "$(dirname "$0")"
dotnet build tests/ModbusScanner.Tests.csproj -c Release -v q -nologo
gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472 -name xunit.console.exe)
run() {
  unshare -m bash -c '
    mkdir -p /usr/share/ModbusScanner && mount -t tmpfs none /usr/share/ModbusScanner
    export HOME=$(mktemp -d) PTY_LINE_DIR=$(mktemp -d) no_proxy=127.0.0.1,localhost MONO_IOMAP=all
    timeout 1800 xvfb-run -a -s "-screen 0 1024x768x24" env LD_PRELOAD=$PWD/stubs/ptyserial.so \
      mono "$0" tests/bin/Release/net48/ModbusScanner.Tests.dll -noshadow -xml "$1" "${@:2}"' "$runner" "$@"
  local rc=$?
  pkill -f "$PWD/stubs/" || true # stand-ins left by a test that did not finish
  return $rc
}
status=0
rm -f /tmp/modbus-tests-1.xml /tmp/modbus-tests-2.xml
run /tmp/modbus-tests-1.xml -notrait Category=FreshMachine || status=1
run /tmp/modbus-tests-2.xml -trait Category=FreshMachine || status=1
python3 - <<'PY'
import xml.etree.ElementTree as ET
total = [0, 0]
for f in ("/tmp/modbus-tests-1.xml", "/tmp/modbus-tests-2.xml"):
    for a in ET.parse(f).getroot().iter("assembly"):
        total[0] += int(a.get("passed", 0)); total[1] += int(a.get("failed", 0)) + int(a.get("errors", 0))
print(f"{total[0]} passed, {total[1]} failed")
PY
exit $status
