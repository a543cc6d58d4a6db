#!/usr/bin/env bash
# Runs the EMIS IM1 controller (007, 004, 010) once through the start, as a new user would: a test
# practice key and two encrypted batches (emis-testdata.sh) served over SFTP (sshd, 127.0.0.1:2222),
# the key served by the IMKeyDelivery stand-in (127.0.0.1:8731), the PostgreSQL database
# emis_im1web made from im1web_Schema_Config.sql, the control source and its configuration rows in
# the configuration database (EDTV2 behind the SQL Server stand-in, 127.0.0.1:14330); then
# Evmeria.Lornelin.Service.Control.exe, and what was loaded and saved back.
# Usage, after dotnet build Evmeria.slnx, with PostgreSQL on 127.0.0.1:5432:
#   bash Tests/emis-run.sh [header|hour]
#   header: the incremental CSV lists its columns in another order (sanitise path)
#   hour:   RUNINHOUR is another hour (standby)
# Services not running are started here and stopped at the end (an sshd already on 2222 must accept
# EVM_SSH_KEY). The run's folder is kept and named at the end.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
run=$(mktemp -d /tmp/emis-run.XXXXXX); mkdir -p "$run/work"
pids=(); trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done' EXIT
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
wait_up() { for _ in $(seq 100); do up "$1" && return; sleep 0.1; done; }
export PGPASSWORD='<postgres-password>'; pg="psql -q -X -v ON_ERROR_STOP=1 -h 127.0.0.1 -U postgres"
up 5432 || { echo "PostgreSQL is not running on 127.0.0.1:5432"; exit 1; }
if ! up 14330; then
  mono "$root/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" 14330 "Host=127.0.0.1;Port=5432;Username=postgres;Password=$PGPASSWORD" >"$run/sqlserver.log" 2>&1 & pids+=($!); wait_up 14330
fi
if ! up 2222; then
  mkdir -p "$run/ssh" /run/sshd; EVM_SSH_KEY="$run/ssh/client_key"
  ssh-keygen -q -t ed25519 -N '' -f "$run/ssh/host_key"; ssh-keygen -q -t ed25519 -N '' -f "$EVM_SSH_KEY"
  /usr/sbin/sshd -D -f /dev/null -o ListenAddress=127.0.0.1 -o Port=2222 -o HostKey="$run/ssh/host_key" -o AuthorizedKeysFile="$EVM_SSH_KEY.pub" \
    -o StrictModes=no -o PasswordAuthentication=no -o KbdInteractiveAuthentication=no -o Subsystem="sftp internal-sftp" -o PidFile=none & pids+=($!); wait_up 2222
fi
bash "$root/Tests/emis-testdata.sh" "$run/data" A12345 "${1:-}" || exit 1; . "$run/data/env"
kd=8731; up $kd && kd=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
mono "$root/stubs/IMKeyDelivery/bin/Debug/net48/IMKeyDelivery.exe" $kd "$run/keydelivery.log" "$run/data/keys" >/dev/null & pids+=($!); wait_up $kd

