#!/usr/bin/env bash
# Starts the local Firebird 3 server (Debian's firebird3.0-server) and sets the SYSDBA password
# that Config/cfwin.ini holds (encrypted) to "masterkey". The databases live in /var/lib/renlaza.
set -eu
service firebird3.0 start >/dev/null || true
for i in $(seq 1 30); do (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
if ! gsec -user SYSDBA -password masterkey -display SYSDBA >/dev/null 2>&1; then
  . /etc/firebird/3.0/SYSDBA.password
  gsec -user SYSDBA -password "$ISC_PASSWORD" -modify SYSDBA -pw masterkey
  sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
fi
mkdir -p /var/lib/renlaza
chown firebird:firebird /var/lib/renlaza
