#!/usr/bin/env bash
# Makes sure PostgreSQL runs on this machine and that the role and databases the settings name exist
# (host/appsettings.json: pririvel/pririvel; the tests use their own database, pririvel_test).
set -euo pipefail
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /etc/postgresql | sort -V | tail -n 1)
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
for _ in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
psql_su() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
psql_su "-c \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname='pririvel') THEN CREATE ROLE pririvel LOGIN PASSWORD 'pririvel'; END IF; END\\\$\\\$\""
for db in pririvel pririvel_test; do
  [ "$(psql_su "-c \"SELECT 1 FROM pg_database WHERE datname='$db'\"")" = "1" ] || psql_su "-c \"CREATE DATABASE $db OWNER pririvel\""
done
