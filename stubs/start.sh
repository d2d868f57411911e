#!/usr/bin/env bash
# Starts the SQL Server stand-in (SqlServerStandIn/Program.cs): MariaDB behind a small TDS listener
# on the port of src/appsettings.json. Installs MariaDB where it is missing (as root); a second run
# leaves what is already running alone.
set -e
cd "$(dirname "$0")/.."
PORT=$(grep -o '127\.0\.0\.1,[0-9]*' src/appsettings.json | cut -d, -f2)

if ! command -v mysqld_safe >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    setsid mysqld_safe >/dev/null 2>&1 < /dev/null &
    for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi

# The stand-in's own MariaDB user, the `dbo` database for SQL Server's dbo schema, and the two
# sys views that let the validator's index query run as it is written.
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS dbo;
CREATE USER IF NOT EXISTS 'standin'@'localhost' IDENTIFIED BY 'standin';
GRANT ALL ON dbo.* TO 'standin'@'localhost';
CREATE OR REPLACE SQL SECURITY INVOKER VIEW sys.objects AS
  SELECT CONCAT(TABLE_SCHEMA,'.',TABLE_NAME) AS object_id, TABLE_NAME AS name,
         CASE TABLE_TYPE WHEN 'BASE TABLE' THEN 'U' ELSE 'V' END AS type
  FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE();
CREATE OR REPLACE SQL SECURITY INVOKER VIEW sys.indexes AS
  SELECT DISTINCT CONCAT(TABLE_SCHEMA,'.',TABLE_NAME) AS object_id, INDEX_NAME AS name,
         CASE WHEN INDEX_NAME = 'PRIMARY' THEN 1 ELSE 0 END AS is_primary_key
  FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE();
GRANT SELECT ON sys.objects TO 'standin'@'localhost';
GRANT SELECT ON sys.indexes TO 'standin'@'localhost';
SQL

if ! (echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    dotnet build stubs/SqlServerStandIn -c Release -v q -nologo >/dev/null
    setsid dotnet stubs/SqlServerStandIn/bin/Release/net10.0/SqlServerStandIn.dll "$PORT" \
        >/tmp/sqlserver-standin.log 2>&1 < /dev/null &
    for _ in $(seq 60); do (echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 1; done
fi
(echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null || { echo "The stand-in did not start: see /tmp/sqlserver-standin.log" >&2; exit 1; }
echo "SQL Server stand-in on 127.0.0.1,$PORT"
