#!/usr/bin/env bash
# Starts the game: builds, starts the stub server with the example data (copied once into run/),
# then the host, which reads the player's commands on standard input and ends when it ends.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${STUB_PORT:-5080}"
DATA="${AQUARIUM_DATA:-run}"
dotnet build -nologo -v q Aquarium.sln >&2
if [ ! -f "$DATA/chain.json" ]; then
    mkdir -p "$DATA" && cp -r stubs/StubServer/example/. "$DATA/"
fi
dotnet stubs/StubServer/bin/Debug/net10.0/StubServer.dll "$PORT" "$DATA/chain.json" "$DATA" >&2 &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; do sleep 0.2; done
export AQUARIUM_URL_MAP="${AQUARIUM_URL_MAP:-https://cardano-mainnet.blockfrost.io/api/v0/=http://127.0.0.1:$PORT/api/v0/;https://infura-ipfs.io/=http://127.0.0.1:$PORT/;https://files.example/=http://127.0.0.1:$PORT/}"
export AQUARIUM_PLAYFAB_DIR="${AQUARIUM_PLAYFAB_DIR:-$DATA/playfab}"
export AQUARIUM_PAGE_URL="${AQUARIUM_PAGE_URL:-https://aquarium.example/}"
dotnet example/bin/Debug/net10.0/Example.dll
