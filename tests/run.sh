#!/usr/bin/env bash
# Installs and starts the S3 stand-in (stubs/), builds the app and the tests, runs the tests, stops the stand-in.
set -eu -o pipefail
cd "$(dirname "$0")/.."
npm ci --prefix stubs --no-audit --no-fund
rm -rf stubs/data
set -m
npm start --prefix stubs > stubs/s3rver.log 2>&1 &
server=$!
trap 'kill -- -$server 2>/dev/null || true' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/4568) 2>/dev/null && break; sleep 0.2; done
dotnet build
dotnet test --no-build
