#!/usr/bin/env bash
# Builds the solution and runs its tests against a private MariaDB server on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
export PATH="$PATH:/usr/sbin"

DATA="$(mktemp -d)"
PORT="${FENDEVIK_TEST_DB_PORT:-33306}"
cleanup() {
    if [ -n "${DB_PID:-}" ]; then kill "$DB_PID" 2>/dev/null || true; wait "$DB_PID" 2>/dev/null || true; fi
    rm -rf "$DATA"
}
trap cleanup EXIT

mariadb-install-db --user=root --datadir="$DATA/db" --auth-root-authentication-method=normal \
    --skip-test-db >/dev/null
mariadbd --user=root --datadir="$DATA/db" --socket="$DATA/db.sock" --pid-file="$DATA/db.pid" \
    --bind-address=127.0.0.1 --port="$PORT" --skip-name-resolve --log-error="$DATA/db.err" &
DB_PID=$!
for _ in $(seq 1 60); do
    if mariadb-admin --socket="$DATA/db.sock" -uroot ping >/dev/null 2>&1; then break; fi
    sleep 0.5
done
mariadb-admin --socket="$DATA/db.sock" -uroot ping >/dev/null || { cat "$DATA/db.err"; exit 1; }

export FENDEVIK_TEST_DB="Server=127.0.0.1;Port=$PORT;User ID=root;Password=;SslMode=None"
dotnet build FendeVik.sln -nologo -v q
set +e
dotnet test FendeVik.sln --no-build -nologo -v q | tee "$DATA/test.log"
status=${PIPESTATUS[0]}
set -e
summary="$(grep -E '(Passed|Failed)!' "$DATA/test.log" | tail -1)"
passed="$(sed -nE 's/.*Passed: +([0-9]+).*/\1/p' <<<"$summary")"
failed="$(sed -nE 's/.*Failed: +([0-9]+).*/\1/p' <<<"$summary")"
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"
