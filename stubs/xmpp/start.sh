#!/bin/bash
# Starts the XMPP server for runs and tests (Debian's prosody, config beside this script) and
# registers the two accounts of a panel: the panel's (its MAC as 12 lower-case hex digits) and the
# program's (the complement of the MAC the same way), both with the XMPP password, and an account
# with the panel's name on another domain (other.panel.example), as a foreign sender.
# Usage: stubs/xmpp/start.sh [MAC] [XMPPPASSWORD]   (defaults 00-11-22-33-44-55 and xmpp-secret)
set -e
here="$(cd "$(dirname "$0")" && pwd)"
config="$here/prosody.cfg.lua"
mac="$(echo "${1:-00-11-22-33-44-55}" | tr -d ':-' | tr 'A-F' 'a-f')"
password="${2:-xmpp-secret}"
if ! command -v prosodyctl >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq prosody >/dev/null
fi
grep -q "xmpp.panel.example" /etc/hosts || echo "127.0.0.1 xmpp.panel.example" >> /etc/hosts
mkdir -p /var/lib/xtremote-prosody
chown prosody:prosody /var/lib/xtremote-prosody
complement="$(printf '%012x' $(( 0xFFFFFFFFFFFF ^ 0x$mac )))"
for user in "$mac" "$complement"; do
    prosodyctl --config "$config" register "$user" xmpp.panel.example "$password"
done
prosodyctl --config "$config" register "$mac" other.panel.example "$password"
if ! kill -0 "$(cat /var/lib/xtremote-prosody/prosody.pid 2>/dev/null)" 2>/dev/null; then
    # The package's own server (default config) may have been started by its install.
    service prosody stop >/dev/null 2>&1 || true
    pkill -f 'bin/prosody' && sleep 1 || true
    prosodyctl --config "$config" start
    for i in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null && break
        sleep 0.2
    done
fi
(exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null
echo "prosody listens on 127.0.0.1:5222; accounts $mac and $complement"
