#!/usr/bin/env bash
# Stand-in for the Windows machine that SSM is installed on. SSM itself is a host program that
# is not rebuilt; this gives the tools what they read of it:
# - a PostgreSQL cluster on port 9876 (data in /var/tmp/ssm-stand-in, run as the postgres user,
#   password authentication on socket and TCP), started once;
# - `host.sh 160` (the default): CMS_DB_BRANDNEW, made anew from ssm160.sql, and the registry of
#   an SSM 1.60 machine; `host.sh 200`: role ssm_user and SSM_v2.00.0, made anew from ssm200.sql,
#   and the registry of an SSM 2.00 machine (no 1.60 key);
# - the System Manager's config/application.properties, holding the database password;
# - the Recording Server's install folder, whose System/ may hold MS_MASTER.mdb.
# The registry goes into Mono's LocalMachine store, under Wow6432Node (Mono answers
# Is64BitOperatingSystem true), with upper-case value names (ReadRegistry upper-cases them).
# It prints `export PGPASSFILE=...` for the caller to eval: the pgpass file sits beside the
# pg_dump.exe and pg_restore.exe stand-ins, where getPostgreBinDirectory() looks for them.
set -euo pipefail

version=${1:-160}
here=$(cd "$(dirname "$0")" && pwd)
state=/var/tmp/ssm-stand-in
port=9876
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
registry=/etc/mono/registry/LocalMachine/software/wow6432node
uninstall=microsoft/windows/currentversion/uninstall
ssm160_key="$uninstall/{2a3d4159-c2d9-4213-9563-85f2ad9f7424}"
ssm200_key="$uninstall/{74ceff30-80bc-4df8-b5f6-edf615f90355}"
rs_key="$uninstall/{3cc10d16-2943-4280-95f3-081052f2ec77}"

mkdir -p "$state"
if [ ! -s "$state/password" ]; then
    head -c 12 /dev/urandom | base64 | tr -dc 'A-Za-z0-9' > "$state/password"
fi
password=$(cat "$state/password")
printf '*:%s:*:*:%s\n' "$port" "$password" > "$here/pgpass"
chmod 600 "$here/pgpass"

if [ ! -f "$state/pgdata/PG_VERSION" ]; then
    install -d -o postgres -g postgres -m 700 "$state/pgdata"
    runuser -u postgres -- "$pgbin/initdb" -D "$state/pgdata" -U postgres --auth=scram-sha-256 --pwfile="$state/password" >&2
fi
install -d -o postgres -g postgres /var/run/postgresql
if ! runuser -u postgres -- "$pgbin/pg_ctl" -D "$state/pgdata" status > /dev/null; then
    runuser -u postgres -- "$pgbin/pg_ctl" -D "$state/pgdata" -l "$state/pgdata/server.log" -o "-p $port" -w start >&2
fi

sql()
{
    PGPASSFILE="$here/pgpass" PGOPTIONS="-c client_min_messages=warning" "$pgbin/psql" -X -q -v ON_ERROR_STOP=1 -h localhost -p "$port" "$@" >&2
}

# key <path under Wow6432Node> [<name> <type> <value>]...
key()
{
    local dir="$registry/$1"
    shift
    mkdir -p "$dir"
    {
        echo "<values>"
        while [ $# -gt 0 ]; do
            echo "<value name=\"$1\" type=\"$2\">$3</value>"
            shift 3
        done
        echo "</values>"
    } > "$dir/values.xml"
}

case "$version" in
    160)
        sql -U postgres -d postgres -c 'drop database if exists "CMS_DB_BRANDNEW" with (force)' -c 'create database "CMS_DB_BRANDNEW"'
        sql -U postgres -d CMS_DB_BRANDNEW -f "$here/ssm160.sql"
        rm -rf "$registry/$ssm200_key"
        key "$ssm160_key" VERSIONMAJOR int 1 VERSIONMINOR int 60
        key postgresql/services/postgresql-9.1 PORT int "$port"
        ;;
    200)
        sql -U postgres -d postgres -c "do \$\$ begin if not exists (select from pg_roles where rolname = 'ssm_user') then create role ssm_user login; end if; end \$\$" \
            -c "alter role ssm_user password '$password'" \
            -c 'drop database if exists "SSM_v2.00.0" with (force)' -c 'create database "SSM_v2.00.0" owner ssm_user'
        sql -U ssm_user -d SSM_v2.00.0 -f "$here/ssm200.sql"
        rm -rf "$registry/$ssm160_key"
        key "$ssm200_key" VERSIONMAJOR int 2 VERSIONMINOR int 0
        ;;
    *)
        echo "usage: host.sh [160|200]" >&2
        exit 2
        ;;
esac

mkdir -p "$state/SystemManager/config" "$state/RecordingServer/System"
echo "spring.datasource.password=$password" > "$state/SystemManager/config/application.properties"
key quavilor/velnelor/tsm-2100/mgmt PATH string "$state/SystemManager"
key "$rs_key" INSTALLLOCATION string "$state/RecordingServer"

echo "export PGPASSFILE=$here/pgpass"
