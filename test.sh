#!/usr/bin/env bash
# Builds everything and passes all tests, with the stand-in servers the tests need on 127.0.0.1: the Enigma web
# server and the chain (ganache with the PZLR and PUZZLR stand-in contracts).
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null || true; rm -rf "$work"' EXIT

dotnet build Game.slnx
(cd stubs/chain && npm ci --no-audit --no-fund --loglevel=error)

export ENIGMA_PORT=${ENIGMA_PORT:-8081} CHAIN_PORT=${CHAIN_PORT:-8545}
export ENIGMA_URL=http://127.0.0.1:$ENIGMA_PORT CHAIN_URL=http://127.0.0.1:$CHAIN_PORT CHAIN_ADDRESSES=$work/addresses.json
dotnet stubs/enigma/bin/Debug/net10.0/enigma.dll "$ENIGMA_PORT" > "$work/enigma.log" 2>&1 &
node stubs/chain/chain.js "$CHAIN_ADDRESSES" > "$work/chain.log" 2>&1 &
for i in $(seq 120); do
  grep -q ready "$work/enigma.log" && grep -q ready "$work/chain.log" && break
  sleep 0.5
done
grep -q ready "$work/chain.log" || { cat "$work/chain.log" "$work/enigma.log"; exit 1; }

dotnet test Game.slnx --no-build
