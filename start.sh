#!/usr/bin/env bash
# Builds, starts the exchange replacement on 127.0.0.1:$EXCHANGE_PORT (default 8080) and the
# program with every web request pointed at it. The program runs in run/, where its prefs, log and
# a copy of Assets/ are kept; type console commands on standard input.
set -e
cd "$(dirname "$0")"
dotnet build TradingBot.slnx -v q -nologo -clp:ErrorsOnly
port=${EXCHANGE_PORT:-8080}
mkdir -p run
[ -d run/Assets ] || cp -r Assets run/
dotnet stubs/Exchange/bin/Debug/net10.0/Exchange.dll "$port" &
exchange=$!
trap 'kill $exchange 2>/dev/null' EXIT
sleep 1
cd run
UNITY_WEB_BASE=http://127.0.0.1:$port dotnet ../example/bin/Debug/net10.0/Example.dll
