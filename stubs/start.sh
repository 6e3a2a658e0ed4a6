#!/bin/bash
# Starts the stand-ins for the outside programs, drives and web services (each stand-in file says what it
# stands for). Run as root (CI and this machine's sessions are root), from anywhere: bash stubs/start.sh
#  - /etc/hosts: the services' host names -> 127.0.0.1 (lines marked "# autoripper-stubs"; hosts are the fixed
#    list below plus every folder name under data/www/)
#  - a local CA and a certificate for those names (run/certs/), the CA added to the system trust store
#  - the stand-in discs (./makediscs: makes missing media, puts every disc back into its drive /dev/srN)
#  - makemkvcon, filebot, eject and (when present) HandBrakeCLI from this folder linked into /usr/local/bin,
#    which comes before /usr/bin on the default PATH of users and CI, so no PATH change is needed
#  - the web server (server.py) in the background: log run/server.log, pid run/server.pid
# Idempotent: run again to restart the server. `bash stubs/start.sh stop` stops the server.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd); RUN=$ROOT/run; C=$RUN/certs
stop() { if [ -f "$RUN/server.pid" ] && kill -0 "$(cat "$RUN/server.pid")" 2>/dev/null; then kill "$(cat "$RUN/server.pid")"; sleep 0.5; fi; rm -f "$RUN/server.pid"; }
if [ "$1" = stop ]; then stop; exit 0; fi
mkdir -p "$C"
HOSTS=$(printf '%s\n' license-server.example api4.thetvdb.com www.omdbapi.com omdbapi.com api.telegram.org \
  dvdcompare.net www.dvdcompare.net thediscdb.com www.thediscdb.com $(ls "$ROOT/data/www" 2>/dev/null) | sort -u)

keep=$(grep -v '# autoripper-stubs$' /etc/hosts || true)   # rewritten in place: /etc/hosts may be a mount
{ printf '%s\n' "$keep"; for h in $HOSTS; do echo "127.0.0.1 $h # autoripper-stubs"; done; } > /etc/hosts

[ -f "$C/ca.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$C/ca.key" -out "$C/ca.crt" -days 3650 \
  -subj "/CN=AutoRipper stand-in CA" 2>/dev/null
if [ ! -f "$C/server.crt" ] || [ "$(cat "$C/hosts" 2>/dev/null)" != "$HOSTS" ]; then
  san=$(printf 'DNS:%s,' $HOSTS)
  openssl req -newkey rsa:2048 -nodes -keyout "$C/server.key" -out "$C/server.csr" -subj "/CN=license-server.example" 2>/dev/null
  openssl x509 -req -in "$C/server.csr" -CA "$C/ca.crt" -CAkey "$C/ca.key" -CAcreateserial -out "$C/server.crt" -days 825 \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "${san%,}") 2>/dev/null
  echo "$HOSTS" > "$C/hosts"
fi
if ! cmp -s "$C/ca.crt" /usr/local/share/ca-certificates/autoripper-stubs-ca.crt; then
  cp "$C/ca.crt" /usr/local/share/ca-certificates/autoripper-stubs-ca.crt
  update-ca-certificates --fresh >/dev/null 2>&1
fi

"$ROOT/makediscs"
for t in makemkvcon filebot eject HandBrakeCLI; do [ -x "$ROOT/$t" ] && ln -sfn "$ROOT/$t" "/usr/local/bin/$t"; done

stop
setsid nohup python3 "$ROOT/server.py" >> "$RUN/server.log" 2>&1 < /dev/null & echo $! > "$RUN/server.pid"
for i in $(seq 50); do
  curl -sf -o /dev/null https://license-server.example/api/update/latest && kill -0 "$(cat "$RUN/server.pid")" 2>/dev/null && break
  sleep 0.2
done
kill -0 "$(cat "$RUN/server.pid")" 2>/dev/null || { echo "stand-in server failed to start, see $RUN/server.log" >&2; tail -3 "$RUN/server.log" >&2; exit 1; }
echo "stand-ins ready: server pid $(cat "$RUN/server.pid"), drives $(ls -d /dev/sr* | tr '\n' ' ')"
