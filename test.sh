#!/usr/bin/env bash
# Builds everything and runs all the tests: installs and starts MariaDB where missing, creates the
# database and its user, loads the schema, builds the native stand-in, runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO="sudo"

if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
  $SUDO apt-get update -q
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q mariadb-server
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  $SUDO mkdir -p /run/mysqld && $SUDO chown mysql:mysql /run/mysqld 2>/dev/null || true
  ($SUDO mariadbd-safe >/tmp/mariadbd.log 2>&1 &)
  for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
$SUDO mariadb < PriroRo.IndexClean/schema.sql
$SUDO mariadb -e "CREATE USER IF NOT EXISTS 'priroro'@'localhost' IDENTIFIED BY 'priroro';
  GRANT ALL ON priroro2v5.* TO 'priroro'@'localhost'; FLUSH PRIVILEGES;"

[ -f /usr/include/openssl/cms.h ] || { $SUDO apt-get update -q && DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q libssl-dev; }
make -C stubs/crypt32

dotnet test Backend.slnx "$@"
