#!/usr/bin/env bash
# Stand-in for the mail server's PostgreSQL database: installs Debian's PostgreSQL when missing,
# starts a cluster on 127.0.0.1 at the tool's default port with the tool's default user, password
# and database, and loads the tables of tables.sql. Run as root; safe to run again while it is up.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cd /tmp
bin=/usr/lib/postgresql/15/bin
data=/tmp/settings-pgdata
port=5433
if [ ! -x $bin/pg_ctl ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
as_postgres() { runuser -u postgres -- "$@"; }
if [ ! -f $data/PG_VERSION ]; then
    install -d -o postgres -g postgres $data
    as_postgres $bin/initdb -D $data -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
if ! $bin/pg_isready -q -h /tmp -p $port; then
    # a server that no longer answers (its processes ended) may leave lock files whose PID is reused
    rm -f $data/postmaster.pid /tmp/.s.PGSQL.$port.lock
    as_postgres $bin/pg_ctl -D $data -w -l $data/log \
        -o "-p $port -k /tmp -c listen_addresses=127.0.0.1" start
fi
psql_as() { PGOPTIONS=--client-min-messages=warning psql -h /tmp -p $port -v ON_ERROR_STOP=1 -q "$@"; }
if [ -z "$(psql_as -U postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname='vpop3'")" ]; then
    psql_as -U postgres -c "CREATE ROLE vpop3 LOGIN PASSWORD 'vpop3pass'"
    psql_as -U postgres -c "CREATE DATABASE vpop3 OWNER vpop3"
fi
psql_as -U vpop3 -d vpop3 -f "$here/tables.sql"
