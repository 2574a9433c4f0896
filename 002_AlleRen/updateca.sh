#!/bin/sh
# Trusts the certificates the converter writes to /usr/share/ca-certificates/alleren/ (MainController.UploadCertificate
# runs "/bin/sh updateca.sh" from its working directory, beside the binary): lists them in /etc/ca-certificates.conf
# and rebuilds the system's trust store.
cd /usr/share/ca-certificates || exit 1
for crt in alleren/*.crt; do
    grep -qxF "$crt" /etc/ca-certificates.conf || echo "$crt" >> /etc/ca-certificates.conf
done
update-ca-certificates
