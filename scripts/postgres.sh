#!/usr/bin/env bash
# Starts a PostgreSQL 15 cluster "guardian" on 127.0.0.1:5433 (the port the code names) with the
# role guardian/guardian, when it is not already answering. Needs Debian's postgresql-15 and root.
set -euo pipefail
if pg_isready -q -h 127.0.0.1 -p 5433; then exit 0; fi
if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "15 guardian"; then
  pg_createcluster 15 guardian -p 5433 -- --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
pg_ctlcluster 15 guardian start
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5433 && break; sleep 1; done
su postgres -c "psql -p 5433 -qtc \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname='guardian') THEN CREATE ROLE guardian LOGIN SUPERUSER PASSWORD 'guardian'; END IF; END\\\$\\\$\""
