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
    # issue 2 / 4: one snmpd per stubs/printer*/snmpd.conf (its agentaddress: 127.0.0.2, 127.0.0.3 ...),
    # no system config (-C), no interface table (-I -ifTable: the config gives the MAC), state in $RUN/<name>
    for conf in "$ROOT"/stubs/printer*/snmpd.conf; do
        name=$(basename "$(dirname "$conf")")
        addr=$(awk '$1 == "agentaddress" { print $2 }' "$conf")
        mkdir -p "$RUN/$name"; rm -f "$RUN/$name/snmpd.conf"
        SNMP_PERSISTENT_DIR="$RUN/$name" MIBS= snmpd -C -c "$conf" -I -ifTable -Lf "$RUN/$name.log" -p "$RUN/$name.pid"
        for i in $(seq 50); do
            SNMP_PERSISTENT_DIR="$RUN/$name" MIBS= snmpget -v2c -c public -t 0.2 -r 0 "$addr" 1.3.6.1.2.1.1.5.0 >/dev/null 2>&1 && break
            sleep 0.2
        done
    done
}

start_scout() {
    # socat on 127.0.0.4:16100 answering stubs/scout: one answer.sh per connection
    socat TCP-LISTEN:16100,bind=127.0.0.4,reuseaddr,fork \
        EXEC:"bash $ROOT/stubs/scout/answer.sh $ROOT/stubs/scout/scout.xml" &
    echo $! > "$RUN/scout.pid"
}

start_server() {
    # issue 3: stubs/DcaServer on https://localhost:$PORT/, data fresh from the seed in $RUN/dcaserver
    # (its certificate server.pfx/.crt is kept between starts), the certificate trusted by the system and Mono.
    local data="$RUN/dcaserver" crt=/usr/local/share/ca-certificates/labrador-dcaserver.crt
    dotnet build -v q -nologo "$ROOT/stubs/DcaServer/DcaServer.csproj" >"$RUN/dcaserver-build.log" 2>&1 \
        || { cat "$RUN/dcaserver-build.log"; return 1; }
    mkdir -p "$data"
    find "$data" -mindepth 1 -maxdepth 1 ! -name 'server.pfx' ! -name 'server.crt' -exec rm -rf {} +
    dotnet "$ROOT/stubs/DcaServer/bin/Debug/net10.0/DcaServer.dll" "$data" "$PORT" >"$RUN/dcaserver.log" 2>&1 &
    echo $! >"$RUN/dcaserver.pid"
    for i in $(seq 100); do [ -f "$data/server.crt" ] && break; sleep 0.1; done
    if ! cmp -s "$data/server.crt" "$crt"; then
        # An older certificate for localhost goes out first: cert-sync files both under one name, and
        # replacing one by the other in a single run leaves neither in Mono's store.
        [ -f "$crt" ] && rm "$crt" && update-ca-certificates >"$RUN/dcaserver-trust.log" 2>&1
        cp "$data/server.crt" "$crt" && update-ca-certificates >>"$RUN/dcaserver-trust.log" 2>&1
    fi
    for i in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "DcaServer did not answer, see $RUN/dcaserver.log"; return 1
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
