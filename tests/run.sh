#!/usr/bin/env bash
# Builds, then runs the tests in a private network namespace (needs root): Scan Network sweeps the /24 of the
# machine's first IPv4 address, and inside the namespace the only hosts there are the tests' own.
set -e
cd "$(dirname "$0")/.."
dotnet build tests
ns=fwmtest
ip netns del $ns 2>/dev/null || true
ip netns add $ns
trap 'ip netns del $ns' EXIT
ip -n $ns link set lo up
ip -n $ns link add veth0 type veth peer name veth1
ip -n $ns addr add 10.77.0.1/24 dev veth0
ip -n $ns addr add 10.77.0.2/24 dev veth1
ip -n $ns addr add 10.77.0.3/24 dev veth1
ip -n $ns link set veth0 up
ip -n $ns link set veth1 up
ip netns exec $ns xvfb-run -a dotnet test tests --no-build
