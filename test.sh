#!/usr/bin/env bash
# The project's test command: installs what is missing, builds the solution, starts the services
# the tests use on loopback, runs the xunit tests under Mono and prints "N passed, N failed".
set -u
cd "$(dirname "$0")"
root=$(pwd)

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v Xvfb >/dev/null || need+=(xvfb xauth)
command -v xwininfo >/dev/null || need+=(x11-utils)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1 || need+=(postgresql)
command -v gpg >/dev/null || need+=(gnupg)
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi

dotnet build Evmeria.slnx -v q -nologo || { echo "0 passed, 1 failed"; exit 1; }

scratch=$(mktemp -d /tmp/evmeria-test.XXXXXX)
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done; [ -n "${pgdata:-}" ] && runuser -u postgres -- "$pgbin/pg_ctl" -D "$pgdata" -m fast stop >/dev/null 2>&1; rm -rf "$scratch"; }
trap cleanup EXIT

# PostgreSQL on localhost:5432, superuser postgres with the password 001 uses; reused if one runs.
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
if ! (exec 3<>/dev/tcp/127.0.0.1/5432) 2>/dev/null; then
  pgdata="$scratch/pgdata"
  mkdir -p "$pgdata" && chown postgres "$scratch" "$pgdata"
  printf '%s\n' '<postgres-password>' > "$scratch/pwfile" && chown postgres "$scratch/pwfile"
  runuser -u postgres -- "$pgbin/initdb" -D "$pgdata" -U postgres --pwfile="$scratch/pwfile" --auth-local=trust --auth-host=scram-sha-256 >/dev/null || exit 1
  runuser -u postgres -- "$pgbin/pg_ctl" -D "$pgdata" -w -l "$scratch/pg.log" -o "-c listen_addresses=localhost -c port=5432 -c unix_socket_directories=$scratch" start >/dev/null || { cat "$scratch/pg.log"; exit 1; }
fi
export EVM_PG="Host=127.0.0.1;Port=5432;Username=postgres;Password=<postgres-password>"

# SQL Server stand-in on 127.0.0.1:14330 (and SQL Browser on UDP 1434) over that PostgreSQL; reused if one runs.
if ! (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; then
  mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 "$EVM_PG" >"$scratch/sqlserver.log" 2>&1 & pids+=($!)
  for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.1; done
fi
export EVM_SQL="Server=127.0.0.1,14330;User Id=sa;Password=<sa-password>"

# sshd on 127.0.0.1:2222 serving SFTP (internal-sftp) for the EMIS download; its host key and the
# client key pair the tests log in with are made here. EVM_SSH_KEY names the client's private key
# (an sshd already running must accept the one EVM_SSH_KEY names).
if ! (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then
  export EVM_SSH_KEY="$scratch/ssh/client_key"
  mkdir -p "$scratch/ssh" /run/sshd
  ssh-keygen -q -t ed25519 -N '' -f "$scratch/ssh/host_key" && ssh-keygen -q -t ed25519 -N '' -f "$EVM_SSH_KEY" || exit 1
  /usr/sbin/sshd -D -f /dev/null -o ListenAddress=127.0.0.1 -o Port=2222 -o HostKey="$scratch/ssh/host_key" \
    -o AuthorizedKeysFile="$EVM_SSH_KEY.pub" -o StrictModes=no -o PasswordAuthentication=no \
    -o KbdInteractiveAuthentication=no -o Subsystem="sftp internal-sftp" -o PidFile=none & pids+=($!)
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null && break; sleep 0.1; done
fi

# Windows Forms tests need a display: the one named if it answers, else Xvfb on a free display
# number, which it writes once it accepts clients (a Windows Forms start without one fails the run).
if ! xwininfo -root >/dev/null 2>&1; then
  Xvfb -displayfd 1 -screen 0 1280x1024x24 -nolisten tcp >"$scratch/display" 2>"$scratch/xvfb.log" & pids+=($!)
  for _ in $(seq 100); do [ -s "$scratch/display" ] && break; sleep 0.1; done
  export DISPLAY=:$(cat "$scratch/display")
  xwininfo -root >/dev/null 2>&1 || { cat "$scratch/xvfb.log"; echo "0 passed, 1 failed"; exit 1; }
fi

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
mono "$runner" "$root/Tests/bin/Debug/net48/Tests.dll" -parallel none -noshadow -xml "$scratch/results.xml" "$@"
python3 - "$scratch/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().findall('assembly')
except Exception:
    a = []
p = sum(int(x.get('passed', 0)) for x in a)
f = sum(int(x.get('failed', 0)) + int(x.get('errors', 0)) for x in a) if a else 1
print(f'{p} passed, {f} failed')
sys.exit(1 if f or not p else 0)
PY
