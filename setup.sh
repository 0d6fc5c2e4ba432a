#!/usr/bin/env bash
# Installs what the project needs on Debian, starts MariaDB and PostgreSQL and creates the
# "studio" database and user (password "studio") in both.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
pkgs="mono-complete xvfb xauth mariadb-server postgresql nginx mono-fastcgi-server4 curl gcc make unixodbc odbc-mariadb"
missing=$(for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  apt-get install -y -qq $missing >/dev/null
fi
service mariadb start >/dev/null
service postgresql start >/dev/null
for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && pg_isready -q && break; sleep 1; done
mysql -e "CREATE DATABASE IF NOT EXISTS studio;
  CREATE USER IF NOT EXISTS 'studio'@'localhost' IDENTIFIED BY 'studio';
  CREATE USER IF NOT EXISTS 'studio'@'127.0.0.1' IDENTIFIED BY 'studio';
  GRANT ALL ON studio.* TO 'studio'@'localhost'; GRANT ALL ON studio.* TO 'studio'@'127.0.0.1';"
su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname='studio'\" | grep -q 1 || psql -qc \"CREATE ROLE studio LOGIN PASSWORD 'studio'\""
su postgres -c "psql -qtc \"SELECT 1 FROM pg_database WHERE datname='studio'\" | grep -q 1 || psql -qc 'CREATE DATABASE studio OWNER studio'"
