#!/usr/bin/env bash
# Builds and tests the solution: installs what is missing (PostgreSQL, MariaDB, OpenSSH's and
# OpenLDAP's servers) with apt-get, starts the databases on loopback, creates the test databases and
# users, exports their connection strings and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

missing=()
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || missing+=(postgresql)
[ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
[ -x /usr/sbin/slapd ] || missing+=(slapd)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# the newest installed server; its cluster listens on localhost only (Debian's default)
pgver=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
if ! pg_lsclusters -h | awk -v v="$pgver" '$1 == v && $2 == "main"' | grep -q .; then
  pg_createcluster "$pgver" main >/dev/null
fi
pg_conftool "$pgver" main set listen_addresses localhost
if ! pg_lsclusters -h | awk -v v="$pgver" '$1 == v && $2 == "main" && $4 == "online"' | grep -q .; then
  pg_ctlcluster "$pgver" main start
fi
pgport=$(pg_lsclusters -h | awk -v v="$pgver" '$1 == v && $2 == "main" {print $3}')

for _ in $(seq 1 30); do
  runuser -u postgres -- pg_isready -q -h 127.0.0.1 -p "$pgport" && break
  sleep 1
done

psql_admin() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -h /var/run/postgresql -p "$pgport" "$@"; }
if [ -z "$(psql_admin -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'workflow_test'")" ]; then
  psql_admin -c "CREATE ROLE workflow_test LOGIN PASSWORD 'workflow_test'"
fi
if [ -z "$(psql_admin -tAc "SELECT 1 FROM pg_database WHERE datname = 'workflow_test'")" ]; then
  psql_admin -c "CREATE DATABASE workflow_test OWNER workflow_test"
fi

export WORKFLOW_TEST_POSTGRES="Host=127.0.0.1;Port=$pgport;Database=workflow_test;Username=workflow_test;Password=workflow_test"

# MariaDB: no service manager here, so the server is started directly, on loopback only; root logs
# in through the socket (Debian's unix_socket authentication).
if ! mariadb-admin --protocol=socket ping >/dev/null 2>&1; then
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  install -d -o mysql -g mysql /run/mysqld
  setsid nohup /usr/sbin/mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/var/log/mariadbd-test.log 2>&1 < /dev/null &
  for _ in $(seq 1 30); do
    mariadb-admin --protocol=socket ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
# the tests create a database of their own per test class, named workflow_test_...
mariadb --protocol=socket -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS workflow_test;
CREATE USER IF NOT EXISTS 'workflow_test'@'127.0.0.1' IDENTIFIED BY 'workflow_test';
CREATE USER IF NOT EXISTS 'workflow_test'@'localhost' IDENTIFIED BY 'workflow_test';
GRANT ALL PRIVILEGES ON `workflow\_test%`.* TO 'workflow_test'@'127.0.0.1';
GRANT ALL PRIVILEGES ON `workflow\_test%`.* TO 'workflow_test'@'localhost';
SQL

export WORKFLOW_TEST_MYSQL="Server=127.0.0.1;Port=3306;Database=workflow_test;User ID=workflow_test;Password=workflow_test"

# SFTP: the Files plugin's tests start sshd themselves on a loopback port (own config and host key)
# and log in as this local user with its password.
id -u workflow_test >/dev/null 2>&1 || useradd -m workflow_test
echo 'workflow_test:workflow_test' | chpasswd
install -d -m 755 /run/sshd

dotnet build RenvoVio.Workflow.sln -nologo -v q -clp:NoSummary
dotnet test RenvoVio.Workflow.sln -nologo --no-build
