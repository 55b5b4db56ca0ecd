-- The XMPP server for runs and tests on this machine (Debian's prosody): loopback only, no TLS,
-- PLAIN sign-in allowed, one virtual host for the panels and one for accounts of another domain.
pidfile = "/var/lib/xtremote-prosody/prosody.pid"
data_path = "/var/lib/xtremote-prosody"
certificates = "/var/lib/xtremote-prosody"
log = { info = "/var/lib/xtremote-prosody/prosody.log" }
daemonize = true
interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
modules_enabled = { "roster", "saslauth", "disco", "posix" }
modules_disabled = { "s2s", "tls" }

VirtualHost "xmpp.panel.example"
VirtualHost "other.panel.example"
