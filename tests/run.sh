#!/usr/bin/env bash
# Restores and builds the tests, starts the stand-in calendar service, and runs the tests through it.
# HTTPS_PROXY and SSL_CERT_FILE are set for the test run only, never for the restore or build.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj
dotnet build stubs/CalendarService/CalendarService.csproj
work=$(mktemp -d)
dotnet stubs/CalendarService/bin/Debug/net10.0/CalendarService.dll "$work/calendar.json" "$work/ca.pem" > "$work/service.out" &
service=$!
trap 'kill $service; rm -rf "$work"' EXIT
for _ in $(seq 150); do grep -q listening "$work/service.out" && break; sleep 0.2; done
port=$(sed -n 's/^listening on 127.0.0.1://p' "$work/service.out")
CALENDAR_DATA="$work/calendar.json" HTTPS_PROXY="http://127.0.0.1:$port" SSL_CERT_FILE="$work/ca.pem" TZ=UTC \
  dotnet test tests/Tests.csproj --no-build
