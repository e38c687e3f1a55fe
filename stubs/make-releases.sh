#!/usr/bin/env bash
# Lays down a sample folder of releases for the stand-in release server (stubs/ReleaseServer), standing in for what
# is published on git.ralvirel.dev and Beanstalk: stable and nightly releases of the game, each with its Linux
# builder AppImage (made by stubs/builder/pack.sh), releases of the launcher, each with a stand-in AppImage, and two
# open pull requests with their source.
#   stubs/make-releases.sh <dir>
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:?usage: make-releases.sh <dir>}
mkdir -p "$out"
out=$(cd "$out" && pwd)
game="$out/RalviRelDev/Longshot"
launcher="$out/RalviRelDev/LongshotLauncher"
# The builder's tools as the game's repository holds them: a pull request's source carries them, with its change.
tools="$here/builder/usr/share/longshot"
when=$(date -d '2026-01-01' +%s)

# The eight hex digits of a commit, for a nightly's tag.
commit() { printf '%s' "$1" | sha1sum | cut -c1-8; }

# notes.md: the release robot's line, the rule that ends it, then what a person wrote.
notes() {
  printf 'Published by the release robot from %s.\n---\n## %s\n\n%s\n' "$(commit "$2")" "$2" "$3" > "$1/notes.md"
}

# Each release a day after the one before, so the list comes newest first.
stamp() {
  when=$((when + 86400))
  touch -d "@$when" "$1"/* "$1"
}

# game <tag> <what is new>: the builder AppImage ReleaseManifest.BuilderFile names for Linux.
game() {
  local dir="$game/releases/$1"
  mkdir -p "$dir"
  "$here/builder/pack.sh" "$dir/Longshot-$1-x86_64.AppImage"
  notes "$dir" "$1" "$2"
  stamp "$dir"
}

# launcher <tag> <what is new>: the AppImage ReleaseManifest.LauncherFile names for Linux, a stand-in script.
launcher() {
  local dir="$launcher/releases/$1" file="$launcher/releases/$1/LongshotLauncher-$1-x86_64.AppImage"
  mkdir -p "$dir"
  cat > "$file" <<EOF
#!/bin/sh
# Stand-in for the Longshot Launcher's AppImage of release $1, made by stubs/make-releases.sh. It answers only the
# self-update's check (--self-check) with its version line, as SelfUpdate.CheckLine words it.
if [ "\${1:-}" = --self-check ]; then echo "LongshotLauncher $1"; exit 0; fi
echo "LongshotLauncher $1: a stand-in that only answers --self-check." >&2
exit 1
EOF
  chmod +x "$file"
  notes "$dir" "$1" "$2"
  stamp "$dir"
}

# pull <number> <title> <author> <author_bigbean> <labels as JSON>: Beanstalk's fields, and the source.
pull() {
  local dir="$game/pulls/$1"
  mkdir -p "$dir/Longshot/tools/nx2"
  if [ -d "$tools" ]; then cp -r "$tools/." "$dir/Longshot/tools/"; fi
  printf '\n# #%s: %s\n' "$1" "$2" >> "$dir/Longshot/tools/nx2/make_game.py"
  cat > "$dir/pull.json" <<EOF
{"title": "$2", "author": "$3", "draft": false, "labels": $5, "author_bigbean": $4, "approved": false, "approved_by": []}
EOF
}

game v3.0.0 "- The first release built on the player's PC."
game "nightly-41-$(commit nightly-41)" "- Nightly build 41."
game v3.1.0 "- Faster builds.
- The save editor knows the new items."
game "nightly-42-$(commit nightly-42)" "- Nightly build 42."
launcher v1.0.0 "- The first launcher."
launcher "nightly-7-$(commit launcher-nightly-7)" "- Nightly launcher 7."
launcher v1.1.0 "- The launcher updates itself."
pull 101 "Shorter shader compile on Linux" "bigbean-dev" true '["platform/linux"]'
pull 102 "Try a new texture packer" "visitor" false '[]'
echo "Releases laid down in $out"
