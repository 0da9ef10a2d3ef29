#!/usr/bin/env bash
# Firebird 3 for the tests and for trying the service by hand. Starts the server in SuperClassic
# mode (in SuperServer mode its Cache Writer and Garbage Collector are listed as attachments) and
# makes, once, databases of its own in /var/lib/firebird/3.0/data/cdr, each owned by its product's
# user: the hotel configuration database P_CFG, whose AZIENDE table names two companies, their
# databases P_HOTEL~UNO and P_HOTEL~DUE, and the retail SHOPAUTO; their aliases go into
# databases.conf. bin/nbackup.exe hands on to nbackup, with the service's Windows separators in
# its arguments turned into '/' (MONO_IOMAP does that for the service's own file calls only).
set -e
conf=/etc/firebird/3.0
data=/var/lib/firebird/3.0/data/cdr
. $conf/SYSDBA.password
if ! grep -q '^ServerMode = SuperClassic' $conf/firebird.conf; then
  echo 'ServerMode = SuperClassic' >> $conf/firebird.conf
  /etc/init.d/firebird3.0 stop >/dev/null 2>&1 || true
  for i in $(seq 50); do pgrep -x firebird >/dev/null || break; sleep 0.2; done
fi
pgrep -x firebird >/dev/null || /etc/init.d/firebird3.0 start
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 0.2; done

install -d -o firebird -g firebird $data $data/bin
printf '#!/bin/bash\nexec /usr/bin/nbackup "${@//\\\\//}"\n' > $data/bin/nbackup.exe
chmod +x $data/bin/nbackup.exe

alias() { grep -q "^$1 = " $conf/databases.conf || echo "$1 = $data/$1.FDB" >> $conf/databases.conf; }
create() { # alias, owner, sql
  alias "$1"
  [ -f "$data/$1.FDB" ] || isql-fb -q <<SQL
CREATE DATABASE 'localhost:$data/$1.FDB' USER '$2' PASSWORD '$2';
$3
COMMIT;
SQL
}
[ -f $data/users.created ] || {
  isql-fb -q -user "$ISC_USER" -password "$ISC_PASSWORD" <<SQL
CREATE DATABASE 'localhost:$data/users.fdb';
CREATE OR ALTER USER PUSER PASSWORD 'PUSER';
CREATE OR ALTER USER RUSER PASSWORD 'RUSER';
GRANT CREATE DATABASE TO USER PUSER;
GRANT CREATE DATABASE TO USER RUSER;
COMMIT;
DROP DATABASE;
SQL
  touch $data/users.created
}
create P_CFG PUSER "CREATE TABLE AZIENDE (NOME VARCHAR(60)); INSERT INTO AZIENDE VALUES ('Hotel Uno'); INSERT INTO AZIENDE VALUES ('Hotel Due');"
for db in P_HOTEL~UNO P_HOTEL~DUE; do create "$db" PUSER "CREATE TABLE PRENOTAZIONI (NOTA VARCHAR(60));"; done
create SHOPAUTO RUSER "CREATE TABLE VENDITE (NOTA VARCHAR(60));"
