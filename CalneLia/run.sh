#!/usr/bin/env bash
# Runs CalneLia.exe (after a build) as a new user would, from a scratch working folder that holds the
# inputs under their literal C:\ names: Evmeria.ini (practice code A12345) and ApUtilityConfig.ini with the
# ClinSysID (none: no ini file at all), the EDT folder with the regulator's exe.config; the published
# version text served on 127.0.0.1:8730, the IMKeyDelivery stand-in on 8731 (reports in reports.txt), the
# SQL Server stand-in on 14330 (started unless one runs), PostgreSQL databases im1tpp, im1web and edtv2.
# Usage: CalneLia/run.sh <ClinSysID|none> <published version> [showui] [qateam] [retries=N]
set -u
R=$(cd "$(dirname "$0")/.." && pwd); id=$1; version=$2; shift 2
W=$(mktemp -d /tmp/calnelia-run.XXXXXX) && cd "$W" || exit 1
export XDG_CONFIG_HOME=$W/config   # ApplicationData: the LETO path writes its pgpass.conf there
pids=(); trap 'kill "${pids[@]}" 2>/dev/null' EXIT
export PGHOST=127.0.0.1 PGUSER=postgres PGPASSWORD='<postgres-password>'
for db in im1tpp im1web edtv2; do
  [ "$(psql -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] || createdb $db
done
[ "$(psql -d edtv2 -tAc "SELECT to_regclass('loadertype') IS NULL")" = t ] && psql -q -d edtv2 -f "$R/Evmeria.Lornelin.Service.CommonData/EDTV2_Schema.sql"
if [ "$id" != none ]; then
  printf '[Practice]\r\nPractice Name=Riverside Surgery\r\nPractice Code=a12345\r\n' > 'C:\EvmeriaShared\SelvoTo\Evmeria.ini'
  printf '[Settings]\r\nClinicalSystemsID=%s\r\n' "$id" > 'C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini'
fi
E='C:\Program Files (x86)\Selvoto\EDT' && mkdir "$E"
printf '%s\r\n' '<?xml version="1.0" encoding="utf-8"?>' '<configuration>' '  <startup>' '    <supportedRuntime version="v4.0"/>' '  </startup>' \
  '  <appSettings>' '    <add key="EnableEventLogging" value="false"/>' '    <add key="DBConnection" value="data source=.\EvmeriaMed;initial catalog=EDTV2;user id=sa;password=<sa-password>"/>' '  </appSettings>' \
  '  <system.diagnostics><switches><add name="LogSwitch" value="4"/></switches></system.diagnostics>' \
  '  <system.serviceModel><bindings><basicHttpBinding><binding name="BasicHttpBinding_IRepositoryService" sendTimeout="00:00:10"/></basicHttpBinding></bindings><client></client></system.serviceModel>' \
  '</configuration>' > "$E\\Evmeria.Lornelin.Service.Regulator.exe.config"
# Windows file names ignore case: updateRegulatorConfig opens the same file as .exe.Config.
ln -s "$E\\Evmeria.Lornelin.Service.Regulator.exe.config" "$E\\Evmeria.Lornelin.Service.Regulator.exe.Config"
printf %s "$version" > CalneLia.txt
python3 -m http.server 8730 --bind 127.0.0.1 >/dev/null 2>&1 & pids+=($!)
mono "$R/stubs/IMKeyDelivery/bin/Debug/net48/IMKeyDelivery.exe" 8731 "$W/reports.txt" >/dev/null & pids+=($!)
(exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null || { mono "$R/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" 14330 "Host=127.0.0.1;Port=5432;Username=postgres;Password=$PGPASSWORD" >/dev/null & pids+=($!); }
[ -n "${DISPLAY:-}" ] || { Xvfb :77 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!); export DISPLAY=:77; }
sleep 2
cp -r "$R/CalneLia/bin/Debug/net48" app && mono app/CalneLia.exe "$@"
echo "working folder $W: files written, app\\CalneLia.log (the log), reports.txt (what the stand-in received)"
