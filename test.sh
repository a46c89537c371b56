#!/bin/bash
# Builds everything, starts aiosmtpd on a free loopback port and runs the tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build tests
dotnet build example
export SMTP_DIR=$(mktemp -d)/mail SMTP_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT -c aiosmtpd.handlers.Mailbox $SMTP_DIR &
trap "kill $!" EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$SMTP_PORT) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a mono ${NUGET_PACKAGES:-~/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll
