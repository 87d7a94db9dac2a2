#!/usr/bin/env bash
# Starts the Ixrivex API stand-in (application demo-app, users alice and bob) on 127.0.0.1:8090 and
# the AD FS host stand-in with the adapter on 127.0.0.1:8080; Ctrl+C stops both.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/AdfsHost >/dev/null
dotnet build stubs/IxrivexApi >/dev/null
run=$(mktemp -d /tmp/ixrivex-adfs.XXXX)
cp -r stubs/registry "$run/registry"
mkdir -p "$run/eventlog/Application/Ixrivex ADFS"
export MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog"
echo "Adapter log lines land in $run/eventlog/Application"
mono stubs/IxrivexApi/bin/Debug/net48/IxrivexApi.exe 8090 demo-app "Demo application" alice bob &
api=$!
trap 'kill $api' EXIT
sleep 1
mono stubs/AdfsHost/bin/Debug/net48/AdfsHost.exe 8080
