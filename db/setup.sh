#!/usr/bin/env bash
# Installs and starts the local Firebird 3 server (Debian's firebird3.0-server, no systemd
# needed), then makes the user and the database that src/App.config names. Safe to run again.
set -euo pipefail

DB_USER=FBPERFORMANCE
DB_PASSWORD=fbperformance
DB_FILE=/var/lib/firebird/3.0/data/fbperformance.fdb

if ! dpkg -s firebird3.0-server >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server >/dev/null
fi

# The init script makes the runtime folder and runs fbguard -daemon -forever as user firebird.
/etc/init.d/firebird3.0 start
for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break
    sleep 1
done

# SYSDBA's password is the one the package generated.
. /etc/firebird/3.0/SYSDBA.password
SCRATCH=/var/lib/firebird/3.0/data/setup-scratch.fdb
isql-fb -q -bail <<SQL
create database 'localhost:$SCRATCH' user '$ISC_USER' password '$ISC_PASSWORD';
create or alter user $DB_USER password '$DB_PASSWORD';
grant create database to user $DB_USER;
commit;
drop database;
SQL

if [ ! -f "$DB_FILE" ]; then
    isql-fb -q -bail <<SQL
create database 'localhost:$DB_FILE' user '$DB_USER' password '$DB_PASSWORD' default character set UTF8;
SQL
fi
echo "Firebird is up on 127.0.0.1:3050 with database $DB_FILE"
