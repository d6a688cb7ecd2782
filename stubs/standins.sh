#!/bin/bash
# Starts and stops the stand-ins that the tests and tries use (see README):
#   the printers (Debian's snmpd) on 127.0.0.2 and 127.0.0.3, UDP 16100;
#   the Scout agent (Debian's socat) on 127.0.0.4, TCP 16100;
#   the Labrador web server stand-in (stubs/DcaServer) on https://localhost:8443/.
# Usage: stubs/standins.sh start | stop | test [dotnet test options]   (test: start, run the tests, stop)
cd "$(dirname "$0")/.."
ROOT=$PWD
RUN=/tmp/labrador-standins
PORT=8443

start_printers() {
    : # issue 2 / 4: snmpd for 127.0.0.2 (stubs/printer) and 127.0.0.3 (stubs/printer2)
    # issue 4: the second printer, no system config (-C), no interface table (-I -ifTable: the config gives the MAC)
    mkdir -p "$RUN/printer2"
    SNMP_PERSISTENT_DIR="$RUN/printer2" MIBS= snmpd -C -c "$ROOT/stubs/printer2/snmpd.conf" -I -ifTable \
        -Lf "$RUN/printer2.log" -p "$RUN/printer2.pid"
}

start_scout() {
    # socat on 127.0.0.4:16100 answering stubs/scout: one answer.sh per connection
    socat TCP-LISTEN:16100,bind=127.0.0.4,reuseaddr,fork \
        EXEC:"bash $ROOT/stubs/scout/answer.sh $ROOT/stubs/scout/scout.xml" &
    echo $! > "$RUN/scout.pid"
}

start_server() {
    : # issue 3: stubs/DcaServer on https://localhost:$PORT/, data in $RUN/dcaserver, certificate trusted
}

stop() {
    for p in "$RUN"/*.pid; do
        [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null
        rm -f "$p"
    done
    return 0
}

case "$1" in
    start) mkdir -p "$RUN"; start_printers; start_scout; start_server ;;
    stop) stop ;;
    test)
        mkdir -p "$RUN"; start_printers; start_scout; start_server
        shift
        xvfb-run -a dotnet test "$ROOT/tests/Tests.csproj" "$@" 2>&1 | tee "$RUN/test.log"
        rc=${PIPESTATUS[0]}
        stop
        grep -E "Passed!|Failed!" "$RUN/test.log" | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
        exit $rc ;;
    *) echo "usage: $0 start|stop|test"; exit 2 ;;
esac
