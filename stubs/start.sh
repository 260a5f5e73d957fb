# Starts the stand-ins for AWS (moto_server: S3, SQS, Secrets Manager) and for the maker's backend (backend.py),
# seeds them, and exports the AWS_* settings. Meant to be sourced: `source stubs/start.sh` (by .ci/run or a person).
# Idempotent: what already answers is not started again. Stop with `s3sync_stubs_stop` (kills the saved pids).
# Ports: MOTO_PORT (4566), S3SYNC_BACKEND_PORT (5080). Logs and pids in /tmp/s3sync-stubs/NAME-PORT.{log,pid}.

S3SYNC_STUBS_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export MOTO_PORT="${MOTO_PORT:-4566}" S3SYNC_BACKEND_PORT="${S3SYNC_BACKEND_PORT:-5080}"
export AWS_ENDPOINT_URL="http://127.0.0.1:$MOTO_PORT"
export AWS_ACCESS_KEY_ID="${AWS_ACCESS_KEY_ID:-testing}" AWS_SECRET_ACCESS_KEY="${AWS_SECRET_ACCESS_KEY:-testing}"
export AWS_DEFAULT_REGION=us-east-1 AWS_REGION=us-east-1
export S3SYNC_SECRET_NAME="${S3SYNC_SECRET_NAME:-s3sync-operational}"
export S3SYNC_BACKEND_URL="http://127.0.0.1:$S3SYNC_BACKEND_PORT"

s3sync_stubs_stop() {
    local f
    for f in /tmp/s3sync-stubs/backend-$S3SYNC_BACKEND_PORT.pid /tmp/s3sync-stubs/moto-$MOTO_PORT.pid; do
        [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null; rm -f "$f"
    done
}

_s3sync_answers() { curl -s -o /dev/null -m 2 "$1"; }   # any HTTP answer counts

_s3sync_wait() {   # url what
    local i
    for i in $(seq 1 60); do _s3sync_answers "$1" && return 0; sleep 0.5; done
    echo "start.sh: $2 did not answer at $1 (see /tmp/s3sync-stubs/$2.log)" >&2; return 1
}

_s3sync_start() {   # name command... : run detached, logging to NAME.log, saving its own pid in NAME.pid
    setsid bash -c 'echo $$ > "/tmp/s3sync-stubs/$0.pid"; exec "$@"' "$@" >"/tmp/s3sync-stubs/$1.log" 2>&1 < /dev/null &
}

_s3sync_stubs_up() {
    mkdir -p /tmp/s3sync-stubs /tmp/s3sync-pylinks
    # moto_server imports flask_cors: Debian serves it; link only it onto moto's PYTHONPATH
    local cors=/usr/lib/python3/dist-packages/flask_cors
    [ -d $cors ] && ln -sfn $cors /tmp/s3sync-pylinks/flask_cors
    if ! PYTHONPATH=/tmp/s3sync-pylinks python3 -c 'import flask_cors' 2>/dev/null; then
        { dpkg -s python3-flask-cors || apt-get update; apt-get install -y python3-flask-cors; } > /tmp/s3sync-stubs/apt.log 2>&1 ||
            { echo "start.sh: installing python3-flask-cors failed (see /tmp/s3sync-stubs/apt.log)" >&2; return 1; }
        ln -sfn $cors /tmp/s3sync-pylinks/flask_cors
    fi

    # moto
    if ! _s3sync_answers "$AWS_ENDPOINT_URL"; then
        _s3sync_start "moto-$MOTO_PORT" env PYTHONPATH="/tmp/s3sync-pylinks${PYTHONPATH:+:$PYTHONPATH}" \
            moto_server -H 127.0.0.1 -p "$MOTO_PORT"
        _s3sync_wait "$AWS_ENDPOINT_URL" "moto-$MOTO_PORT" || return 1
    fi

    # seed: every client's bucket, and the operational secret
    local data="${S3SYNC_BACKEND_DATA:-$S3SYNC_STUBS_DIR/backend-data}" b
    for b in $(python3 -c 'import json,sys; print(*{c["settings"]["BucketName"] for c in json.load(open(sys.argv[1]))})' "$data/clients.json"); do
        aws --endpoint-url "$AWS_ENDPOINT_URL" s3api head-bucket --bucket "$b" >/dev/null 2>&1 ||
            aws --endpoint-url "$AWS_ENDPOINT_URL" s3 mb "s3://$b" >/dev/null || return 1
    done
    aws --endpoint-url "$AWS_ENDPOINT_URL" secretsmanager describe-secret --secret-id "$S3SYNC_SECRET_NAME" >/dev/null 2>&1 ||
        aws --endpoint-url "$AWS_ENDPOINT_URL" secretsmanager create-secret --name "$S3SYNC_SECRET_NAME" \
            --secret-string "{\"AccessKey\":\"$AWS_ACCESS_KEY_ID\",\"SecretKey\":\"$AWS_SECRET_ACCESS_KEY\"}" >/dev/null || return 1

    # backend
    if ! _s3sync_answers "$S3SYNC_BACKEND_URL/health"; then
        _s3sync_start "backend-$S3SYNC_BACKEND_PORT" python3 "$S3SYNC_STUBS_DIR/backend.py"
        _s3sync_wait "$S3SYNC_BACKEND_URL/health" "backend-$S3SYNC_BACKEND_PORT" || return 1
    fi
    echo "stand-ins up: moto $AWS_ENDPOINT_URL, backend $S3SYNC_BACKEND_URL"
}

_s3sync_stubs_up
