#!/usr/bin/env bash
# Starts the CRM API stand-in (stubs/CrmApi, built first), runs the given command with https_proxy
# and SSL_CERT_FILE pointing at it, stops it, and exits with the command's exit code.
# The stand-in's system name and token are the ones in example/settings.json and the tests.
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${CRM_API_PORT:-18443}
dir=$(mktemp -d)
dotnet "$here/CrmApi/bin/Debug/net10.0/CrmApi.dll" demo demo-token "$port" "$dir/api.pem" &
pid=$!
for i in $(seq 100); do
  [ -f "$dir/api.pem" ] || ! kill -0 "$pid" 2>/dev/null && break
  sleep 0.1
done
[ -f "$dir/api.pem" ] || { echo "the CRM API stand-in did not start" >&2; kill "$pid" 2>/dev/null; exit 1; }
https_proxy="http://127.0.0.1:$port" SSL_CERT_FILE="$dir/api.pem" "$@"
rc=$?
kill "$pid"
rm -rf "$dir"
exit $rc
