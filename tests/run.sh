#!/usr/bin/env bash
# End-to-end tests of the relay: the stand-in engine and ./serve.sh on ports of their own, driven with curl.
# Build first: dotnet build src/Relay.csproj
set -u
cd "$(dirname "$0")/.."
engine_port=9100 relay_port=9190
engine=http://127.0.0.1:$engine_port relay=http://127.0.0.1:$relay_port/Relay.aspx
log=src/logs/relay.log
python3 stubs/scorm_engine.py $engine_port 2>/dev/null & engine_pid=$!
PORT=$relay_port ./serve.sh >/dev/null 2>&1 & serve_pid=$!
trap 'kill $serve_pid $engine_pid 2>/dev/null; wait' EXIT
for _ in $(seq 60); do
  curl -s -m 20 -o /dev/null -f -H "WSUrl: $engine/ScormEngine" $relay && break
  sleep 1
done
logged_from=$(($(stat -c %s $log 2>/dev/null || echo 0) + 1))
passed=0 failed=0
check() { # name, then the shell condition that must hold
  if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
has() { grep -qF -- "$2" <<<"$1"; }

post=$(curl -s -m 20 -i -X POST -H "WSUrl: $engine/ScormEngine" -H 'SOAPAction: "urn:scorm#GetValue"' \
  -d '<GetValue>cmi.core.score.raw</GetValue>' $relay)
check "POST is relayed with its SOAPAction and body" 'has "$post" "200 OK" &&
  has "$post" "Content-Type: text/xml; charset=utf-8" && has "$post" "<Method>POST</Method>" &&
  has "$post" "<SOAPAction>&quot;urn:scorm#GetValue&quot;</SOAPAction>" &&
  has "$post" "<Body>&lt;GetValue&gt;cmi.core.score.raw&lt;/GetValue&gt;</Body>"'

get=$(curl -s -m 20 -f -H "WSUrl: $engine/ScormEngine" $relay)
check "GET is relayed as a GET without a body" 'has "$get" "<Method>GET</Method>" && has "$get" "<Body></Body>"'

other=$(curl -s -m 20 -o /dev/null -w '%{http_code}' -H "WSUrl: http://127.0.0.1:$((engine_port + 1))/ScormEngine" $relay)
check "a WSUrl other than Web.config's ScormEngineUrl is refused with 403" '[ "$other" = 403 ]'

error=$(curl -s -m 20 -o /dev/null -w '%{http_code}' -H "WSUrl: $engine/Missing" $relay)
logged=$(tail -c +$logged_from $log 2>/dev/null)
check "request and answer are logged" 'has "$logged" "Method: POST" && has "$logged" "SOAPAction: \"urn:scorm#GetValue\"" &&
  has "$logged" "Request Body:<GetValue>cmi.core.score.raw</GetValue>" && has "$logged" "Status code: 200"'
check "engine error gives 500 and is logged with its status and body" '[ "$error" = 500 ] &&
  has "$logged" "Response status:404" && has "$logged" "Error code: 404"'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
