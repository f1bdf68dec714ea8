#!/usr/bin/env bash
# Stand-in for SQL Server: sets up the PostgreSQL server that stubs/SqlServer talks to.
# Installs PostgreSQL if missing, starts it, and creates the role and the database that a
# SQL Server connection string names. Idempotent.
#   bash stubs/SqlServer/setup-db.sh ["Data Source=localhost;Initial Catalog=BelroNia;Integrated Security=True"]
#   bash stubs/SqlServer/setup-db.sh path/to/appsettings.json
# The string is read from the appsettings.json given, or without an argument from the shipped
# BelroNia.Electron/Shared/appsettings.json (ConnectionStrings:productionDB). Integrated Security gives a superuser role named as the OS
# user, reached over the local socket (peer authentication); User ID/Password give a password
# role with CREATEDB, reached over TCP.
set -euo pipefail
[ -f "${1:-}" ] && set -- "$(realpath "$1")"
cd "$(dirname "$0")/../.."

cs="${1:-}"
settings=BelroNia.Electron/Shared/appsettings.json
if [ -f "$cs" ]; then
    settings=$cs
    cs=""
fi
if [ -z "$cs" ] && [ -f "$settings" ]; then
    cs=$(sed -n 's/.*"productionDB"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p' "$settings" | head -n1)
fi
case "$cs" in ""|"{{ConnectionStringProduction}}") cs="Data Source=localhost;Integrated Security=True" ;; esac

if ! command -v pg_ctlcluster >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q postgresql
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -n1)
if ! pg_lsclusters -h | grep -q "^$version main"; then
    pg_createcluster "$version" main
fi
if ! pg_lsclusters -h | grep -q "^$version main .* online"; then
    pg_ctlcluster "$version" main start
fi
for _ in $(seq 1 30); do pg_isready -q && break; sleep 1; done

# Value of a key (or one of its synonyms) in the connection string, quotes removed.
field() {
    local IFS=';' part key
    for part in $cs; do
        key=$(echo "${part%%=*}" | tr -d ' ' | tr '[:upper:]' '[:lower:]')
        for name in "$@"; do
            if [ "$key" = "$name" ]; then
                echo "${part#*=}" | sed "s/^[[:space:]]*//; s/[[:space:]]*$//; s/^[\"']//; s/[\"']$//"
                return
            fi
        done
    done
}

psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
literal() { printf "'%s'" "${1//\'/\'\'}"; }
ident() { printf '"%s"' "${1//\"/\"\"}"; }

database=$(field "initialcatalog" "database")
user=$(field "userid" "uid" "user")
password=$(field "password" "pwd")
integrated=$(field "integratedsecurity" "trusted_connection" | tr '[:upper:]' '[:lower:]')

if [ -n "$integrated" ] && [ "$integrated" != "false" ] && [ "$integrated" != "no" ]; then
    role="${SUDO_USER:-$(id -un)}"
    if [ -z "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = $(literal "$role")")" ]; then
        psql_admin -c "CREATE ROLE $(ident "$role") LOGIN SUPERUSER"
    fi
else
    role="$user"
    if [ -z "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = $(literal "$role")")" ]; then
        psql_admin -c "CREATE ROLE $(ident "$role") LOGIN CREATEDB PASSWORD $(literal "$password")"
    else
        psql_admin -c "ALTER ROLE $(ident "$role") PASSWORD $(literal "$password")"
    fi
fi

if [ -n "$database" ] && [ -z "$(psql_admin -c "SELECT 1 FROM pg_database WHERE datname = $(literal "$database")")" ]; then
    psql_admin -c "CREATE DATABASE $(ident "$database") OWNER $(ident "$role")"
fi
echo "PostgreSQL $version ready: role $role${database:+, database $database}"
