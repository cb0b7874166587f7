#!/usr/bin/env bash
# Installs what is missing, starts the stand-ins on 127.0.0.1, runs the given command with their
# settings in the environment, then stops what it started. Usage: scripts/with-stand-ins.sh CMD...
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
mkdir -p "$run"
cd "$root"

command -v redis-server >/dev/null || { apt-get update -qq && apt-get install -y -qq redis-server >"$run/apt.log"; }

# pip and the uv stand-in (stubs/uv) install from the wheel folder; no package index is reachable.
ls "$run"/wheels/pipdeptree-*.whl >/dev/null 2>&1 || python3 scripts/make_wheels.py "$run/wheels" || { apt-get update -qq && python3 scripts/make_wheels.py "$run/wheels"; }
export PIP_FIND_LINKS="$run/wheels" PIP_NO_INDEX=1 PATH="$root/stubs/uv:$PATH"

# S3 and MinIO: s3rver 3.7.1 over TLS, with the adapter in stubs/ loaded in front of it.
[ -d node_modules/s3rver ] || npm install --no-save --no-audit --no-fund s3rver@3.7.1 >"$run/npm.log"
[ -f "$run/tls.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$run/tls.key" -out "$run/tls.crt" \
  -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 2>/dev/null
[ -f "$run/cloudfront.pem" ] || openssl genrsa -out "$run/cloudfront.pem" 2048 2>/dev/null
export S3_PORT=${S3_PORT:-4569}
export S3_ENDPOINT="https://127.0.0.1:$S3_PORT"
export SSL_CERT_FILE="$run/tls.crt"
export CLOUDFRONT_KEY="$run/cloudfront.pem"
rm -rf "$run/s3" && mkdir -p "$run/s3"
node -r ./stubs/s3rver-sdk4.js node_modules/s3rver/bin/s3rver.js -d "$run/s3" -a 127.0.0.1 -p "$S3_PORT" \
  --key "$run/tls.key" --cert "$run/tls.crt" --configure-bucket primary --configure-bucket archive \
  >"$run/s3rver.log" 2>&1 &
s3rver=$!
export REDIS_PORT=${REDIS_PORT:-6390}
export REDIS_ENDPOINT="127.0.0.1:$REDIS_PORT"
redis-server --bind 127.0.0.1 --port "$REDIS_PORT" --save '' --daemonize yes --logfile "$run/redis.log"
# A one-node Redis cluster that serves every hash slot.
export REDIS_CLUSTER_PORT=${REDIS_CLUSTER_PORT:-6391}
export REDIS_CLUSTER_ENDPOINT="127.0.0.1:$REDIS_CLUSTER_PORT"
trap 'kill $s3rver 2>/dev/null || true; for p in "$REDIS_PORT" "$REDIS_CLUSTER_PORT"; do redis-cli -p "$p" shutdown nosave >/dev/null 2>&1 || true; done' EXIT
rm -f "$run/nodes.conf"
redis-server --bind 127.0.0.1 --port "$REDIS_CLUSTER_PORT" --save '' --daemonize yes --logfile "$run/redis-cluster.log" \
  --cluster-enabled yes --cluster-config-file "$run/nodes.conf" --cluster-announce-ip 127.0.0.1
for _ in $(seq 50); do redis-cli -p "$REDIS_CLUSTER_PORT" cluster addslotsrange 0 16383 >/dev/null 2>&1 && break; sleep 0.2; done
for _ in $(seq 50); do redis-cli -p "$REDIS_CLUSTER_PORT" cluster info | grep -q cluster_state:ok && break; sleep 0.2; done
for _ in $(seq 50); do grep -q listening "$run/s3rver.log" && break; sleep 0.2; done

"$@"
