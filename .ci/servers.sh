#!/usr/bin/env bash
# Local servers for the upload tests (run as root; safe to run again): vsftpd for FTP and FTPS
# (explicit TLS, certificate from a local CA in the system store) and openssh-server for SFTP,
# all on 127.0.0.1, with one test user and an upload folder. Also installs the keyring the
# credential store needs (libsecret, gnome-keyring; see .ci/run for the D-Bus session).
# Writes the ports and the login to $VALDAZO_SERVERS_ENV (default /tmp/valdazo-servers.env).
set -euo pipefail

FTP_PORT=2121 FTPS_PORT=2990 SFTP_PORT=2222
FTP_PASV=30000:30049 FTPS_PASV=30050:30099
USER_NAME=valdazo USER_PASSWORD=valdazo-upload
UPLOAD_DIR=/srv/valdazo-upload
CONF=/etc/valdazo-servers
ENV_FILE=${VALDAZO_SERVERS_ENV:-/tmp/valdazo-servers.env}

[ "$(id -u)" = 0 ] || { echo "servers.sh: run as root" >&2; exit 1; }

# Packages: install only what is missing; apt-get update only when the lists don't have them.
need=()
for p in vsftpd openssh-server openssl ca-certificates libsecret-1-0 libsecret-tools gnome-keyring dbus; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt_install() { DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${need[@]}"; }
  apt_install || { apt-get update && apt_install; }
fi

# The test user; its home is the upload folder, with one subfolder per protocol.
id "$USER_NAME" >/dev/null 2>&1 || useradd --home-dir "$UPLOAD_DIR" --shell /bin/bash "$USER_NAME"
echo "$USER_NAME:$USER_PASSWORD" | chpasswd
mkdir -p "$UPLOAD_DIR"/{ftp,ftps,sftp} "$CONF" /run/vsftpd/empty /run/sshd
chown "$USER_NAME:" "$UPLOAD_DIR" "$UPLOAD_DIR"/{ftp,ftps,sftp}

# A local CA, added to the system store, and a server certificate for 127.0.0.1 and localhost.
if [ ! -s "$CONF/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Valdazo test CA" \
    -keyout "$CONF/ca.key" -out "$CONF/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
    -keyout "$CONF/server.key" -out "$CONF/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$CONF/server.ext"
  openssl x509 -req -in "$CONF/server.csr" -CA "$CONF/ca.crt" -CAkey "$CONF/ca.key" \
    -CAcreateserial -days 3650 -extfile "$CONF/server.ext" -out "$CONF/server.crt" 2>/dev/null
  chmod 600 "$CONF"/*.key
fi
if ! cmp -s "$CONF/ca.crt" /usr/local/share/ca-certificates/valdazo-test-ca.crt; then
  cp "$CONF/ca.crt" /usr/local/share/ca-certificates/valdazo-test-ca.crt
  update-ca-certificates >/dev/null
fi

# vsftpd, one instance per port. The user is chrooted to the upload folder, so "/" is that
# folder over FTP. Active mode connects back from an ephemeral port (no port 20 needed).
vsftpd_conf() { # name port pasv-range ssl
  cat > "$CONF/vsftpd-$1.conf" <<EOF
listen=YES
background=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$2
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=YES
allow_writeable_chroot=YES
userlist_enable=YES
userlist_deny=NO
userlist_file=$CONF/vsftpd.users
pam_service_name=vsftpd
secure_chroot_dir=/run/vsftpd/empty
pasv_enable=YES
pasv_min_port=${3%:*}
pasv_max_port=${3#*:}
port_enable=YES
connect_from_port_20=NO
seccomp_sandbox=NO
xferlog_enable=YES
vsftpd_log_file=/var/log/vsftpd-$1.log
ssl_enable=$4
EOF
  if [ "$4" = YES ]; then
    cat >> "$CONF/vsftpd-$1.conf" <<EOF
rsa_cert_file=$CONF/server.crt
rsa_private_key_file=$CONF/server.key
allow_anon_ssl=NO
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO
ssl_ciphers=HIGH
implicit_ssl=NO
EOF
  fi
}
echo "$USER_NAME" > "$CONF/vsftpd.users"
# vsftpd 3.0.3 fails some TLS 1.3 data transfers with 426, so the FTPS instance stops at TLS 1.2.
printf 'openssl_conf=init\n[init]\nssl_conf=ssl\n[ssl]\nsystem_default=tls\n[tls]\nMaxProtocol=TLSv1.2\n' \
  > "$CONF/openssl-ftps.cnf"
vsftpd_conf ftp "$FTP_PORT" "$FTP_PASV" NO
vsftpd_conf ftps "$FTPS_PORT" "$FTPS_PASV" YES

# sshd with its own config, host key and pid file; SFTP only, password login for the test user.
[ -s "$CONF/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$CONF/ssh_host_ed25519_key"
cat > "$CONF/sshd_config" <<EOF
Port $SFTP_PORT
ListenAddress 127.0.0.1
HostKey $CONF/ssh_host_ed25519_key
PidFile /run/valdazo-sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication yes
UsePAM yes
PermitRootLogin no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
ForceCommand internal-sftp
EOF

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # port command...
  local port=$1; shift
  listening "$port" && return 0
  "$@" </dev/null >/dev/null 2>&1
  for _ in $(seq 50); do listening "$port" && return 0; sleep 0.1; done
  echo "servers.sh: nothing listens on 127.0.0.1:$port after: $*" >&2; exit 1
}
start "$FTP_PORT" vsftpd "$CONF/vsftpd-ftp.conf"
start "$FTPS_PORT" env OPENSSL_CONF="$CONF/openssl-ftps.cnf" vsftpd "$CONF/vsftpd-ftps.conf"
start "$SFTP_PORT" /usr/sbin/sshd -f "$CONF/sshd_config"

# What the tests read: KEY=VALUE lines (also fit for `set -a; . file`).
# The same folder is "/" over FTP and FTPS and $UPLOAD_DIR over SFTP.
cat > "$ENV_FILE" <<EOF
VALDAZO_SERVER_HOST=127.0.0.1
VALDAZO_FTP_PORT=$FTP_PORT
VALDAZO_FTPS_PORT=$FTPS_PORT
VALDAZO_SFTP_PORT=$SFTP_PORT
VALDAZO_UPLOAD_LOGIN=$USER_NAME
VALDAZO_UPLOAD_PASSWORD=$USER_PASSWORD
VALDAZO_UPLOAD_DIR=$UPLOAD_DIR
VALDAZO_FTP_DIR=/ftp
VALDAZO_FTPS_DIR=/ftps
VALDAZO_SFTP_DIR=$UPLOAD_DIR/sftp
VALDAZO_CA_CERT=$CONF/ca.crt
EOF
echo "servers.sh: FTP 127.0.0.1:$FTP_PORT, FTPS 127.0.0.1:$FTPS_PORT, SFTP 127.0.0.1:$SFTP_PORT, user $USER_NAME; see $ENV_FILE"
