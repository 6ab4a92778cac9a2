#!/usr/bin/env bash
# Installs what the two programs and their tests need on a Debian machine (as root), and sets up the
# stand-ins in stubs/: the Security event log, the server certificate and the directory.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export MONO_EVENTLOG_TYPE=${MONO_EVENTLOG_TYPE:-local:/var/tmp/ssoauth/eventlog}

# Debian's own slapd would start on port 389, which the directory stand-in takes.
if [ ! -e /usr/sbin/policy-rc.d ]; then
  printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d
  chmod +x /usr/sbin/policy-rc.d
  trap 'rm -f /usr/sbin/policy-rc.d' EXIT
fi
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth slapd ldap-utils openssl

mkdir -p "${MONO_EVENTLOG_TYPE#local:}"
csharp -s "$here/stubs/security-event.csx"
bash "$here/stubs/certificate.sh"
bash "$here/stubs/directory.sh"
