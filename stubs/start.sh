#!/usr/bin/env bash
# Stand-in start command: builds CloudPackManager and the stand-ins (stubs/StandIns), starts the
# stand-ins in place of the packs host, store web API, billing (Stripe), mail server and host
# program (BH on the pipe BH2LMSERVER), points the program's settings (CPM_*) at them, and runs the
# program, under Xvfb when there is no display. Arguments go on to the program. When the program
# exits, the stand-ins are stopped.
#   STANDINS_PORT (5080), CPM_MAIL_PORT (2525), STANDINS_WORK (a new temp folder) change the defaults;
#   STANDINS_ONLY=1 starts only the stand-ins and waits (Ctrl-C stops them).
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$ROOT"
PORT="${STANDINS_PORT:-5080}"
MAIL_PORT="${CPM_MAIL_PORT:-2525}"
BASE="http://127.0.0.1:$PORT"
WORK="${STANDINS_WORK:-$(mktemp -d "${TMPDIR:-/tmp}/cpm-standins.XXXXXX")}"
mkdir -p "$WORK/tls"

if curl -s -o /dev/null --max-time 2 "$BASE/"; then
  echo "start.sh: something already answers on $BASE; stop it or set STANDINS_PORT" >&2
  exit 1
fi

echo "== building"
SLN="$(ls ./*.sln ./*.slnx 2>/dev/null | head -n 1 || true)"
if [ -z "${STANDINS_ONLY:-}" ]; then
  if [ -n "$SLN" ]; then dotnet build "$SLN" -nologo -v q; else dotnet build src/CloudPackManager.csproj -nologo -v q; fi
fi
dotnet build stubs/StandIns/StandIns.csproj -nologo -v q

echo "== certificate for the mail stand-in (127.0.0.1, localhost) in $WORK/tls"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "extendedKeyUsage=serverAuth" \
  -keyout "$WORK/tls/key.pem" -out "$WORK/tls/cert.pem" 2>/dev/null
# Trusted for the program's run only: the system's CAs plus this certificate.
cat /etc/ssl/certs/ca-certificates.crt "$WORK/tls/cert.pem" > "$WORK/tls/bundle.pem" 2>/dev/null \
  || cp "$WORK/tls/cert.pem" "$WORK/tls/bundle.pem"

echo "== starting the stand-ins (log: $WORK/standins.log)"
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll --urls "$BASE" --work "$WORK" \
  --data "$ROOT/stubs/StandIns/data" --smtp-port "$MAIL_PORT" \
  --cert "$WORK/tls/cert.pem" --key "$WORK/tls/key.pem" > "$WORK/standins.log" 2>&1 &
SPID=$!
trap 'kill "$SPID" 2>/dev/null || true; wait "$SPID" 2>/dev/null || true' EXIT

for _ in $(seq 1 120); do
  if curl -s -o /dev/null --max-time 2 "$BASE/"; then break; fi
  if ! kill -0 "$SPID" 2>/dev/null; then echo "start.sh: the stand-ins stopped:" >&2; cat "$WORK/standins.log" >&2; exit 1; fi
  sleep 0.5
done
curl -s -o /dev/null --max-time 2 "$BASE/" || { echo "start.sh: the stand-ins did not answer" >&2; exit 1; }
grep "StandIns ready" "$WORK/standins.log" || true

export CPM_CHECK_URL="$BASE/"
export CPM_PACKS_URL="$BASE/packs/"
export CPM_STORE_URL="$BASE/store"
export CPM_BILLING_URL="$BASE/billing"
export CPM_MAIL_HOST=127.0.0.1
export CPM_MAIL_PORT="$MAIL_PORT"
echo "Host commands: curl -X POST --data-binary REQUEST_VISIBLE $BASE/host/send ; received: curl $BASE/host/log ; mail: curl $BASE/mail"

if [ -n "${STANDINS_ONLY:-}" ]; then
  echo "== stand-ins only; settings: CPM_CHECK_URL=$CPM_CHECK_URL CPM_PACKS_URL=$CPM_PACKS_URL CPM_STORE_URL=$CPM_STORE_URL CPM_BILLING_URL=$CPM_BILLING_URL CPM_MAIL_HOST=$CPM_MAIL_HOST CPM_MAIL_PORT=$CPM_MAIL_PORT SSL_CERT_FILE=$WORK/tls/bundle.pem"
  wait "$SPID"
  exit $?
fi

APP="src/bin/Debug/net10.0/CloudPackManager.dll"
[ -f "$APP" ] || APP="$(find src -path '*/bin/Debug/*' -name CloudPackManager.dll | head -n 1)"
[ -n "$APP" ] && [ -f "$APP" ] || { echo "start.sh: CloudPackManager.dll not found under src/" >&2; exit 1; }

echo "== starting CloudPackManager ($APP)"
status=0
if [ -z "${DISPLAY:-}" ]; then
  SSL_CERT_FILE="$WORK/tls/bundle.pem" xvfb-run -a dotnet "$APP" "$@" || status=$?
else
  SSL_CERT_FILE="$WORK/tls/bundle.pem" dotnet "$APP" "$@" || status=$?
fi
exit $status
