#!/bin/sh
# Installs Mono and MariaDB from Debian's packages when missing, starts MariaDB, loads the schema
# into newhubs (and newhubs_test, which the tests empty and fill) and creates db_user with the
# password of src/App.config.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mariadb-server
fi
if ! mysqladmin ping >/dev/null 2>&1; then
  service mariadb start
fi
PASSWORD=$(sed -n 's/.*password=\([^;]*\);.*/\1/p' ../src/App.config)
for DB in newhubs newhubs_test; do
  mysql -e "CREATE DATABASE IF NOT EXISTS $DB"
  mysql "$DB" < schema.sql
done
mysql -e "CREATE USER IF NOT EXISTS 'db_user'@'%' IDENTIFIED BY '$PASSWORD';
  GRANT ALL ON newhubs.* TO 'db_user'@'%'; GRANT ALL ON newhubs_test.* TO 'db_user'@'%';"
