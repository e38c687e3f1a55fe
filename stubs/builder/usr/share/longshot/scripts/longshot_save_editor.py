"""Stand-in for the game's save editor (scripts/longshot_save_editor.py in the builder tools), as the launcher runs it
(SaveEditing.Command): python -I -B longshot_save_editor.py --game <game folder> --save <profile folder>
--backup-dir <folder> <command> ... --json. It reads the save given (format: oot_savefile.py) against the catalogue
in the game's romfs, and answers one JSON object on standard output (always JSON; --json is accepted):
  every answer:  {"schema": 1, "command": <command>, "ok": true, ...}
  a refusal:     {"schema": 1, "command": <command>, "ok": false,
                  "error": {"code", "message", "backup"?: <folder>}}, exit code 1
  report [slot]: "save": <profile>, "slots": [one per slot_NN, or only the one asked for]; a slot is
                 {"slot", "unreadable": <why>} or {"slot", "problem": <text>|null, "place": {"name"},
                 "age", "hearts", "rupees", "clock", "cleared", "saved", "complete", "missing_total",
                 "categories": [{"id", "title", "have", "of", "note", "counted", "areas": [{"area", "have", "of"}],
                                 "missing": [entry], "unreadable": [entry]}]}
                 with entry = {"id", "label", "area", "have", "of", "note"}
  items:         "items": [{"category", "id", "label", "counted"}], "small_keys": [{"dungeon", "of"}],
                 "hearts": {"min", "max"}
  places:        "places": [{"area", "name", "default", "spec", "age", "loadable"}]
  set|clear <slot> <entry id | category id | category id/area>
  give <slot> <what>...   what: hearts=N, rupees[=N], <dungeon>-keys[=N], <entry id>[=N] (no number: as many as fit)
  start <slot> <area/name> [--age child|adult]
  copy <slot> <slot_NN> [--overwrite]
  Each of these five takes --dry-run and answers "changed", "said": [lines] (none when nothing changes),
  "files": [written, relative to the profile], "backup": <folder>|null, "read_back": {"complete", "missing_total"}
  |null, "dry_run". Before writing, the whole profile is copied to
  <backup-dir>/edit-<slot>-<yyyyMMdd-HHmmss>[-N]/<profile folder name>.
"""
import argparse
import copy
import datetime
import json
import os
import re
import shutil
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))  # -I leaves the script's own folder off the path
import oot_savefile as sf  # noqa: E402

SLOT = re.compile(r"^slot_[0-9]{2,3}$")


class Refusal(Exception):
    def __init__(self, code, message, **more):
        super().__init__(message)
        self.code, self.more = code, more


def entries(cat):
    return [(c, e) for c in cat["categories"] for e in c["entries"]]


def entry_json(e, have, of):
    return {"id": e["id"], "label": e["label"], "area": e["area"], "have": have, "of": of, "note": e.get("note")}


def reading(slot, prog, cat):
    """One slot's report: every category counted off the catalogue."""
    have = prog.get("have", {})
    categories, missing_total, complete = [], 0, True
    for c in cat["categories"]:
        areas, missing, unreadable, h, o = {}, [], [], 0, 0
        for e in c["entries"]:
            n, top = have.get(e["id"], 0), sf.capacity(cat, e, have)
            if not isinstance(n, int) or isinstance(n, bool):
                unreadable.append(entry_json(e, 0, top))
                continue
            n = min(n, top)
            h, o = h + n, o + top
            if e["area"]:
                a = areas.setdefault(e["area"], [0, 0])
                a[0], a[1] = a[0] + n, a[1] + top
            if n < top:
                missing.append(entry_json(e, n, top))
        if c["counted"]:
            missing_total += o - h
            complete = complete and h >= o and not unreadable
        categories.append({"id": c["id"], "title": c["title"], "have": h, "of": o, "note": c.get("note"),
                           "counted": c["counted"], "areas": [{"area": k, "have": v[0], "of": v[1]} for k, v in areas.items()],
                           "missing": missing, "unreadable": unreadable})
    place = prog["place"]
    known = next((p for p in cat["places"] if (p["area"], p["name"]) == (place["area"], place["start"])), None)
    problem = None if prog["game"] == cat["game"] else \
        f"Written by game version v{prog['game']}, and this build is v{cat['game']}"
    rupees = have.get("rupees", 0)
    return {"slot": slot, "problem": problem,
            "place": {"name": sf.place_name(place["area"], place["start"], known is not None and known["default"])},
            "age": prog["age"], "hearts": prog["hearts"], "rupees": rupees if isinstance(rupees, int) else 0,
            "clock": prog["clock"], "cleared": prog["cleared"], "saved": prog["saved"] or None,
            "complete": complete, "missing_total": missing_total, "categories": categories}


def progress_path(save, slot):
    return os.path.join(save, slot, "progress.sav")


def load(save, slot):
    if not SLOT.match(slot) or not os.path.isfile(progress_path(save, slot)):
        raise Refusal("no_slot", f"{slot} holds no progress.sav in {save}")
    try:
        return sf.read(progress_path(save, slot), "progress")
    except sf.Damaged as e:
        raise Refusal("damaged", str(e)) from e


