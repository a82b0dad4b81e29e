#!/usr/bin/env bash
# Stand-in for the maker's update origin, on this machine; needs root. Makes, once, a test root
# that the machine trusts, a TLS certificate for localhost and a code-signing certificate for the
# profile in src/PublisherIdentity.json; builds and signs a release; serves it over HTTPS on
# localhost:443 until stopped. Given a command, it serves while the command runs, then stops.
set -euo pipefail
here=$PWD
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$stubs/run"
cd "$stubs/run"

if [ ! -f sign.crt ]; then
    # A name of its own: Mono's store keeps the first root of a name and skips a later one.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CyvaRix Stand-in Root $(openssl rand -hex 4)" \
        -addext basicConstraints=critical,CA:true -keyout root.key -out root.crt
    leaf() # name, subject, extensions
    {
        openssl req -newkey rsa:2048 -nodes -subj "/CN=$2" -keyout "$1.key" -out "$1.csr"
        openssl x509 -req -in "$1.csr" -CA root.crt -CAkey root.key -CAcreateserial -days 825 \
            -extfile <(printf '%s\n' "$3") -out "$1.crt"
    }
    leaf tls localhost "subjectAltName=DNS:localhost"
    profile=$(grep -o '1\.3\.6\.1\.4\.1\.311\.97\.[0-9.]*' "$stubs/../src/PublisherIdentity.json")
    leaf sign "CyvaRix Stand-in Publisher" "extendedKeyUsage=codeSigning,1.3.6.1.4.1.311.97.1.0,$profile"
fi
# Trusted as Windows' root store would; ca-certificates-mono hands it on to Mono's store.
trusted=/usr/local/share/ca-certificates/cyvarix-stand-in-root.crt
cmp -s root.crt "$trusted" || { cp root.crt "$trusted"; update-ca-certificates; }

# The release: the stand-in full setup, signed, and placeholders for the other members.
members=(CyvaRixSetup.exe tools/CustomerBridge.ps1 tools/CustomerDeployment.psm1
    tools/CustomerMaintenance.ps1 tools/DEPLOYMENT.psd1 tools/vf-deployment-state.exe
    MAINTENANCE.psd1 distribution/DISTRIBUTION_RECEIPT.json)
rm -rf release www
mkdir -p release/tools release/distribution www/stable/windows-x64
mcs -nologo -out:FullSetup.exe "$stubs/FullSetup.cs"
osslsigncode sign -certs sign.crt -key sign.key -n "CyvaRix Setup" -in FullSetup.exe \
    -out release/CyvaRixSetup.exe
for member in "${members[@]:1}"; do
    echo "Placeholder for $member in the stand-in release" > "release/$member"
done
sha() { sha256sum "$1" | cut -d' ' -f1; }
list=
for member in "${members[@]}"; do
    list+="${list:+,}{\"path\":\"$member\",\"bytes\":$(stat -c %s "release/$member"),\"sha256\":\"$(sha "release/$member")\"}"
done
# Both texts in JavaScriptSerializer's own form; the artifact id leaves out issued, expires and notes.
first='"channel":"stable","platform":"windows-x64","version":"1.0.0","sequence":1'
last="\"distribution\":\"$(sha release/distribution/DISTRIBUTION_RECEIPT.json)\",\"maintenance\":\"$(sha release/MAINTENANCE.psd1)\",\"members\":[$list]}"
id=$(printf '{"schema":"cyvarix_update_artifact_v1",%s,%s' "$first" "$last" | sha256sum | cut -d' ' -f1)
now=$(date +%s)
printf '{"schema":"cyvarix_update_v1",%s,"issued":%d,"expires":%d,"notes":"Stand-in release",%s' \
    "$first" "$now" $((now + 86400)) "$last" > payload.json
cp -r release "www/$id"
printf '{"payload":"%s","signature":"%s"}' "$(base64 -w0 payload.json)" \
    "$(openssl dgst -sha256 -sign "$stubs/manifest-key.pem" payload.json | base64 -w0)" \
    > www/stable/windows-x64/manifest.json

cd www
openssl s_server -quiet -WWW -accept 443 -cert ../tls.crt -key ../tls.key &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do sleep 0.2; done
echo "Stand-in update origin: https://localhost serves release $id"
if [ $# -eq 0 ]; then wait $server; else cd "$here" && "$@"; fi
