#!/usr/bin/env bash
# Start command: runs the service in the foreground against the stand-in VK011 device (stubs/VK011Device) on a
# pseudo-terminal pair whose port end is the PortName of the service's configuration.
# Usage: stubs/run.sh <readings file> [title]     Ctrl+C stops the service, then the stand-ins.
set -e
readings=$(realpath "$1")
cd "$(dirname "$0")/.."
dotnet build VK011.slnx -nologo -v q -clp:ErrorsOnly
svc=VK011CSVSvc/bin/Debug/net10.0
dev=stubs/VK011Device/bin/Debug/net10.0
port=$(sed -n 's|.*key="PortName" value="\([^"]*\)".*|\1|p' $svc/VK011CSVSvc.dll.config)
mkdir -p "$(dirname "$port")"
rm -f "$port" "$port.device"
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$port.device" &
socat=$!
trap 'kill $socat $device 2>/dev/null' EXIT
while [ ! -e "$port" ] || [ ! -e "$port.device" ]; do sleep 0.1; done
dotnet $dev/VK011Device.dll "$port.device" "$readings" ${2:+"$2"} &
device=$!
LD_PRELOAD=$PWD/$dev/libmodemlines.so dotnet $svc/VK011CSVSvc.dll