def report(a, cat):
    slots = [a.slot] if a.slot else sorted(n for n in os.listdir(a.save) if SLOT.match(n))
    if a.slot and not (SLOT.match(a.slot) and os.path.isdir(os.path.join(a.save, a.slot))):
        raise Refusal("no_slot", f"{a.slot} is not in {a.save}")
    out = []
    for slot in slots:
        try:
            out.append(reading(slot, sf.read(progress_path(a.save, slot), "progress"), cat))
        except FileNotFoundError:
            out.append({"slot": slot, "unreadable": "it holds no progress.sav"})
        except (sf.Damaged, KeyError, TypeError) as e:
            out.append({"slot": slot, "unreadable": str(e)})
    return {"save": a.save, "slots": out}


def items(a, cat):
    return {"items": [{"category": c["id"], "id": e["id"], "label": e["label"], "counted": e["of"] > 1}
                      for c, e in entries(cat) if c["give"]],
            "small_keys": [{"dungeon": e["area"], "of": e["of"]} for c, e in entries(cat) if c["id"] == "keys"],
            "hearts": {"min": cat["hearts"]["min"], "max": cat["hearts"]["max"]}}


def places(a, cat):
    return {"places": [{"area": p["area"], "name": p["name"], "default": p["default"], "spec": f"{p['area']}/{p['name']}",
                        "age": p["age"], "loadable": p["loadable"]} for p in cat["places"]]}


def put(cat, prog, e, n, said):
    have = prog["have"]
    old = have.get(e["id"], 0)
    if old != n:
        have[e["id"]] = n
        said.append(f"{e['label']}{' (' + e['area'].replace('_', ' ') + ')' if e['area'] else ''}: {old} → {n}")


def targets(cat, target):
    if "/" in target:
        cid, area = target.split("/", 1)
        found = [e for c, e in entries(cat) if c["id"] == cid and e["area"] == area]
    else:
        found = [e for c, e in entries(cat) if c["id"] == target] or [e for c, e in entries(cat) if e["id"] == target]
    if not found:
        raise Refusal("unknown", f"The game has nothing called {target}.")
    return found


def set_or_clear(a, cat, prog, said):
    # The wallet first, so the rupees are counted against the wallet this leaves.
    for e in sorted(targets(cat, a.target), key=lambda e: e["id"] != "wallet"):
        put(cat, prog, e, sf.capacity(cat, e, prog["have"]) if a.command == "set" else 0, said)


def give(a, cat, prog, said):
    for what in a.gives:
        name, _, number = what.partition("=")
        if number and not number.isdigit():
            raise Refusal("unknown", f"{what}: the number is not a whole number")
        n = int(number) if number else None
        if name == "hearts":
            lo, hi = cat["hearts"]["min"], cat["hearts"]["max"]
            if n is None or not lo <= n <= hi:
                raise Refusal("out_of_range", f"Hearts go from {lo} to {hi}.")
            if prog["hearts"] != n:
                said.append(f"Hearts: {prog['hearts']:g} → {n}")
                prog["hearts"] = float(n)
            continue
        e = next((e for c, e in entries(cat) if e["id"].lower() == name.lower()), None)
        if e is None:
            raise Refusal("unknown", f"The game has nothing called {name}.")
        top = sf.capacity(cat, e, prog["have"])
        if n is not None and n > top:
            raise Refusal("out_of_range", f"{e['label']}: Link can hold at most {top}.")
        put(cat, prog, e, top if n is None else n, said)


def start(a, cat, prog, said):
    p = next((p for p in cat["places"] if f"{p['area']}/{p['name']}" == a.place), None)
    if p is None:
        raise Refusal("unknown", f"The game has no place {a.place}.")
    if not p["loadable"]:
        raise Refusal("not_loadable", f"The game cannot be loaded at {a.place}.")
    age = p["age"] or a.age or prog["age"]
    if (prog["place"], prog["age"]) != ({"area": p["area"], "start": p["name"]}, age):
        prog["place"], prog["age"] = {"area": p["area"], "start": p["name"]}, age
        said.append(f"Link ({age}) starts at {sf.place_name(p['area'], p['name'], p['default'])}.")


def guard(a):
    """What would make writing the save wrong, refused before the backup."""
    waiting = os.path.dirname(os.path.abspath(a.save)) + "-tx"
    if os.path.isdir(waiting) and any(files for _, _, files in os.walk(waiting)):
        raise Refusal("nx2navi_pending", f"a save waits in {waiting}")
    for top, dirs, files in os.walk(a.save):
        for name in dirs + files:
            if os.path.islink(os.path.join(top, name)):
                raise Refusal("link", os.path.join(top, name))
    save, backups = os.path.realpath(a.save), os.path.realpath(a.backup_dir)
    if backups == save or backups.startswith(save + os.sep):
        raise Refusal("backup_inside_save", backups)


