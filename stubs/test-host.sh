#!/usr/bin/env bash
# Test setup, not part of the program: makes (or with "down", removes) a network namespace NAME
# holding one test host at 10.231.N.2, reached from here through a veth pair at 10.231.N.1. The
# Akuvox certificate read accepts only private IPv4 addresses; this host is the project's own.
#   bash stubs/test-host.sh NAME N [down]
set -euo pipefail
name=$1 net=$2
ip netns del "$name" 2>/dev/null || true
ip link del "$name-h" 2>/dev/null || true
[ "${3:-}" = down ] && exit 0
ip netns add "$name"
ip link add "$name-h" type veth peer name "$name-t"
ip link set "$name-t" netns "$name"
ip addr add "10.231.$net.1/24" dev "$name-h"; ip link set "$name-h" up
ip netns exec "$name" ip addr add "10.231.$net.2/24" dev "$name-t"
ip netns exec "$name" ip link set "$name-t" up
ip netns exec "$name" ip link set lo up
