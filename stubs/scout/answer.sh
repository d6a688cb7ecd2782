#!/bin/bash
# Scout agent stand-in, run by socat for each TCP connection (stubs/standins.sh start_scout): reads the
# request up to "<EOF>" and, if it is a Scout Request, answers the XML file named by $1 after a tenth of a
# second, as an agent across a network may; exiting closes it.
IFS= read -r -t 5 -d '>' req
case "$req" in
    *"Scout Request <EOF") IFS= read -r -d '' xml < "$1"; sleep 0.1; printf '%s' "$xml" ;;
esac
