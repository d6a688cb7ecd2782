#!/bin/bash
# The lab for Scan for IP Ranges (ScanIP): two network namespaces joined by a veth, no default routes.
#   labagent: lo and 10.77.0.1/24; /etc/netns/labagent/hosts maps this host's name to 10.77.0.1 alone.
#   labprn:   the printer stand-in (Debian's snmpd, stubs/printer/snmpd.conf) on 10.77.0.5:16100, with a
#             second interface 10.78.1.5/24 (a veth to nowhere), so its ipRouteDest holds 10.78.1.0.
# Usage: stubs/lab.sh up [server] | down      Run programs in it with: ip netns exec labagent COMMAND
#   up server: also joins localhost:8443 in labagent to the server stand-in (stubs/standins.sh start) through a
#   unix socket (socat), so the desktop program can log in; nothing else leaves the lab.
# down also removes /usr/share/CyriVio/LabradorSettings.json when it holds the lab's ranges or scanip / cleanPrinters.
cd "$(dirname "$0")/.."
ROOT=$PWD
RUN=/tmp/labrador-lab

down() {
    for p in "$RUN"/*.pid; do
        [ -f "$p" ] || continue
        pid=$(cat "$p")
        kill "$pid" 2>/dev/null
        for i in $(seq 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
    done
    for ns in labagent labprn; do
        ip netns del $ns 2>/dev/null
        rm -rf /etc/netns/$ns
    done
    rmdir /etc/netns 2>/dev/null
    rm -rf "$RUN"
    return 0
}

up() {
    down
    mkdir -p "$RUN/snmp" /etc/netns/labagent
    ip netns add labagent && ip netns add labprn || return 1
    ip link add labveth0 type veth peer name labveth1 || return 1
    ip link set labveth0 netns labagent
    ip link set labveth1 netns labprn
    ip -n labagent addr add 10.77.0.1/24 dev labveth0
    ip -n labprn addr add 10.77.0.5/24 dev labveth1
    ip -n labprn link add labveth2 type veth peer name labveth3
    ip -n labprn addr add 10.78.1.5/24 dev labveth2
    for l in lo labveth0; do ip -n labagent link set $l up; done
    for l in lo labveth1 labveth2; do ip -n labprn link set $l up; done
    printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(hostname)" > /etc/netns/labagent/hosts
    echo 'nameserver 127.0.0.1' > /etc/netns/labagent/resolv.conf
    # The printer's config answers loopback only; the lab's community line is added beside it.
    echo 'rocommunity public 10.77.0.0/24' > "$RUN/lab.conf"
    SNMP_PERSISTENT_DIR="$RUN/snmp" MIBS= ip netns exec labprn snmpd -C -c "$ROOT/stubs/printer/snmpd.conf,$RUN/lab.conf" \
        -I -ifTable -Lf "$RUN/snmpd.log" -p "$RUN/snmpd.pid" udp:10.77.0.5:16100 || return 1
    local ok=
    for i in $(seq 25); do
        MIBS= ip netns exec labagent snmpget -v2c -c public -t 0.2 -r 0 10.77.0.5:16100 1.3.6.1.2.1.1.5.0 >/dev/null 2>&1 && ok=1 && break
        sleep 0.2
    done
    [ -n "$ok" ] || { echo "lab: the printer does not answer from labagent, see $RUN/snmpd.log"; return 1; }
    [ "$1" = server ] || return 0
    socat UNIX-LISTEN:"$RUN/server.sock",fork TCP:127.0.0.1:8443 >>"$RUN/bridge.log" 2>&1 &
    echo $! > "$RUN/bridge-root.pid"
    ip netns exec labagent socat TCP-LISTEN:8443,bind=127.0.0.1,fork,reuseaddr UNIX-CONNECT:"$RUN/server.sock" >>"$RUN/bridge.log" 2>&1 &
    echo $! > "$RUN/bridge-lab.pid"
}

case "$1" in
    up) up "$2" || { down; exit 1; } ;;
    down)
        down
        # Settings a try in the lab left with its ranges or scanip / cleanPrinters would scan outside it: drop them.
        f=/usr/share/CyriVio/LabradorSettings.json
        if grep -qE '"10\.7[78]\.|"(scanip|cleanPrinters)": true' "$f" 2>/dev/null; then
            rm -f "$f"; echo "lab: removed $f (it held the lab's ranges or scanip / cleanPrinters); log in again"
        fi ;;
    *) echo "usage: $0 up [server] | down"; exit 2 ;;
esac
