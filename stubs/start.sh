#!/usr/bin/env bash
# Stand-in run: starts the local stand-in server (calendar server + GalvoVel sign-in, stubs/) on a
# loopback port, then the program pointed at it with the browser stand-in (stubs/xdg-open) first
# on PATH. The server stops when the program ends. Port: DATERAIL_STUB_PORT (default 5080).
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$stubs")"
url="http://127.0.0.1:${DATERAIL_STUB_PORT:-5080}"
args=(--urls "$url")
[ -d "$stubs/www" ] && args+=(--static "$stubs/www")
dotnet build "$stubs/DateRail.Stubs.csproj" -v q -nologo >/dev/null
dotnet run --no-build --project "$stubs/DateRail.Stubs.csproj" -- "${args[@]}" &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
  curl -fs -o /dev/null "$url/.well-known/openid-configuration" && break
  kill -0 $server 2>/dev/null || { echo "Stand-in server did not start" >&2; exit 1; }
  sleep 0.2
done
cd "$root"
DATERAIL_SERVER="$url" DATERAIL_AUTH="$url" DATERAIL_UPDATES="$url" PATH="$stubs:$PATH" dotnet run --project DateRail.Windows "$@"
