# Shared by the project's scripts: fixed loopback ports, paths, and installing what is missing.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN_DIR=${RUN_DIR:-$ROOT/.run}
mkdir -p "$RUN_DIR"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# Debian packages the project needs; apt-get runs only when one is absent.
APT_PACKAGES="mono-complete ca-certificates-mono openssl"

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
    for pid in $PIDS; do kill "$pid" 2>/dev/null || true; done
    for pid in $PIDS; do wait "$pid" 2>/dev/null || true; done
    PIDS=""
}
trap stop_started EXIT

# Fixed loopback ports of the stand-ins and sites (the one place they are set; the environment may move them).
export SQLSERVER_PORT=${SQLSERVER_PORT:-14333} # stubs/SqlServer (TDS)
export LDAP_PORT=${LDAP_PORT:-10389} # stubs/ActiveDirectory (LDAP)
export SERVICES_HTTPS_PORT=${SERVICES_HTTPS_PORT:-443} # stubs/Services (HTTPS; Twilio's and Vonage's fixed hosts need 443)
export SMTP_PORT=${SMTP_PORT:-2525} # stubs/Services (SMTP)
export MFA_SITE_PORT=${MFA_SITE_PORT:-8081} # host/mfa
export AD_SITE_PORT=${AD_SITE_PORT:-8082} # host/ad
export SERVICES_OUTBOX=$RUN_DIR/services/outbox.jsonl   # stubs/Services: what it "sends" (one JSON object a line)

# Waits until something listens on 127.0.0.1:PORT; fails when the process PID ended first.
wait_for_port() {
    local port=$1 pid=$2
    for _ in $(seq 300); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && return 0
        kill -0 "$pid" 2>/dev/null || return 1
        sleep 0.2
    done
    return 1
}

# A local CA and the stand-ins' server certificate (made once under .run/ca), trusted by the system and by Mono
# (update-ca-certificates runs cert-sync). The certificate names localhost, 127.0.0.1 and the fixed hosts.
FIXED_HOSTS="verify.twilio.com api.nexmo.com"
ensure_local_ca() {
    local dir=$RUN_DIR/ca trusted
    if [ ! -f "$dir/server.crt" ]; then
        mkdir -p "$dir"
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Program local CA $(od -An -N6 -tx1 /dev/urandom | tr -d " \n")" \
            -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
            -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
        printf 'subjectAltName=DNS:localhost,IP:127.0.0.1%s\nextendedKeyUsage=serverAuth\n' \
            "$(printf ',DNS:%s' $FIXED_HOSTS)" > "$dir/server.ext"
        openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 825 \
            -extfile "$dir/server.ext" -out "$dir/server.crt" 2>/dev/null
    fi
    # Each CA has a subject and file name of its own, so the CAs of several checkouts on one machine are all trusted.
    trusted=/usr/local/share/ca-certificates/program-local-ca-$(openssl x509 -in "$dir/ca.crt" -noout -fingerprint -sha1 | tr -d : | cut -d= -f2).crt
    if ! cmp -s "$dir/ca.crt" "$trusted"; then
        cp "$dir/ca.crt" "$trusted"
        update-ca-certificates >/dev/null 2>&1
    fi
}

# Host names fixed in code and packages (Twilio, Vonage) resolve to this machine (lines added only if absent).
map_fixed_hosts() {
    for host in $FIXED_HOSTS; do
        awk -v host="$host" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == host) found = 1 } END { exit !found }' /etc/hosts \
            || echo "127.0.0.1 $host" >> /etc/hosts
    done
}

# Builds and starts stubs/Services (SMTP, the maker's servers, Duo, Twilio, Vonage) in the background.
start_services() {
    ensure_local_ca
    map_fixed_hosts
    mkdir -p "$RUN_DIR/services"
    dotnet build "$ROOT/stubs/Services" -nologo -v q -clp:NoSummary
    dotnet "$ROOT/stubs/Services/bin/Debug/net10.0/Services.dll" --https-port "$SERVICES_HTTPS_PORT" \
        --smtp-port "$SMTP_PORT" --cert "$RUN_DIR/ca/server.crt" --key "$RUN_DIR/ca/server.key" \
        --data "$ROOT/stubs/Services/data.json" --outbox "$SERVICES_OUTBOX" \
        --records "$RUN_DIR/services/records.jsonl" >"$RUN_DIR/services/services.log" 2>&1 &
    local pid=$!
    PIDS="$PIDS $pid"
    if ! wait_for_port "$SERVICES_HTTPS_PORT" $pid || ! wait_for_port "$SMTP_PORT" $pid; then
        cat "$RUN_DIR/services/services.log" >&2
        echo "stubs/Services did not start" >&2
        return 1
    fi
}

