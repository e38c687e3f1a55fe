#!/bin/sh
# Packs the stand-in Linux builder: stubs/builder/usr (the builder tools' tree: make_game.py, the save editor, the
# game, the Python wrapper) appended as a tar payload to appimage-head.sh, the stand-in for the AppImage format.
# Usage: pack.sh <out-file>. The launcher installs it with Toolchains.InstallAppImageAsync (--appimage-extract); the
# tools stamp the builds they make with the name of the folder they are installed in, the release's tag.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
[ $# -eq 1 ] || { echo "usage: pack.sh <out-file>" >&2; exit 2; }
{ cat "$here/appimage-head.sh"; tar -C "$here" --exclude=__pycache__ -cf - usr; } > "$1.part"
chmod 755 "$1.part"
mv "$1.part" "$1"
