#!/bin/bash
# Sets this machine up for the stand-ins and starts or stops the web services stand-in.
#   stubs/setup.sh up     prepare (once) and start the services on 127.0.0.1:443
#   stubs/setup.sh down   stop the services
# Preparing makes a test CA (trusted through update-ca-certificates, which also updates Mono's
# store), the services' certificate for every host the code calls, code-signing certificates for
# the maker (O=Evritra) and another publisher, /etc/hosts lines pointing those hosts at 127.0.0.1,
# and the signed client stand-ins with the registry values and package folders the plug-ins read.
# Everything lives in $NORDADEX_STATE (default /var/lib/nordadex-stubs); store packages under
# $NORDADEX_PACKAGE_ROOT (default WindowsApps there). Run as root, after the build.
set -euo pipefail
STUBS="$(cd "$(dirname "$0")" && pwd)"
STATE="${NORDADEX_STATE:-/var/lib/nordadex-stubs}"
PKI="$STATE/pki"
PACKAGES="${NORDADEX_PACKAGE_ROOT:-$STATE/WindowsApps}"
CLIENT="$STUBS/clients/bin/Debug/StandInClient.exe"
SERVICES="$STUBS/services/bin/Debug/NordaDex.StandIn.Services.dll"
HOSTS="telemetry.example ranking-service.example updates.example
 us.battle.net www.battlenet.com.cn us.battlenet.net account.battle.net account.battlenet.com.cn
 steamcommunity.com
 login.live.com user.auth.xboxlive.com xsts.auth.xboxlive.com titlehub.xboxlive.com
 notificationinbox.xboxlive.com catalog.gamepass.com displaycatalog.mp.microsoft.com
 www.epicgames.com account-public-service-prod03.ol.epicgames.com library-service.live.use1a.on.epicgames.com
 graphql.epicgames.com store-content.ak.epicgames.com"

