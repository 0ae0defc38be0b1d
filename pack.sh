#!/bin/sh
# Packs an app folder into a self-extracting installer laid out as Setup.cs reads it:
# [Setup.exe][zip of APP_DIR][marker][zip length as a little-endian 8-byte Int64]
set -e
[ $# -eq 3 ] || { echo "usage: $0 SETUP_EXE APP_DIR OUT_EXE" >&2; exit 2; }
marker=AAIAUDIT_SFX_ZIP_V1
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
# "APP_DIR/." stores the entries relative to APP_DIR.
python3 -m zipfile -c "$tmp/app.zip" "$2/."
len=$(wc -c < "$tmp/app.zip")
{
    cat "$1" "$tmp/app.zip"
    printf %s "$marker"
    i=0
    while [ $i -lt 8 ]; do
        printf "\\$(printf %03o $(( (len >> (8 * i)) & 255 )))"
        i=$((i + 1))
    done
} > "$3"