# stubs/ActiveDirectory, the LDAP server standing in for Active Directory, on $LDAP_PORT until the script exits.
start_active_directory() {
    local dir="$ROOT/stubs/ActiveDirectory" log="$RUN_DIR/active-directory.log"
    [ -d "$dir/node_modules" ] || (cd "$dir" && npm ci --no-audit --no-fund >/dev/null) || return 1
    node "$dir/server.js" --port "$LDAP_PORT" >"$log" 2>&1 &
    local pid=$!
    PIDS="$PIDS $pid"
    wait_for_port "$LDAP_PORT" $pid && return 0
    echo "Active Directory stand-in did not start:" >&2
    cat "$log" >&2
    return 1
}

# The login stubs/SqlServer accepts (connection strings: User ID=$SQLSERVER_USER;Password=$SQLSERVER_PASSWORD).
export SQLSERVER_USER=${SQLSERVER_USER:-kentico} SQLSERVER_PASSWORD=${SQLSERVER_PASSWORD:-Kentico-Stand-In-1}

# Starts the SQL Server stand-in (stubs/SqlServer, built with the solution) on SQLSERVER_PORT, with its databases
# in folder $1 (default .run/sqlserver) and its log in .run/sqlserver.log; it is stopped when the script exits.
start_sqlserver() {
    dotnet "$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" --port "$SQLSERVER_PORT" --data "${1:-$RUN_DIR/sqlserver}" \
        --user "$SQLSERVER_USER:$SQLSERVER_PASSWORD" >"$RUN_DIR/sqlserver.log" 2>&1 &
    local pid=$!
    PIDS="$PIDS $pid"
    wait_for_port "$SQLSERVER_PORT" $pid || { cat "$RUN_DIR/sqlserver.log" >&2; return 1; }
}

# Serving the example sites: nginx in front of fastcgi-mono-server4 (Debian's xsp4 doesn't start on Mono 6.8).
SITE_PACKAGES="nginx-light mono-fastcgi-server4 gettext-base curl"

# serve_site NAME PORT PART_DIR CONTENT: lays the site out under .run/sites/NAME (host/NAME with its ${...} values
# filled in, the Kentico stand-in's pages and user file, the plug-in's content folder, bin) and serves it on
# 127.0.0.1:PORT until the script exits.
serve_site() {
    local name=$1 port=$2 part=$ROOT/$3 content=$4 site=$RUN_DIR/sites/$1
    # The plug-ins' settings files (~/melronix.*.config: the database chosen at setup) outlive a restart, as the database does.
    mkdir -p "$site" && find "$site" -mindepth 1 -maxdepth 1 ! -name 'melronix.*.config' -exec rm -rf {} +
    mkdir -p "$site/bin" "$site/temp"
    envsubst '${SQLSERVER_PORT} ${SQLSERVER_USER} ${SQLSERVER_PASSWORD}' < "$ROOT/host/$name/Web.config" > "$site/Web.config"
    cp -r "$ROOT/stubs/Kentico/CMSPages" "$ROOT/stubs/Kentico/App_Data" "$ROOT/stubs/Kentico/Default.aspx" "$site/"
    cp -r "$part/$content" "$site/"
    cp "$part"/bin/Debug/net48/*.dll "$ROOT"/stubs/AsyncPages/bin/Debug/net48/AsyncPages.dll "$site/bin/"
    fastcgi-mono-server4 --applications=/:"$site" --socket=unix --filename="$site/temp/fastcgi.sock" \
        >"$site/temp/fastcgi.log" 2>&1 &
    local fastcgi=$!
    PIDS="$PIDS $fastcgi"
    for _ in $(seq 300); do
        [ -S "$site/temp/fastcgi.sock" ] && break
        kill -0 $fastcgi 2>/dev/null || { cat "$site/temp/fastcgi.log" >&2; return 1; }
        sleep 0.2
    done
    cat > "$site/temp/nginx.conf" <<CONF
user root;
worker_processes 1;
daemon off;
pid $site/temp/nginx.pid;
error_log $site/temp/nginx-error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_body_temp_path $site/temp/body;
    fastcgi_temp_path $site/temp/fastcgi;
    proxy_temp_path $site/temp/proxy;
    uwsgi_temp_path $site/temp/uwsgi;
    scgi_temp_path $site/temp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        index Default.aspx;
        location ~ ^/(bin|temp|App_Data)/ { return 404; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$site/temp/fastcgi.sock;
        }
    }
}
CONF
    nginx -c "$site/temp/nginx.conf" &
    local pid=$!
    PIDS="$PIDS $pid"
    wait_for_port "$port" $pid || { cat "$site/temp/nginx-error.log" >&2; return 1; }
    # The first request compiles the site; made here so the address printed answers at once.
    curl -s -o /dev/null -m 120 "http://127.0.0.1:$port/" || true
}
