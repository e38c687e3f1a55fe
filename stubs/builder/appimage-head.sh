#!/bin/sh
# Stand-in for the AppImage format only (the Linux builder is an AppImage): a shell script with the builder's tree
# (usr/...) appended as a tar payload after the marker line. Run with --appimage-extract it unpacks that tree into
# ./squashfs-root, as an AppImage does; anything else is refused. Written by stubs/builder/pack.sh.
set -eu
if [ "${1:-}" != --appimage-extract ]; then
  echo "this stand-in builder image only answers --appimage-extract" >&2
  exit 2
fi
line=$(grep -an '^__TAR_PAYLOAD_BELOW__$' "$0" | head -n 1 | cut -d: -f1)
rm -rf squashfs-root
mkdir squashfs-root
tail -n +"$((line + 1))" "$0" | tar -xf - -C squashfs-root
exit 0
__TAR_PAYLOAD_BELOW__
