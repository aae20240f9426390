#!/usr/bin/env bash
# Starts the private PostgreSQL cluster that the SQL Server stand-in hands its statements on to:
# Debian's postgresql, trust authentication, loopback only, run as user postgres.
# Installs the package where it is missing; a second call finds the cluster running and returns.
# Settings: FILETRANS_PG_PORT (54329), FILETRANS_PG_DATA (/tmp/filetrans-pg).
set -e
port=${FILETRANS_PG_PORT:-54329}
data=${FILETRANS_PG_DATA:-/tmp/filetrans-pg}
bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1)
if [ -z "$bin" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
	bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
if "$bin/pg_isready" -q -h 127.0.0.1 -p "$port"; then
	exit 0
fi
as_postgres() { if [ "$(id -un)" = postgres ]; then "$@"; else su postgres -s /bin/sh -c "$(printf '%q ' "$@")"; fi; }
if [ ! -f "$data/PG_VERSION" ]; then
	mkdir -p "$data"
	chown postgres "$data"
	as_postgres "$bin/initdb" -D "$data" -U postgres --auth=trust -E UTF8 >/dev/null
fi
as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
	-o "-h 127.0.0.1 -p $port -k $data" start >/dev/null
as_postgres "$bin/psql" -h 127.0.0.1 -p "$port" -U postgres -tAc \
	"select 1 from pg_database where datname = 'filetrans'" | grep -q 1 \
	|| as_postgres "$bin/createdb" -h 127.0.0.1 -p "$port" -U postgres filetrans
