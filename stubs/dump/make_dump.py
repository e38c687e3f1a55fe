#!/usr/bin/env python3
"""Stand-in for the player's own dump of the game: writes one in the stand-in dump format make_game.py reads.
Usage: make_dump.py <out> [--version N]. An <out> ending in .nup or .nx is a zip archive of romfs/
and exefs/; anything else is a folder holding romfs/ and exefs/ (the folder form). exefs/main.npdm names the
program (0400486024DEC000) and update (the supported one by default: v131072), exefs/main is the game code ("NSO0",
then "<module>: <code>" lines), romfs/longshot/catalogue.json the game data (format: oot_savefile.py), and
romfs/shaders/ the shaders.
"""
import argparse
import json
import os
import zipfile

p = argparse.ArgumentParser()
p.add_argument("out")
p.add_argument("--version", type=int, default=131072)
a = p.parse_args()


def entry(id, label, area="", of=1, note=None):
    return {"id": id, "label": label, "area": area, "of": of, **({"note": note} if note else {})}


catalogue = {
    "game": a.version,
    "hearts": {"min": 3, "max": 20, "start": 3},
    "wallets": [0, 99, 200, 500],
    "categories": [
        {"id": "items", "title": "Items", "counted": True, "give": True, "entries": [
            entry("slingshot", "Fairy Slingshot", "Deku_Tree"), entry("boomerang", "Boomerang", "Jabu_Jabus_Belly"),
            entry("bow", "Fairy Bow", "Forest_Temple"), entry("hookshot", "Hookshot", "Kakariko_Graveyard"),
            entry("longshot", "Longshot", "Water_Temple")]},
        {"id": "upgrades", "title": "Upgrades", "counted": True, "give": True, "entries": [
            entry("wallet", "Wallet", "Kokiri_Forest", 3, "each holds more rupees")]},
        {"id": "songs", "title": "Songs", "counted": True, "give": True, "entries": [
            entry("zeldas_lullaby", "Zelda's Lullaby", "Hyrule_Castle"), entry("eponas_song", "Epona's Song", "Lon_Lon_Ranch"),
            entry("song_of_time", "Song of Time", "Hyrule_Field")]},
        {"id": "heart_pieces", "title": "Pieces of Heart", "counted": True, "give": False, "entries": [
            entry("hp_kokiri", "Piece of Heart", "Kokiri_Forest", note="the Lost Woods' skull kid"),
            entry("hp_field", "Piece of Heart", "Hyrule_Field", note="a grotto by the river"),
            entry("hp_ranch", "Piece of Heart", "Lon_Lon_Ranch", note="the cow in the stable")]},
        {"id": "ammo", "title": "Ammo", "counted": False, "give": True, "note": "Not part of completion", "entries": [
            entry("deku_sticks", "Deku Sticks", of=10), entry("bombs", "Bombs", of=20), entry("arrows", "Arrows", of=30)]},
        {"id": "keys", "title": "Small keys", "counted": False, "give": False, "entries": [
            entry("forest_temple-keys", "Small keys", "Forest_Temple", 5), entry("water_temple-keys", "Small keys", "Water_Temple", 6)]},
        {"id": "rupees", "title": "Rupees", "counted": False, "give": False, "entries": [entry("rupees", "Rupees", of=0)]},
    ],
    "places": [
        {"area": "Kokiri_Forest", "name": "Links_House", "default": True, "age": "child", "loadable": True},
        {"area": "Temple_of_Time", "name": "Entrance", "default": True, "age": None, "loadable": True},
        {"area": "Kakariko_Village", "name": "Windmill", "default": False, "age": "adult", "loadable": True},
        {"area": "Ganons_Tower", "name": "Top", "default": False, "age": "adult", "loadable": False},
    ],
}
files = {
    "exefs/main.npdm": json.dumps({"program": "0400486024DEC000", "version": a.version}),
    "exefs/main": "NSO0\n" + "".join(f"{m}: {m}_tick(); {m}_draw();\n" for m in ("boot", "world", "actors", "audio", "render", "save")),
    "romfs/longshot/catalogue.json": json.dumps(catalogue, indent=1),
    **{f"romfs/shaders/{s}.shader": f"// {s}\nvoid main() {{ shade_{s}(); }}\n" for s in ("sky", "water", "grass", "link", "ui")},
}
if a.out.lower().endswith((".nup", ".nx")):
    with zipfile.ZipFile(a.out, "w", zipfile.ZIP_DEFLATED) as z:
        for name, text in files.items():
            z.writestr(name, text)
else:
    for name, text in files.items():
        os.makedirs(os.path.dirname(os.path.join(a.out, name)), exist_ok=True)
        with open(os.path.join(a.out, name), "w", encoding="utf-8") as f:
            f.write(text)
