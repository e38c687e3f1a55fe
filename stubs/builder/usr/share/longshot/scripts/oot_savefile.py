"""Stand-in for the game's save-file module (the oot_savefile.py SaveEditing.Find wants beside the save editor):
reads and writes the stand-in save format and the game's catalogue. The save editor stand-in imports it, and
make_game.py copies it into the game folder, where the game stand-in imports it.

Save format (its own, version 1). A profile folder <save>/<profile id>/ holds account.sav, option.sav and slot_NN
folders, each with progress.sav and caption.sav. Every .sav file is UTF-8 text of three lines:
    LSAV <kind> 1              kind: account, option, progress or caption
    <the content: one line of JSON>
    sha256 <hex SHA-256 of the JSON line's bytes>
progress.sav: {"game": <game version that wrote it>, "age": "child"|"adult", "hearts": <number>,
  "clock": "HH:MM" (game clock), "saved": "YYYY-MM-DD HH:MM", "played": <seconds>, "cleared": <bool>,
  "place": {"area": <area id>, "start": <place name>}, "have": {<catalogue entry id>: <count>}}
  An entry missing from "have" is 0; one that is not a whole number is one the file does not tell.
caption.sav: {"place": <text>, "saved": <text>} (the load screen's line). account.sav: {"profile": <id>,
"name": <text>}. option.sav: {"language": <code>}.

Catalogue: <game folder>/romfs/longshot/catalogue.json, part of the game dump (stubs/dump/make_dump.py):
  {"game": <version>, "hearts": {"min", "max", "start"}, "wallets": [rupee capacity by wallet level],
   "categories": [{"id", "title", "counted", "give", "note"?,
                   "entries": [{"id", "label", "area" ("" for none), "of", "note"?}]}],
   "places": [{"area", "name", "default", "age": "child"|"adult"|null, "loadable"}]}
The entry "rupees" holds as many as the slot's wallet level ("wallet" entry) allows.
"""
import hashlib
import json
import os

PROFILE = "5a3c9e1f0b7d24680000000000000001"


class Damaged(Exception):
    """A save file that is not in this format or does not match its checksum."""


def text(data, kind):
    line = json.dumps(data, ensure_ascii=False, sort_keys=True)
    return f"LSAV {kind} 1\n{line}\nsha256 {hashlib.sha256(line.encode()).hexdigest()}\n"


def read(path, kind):
    with open(path, encoding="utf-8") as f:
        lines = f.read().split("\n")
    name = os.path.basename(path)
    if len(lines) < 3 or lines[0] != f"LSAV {kind} 1":
        raise Damaged(f"{name} is not a {kind} save of this format")
    if lines[2] != "sha256 " + hashlib.sha256(lines[1].encode()).hexdigest():
        raise Damaged(f"{name} does not match its checksum")
    try:
        return json.loads(lines[1])
    except ValueError as e:
        raise Damaged(f"{name}: {e}") from e


def write(path, data, kind):
    """Writes whole or not at all: a new file moved over the old one."""
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".new", "w", encoding="utf-8") as f:
        f.write(text(data, kind))
    os.replace(path + ".new", path)


def catalogue(game):
    with open(os.path.join(game, "romfs", "longshot", "catalogue.json"), encoding="utf-8") as f:
        return json.load(f)


def capacity(cat, entry, have):
    """How many of an entry a slot can hold: the rupees by its wallet, anything else by the catalogue."""
    if entry["id"] == "rupees":
        level = have.get("wallet", 0)
        return cat["wallets"][min(level, len(cat["wallets"]) - 1)] if isinstance(level, int) else 0
    return entry["of"]


def new_game(cat):
    start = next(p for p in cat["places"] if p["default"] and p["age"] in ("child", None))
    return {"game": cat["game"], "age": "child", "hearts": float(cat["hearts"]["start"]), "clock": "06:00",
            "saved": "", "played": 0, "cleared": False,
            "place": {"area": start["area"], "start": start["name"]}, "have": {"wallet": 1}}


def place_name(area, start, default):
    words = area.replace("_", " ")
    return words if default else words + ": " + start.replace("_", " ")
