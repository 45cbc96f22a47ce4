#!/bin/bash
# Starts TestGrid on http://127.0.0.1:8080/ in the background: MariaDB with db/TestGrid.sql, the SQL Server
# stand-in (stubs/SqlServer) on 127.0.0.1:1433, fastcgi-mono-server4 on 127.0.0.1:9000 and nginx in front.
# Installs missing Debian packages first (as root). Logs go to /tmp/testgrid-*.log.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-fastcgi-server4 nginx-light mariadb-server; do
    dpkg -s $package 2>/dev/null | grep -q "ok installed" || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < db/TestGrid.sql

dotnet build -v q -nologo stubs/SqlServer -o /tmp/testgrid-sqlserver
pgrep -f testgrid-sqlserver/SqlServer.dll >/dev/null || nohup dotnet /tmp/testgrid-sqlserver/SqlServer.dll 1433 \
    "Server=127.0.0.1;User ID=testgrid;Password=testgrid;Database=TestGrid" >/tmp/testgrid-sqlserver.log 2>&1 &

dotnet build -v q -nologo src/TestGrid
pgrep -f fastcgi-mono-server4 >/dev/null || nohup fastcgi-mono-server4 /applications=/:"$PWD/src/TestGrid" \
    /socket=tcp:127.0.0.1:9000 >/tmp/testgrid-fastcgi.log 2>&1 &
[ -f /tmp/testgrid-nginx.pid ] && kill -0 "$(cat /tmp/testgrid-nginx.pid)" 2>/dev/null || nginx -p "$PWD/" -c conf/nginx.conf

for try in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/ && echo "TestGrid: http://127.0.0.1:8080/" && exit 0
    sleep 1
done
echo "TestGrid did not answer on http://127.0.0.1:8080/; see /tmp/testgrid-*.log" >&2
exit 1
