#!/usr/bin/env bash
# Runs the TPP IM1 controller (012, 011) through the start, as a new user would: the PostgreSQL
# database tpp_im1 made from 011's TPPConfigurationScripts, the control source and its configuration
# rows in the configuration database (EDTV2 behind the SQL Server stand-in, 127.0.0.1:14330); then
# Evmeria.Lornelin.Service.Control.exe twice, once per drop of Tests/TppData (bulk, then incremental
# with a deletion) put in SR/P1/Incoming, and after each what was loaded, archived and flagged.
# Usage, after dotnet build Evmeria.slnx, with PostgreSQL on 127.0.0.1:5432:
#   bash Tests/tpp-run.sh [columns|missing|canload|sqlserver]
#   columns:   the bulk SRPatient.csv has one column more than its table (heap/sanitise path)
#   missing:   the bulk drop lacks its required CSVs (error path, NOT OK To Report)
#   canload:   the flag file says CanDataLoad false, last load 2 then 3 days ago (no load; 48-hour rule)
#   sqlserver: only SQL Server settings (the SQL Server loader, against the SQL Server stand-in)
# The SQL Server stand-in is started here if not running and stopped at the end. The run's folder is
# kept and named at the end.
set -u
root=$(cd "$(dirname "$0")/.." && pwd); v=${1:-}
run=$(mktemp -d /tmp/tpp-run.XXXXXX); w=$run/work; mkdir -p "$w"
pids=(); trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done' EXIT
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
export PGPASSWORD='<postgres-password>'; pg="psql -q -X -v ON_ERROR_STOP=1 -h 127.0.0.1 -U postgres"
up 5432 || { echo "PostgreSQL is not running on 127.0.0.1:5432"; exit 1; }
if ! up 14330; then
  mono "$root/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" 14330 "Host=127.0.0.1;Port=5432;Username=postgres;Password=$PGPASSWORD" >"$run/sqlserver.log" 2>&1 & pids+=($!)
  for _ in $(seq 100); do up 14330 && break; sleep 0.1; done
fi

# Configuration secrets are stored as DecryptStringAES reads them, with TPP's shared secret (Sensitive.passPhrase).
enc() { python3 - "$1" <<'PY'
import base64, hashlib, os, subprocess, sys
key, iv = hashlib.pbkdf2_hmac('sha1', b'Lornelin-TPP-dev-secret', b'Lornelin.IM1.Salt', 1000, 32), os.urandom(16)
out = subprocess.run(['openssl', 'enc', '-aes-256-cbc', '-K', key.hex(), '-iv', iv.hex()], input=sys.argv[1].encode(), capture_output=True, check=True).stdout
print(base64.b64encode(iv + out).decode())
PY
}
scripts=$root/Evmeria.Lornelin.IM1.TPP.BulkDataLoader/TPPConfigurationScripts
$pg -c "DROP DATABASE IF EXISTS tpp_im1" -c "CREATE DATABASE tpp_im1" && $pg -d tpp_im1 -f "$scripts/im1tpp_Schema_Config.sql" -f "$scripts/newtables.sql" || exit 1
$pg -Atc "SELECT 1 FROM pg_database WHERE datname = 'edtv2'" | grep -q 1 || $pg -c "CREATE DATABASE edtv2"
$pg -d edtv2 -Atc "SELECT to_regclass('sourceconfiguration') IS NULL" | grep -q t && $pg -d edtv2 -f "$root/Evmeria.Lornelin.Service.CommonData/EDTV2_Schema.sql"
if [ "$v" = sqlserver ]; then
  db=('DTSXPRACTICEREFERENCE' 'P1' 'BULKLOADCONNECTIONSTRINGSQLSERVER' 'Server=127.0.0.1,14330;Database={1};User Id=sa;Password={0}' 'BULKLOADDATABASEPASSWORDSQLSERVER' "$(enc sa)")
else
  db=('BULKLOADCONNECTIONSTRINGPOSTGRES' 'Host=127.0.0.1;Port=5432;Username=postgres;Password={0};Database=tpp_im1' 'BULKLOADDATABASEPASSWORDPOSTGRES' "$(enc "$PGPASSWORD")")
