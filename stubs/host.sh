#!/usr/bin/env bash
# Stand-in for the IIS host and the service: nginx (TLS on https://localhost:8443 for the site and
# https://localhost:8444 for the service) in front of fastcgi-mono-server4, which runs stubs/owa as
# the application /owa with the module (and once more as the site root's application), and the
# service stand-in. The run folder is .run/.
#   host.sh start | stop | test   (test: build, start, run all tests, stop)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
export MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$run/eventlog ALVONEX_DIRECTORY=$root/stubs/directory.txt

stop() {
  for name in nginx fastcgi service; do
    if [ -f "$run/$name.pid" ]; then
      kill "$(cat "$run/$name.pid")" 2>/dev/null || true
      rm -f "$run/$name.pid"
    fi
  done
}

start() {
  stop
  dotnet build "$root/stubs/service/AlvoNexService.csproj" -nologo -v q
  local bin=$root/stubs/service/bin/Debug/net48
  rm -rf "$run/eventlog"
  mkdir -p "$run/tmp" "$root/stubs/owa/bin"
  cp "$bin/AlvoNex.dll" "$bin/Newtonsoft.Json.dll" "$root/stubs/owa/bin/"
  if [ ! -f "$run/localhost.crt" ]; then
    # A subject of its own for each certificate, so Mono's trust store never finds an older one instead.
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/O=AlvoNex host stand-in $(date +%s%N)/CN=localhost" \
      -addext subjectAltName=DNS:localhost \
      -keyout "$run/localhost.key" -out "$run/localhost.crt" 2>/dev/null
  fi
  cert-sync --user "$run/localhost.crt" > /dev/null
  mono "$bin/AlvoNexService.exe" "$root/stubs/service.json" configure localhost:8444 "${ALVONEX_SECONDARY_API_HOST:-}"
  mono "$bin/AlvoNexService.exe" "$root/stubs/service.json" serve http://localhost:8081/ > "$run/service.log" 2>&1 &
  echo $! > "$run/service.pid"
  fastcgi-mono-server4 /applications=/owa:"$root/stubs/owa",/:"$root/stubs/owa" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
  echo $! > "$run/fastcgi.pid"
  sed "s|@RUN@|$run|g" "$root/stubs/nginx.conf" > "$run/nginx.conf"
  nginx -e "$run/nginx-error.log" -p "$run" -c "$run/nginx.conf"
  for _ in $(seq 60); do
    [ "$(curl -sk -o /dev/null -w '%{http_code}' https://localhost:8444/)" = 404 ] &&
      curl -sfk -o /dev/null https://localhost:8443/owa/ && curl -sfk -o /dev/null https://localhost:8443/ && return 0
    sleep 1
  done
  echo "the site did not start; see $run" >&2
  return 1
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  test)
    trap stop EXIT
    start
    dotnet test "$root/tests" ;;
  *) echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
