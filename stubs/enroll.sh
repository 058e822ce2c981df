#!/bin/bash
# Runs EnrollMachine.exe under Mono against the stand-in of the Obrotro cloud
# enrollment API (EnrollmentServer, on https://localhost:8443 with a self-signed certificate trusted for Mono).
# Usage: stubs/enroll.sh <EnrollMachine.exe arguments>; the exit code is the program's. Build the solution first.
# Settings: STUB_CUSTOMER_ID (the server's customer), STUB_SERVICES (default brokeragent), STUB_DOMAIN,
# STUB_COMPUTER_SID, STUB_AAD_DEVICE_ID.
here="$(cd "$(dirname "$0")" && pwd)"
certs="$HOME/.config/enrollmachine"
cert="$certs/localhost.pem"
key="$certs/localhost.key"
if [ ! -f "$cert" ]; then
    # A subject of its own: cert-sync drops a new certificate whose subject is one it trusts already.
    mkdir -p "$certs"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=EnrollmentServer $(date +%s)" \
        -addext subjectAltName=DNS:localhost -keyout "$key" -out "$cert" 2>/dev/null || exit 1
fi
cert-sync --user "$cert" >/dev/null || exit 1

dotnet "$here/EnrollmentServer/bin/Debug/net10.0/EnrollmentServer.dll" --urls https://localhost:8443 \
    --Kestrel:Certificates:Default:Path="$cert" --Kestrel:Certificates:Default:KeyPath="$key" \
    --CustomerId="${STUB_CUSTOMER_ID:-examplecustomer}" --SiteAddress=https://examplecustomer.site.example \
    --ListOfDDCs=ddc1.example.local,ddc2.example.local >/dev/null &
server=$!
trap 'kill $server; wait $server' EXIT
for attempt in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null && break
    sleep 0.1
done

STUB_SERVICES="${STUB_SERVICES-brokeragent}" mono "$here/../src/GALNOZO/VDAPlugins/WebSocketVdaEnrollment/EnrollMachine/bin/Debug/net48/EnrollMachine.exe" "$@"
