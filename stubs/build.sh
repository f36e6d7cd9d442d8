#!/usr/bin/env bash
# Builds the stand-ins into stubs/bin with Mono's C# compiler, and prepares what the enrollment
# stand-in needs on this machine: a trusted localhost certificate, the device's install id and a
# devices file that matches the sample SelteBex-Client.json.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
mcs -out:bin/schtasks.exe schtasks.cs
mcs -out:bin/shutdown.exe shutdown.cs
mcs -out:bin/SelteBex-Input-Setup.exe input-setup.cs
mcs -r:System.Web.Extensions -out:bin/enrollment-server.exe enrollment-server.cs
if [ ! -f bin/localhost.pfx ]; then
  # A subject of its own each time: cert-sync drops a new certificate whose subject an old one shares.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/OU=stand-in $(date +%s%N)" -addext subjectAltName=DNS:localhost -keyout bin/localhost.key -out bin/localhost.pem 2>/dev/null
  openssl pkcs12 -export -in bin/localhost.pem -inkey bin/localhost.key -out bin/localhost.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
# cert-sync makes Mono's store hold exactly the list it is given, so the system's own list goes too.
cat /etc/ssl/certs/ca-certificates.crt bin/localhost.pem > bin/trust.pem
cert-sync --quiet bin/trust.pem
id_file=/usr/share/SelteBex/Enrollment/install-id.txt
[ -f $id_file ] || { mkdir -p "$(dirname $id_file)"; cat /proc/sys/kernel/random/uuid > $id_file; }
[ -f bin/devices.json ] || python3 -c 'import json,sys; c=json.load(open("../SelteBexClient/SelteBex-Client.json")); print(json.dumps({c["id"]: {"installId": open(sys.argv[1]).read().strip(), "password": c["password"]}}))' $id_file > bin/devices.json
