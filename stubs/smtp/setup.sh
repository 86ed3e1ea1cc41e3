#!/usr/bin/env bash
# Stands in for the mail provider's DNS name and public certificate; run as root before the SMTP stand-in starts.
# Maps MyMail's host name to 127.0.0.1 in /etc/hosts, makes a self-signed certificate for that name (key and
# certificate in /etc/ssl/private/smtp-standin.pfx, in PKCS#12 ciphers Mono reads; the certificate alone in
# /usr/local/share/ca-certificates/) and makes Mono trust it. Safe to run again: each step is skipped once done.
set -eu
host=mail.empresa.example          # the host name MyMail.cs names
crt=/usr/local/share/ca-certificates/smtp-standin.crt
pfx=/etc/ssl/private/smtp-standin.pfx

grep -qE "^127\.0\.0\.1[[:space:]].*\b${host//./\\.}\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts

if [ ! -s "$pfx" ] || [ ! -s "$crt" ]; then
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" \
    -addext "subjectAltName=DNS:$host" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$tmp/key.pem" -out "$tmp/crt.pem" 2>/dev/null
  mkdir -p "$(dirname "$crt")" "$(dirname "$pfx")"
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey "$tmp/key.pem" -in "$tmp/crt.pem" -passout pass: -out "$pfx"
  cp "$tmp/crt.pem" "$crt"
  rm -rf "$tmp"
fi

# Mono checks the server certificate against its own stores, not OpenSSL's: the certificate joins the system
# bundle, whose update hook (ca-certificates-mono) hands it to cert-sync; cert-sync again if the hook is missing.
line=$(sed -n 2p "$crt")
grep -qF "$line" /etc/ssl/certs/ca-certificates.crt || update-ca-certificates >/dev/null 2>&1
grep -qsF "$line" /usr/share/.mono/new-certs/Trust/"$(openssl x509 -in "$crt" -noout -subject_hash)".* ||
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
