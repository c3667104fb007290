#!/usr/bin/env bash
# Builds both parts, starts the DCS stand-in in the background and runs the service until Control+C.
set -e
cd "$(dirname "$0")"
dotnet build WorkflowAPI.slnx
mono stubs/Dcs/bin/Debug/net48/DcsStandIn.exe &
dcs=$!
trap 'kill $dcs' EXIT
cd WorkflowAPI.Host/bin/Debug/net48
mono WorkflowAPI.Host.exe