make_pki() {
    mkdir -p "$PKI"
    cd "$PKI"
    [ -f ca.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt \
        -subj "/CN=NordaDex Test CA/O=NordaDex Test" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    local sans
    sans="subjectAltName=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done | sed 's/,$//')"
    if [ ! -f services.crt ] || [ "$(cat services.hosts 2>/dev/null)" != "$sans" ]; then
        openssl req -newkey rsa:2048 -nodes -keyout services.key -out services.csr -subj "/CN=NordaDex services stand-in" 2>/dev/null
        openssl x509 -req -in services.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -out services.crt \
            -extfile <(printf '%s\nextendedKeyUsage=serverAuth\n' "$sans") 2>/dev/null
        echo "$sans" > services.hosts
    fi
    for signer in "maker:/CN=Evritra Code Signing/O=Evritra" "other:/CN=Northwind Games Code Signing/O=Northwind Games"; do
        local name="${signer%%:*}"
        [ -f "$name.crt" ] && continue
        openssl req -newkey rsa:2048 -nodes -keyout "$name.key" -out "$name.csr" -subj "${signer#*:}" 2>/dev/null
        openssl x509 -req -in "$name.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -out "$name.crt" \
            -extfile <(printf 'extendedKeyUsage=codeSigning\nkeyUsage=critical,digitalSignature\n') 2>/dev/null
    done
    cd - >/dev/null
    if ! cmp -s "$PKI/ca.crt" /usr/local/share/ca-certificates/nordadex-test-ca.crt; then
        cp "$PKI/ca.crt" /usr/local/share/ca-certificates/nordadex-test-ca.crt
        update-ca-certificates >/dev/null 2>&1
    fi
}

add_hosts() {
    sed -i '/# nordadex-stubs$/d' /etc/hosts
    for h in $HOSTS; do echo "127.0.0.1 $h # nordadex-stubs" >> /etc/hosts; done
}

# sign <maker|other> <target path>: the client stand-in, Authenticode-signed by that publisher.
sign() {
    mkdir -p "$(dirname "$2")"
    rm -f "$2"
    osslsigncode sign -certs <(cat "$PKI/$1.crt" "$PKI/ca.crt") -key "$PKI/$1.key" -n "NordaDex stand-in" \
        -in "$CLIENT" -out "$2" >/dev/null
}

# registry <hive path> <name> <value>: one string value, through Mono's registry.
registry() {
    local script
    script="$(mktemp --suffix=.cs)"
    printf 'Microsoft.Win32.Registry.SetValue(@"%s", @"%s", @"%s");\n' "$1" "$2" "${3//\"/\"\"}" > "$script"
    csharp "$script"
    rm -f "$script"
}

# package <folder name> <display name> <executable> [protocol]: a package folder under the package root.
package() {
    local folder="$PACKAGES/$1"
    mkdir -p "$folder/Assets"
    cp "$CLIENT" "$folder/$3"
    # Store packages carry their signature file.
    : > "$folder/AppxSignature.p7x"
    # A 1x1 PNG as the package logo.
    base64 -d > "$folder/Assets/StoreLogo.png" <<<'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=='
    local extension=""
    [ -n "${4:-}" ] && extension="<Extensions><uap:Extension Category=\"windows.protocol\"><uap:Protocol Name=\"$4\" /></uap:Extension></Extensions>"
    cat > "$folder/AppxManifest.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10" xmlns:uap="http://schemas.microsoft.com/appx/manifest/uap/windows10">
  <Identity Name="${1%%_*}" Version="$(echo "$1" | cut -d_ -f2)" ProcessorArchitecture="x64" Publisher="CN=Stand-in" />
  <Properties><DisplayName>$2</DisplayName><Logo>Assets\StoreLogo.png</Logo></Properties>
  <Applications><Application Id="App" Executable="$3">$extension</Application></Applications>
</Package>
XML
}

install_clients() {
    sign maker "$STATE/installers/NordaDexSetup.exe"
    sign other "$STATE/installers/OtherSetup.exe"
    sign other "$STATE/clients/Battle.net/Battle.net.exe"
    registry 'HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net' InstallLocation "$STATE/clients/Battle.net"
    sign other "$STATE/clients/Steam/steam.exe"
    mkdir -p "$STATE/clients/Steam/steamapps"
    registry 'HKEY_LOCAL_MACHINE\Software\Valve\Steam' InstallPath "$STATE/clients/Steam"
    local epic="$STATE/clients/Epic Games/Launcher/Portal/Binaries/Win32/EpicGamesLauncher.exe"
    sign other "$epic"
    mkdir -p "$STATE/clients/Epic/Data/Manifests"
    registry 'HKEY_LOCAL_MACHINE\SOFTWARE\Classes\com.epicgames.launcher\shell\open\command' '' "\"$epic\" %1"
    registry 'HKEY_LOCAL_MACHINE\SOFTWARE\Epic Games\EpicGamesLauncher' AppDataPath "$STATE/clients/Epic/Data"
    package Microsoft.GamingApp_2411.1001.22.0_x64__8wekyb3d8bbwe Xbox XboxPcApp.exe msgamingapp
}

prepare() {
    [ -f "$CLIENT" ] && [ -f "$SERVICES" ] || { echo "build first (dotnet build NordaDex.slnx)" >&2; exit 1; }
    mkdir -p "$STATE/services"
    make_pki
    add_hosts
    install_clients
}

up() {
    prepare
    down
    cp "$STUBS/services/data.json" "$STATE/data.json"
    nohup dotnet "$SERVICES" "$STATE" >> "$STATE/services/stdout.log" 2>&1 &
    echo $! > "$STATE/services.pid"
    for _ in $(seq 1 100); do
        if (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then return 0; fi
        sleep 0.1
    done
    echo "the services stand-in did not start; see $STATE/services/stdout.log" >&2
    exit 1
}

down() {
    if [ -f "$STATE/services.pid" ]; then
        kill "$(cat "$STATE/services.pid")" 2>/dev/null || true
        for _ in $(seq 1 50); do
            kill -0 "$(cat "$STATE/services.pid")" 2>/dev/null || break
            sleep 0.1
        done
        rm -f "$STATE/services.pid"
    fi
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    *) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
