#!/usr/bin/env bash
# Stand-in for the release servers: publishes a signed feed into a folder that any static web
# server can serve, signed with the stand-in key beside this script.
#   publish.sh pilot FEED CHANNEL VERSION GAME_FOLDER   -> FEED/CHANNEL.json, FEED/CHANNEL/VERSION/...
#   publish.sh launcher FEED VERSION SETUP_FILE         -> FEED/windows-x64.json, FEED/SETUP_FILE
set -euo pipefail
key=$(dirname "$0")/feed-signing-private.pem
entry() { printf '"size":%s,"sha256":"%s"' "$(stat -c %s "$1")" "$(sha256sum "$1" | cut -c1-64)"; }
sign() {
  printf '{"manifest":"%s","signature":"%s"}' "$(printf %s "$2" | base64 -w0)" \
    "$(printf %s "$2" | openssl dgst -sha256 -sign "$key" | base64 -w0)" > "$1"
}
mkdir -p "$2"
if [ "$1" = pilot ]; then
  mkdir -p "$2/$3/$4" && cp -r "$5/." "$2/$3/$4/"
  files=$(cd "$5" && find . -type f | sort | while read -r f; do printf '{"path":"%s",%s},' "${f#./}" "$(entry "$f")"; done)
  sign "$2/$3.json" "{\"schemaVersion\":1,\"channel\":\"$3\",\"version\":\"$4\",\"files\":[${files%,}]}"
else
  cp "$4" "$2/"
  sign "$2/windows-x64.json" "{\"schemaVersion\":1,\"platform\":\"windows-x64\",\"version\":\"$3\",\"setup\":{\"name\":\"$(basename "$4")\",$(entry "$4")},\"publishedAt\":\"$(date -u +%FT%TZ)\",\"notes\":\"Stand-in release $3.\"}"
fi
