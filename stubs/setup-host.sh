#!/usr/bin/env bash
# Prepares this machine for the stand-in servers (stubs/StandIn); run as root before the stand-in.
# Maps the host names the agent uses to 127.0.0.1 in /etc/hosts and installs the stand-in's CA into
# the system store, so the agent (also under Wine) reaches the stand-in with a trusted certificate.
# Usage: stubs/setup-host.sh [state folder]   (default: standin-state)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=$(realpath -m "${1:-standin-state}")

hosts=(agent-api.production.example agent-api.stage.example iot-broker.production.example
       iot-broker.stage.example downloads.vendor.example ps.pndsn.com)
for host in "${hosts[@]}"; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

dotnet run --project "$here/StandIn" -- "$state" --init
command -v update-ca-certificates >/dev/null || { apt-get update -qq && apt-get install -y -qq ca-certificates; }
cp "$state/standin-ca.crt" /usr/local/share/ca-certificates/cyvario-standin-ca.crt
update-ca-certificates >/dev/null
echo "Host names mapped to 127.0.0.1 and the stand-in CA installed ($state/standin-ca.crt)."
