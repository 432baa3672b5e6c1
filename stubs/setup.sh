#!/bin/bash
# Machine setup for the stand-ins in stubs/ (local servers standing in for the outside hosts that can't
# be had here). As root, idempotent; .ci/run calls it before the tests. It:
#  - installs openssl and the CA tools when missing, and tesseract with its French model for the chest image reader;
#  - maps winsqlite3.dll (the economic journal) to Debian's libsqlite3.so.0 in Mono's own config;
#  - maps the stand-ins' host names to loopback in /etc/hosts (one line per address; each stand-in
#    listens on port 443 of the address its names resolve to, so several can run at once);
#  - makes one local certificate authority and one server certificate naming every host below
#    (in $DIR: ca.crt, server.crt, server.key, server.pfx with an empty password, for Mono and others);
#  - has the system and Mono (cert-sync, machine store) trust that authority.
# To add host names (e.g. the killboard's), add them to a HOSTS line: the certificate is remade.
set -euo pipefail
DIR=/usr/local/share/zalvivan-stubs
HOSTS=(
  "127.0.0.1 updates.example"
  "127.0.0.2 tools.guild-host.example guild-portal.example craft.example manager.sync.example craft.portal.example europe.albion-online-data.com west.albion-online-data.com east.albion-online-data.com bot.portal.example pow.europe.albion-online-data.com pow.west.albion-online-data.com pow.east.albion-online-data.com gameinfo-ams.albiononline.com gameinfo.albiononline.com gameinfo-sgp.albiononline.com build.portal.example"
)
export DEBIAN_FRONTEND=noninteractive
need=""; for p in openssl ca-certificates ca-certificates-mono libsqlite3-0 tesseract-ocr tesseract-ocr-fra; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq && apt-get install -y -qq $need >/dev/null; fi

# /etc/hosts may be a bind mount: rewrite it in place, never replace the file.
new=$(grep -v ' # zalvivan-stubs$' /etc/hosts; printf '%s # zalvivan-stubs\n' "${HOSTS[@]}")
[ "$new" = "$(cat /etc/hosts)" ] || printf '%s\n' "$new" > /etc/hosts

names=$(printf '%s\n' "${HOSTS[@]}" | cut -d' ' -f2- | tr ' ' '\n' | sort -u)
mkdir -p "$DIR"; cd "$DIR"
if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=ZalviVan stand-ins local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f names
fi
if [ "$(cat names 2>/dev/null)" != "$names" ] || [ ! -f server.pfx ]; then
  san=$(echo "$names" | sed 's/^/DNS:/' | paste -sd,)
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=ZalviVan stand-ins" 2>/dev/null
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 825 2>/dev/null \
    -extfile <(printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\nkeyUsage=digitalSignature,keyEncipherment\n' "$san")
  # Mono reads PKCS#12 only with the older SHA1/3DES protection.
  openssl pkcs12 -export -in server.crt -inkey server.key -out server.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  rm -f server.csr; echo "$names" > names
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/zalvivan-stubs-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/zalvivan-stubs-ca.crt
  update-ca-certificates >/dev/null 2>&1
  rm -f mono-synced
fi
# The economic journal's winsqlite3.dll (a Windows system library) is SQLite: mapped once for this machine's Mono.
map='<dllmap dll="winsqlite3.dll" target="libsqlite3.so.0" os="!windows" />'
grep -qF "$map" /etc/mono/config || sed -i "s#</configuration>#\t$map\n</configuration>#" /etc/mono/config
if [ ! -f mono-synced ]; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null && touch mono-synced; fi