# Configuration secrets are stored as DecryptStringAES reads them (EMIS's shared secret is empty).
enc() { python3 - "$1" <<'PY'
import base64, hashlib, os, subprocess, sys
key, iv = hashlib.pbkdf2_hmac('sha1', b'', b'Lornelin.IM1.Salt', 1000, 32), os.urandom(16)
out = subprocess.run(['openssl', 'enc', '-aes-256-cbc', '-K', key.hex(), '-iv', iv.hex()], input=sys.argv[1].encode(), capture_output=True, check=True).stdout
print(base64.b64encode(iv + out).decode())
PY
}
$pg -c "DROP DATABASE IF EXISTS emis_im1web" -c "CREATE DATABASE emis_im1web" && $pg -d emis_im1web -f "$root/Evmeria.Lornelin.IM1.EMIS.BulkDataLoader/im1web_Schema_Config.sql" || exit 1
$pg -Atc "SELECT 1 FROM pg_database WHERE datname = 'edtv2'" | grep -q 1 || $pg -c "CREATE DATABASE edtv2"
$pg -d edtv2 -Atc "SELECT to_regclass('sourceconfiguration') IS NULL" | grep -q t && $pg -d edtv2 -f "$root/Evmeria.Lornelin.Service.CommonData/EDTV2_Schema.sql"
hour=-1; [ "${1:-}" = hour ] && hour=$(printf %02d $(( ($(date +%-H) + 12) % 24 )))
sid=$($pg -d edtv2 -At -v dir="$run/work/EMISIM1DATA/" -v archive="$run/work/archive/" -v remote="$run/data/sftp" -v user="$(id -un)" \
  -v key="$EVM_SSH_KEY" -v phrase="$(enc "$PASSPHRASE")" -v dbpass="$(enc "$PGPASSWORD")" -v hour="$hour" -v practice="$PRACTICE" \
  -v keymaster="http://127.0.0.1:$kd/IMKeyDelivery/Service.asmx" <<'SQL'
WITH t AS (INSERT INTO LoaderType (Name, Description, RunDuration) VALUES ('IM1-EMIS-sFTP', 'EMIS IM1 extracts over sFTP', 3600000) RETURNING LoaderTypeID),
     l AS (INSERT INTO Loader (Name, Description, LoaderAssembly, LoaderEntryClass, LoaderTypeID)
           SELECT 'IM1-EMIS-sFTP-Implementation', 'EMIS IM1 controller', 'Evmeria.Lornelin.IM1.EMIS.Control', 'Evmeria.Lornelin.IM1.EMIS.Control.Controller', LoaderTypeID FROM t RETURNING LoadID),
     s AS (INSERT INTO ControlSource (Name, LoadID) SELECT 'IM1-EMIS-sFTP', LoadID FROM l RETURNING SourceID),
     c AS (INSERT INTO SourceConfiguration (Name, Value, SourceID) SELECT v.n, v.v, s.SourceID FROM s, (VALUES
       ('HOST', '127.0.0.1'), ('PORT', '2222'), ('USERNAME', :'user'), ('PASSWORD', NULL), ('SFTPPPKFILEPATH', :'key'),
       ('REMOTEDIRECTORY', :'remote'), ('LOCALDESTINATIONDIRECTORY', :'dir'), ('LOCALEXTRACTIONDIRECTORY', :'dir'),
       ('ARCHIVEFILES', 'true'), ('LOCALARCHIVEDIRECTORY', :'archive'), ('ARCHIVESIZETHRESHOLD', '5368709120'),
       ('PASSPHRASE', :'phrase'), ('GPGEXEPATH', '/usr/bin/gpg'), ('BLOCKS', '2'), ('BULKLOADBLOCKS', '4'),
       ('BULKLOADCONNECTIONSTRING', 'Host=127.0.0.1;Port=5432;Username=postgres;Password={0};Database=emis_im1web'),
       ('BULKLOADDATABASEPASSWORD', :'dbpass'), ('RUNINHOUR', :'hour'), ('AGREEMENTGUID', '*INSERT EMIS GUID HERE*'),
       ('PRACTICECODE', :'practice'), ('KEYMASTERWEBSERVICE', :'keymaster'), ('ISCURRENT', 'true'),
       ('LASTBATCH', '0'), ('LASTLOADED', '2024-01-01 00:00:00')) v(n, v))
SELECT SourceID FROM s;
SQL
)
echo "== configuration rows of source $sid"
$pg -d edtv2 -c "SELECT Name, Value FROM SourceConfiguration WHERE SourceID = $sid ORDER BY ConfigurationID"
echo "== the start (log without the loader's completion polls: $run/control.log)"
(cd "$run/work" && mono "$root/Evmeria.Lornelin.Service.Control/bin/Debug/net48/Evmeria.Lornelin.Service.Control.exe" \
  "$root/Evmeria.Lornelin.IM1.EMIS.Control/bin/Debug/net48/Evmeria.Lornelin.IM1.EMIS.Control.dll" Evmeria.Lornelin.IM1.EMIS.Control.Controller IM1-EMIS-sFTP "$sid") > "$run/control.log" 2>&1
grep -v "The number of returned threads is" "$run/control.log"
echo "== loaded (emis_im1web)"
$pg -d emis_im1web -c 'SELECT * FROM im1web."Coding_ClinicalCode" ORDER BY 1' -c 'SELECT * FROM im1web."stgCoding_ClinicalCode" ORDER BY 1' \
  -c 'SELECT * FROM public.loadstatus' -c 'SELECT flag AS ets_available FROM report.ets_available'
echo "== saved back"
$pg -d edtv2 -c "SELECT Name, Value FROM SourceConfiguration WHERE SourceID = $sid AND Name IN ('AGREEMENTGUID', 'LASTBATCH', 'LASTLOADED')"
echo "run folder: $run"
