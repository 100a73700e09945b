#!/usr/bin/env bash
# Stand-in printers: starts Debian's snmpd as SN-0001 on 127.0.0.2 and SN-0002 on 127.0.0.3,
# unless the instance from an earlier run still answers.
dir=$(cd "$(dirname "$0")" && pwd)
for n in 1 2; do
    pid=/tmp/snmpagent-printer$n.pid
    if [ -f "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null; then continue; fi
    snmpd -m "" -I -smux -C -c "$dir/printer$n.conf" -p "$pid" "udp:127.0.0.$((n + 1)):161"
done
