# Shared by the project's scripts: fixed loopback ports, paths, and installing what is missing.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN_DIR=${RUN_DIR:-$ROOT/.run}
mkdir -p "$RUN_DIR"
export MONO_IOMAP=all
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# Debian packages the project needs; apt-get runs only when one is absent.
APT_PACKAGES="mono-complete"

ensure_packages() {
    local missing=""
    for p in $APT_PACKAGES; do
        dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
    done
    if [ -n "$missing" ]; then
        echo "installing:$missing"
        apt-get update -q >/dev/null
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing >/dev/null
    fi
}

# Processes started by a script are stopped when it exits.
PIDS=""
stop_started() {
    for pid in $PIDS; do kill "$pid" 2>/dev/null; done
    for pid in $PIDS; do wait "$pid" 2>/dev/null || true; done
    PIDS=""
}
trap stop_started EXIT

# Fixed loopback ports of the stand-ins and sites (the one place they are set).
export SQLSERVER_PORT=14333        # stubs/SqlServer (TDS)
export LDAP_PORT=10389             # stubs/ActiveDirectory (LDAP)
export SERVICES_HTTPS_PORT=443     # stubs/Services (HTTPS; Twilio's and Vonage's fixed hosts need 443)
export SMTP_PORT=2525              # stubs/Services (SMTP)
export MFA_SITE_PORT=8081          # host/mfa
export AD_SITE_PORT=8082           # host/ad

# stubs/ActiveDirectory, the LDAP server standing in for Active Directory, on $LDAP_PORT until the script exits.
start_active_directory() {
    local dir="$ROOT/stubs/ActiveDirectory" log="$RUN_DIR/active-directory.log"
    [ -d "$dir/node_modules" ] || (cd "$dir" && npm ci --no-audit --no-fund >/dev/null) || return 1
    node "$dir/server.js" --port "$LDAP_PORT" >"$log" 2>&1 &
    local pid=$!
    PIDS="$PIDS $pid"
    for _ in $(seq 100); do
        grep -q "ldap://" "$log" && return 0
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.1
    done
    echo "Active Directory stand-in did not start:" >&2
    cat "$log" >&2
    return 1
}
# The login stubs/SqlServer accepts (connection strings: User ID=$SQLSERVER_USER;Password=$SQLSERVER_PASSWORD).
export SQLSERVER_USER=${SQLSERVER_USER:-kentico} SQLSERVER_PASSWORD=${SQLSERVER_PASSWORD:-Kentico-Stand-In-1}

# Waits until something listens on 127.0.0.1:$1 (at most 30 seconds).
wait_for_port() {
    for _ in $(seq 1 300); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.1
    done
    echo "nothing listens on 127.0.0.1:$1" >&2
    return 1
}

# Starts the SQL Server stand-in (stubs/SqlServer, built with the solution) on SQLSERVER_PORT, with its databases
# in folder $1 (default .run/sqlserver) and its log in .run/sqlserver.log; it is stopped when the script exits.
start_sqlserver() {
    dotnet "$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" --port "$SQLSERVER_PORT" --data "${1:-$RUN_DIR/sqlserver}" \
        --user "$SQLSERVER_USER:$SQLSERVER_PASSWORD" >"$RUN_DIR/sqlserver.log" 2>&1 &
    PIDS="$PIDS $!"
    wait_for_port "$SQLSERVER_PORT" || { cat "$RUN_DIR/sqlserver.log" >&2; return 1; }
}
