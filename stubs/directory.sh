#!/usr/bin/env bash
# Stand-in for Active Directory: loads directory.ldif into a fresh OpenLDAP database with the schema
# in directory.schema and starts slapd on 127.0.0.1:389, answering anonymous reads. Its files go to
# $SSOAUTH_LDAP (default /var/tmp/ssoauth/ldap). Needs root (port 389).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${SSOAUTH_LDAP:-/var/tmp/ssoauth/ldap}
if [ -f "$dir/slapd.pid" ]; then
  kill "$(cat "$dir/slapd.pid")" 2>/dev/null || true
  sleep 1
fi
rm -rf "$dir"
mkdir -p "$dir/db"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/directory.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=com"
rootdn "cn=admin,dc=example,dc=com"
directory $dir/db
access to * by * read
CONF
slapadd -f "$dir/slapd.conf" -l "$here/directory.ldif"
slapd -f "$dir/slapd.conf" -h ldap://127.0.0.1:389/
for i in $(seq 1 20); do
  ldapsearch -x -H ldap://127.0.0.1:389/ -b "" -s base namingContexts >/dev/null 2>&1 && exit 0
  sleep 0.5
done
echo "directory.sh: slapd did not answer" >&2
exit 1