fi
sid=$($pg -d edtv2 -At -v dir="$w/SR/" -v n1="${db[0]}" -v v1="${db[1]}" -v n2="${db[2]}" -v v2="${db[3]}" -v n3="${db[4]:-}" -v v3="${db[5]:-}" <<'SQL'
WITH t AS (INSERT INTO LoaderType (Name, Description, RunDuration) VALUES ('IM1-TPP', 'TPP IM1 strategic reports', 3600000) RETURNING LoaderTypeID),
     l AS (INSERT INTO Loader (Name, Description, LoaderAssembly, LoaderEntryClass, LoaderTypeID)
           SELECT 'IM1-TPP-Implementation', 'TPP IM1 controller', 'Evmeria.Lornelin.IM1.TPP.Control', 'Evmeria.Lornelin.IM1.TPP.Control.Controller', LoaderTypeID FROM t RETURNING LoadID),
     s AS (INSERT INTO ControlSource (Name, LoadID) SELECT 'IM1-TPP', LoadID FROM l RETURNING SourceID),
     c AS (INSERT INTO SourceConfiguration (Name, Value, SourceID) SELECT v.n, v.v, s.SourceID FROM s, (VALUES
       ('PRACTICECODE', 'P1'), ('STRATEGICREPORTDIR', :'dir'), ('STRATEGICREPORTSUBDIR', '/Incoming'), ('ARCHIVEREPORTSUBDIR', '/Archived'),
       ('ARCHIVEFILES', 'True'), ('RUNINHOUR', '-1'), ('SRREPORTSREQUIREDCSVLIST', 'SRPatient.csv,SRCode.csv'),
       (:'n1', :'v1'), (:'n2', :'v2'), (NULLIF(:'n3', ''), :'v3')) v(n, v) WHERE v.n IS NOT NULL)
SELECT SourceID FROM s;
SQL
)
echo "== configuration rows of source $sid"
$pg -d edtv2 -c "SELECT Name, Value FROM SourceConfiguration WHERE SourceID = $sid ORDER BY ConfigurationID"
for drop in bulk incremental; do
  in=$w/SR/P1/Incoming/$drop; mkdir -p "$in"; cp "$root/Tests/TppData/$drop/"* "$in/"
  [ "$v$drop" = columnsbulk ] && sed -i '1s/$/,Ethnicity/; 2,$s/$/,A/' "$in/SRPatient.csv"
  [ "$v$drop" = missingbulk ] && rm "$in/SRPatient.csv" "$in/SRCode.csv"
  [ "$v" = canload ] && echo "<tppim1><candataload timestamp='' lastsuccessfullyloaded='$(date -d "-$([ $drop = bulk ] && echo 2 || echo 3) days" +%F)'>false</candataload></tppim1>" > "$w/P1TPPIM1Config.xml"
  echo "== $drop drop: $(cd "$in" && echo *); the start (whole log: $run/$drop.log)"
  (cd "$w" && mono "$root/Evmeria.Lornelin.Service.Control/bin/Debug/net48/Evmeria.Lornelin.Service.Control.exe" \
    "$root/Evmeria.Lornelin.IM1.TPP.Control/bin/Debug/net48/Evmeria.Lornelin.IM1.TPP.Control.dll" Evmeria.Lornelin.IM1.TPP.Control.Controller IM1-TPP "$sid") > "$run/$drop.log" 2>&1
  grep -E -e '^\(|^Name: tpp_im1 |Row Counts|Database Sizes|^  at Evmeria\.Lornelin\.IM1\.TPP\.BulkDataLoader|(Error|FailureAudit) \[' -e '\] (Loading a|The (DataLoad|CanDataLoad|CanReport) flag|Found|Manifest is|Calling|Loaded|About to (run sql: (DELETE|INSERT)|create)|Successfully (moved|removed)|Moving|Deleted|StrategicReportSub|Setting lastLoaded|Dropped|(NOT )?OK To|The data is|There was a problem)' \
    "$run/$drop.log" | sed -e "s|^[0-9-]\+ [0-9:.]\+ ||; s|$w/||g"
  [ "$v" = sqlserver ] || echo "== loaded (tpp_im1)"
  [ "$v" = sqlserver ] || $pg -d tpp_im1 -c 'SELECT * FROM im1tpp."SRPatient" ORDER BY 1' -c 'SELECT * FROM im1tpp."SRCode" ORDER BY 1' \
    -c 'SELECT * FROM im1tpp."LoadedTables"' -c 'SELECT * FROM im1tpp."ReportFlag"'
  echo "== files under $w"; (cd "$w" && find . -type f | sort); cat "$w/P1TPPIM1Config.xml" 2>/dev/null && echo
done
echo "run folder: $run"