def backup(a):
    bare = os.path.join(os.path.abspath(a.backup_dir), f"edit-{a.slot}-{datetime.datetime.now():%Y%m%d-%H%M%S}")
    folder, n = bare, 2
    while os.path.exists(folder):
        folder, n = f"{bare}-{n}", n + 1
    shutil.copytree(a.save, os.path.join(folder, os.path.basename(os.path.normpath(a.save))))
    return folder


def change(a, cat):
    prog = load(a.save, a.slot)
    if prog["game"] != cat["game"]:
        raise Refusal("other_version", f"written by game version v{prog['game']}, this build is v{cat['game']}")
    said, writes = [], {}
    if a.command == "copy":
        if a.to == a.slot:
            raise Refusal("same_slot", a.to)
        if not SLOT.match(a.to):
            raise Refusal("no_slot", a.to)
        if os.path.exists(progress_path(a.save, a.to)) and not a.overwrite:
            raise Refusal("would_overwrite", a.to)
        for name in ("progress.sav", "caption.sav"):
            if os.path.isfile(os.path.join(a.save, a.slot, name)):
                with open(os.path.join(a.save, a.slot, name), encoding="utf-8") as f:
                    writes[f"{a.to}/{name}"] = f.read()
        said.append(f"Slot {int(a.slot[5:]) + 1} is copied to Slot {int(a.to[5:]) + 1}.")
        edited = a.to
    else:
        new = copy.deepcopy(prog)
        {"set": set_or_clear, "clear": set_or_clear, "give": give, "start": start}[a.command](a, cat, new, said)
        if new != prog:
            writes[f"{a.slot}/progress.sav"] = sf.text(new, "progress")
        edited = a.slot
    for name in list(writes):
        path = os.path.join(a.save, name)
        if os.path.isfile(path):
            with open(path, encoding="utf-8") as f:
                if f.read() == writes[name]:
                    del writes[name]
    # Nothing to write says nothing (a copy onto the same files included): the launcher says so in its own words.
    answer = {"changed": bool(writes), "said": said if writes else [], "files": sorted(writes),
              "backup": None, "read_back": None, "dry_run": a.dry_run}
    if a.dry_run or not writes:
        return answer
    guard(a)
    answer["backup"] = made = backup(a)
    try:
        for name, content in writes.items():
            path = os.path.join(a.save, name)
            os.makedirs(os.path.dirname(path), exist_ok=True)
            with open(path + ".new", "w", encoding="utf-8") as f:
                f.write(content)
            os.replace(path + ".new", path)
    except OSError as e:
        for name in writes:  # each file back as the backup holds it, or gone where there was none
            kept = os.path.join(made, os.path.basename(os.path.normpath(a.save)), name)
            path = os.path.join(a.save, name)
            shutil.copy2(kept, path) if os.path.exists(kept) else os.path.exists(path) and os.remove(path)
        raise Refusal("write_failed", str(e), backup=made) from e
    back = reading(edited, sf.read(progress_path(a.save, edited), "progress"), cat)
    answer["read_back"] = {"complete": back["complete"], "missing_total": back["missing_total"]}
    return answer


def main():
    p = argparse.ArgumentParser(description="The save editor (stand-in).")
    p.add_argument("--game", required=True)
    p.add_argument("--save", required=True)
    p.add_argument("--backup-dir", required=True)
    common = argparse.ArgumentParser(add_help=False)
    common.add_argument("--json", action="store_true")
    edit = argparse.ArgumentParser(add_help=False, parents=[common])
    edit.add_argument("--dry-run", action="store_true")
    edit.add_argument("slot")
    sub = p.add_subparsers(dest="command", required=True)
    sub.add_parser("report", parents=[common]).add_argument("slot", nargs="?")
    sub.add_parser("items", parents=[common])
    sub.add_parser("places", parents=[common])
    for name in ("set", "clear"):
        sub.add_parser(name, parents=[edit]).add_argument("target")
    sub.add_parser("give", parents=[edit]).add_argument("gives", nargs="+")
    s = sub.add_parser("start", parents=[edit])
    s.add_argument("place")
    s.add_argument("--age", choices=["child", "adult"])
    c = sub.add_parser("copy", parents=[edit])
    c.add_argument("to")
    c.add_argument("--overwrite", action="store_true")
    a = p.parse_args()
    a.save = os.path.abspath(a.save)
    try:
        try:
            cat = sf.catalogue(a.game)
        except (OSError, ValueError) as e:
            raise Refusal("no_game", str(e)) from e
        run = {"report": report, "items": items, "places": places}.get(a.command, change)
        print(json.dumps({"schema": 1, "command": a.command, "ok": True, **run(a, cat)}))  # ASCII, whatever the locale
        return 0
    except (Refusal, OSError) as e:
        code, more = (e.code, e.more) if isinstance(e, Refusal) else ("io_error", {})
        print(json.dumps({"schema": 1, "command": a.command, "ok": False,
                          "error": {"code": code, "message": str(e), **more}}))
        return 1


if __name__ == "__main__":
    sys.exit(main())
