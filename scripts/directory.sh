#!/usr/bin/env bash
# directory.sh start|stop - Samba's AD DC on loopback, as the directory server that the code names:
# realm demo.prirevo.com / DEMO (Workflow1's OU), admin DEMO\Administrator with the AdminPassword
# of the site's web.config, LDAPS on 636, and dc01.example (Workflow1's server) pointed at 127.0.0.1 in /etc/hosts.
set -euo pipefail
D="$(cd "$(dirname "$0")/.." && pwd)/.run/samba"
ADMIN_PW='<admin-password>'
case "${1:-}" in
  start)
    if [ -f "$D/samba.pid" ] && kill -0 "$(cat "$D/samba.pid")" 2>/dev/null; then exit 0; fi
    rm -rf "$D"; mkdir -p "$D/log" "$D/run"
    samba-tool domain provision --targetdir="$D" --realm=DEMO.PRIREVO.COM --domain=DEMO \
      --server-role=dc --dns-backend=NONE --host-name=dc1 --host-ip=127.0.0.1 \
      --adminpass="Aa1-$(head -c 12 /dev/urandom | base64 | tr -d '/+=')" \
      --option="interfaces = lo" --option="bind interfaces only = yes" --option="server services = ldap" \
      --option="log file = $D/log/log.%m" --option="pid directory = $D/run" \
      --option="ncalrpc dir = $D/run/ncalrpc" --option="winbindd socket directory = $D/run/winbindd" >"$D/log/provision.out" 2>&1
    samba-tool domain passwordsettings set -s "$D/etc/smb.conf" --complexity=off --history-length=0 --min-pwd-age=0 --max-pwd-age=0 >/dev/null
    samba-tool user setpassword Administrator -s "$D/etc/smb.conf" --newpassword="$ADMIN_PW" >/dev/null
    grep -q ' dc01.example$' /etc/hosts || echo '127.0.0.1 dc01.example' >> /etc/hosts
    setsid samba -s "$D/etc/smb.conf" -F --no-process-group --debug-stdout -d 1 > "$D/log/samba.out" 2>&1 &
    echo $! > "$D/samba.pid"
    for _ in $(seq 60); do
      (exec 3<>/dev/tcp/127.0.0.1/636) 2>/dev/null && { echo "directory: ldaps://dc01.example:636 (DEMO\\Administrator)"; exit 0; }
      sleep 1
    done
    echo "directory: samba did not open port 636; see $D/log" >&2; exit 1 ;;
  stop)
    [ -f "$D/samba.pid" ] && kill "$(cat "$D/samba.pid")" 2>/dev/null || true
    rm -f "$D/samba.pid" ;;
  *) echo "usage: directory.sh start|stop" >&2; exit 2 ;;
esac
