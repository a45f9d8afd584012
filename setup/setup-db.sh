#!/usr/bin/env bash
# Makes the local PostgreSQL ready for MinoVel: the login role, and the three databases - tree
# (Main), archive (Arch) and event log (Event) - with their tables, made by the repository
# managers' own PostgreSQL creation SQL (Initialize(true) creates a missing database and runs it).
# A database that already exists is left as it is. Run as root with PostgreSQL started.
set -euo pipefail
cd "$(dirname "$0")/.."

# Server and login without the database name; the tests read the same variable.
conn=${MINOVEL_PG:-Host=127.0.0.1;Port=5432;Username=minovel;Password=minovel}
user=$(sed -n 's/.*Username=\([^;]*\).*/\1/p' <<<"$conn")
pass=$(sed -n 's/.*Password=\([^;]*\).*/\1/p' <<<"$conn")

# pg_monitor lets the archive read the size of the server's write-ahead log.
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v user="$user" -v pass="$pass" <<'SQL'
SET client_min_messages = warning;
SELECT format('CREATE ROLE %I LOGIN CREATEDB PASSWORD %L', :'user', :'pass')
    WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
GRANT pg_monitor TO :"user";
SQL

dotnet build MinoVel/MinoVel.csproj --nologo -v q
bin=MinoVel/bin/Debug/net48
MONO_PATH=$bin csharp -r:$bin/MinoVel.dll -r:$bin/Npgsql.dll -e "
try {
    new MinoVel.Data.Dapper.TreeRepositoryManagerPostgreSql(\"$conn;Database=Main\", true).Initialize(true);
    new MinoVel.Data.Dapper.ArchiveRepositoryManagerPostgreSql(\"$conn;Database=Arch\", true).Initialize(true);
    new MinoVel.Data.Dapper.EventLogRepositoryManagerPostgreSql(\"$conn;Database=Event\", true).Initialize(true);
} catch (Exception e) { Console.Error.WriteLine(e); Environment.Exit(1); }"

# Times without a zone that the node sends are UTC.
for db in Main Arch Event; do
    runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -c "ALTER DATABASE \"$db\" SET timezone TO 'UTC'"
done

# The initial tree of a new install, with the ManagerId and SupplierId of the Manager's App.config.
cfg=001_MinoVelManager/App.config
mid=$(sed -n 's/.*key="ManagerId" value="\([^"]*\)".*/\1/p' $cfg)
sid=$(sed -n 's/.*key="SupplierId" value="\([^"]*\)".*/\1/p' $cfg)
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d Main -v manager_id="$mid" -v supplier_id="$sid" <setup/initial-tree.sql
echo "PostgreSQL databases Main, Arch and Event are ready"
