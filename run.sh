#!/usr/bin/env bash
# bash run.sh test             installs what is missing, builds and runs the tests
# bash run.sh start [PROFILO]  starts the program, the sample card in "Virtual PCD 00 00"
# Both start pcscd (with vpcd's two virtual readers) and, where there is no display, Xvfb on :99,
# and stop what they started when they end.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mode=${1:-test}
shift || true
missing=$(for p in mono-complete xvfb pcscd vsmartcard-vpcd; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
dotnet build "$here/tests" -nologo -v q
started=()
trap 'kill "${started[@]}" 2>/dev/null || true' EXIT
# vpcd listens for the first virtual card on port 35963 (8C7B) once pcscd has loaded it: a pcscd
# that runs without it is replaced.
vpcd() { grep -q ':8C7B 00000000:0000 0A' /proc/net/tcp; }
if ! vpcd; then
  pkill -x pcscd && sleep 1 || true
  mkdir -p /run/pcscd
  pcscd -f & started+=($!)
fi
until vpcd; do sleep 0.2; done
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 & started+=($!)
  export DISPLAY=:99
  sleep 1
fi
export MONO_IOMAP=all
if [ "$mode" = test ]; then
  cd "$(mktemp -d)"
  mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$here/tests/bin/Debug/net48/ObdeZo.Tests.dll"
else
  dotnet "$here/stubs/TachoCard/bin/Debug/net10.0/TachoCard.dll" "$here/stubs/TachoCard/sample.card" & started+=($!)
  mono "$here/src/bin/Debug/net48/ObdeZo.exe" "$@"
fi
