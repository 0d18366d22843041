#!/usr/bin/env bash
# STAND-IN: the run environment. The programs expect a Windows PC on a home network that reaches the
# service's servers; this script makes that here and runs one command inside it:
#   a network namespace with lo and one veth adapter "eth0" holding an IPv4 address (its peer in a
#   second namespace, nothing beyond), a hosts file mapping every host name the code names to
#   loopback or that adapter, the check server (stubs/CheckServer, 127.0.0.1 with 127.0.0.2 as its
#   alternate) and Debian's mosquitto (MQTT broker) inside it; the router stand-in's state file
#   (stubs/Router) out/stubs/router.state, made once with a new UDN and kept between runs; the
#   network list stand-in's state file (stubs/NetworkList) out/stubs/networks.state; a fresh copy of
#   the registry seed stubs/registry as MONO_REGISTRY_PATH; the RealWoW driver stand-in's state file
#   (stubs/RealWoWDriver) out/stubs/realwow.state; stubs/bin (netsh, xdg-open) first on PATH.
# Usage (as root, after the build): bash stubs/netenv.sh COMMAND [ARGS...]
# The command runs in the current folder with MONO_IOMAP=all; what was started is stopped by process
# id and the namespaces are removed at the end. Servers log to out/stubs/*.log.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
OUT="$ROOT/out"
NS="nwcheck$$"
PEER="${NS}p"
ADDR=10.213.0.2
PEERADDR=10.213.0.1
PIDS=()

cleanup() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    for pid in "${PIDS[@]}"; do wait "$pid" 2>/dev/null || true; done
    ip netns del "$NS" 2>/dev/null || true
    ip netns del "$PEER" 2>/dev/null || true
    rm -rf "/etc/netns/$NS"
}
trap cleanup EXIT

ip netns add "$NS"
ip netns add "$PEER"
ip link add "${NS}a" type veth peer name "${NS}b"
ip link set "${NS}a" netns "$NS"
ip link set "${NS}b" netns "$PEER"
ip -n "$NS" link set "${NS}a" name eth0
ip -n "$NS" link set lo up
ip -n "$NS" addr add "$ADDR/24" dev eth0
ip -n "$NS" link set eth0 up
ip -n "$PEER" addr add "$PEERADDR/24" dev "${NS}b"
ip -n "$PEER" link set "${NS}b" up

mkdir -p "/etc/netns/$NS"
cat > "/etc/netns/$NS/hosts" <<HOSTS
127.0.0.1 localhost
127.0.0.1 stun.nwcheck.example stun.service.example wolcheck.example wol-relay.example relay.service.example mqtt.service.example
$ADDR $(hostname)
HOSTS
: > "/etc/netns/$NS/resolv.conf"

mkdir -p "$OUT/stubs"
rm -rf "$OUT/stubs/registry"
cp -r "$ROOT/stubs/registry" "$OUT/stubs/registry"
ROUTER="$OUT/stubs/router.state"
[ -f "$ROUTER" ] || printf 'udn uuid:%s\nname Home router (stand-in)\nexternal 198.51.100.7\n' \
    "$(cat /proc/sys/kernel/random/uuid)" > "$ROUTER"
ip netns exec "$NS" mono "$OUT/stubs/CheckServer.exe" > "$OUT/stubs/checkserver.log" 2>&1 &
PIDS+=($!)
ip netns exec "$NS" mosquitto -p 1883 > "$OUT/stubs/mosquitto.log" 2>&1 &
PIDS+=($!)
for i in $(seq 100); do
    ip netns exec "$NS" ss -lnt | grep -q '127.0.0.2:3479' && ip netns exec "$NS" ss -lnt | grep -q ':1883' && break
    sleep 0.1
done

set +e
ip netns exec "$NS" env PATH="$ROOT/stubs/bin:$PATH" MONO_IOMAP=all MONO_REGISTRY_PATH="$OUT/stubs/registry" NWCHECK_ADAPTER=eth0 NWCHECK_ADDRESS="$ADDR" NWCHECK_ROUTER="$ROUTER" \
    NWCHECK_NETWORKS="$OUT/stubs/networks.state" NWCHECK_REALWOW="$OUT/stubs/realwow.state" "$@"
rc=$?
set -e
exit $rc
