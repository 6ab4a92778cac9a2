#!/usr/bin/env bash
# Stand-in for the server certificate that a Windows domain would issue: makes a small CA and a
# server certificate for localhost with key encipherment, installs the certificate with its private
# key in Mono's LocalMachine "My" store and trusts the CA. Files go to $SSOAUTH_CERTS
# (default /var/tmp/ssoauth/certs); ca.pem there is the CA for openssl s_client and s_server.
set -euo pipefail
dir=${SSOAUTH_CERTS:-/var/tmp/ssoauth/certs}
mkdir -p "$dir"
cd "$dir"
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SSOAuth Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.pem
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr
  cat > server.ext <<'EXT'
basicConstraints=CA:FALSE
keyUsage=digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost
EXT
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile server.ext -out server.pem
  openssl x509 -in server.pem -outform der -out server.cer
  openssl pkcs12 -export -in server.pem -inkey server.key -passout pass:ssoauth \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out server.pfx
fi
cert-sync ca.pem
csharp -e 'var s = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine); s.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite); s.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2("server.cer")); s.Close();'
certmgr -importKey -c -m -p ssoauth My server.pfx
