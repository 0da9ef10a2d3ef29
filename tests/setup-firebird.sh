#!/usr/bin/env bash
# Firebird 3 for the tests and for trying the service by hand. Starts the server in SuperClassic
# mode (in SuperServer mode its Cache Writer and Garbage Collector are listed as attachments) and
# makes, once, databases of its own, each owned by its product's user, laid out as the products
# install them in /var/lib/firebird/3.0/data/cdr: the hotel configuration database
# AZIENDE/P_CFG.FDB, whose AZIENDE table names two companies, their databases P_HOTEL~UNO and
# P_HOTEL~DUE, and the retail DB/SHOPAUTO.FDB. Their aliases go into databases.conf, and that
# folder into the registry as the InstallPath of both products. bin/nbackup.exe hands on to nbackup, with the service's Windows separators in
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

install -d -o firebird -g firebird $data $data/bin $data/AZIENDE $data/DB
printf '#!/bin/bash\nexec /usr/bin/nbackup "${@//\\\\//}"\n' > $data/bin/nbackup.exe
chmod +x $data/bin/nbackup.exe

# All aliases are written first. The server re-reads databases.conf only when its modification
# time (in whole seconds) differs from the one it last read, so the file is then touched a second
# later, after any read in the second it was written.
for entry in AZIENDE/P_CFG AZIENDE/P_HOTEL~UNO AZIENDE/P_HOTEL~DUE DB/SHOPAUTO; do
  alias=${entry#*/}
  grep -qx "$alias = $data/$entry.FDB" $conf/databases.conf || { sed -i "/^$alias = /d" $conf/databases.conf; echo "$alias = $data/$entry.FDB" >> $conf/databases.conf; }
done
sleep 1
touch $conf/databases.conf

create() { # folder, alias, owner, sql
  [ -f "$data/$1/$2.FDB" ] || isql-fb -q <<SQL
CREATE DATABASE 'localhost:$data/$1/$2.FDB' USER '$3' PASSWORD '$3';
$4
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
create AZIENDE P_CFG PUSER "CREATE TABLE AZIENDE (NOME VARCHAR(60)); INSERT INTO AZIENDE VALUES ('Hotel Uno'); INSERT INTO AZIENDE VALUES ('Hotel Due');"
for db in P_HOTEL~UNO P_HOTEL~DUE; do create AZIENDE "$db" PUSER "CREATE TABLE PRENOTAZIONI (NOTA VARCHAR(60));"; done
create DB SHOPAUTO RUSER "CREATE TABLE VENDITE (NOTA VARCHAR(60));"
# Mono's registry arms a timer to save a changed key; the second's wait lets its scheduler thread
# settle before exit, as an exit that aborts it while it sorts its timers crashes Mono 6.8.
csharp -e 'foreach (var product in new[] { "Hotel Automation Plus", "Retail Shop Automation" }) Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Garverio\" + product + @"\", "InstallPath", "'$data'"); System.Threading.Thread.Sleep(1000);'
