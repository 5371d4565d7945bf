#!/usr/bin/env bash
# Stand-in for the outside world of the Update job: FiveM's changelog API and artifacts server, and GitHub's
# cfx-server-data. Builds the projects, packs the FXServer stand-in as the Linux artifact, writes the Linux
# changelog, makes a local cfx-server-data repository and a certificate for FiveM's hosts, starts the
# FiveMDownloads proxy and runs the command given in that world, then stops the proxy.
#   stubs/fivem-world.sh COMMAND [ARGS...]
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
world=$(mktemp -d)
proxy=
trap '[ -z "$proxy" ] || kill "$proxy"; rm -rf "$world"' EXIT

dotnet build "$top/FiveMModule.slnx" --nologo -v q >&2

# the Linux artifact: the stand-in server and its loader under alpine/opt/cfx-server
server=$world/pack/alpine/opt/cfx-server
build=artifacts/fivem/build_proot_linux/master/1-stand-in
mkdir -p "$server" "$world/root/runtime.fivem.net/$build" "$world/root/changelogs-live.fivem.net/api/changelog/versions/linux"
cp -r "$top/stubs/FXServer/bin/Debug/net10.0/." "$top/stubs/FXServer/ld-musl-x86_64.so.1" "$server"
tar cJf "$world/root/runtime.fivem.net/$build/fx.tar.xz" -C "$world/pack" alpine
url=https://runtime.fivem.net/$build/fx.tar.xz
printf '{"recommended_download":"%s","optional_download":"%s","latest_download":"%s","critical_download":"%s"}' \
    "$url" "$url" "$url" "$url" > "$world/root/changelogs-live.fivem.net/api/changelog/versions/linux/server"

# cfx-server-data: one commit holding the default resources
for res in mapmanager chat spawnmanager sessionmanager fivem hardcap rconlog scoreboard; do
    mkdir -p "$world/data/resources/[default]/$res"
    echo "fx_version 'cerulean'" > "$world/data/resources/[default]/$res/fxmanifest.lua"
done
git -C "$world/data" init -q
git -C "$world/data" add .
GIT_AUTHOR_DATE=2020-01-01T00:00:00Z GIT_COMMITTER_DATE=2020-01-01T00:00:00Z \
    git -C "$world/data" -c user.name=cfx -c user.email=cfx@localhost commit -qm "Server data" #the same commit in every world
git clone -q --bare "$world/data" "$world/cfx-server-data.git"

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=fivem -keyout "$world/key.pem" -out "$world/cert.pem" \
    -addext "subjectAltName=DNS:changelogs-live.fivem.net,DNS:runtime.fivem.net" 2>/dev/null

dotnet "$top/stubs/FiveMDownloads/bin/Debug/net10.0/FiveMDownloads.dll" "$world/root" "$world/cert.pem" "$world/key.pem" > "$world/port" &
proxy=$!
until [ -s "$world/port" ]; do kill -0 "$proxy"; sleep 0.1; done

HTTPS_PROXY=http://127.0.0.1:$(cat "$world/port") SSL_CERT_FILE=$world/cert.pem GIT_CONFIG_COUNT=1 \
    GIT_CONFIG_KEY_0=url.$world/cfx-server-data.git.insteadOf GIT_CONFIG_VALUE_0=https://github.com/citizenfx/cfx-server-data.git "$@"
