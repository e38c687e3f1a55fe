"""Stand-in for the build tools' make_game.py (usr/share/longshot/nx2 in the Linux builder), run by the launcher as
python -I -B -u -X utf8 make_game.py <source> (--check --work W | --out GAME --work W [options]) in the tools folder.
  source: --nup FILE (a .nup or .nx) | --romfs DIR --exefs DIR
  options: --jobs N, --memory-gb N, --launcher PATH (accepted, unused), --language CODE,
  --shader-caches-from GAME, --dlss --ngx-sdk DIR (a stand-in DLSS library beside the game), --fsr --ffx-sdk DIR
  (accepted, unused)

The game dump (stand-in format, as stubs/dump/make_dump.py writes it): a .nup or .nx file is a zip archive of
romfs/... and exefs/...; the folder form is those two folders. exefs/main.npdm is JSON {"program": <16 hex digits>,
"version": <update number>}; exefs/main is the game code: "NSO0" on its first line, then one "<module>: <code>" line
per module; romfs/longshot/catalogue.json is the game data the save editor and the game read (oot_savefile.py);
romfs/shaders/* are the shaders prepared at the end.
Check rule: the dump must open, name program 0400486024DEC000 at update v131072 (game 2.0.0) in exefs/main.npdm,
carry exefs/main starting "NSO0" and romfs/longshot/catalogue.json. The version is "@@check ok/bad"; a dump that
cannot be read is "@@error" in the words GameCheck sorts.
Version stamped into longshot_version.txt: the name of the toolchain's own folder (the one holding usr/), which is
the tag the launcher installs a toolchain under (<toolchains>/<tag>) and finds it by again.
Build: stages read, lift, compile, finish and shaders ("@@stage"), with "@@progress", "@@plan", "@@file", "@@eta",
"@@shader_eta", "@@times <read ms> <lift ms> <compile ms>", then "@@done <game folder>" or "@@error <why>". Work
folder: read/<dump key> (the .nup as read), lift/<tag>/<code key> (the code as these tools translate it),
compile/<source sha256>.o (shared by every build). Game folder: longshot_version.txt first, romfs/,
.longshot_exefs/, longshot.code, language.txt, the DLSS library, oot_savefile.py, the `longshot` program last
of the finish stage, then shader_cache/.
STUB_BUILDER_PAUSE (seconds, default 0.1): how long each step takes, so a build lasts long enough to be stopped.
"""
import argparse
import hashlib
import json
import os
import shutil
import sys
import time
import zipfile

PROGRAM, VERSION, SHOWN = "0400486024DEC000", 131072, "2.0.0"
TOOLS = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
TAG = os.path.basename(os.path.dirname(os.path.dirname(os.path.dirname(TOOLS))))
PAUSE = float(os.environ.get("STUB_BUILDER_PAUSE", "0.1"))  # each step takes a moment, so the launcher's bar and clock have something to follow
# The DLSS library --dlss puts beside the game, by the name the launcher knows it by (GameFolder.HasDlss).
DLSS = "libnvidia-ngx-dlss.so.310.3.0"


class Stop(Exception):
    """The build stops with these words as its @@error."""


def say(kind, *words):
    print("@@" + kind, *words, flush=True)


class Dump:
    """The game files, as names (romfs/..., exefs/...) with their sizes and bytes."""

    def __init__(self, a):
        self.zip, self.paths = None, {}
        if a.nup:
            self.what = "this .nx file" if a.nup.lower().endswith(".nx") else "this .nup file"
            if not zipfile.is_zipfile(a.nup):
                with open(a.nup, "rb") as f:
                    begins = f.read(4) == b"PK\x03\x04"
                raise Stop(f"{self.what} ends early: it is incomplete ({a.nup})" if begins else
                           f"{a.nup} is not a .nx archive" if a.nup.lower().endswith(".nx") else f"{a.nup} is not a NUP package")
            self.zip = zipfile.ZipFile(a.nup)
            self.sizes = {i.filename: i.file_size for i in self.zip.infolist() if not i.is_dir()}
            return
        self.what = "these game folders"
        for part, root in (("romfs", a.romfs), ("exefs", a.exefs)):
            if not os.path.isdir(root):
                raise Stop(f"Your drive could not read the {part} folder {root}")
            for top, _, files in os.walk(root):
                for name in files:
                    self.paths[part + "/" + os.path.relpath(os.path.join(top, name), root).replace(os.sep, "/")] = os.path.join(top, name)
        self.sizes = {n: os.path.getsize(p) for n, p in self.paths.items()}

    def get(self, name):
        if self.zip:
            return self.zip.read(name)
        with open(self.paths[name], "rb") as f:
            return f.read()

    def title(self):
        """The check: which game and version the dump holds, refused when it cannot be read."""
        try:
            npdm = json.loads(self.get("exefs/main.npdm"))
            program, version = str(npdm["program"]), int(npdm["version"])
        except (KeyError, ValueError, TypeError):
            raise Stop("exefs/main.npdm is not a game module") from None
        if "exefs/main" not in self.sizes or not self.get("exefs/main").startswith(b"NSO0"):
            raise Stop("exefs/main is not a game executable")
        if "romfs/longshot/catalogue.json" not in self.sizes:
            raise Stop(f"{self.what}: the dump is incomplete, its romfs has no longshot/catalogue.json")
        romfs = [s for n, s in self.sizes.items() if n.startswith("romfs/")]
        if (program, version) == (PROGRAM, VERSION):
            return True, f"Longshot {SHOWN} (program {PROGRAM}, update v{VERSION}), romfs {len(romfs)} files, {sum(romfs) / 1e9:.2f} GB"
        return False, f"this dump is program {program} at update v{version}: Longshot supports build {SHOWN} (program {PROGRAM}, update v{VERSION}) only"


def put(files):
    """Writes (name, bytes getter, destination) files, saying the MiB written as the launcher reads them: against the
    size on the title line they fill the read stage's bar, and its @@progress the little left after them."""
    written = 0
    for done, (name, get, to) in enumerate(files, 1):
        os.makedirs(os.path.dirname(to), exist_ok=True)
        data = get(name)
        with open(to, "wb") as f:
            f.write(data)
        written += len(data)
        print(f"   {written / 1048576:.4f} MiB written ({done} files completed)", flush=True)
        time.sleep(PAUSE / 2)


def link_tree(src, to):
    """A copy of a folder whose files are hard links where the drive allows."""
    shutil.rmtree(to, ignore_errors=True)

    def link(a, b):
        try:
            os.link(a, b)
        except OSError:
            shutil.copy2(a, b)
    shutil.copytree(src, to, copy_function=link)


def read(a, dump, out):
    ok, text = dump.title()
    if not ok:
        raise Stop(text)
    romfs = {n: s for n, s in dump.sizes.items() if n.startswith("romfs/")}
    print(f"title {VERSION}: program {PROGRAM}, romfs {len(romfs)} files, {sum(romfs.values()) / 1e9:.6f} GB", flush=True)
    if a.nup:
        st = os.stat(a.nup)
        key = hashlib.sha256(f"{os.path.basename(a.nup)}:{st.st_size}:{st.st_mtime_ns}".encode()).hexdigest()[:16]
        store = os.path.join(a.work, "read", key)
        if os.path.exists(os.path.join(store, ".complete")):
            print("the game was read from this .nup before", flush=True)
        else:
            shutil.rmtree(store, ignore_errors=True)
            put([(n, dump.get, os.path.join(store, n)) for n in sorted(dump.sizes)])
            open(os.path.join(store, ".complete"), "w").close()
        link_tree(os.path.join(store, "romfs"), os.path.join(out, "romfs"))
        link_tree(os.path.join(store, "exefs"), os.path.join(out, ".longshot_exefs"))
    else:
        for part in ("romfs", ".longshot_exefs"):
            shutil.rmtree(os.path.join(out, part), ignore_errors=True)
        put([(n, dump.get, os.path.join(out, n.replace("exefs/", ".longshot_exefs/", 1))) for n in sorted(dump.sizes)])
    say("progress", "1")


def lift(a, out):
    with open(os.path.join(out, ".longshot_exefs", "main"), "rb") as f:
        code = f.read()
    store = os.path.join(a.work, "lift", TAG, hashlib.sha256(code).hexdigest()[:16])
    if os.path.exists(os.path.join(store, ".complete")):
        print("the game was translated with these tools before", flush=True)
        return store
    modules = [line.split(":", 1) for line in code.decode("utf-8").splitlines()[1:] if ":" in line]
    os.makedirs(store, exist_ok=True)
    for i, (name, body) in enumerate(modules, 1):
        with open(os.path.join(store, name.strip() + ".c"), "w", encoding="utf-8") as f:
            f.write(f"/* {name.strip()}, translated by the Longshot tools {TAG} */\nvoid {name.strip()}(void) {{ /*{body} */ }}\n")
        print(f"translated {name.strip()}", flush=True)
        say("progress", f"{i / len(modules):.3f}")
        time.sleep(PAUSE)
    open(os.path.join(store, ".complete"), "w").close()
    return store


def compile_(a, store, out):
    sources = sorted(n for n in os.listdir(store) if n.endswith(".c"))
    objects = []
    for name in sources:
        with open(os.path.join(store, name), encoding="utf-8") as f:
            text = f.read()
        sha = hashlib.sha256(text.encode()).hexdigest()
        objects.append((name, text, sha, os.path.join(a.work, "compile", sha + ".o")))
    todo = [o for o in objects if not os.path.exists(o[3])]
    say("plan", len(todo), len(objects))
    began = time.monotonic()
    os.makedirs(os.path.join(a.work, "compile"), exist_ok=True)
    for done, o in enumerate(objects, 1):
        if o in todo:
            t = time.monotonic()
            time.sleep(PAUSE * 1.5)
            with open(o[3], "w", encoding="utf-8") as f:
                f.write(f"obj {o[2]}\n{o[1]}")
            say("file", o[0], f"{time.monotonic() - t:.2f}", "new")
            say("eta", f"{(time.monotonic() - began) / (todo.index(o) + 1) * (len(todo) - todo.index(o) - 1):.1f}")
        else:
            say("file", o[0], "0", "kept")
        say("progress", f"{done / len(objects):.3f}")
    print(f"compiled in {time.monotonic() - began:.1f} s, 0 failed", flush=True)
    with open(os.path.join(out, "longshot.code"), "w", encoding="utf-8") as f:  # linked
        f.write("".join(open(o[3], encoding="utf-8").read() for o in objects))


def finish(a, out):
    if a.language:
        with open(os.path.join(out, "language.txt"), "w", encoding="utf-8") as f:
            f.write(a.language + "\n")
    if a.dlss:
        with open(os.path.join(out, DLSS), "w") as f:
            f.write(f"stand-in for {DLSS}\n")
    old = os.path.join(a.shader_caches_from or "", "shader_cache")
    mine = os.path.join(out, "shader_cache")
    if a.shader_caches_from and os.path.isdir(old) and not (os.path.isdir(mine) and os.listdir(mine)):
        shutil.copytree(old, mine, dirs_exist_ok=True)
        print(f"shader caches taken from {a.shader_caches_from}", flush=True)
    shutil.copy2(os.path.join(TOOLS, "scripts", "oot_savefile.py"), out)
    shutil.copy2(os.path.join(TOOLS, "game", "longshot"), os.path.join(out, "longshot.new"))
    os.chmod(os.path.join(out, "longshot.new"), 0o755)
    os.replace(os.path.join(out, "longshot.new"), os.path.join(out, "longshot"))  # last: the game is made


def shaders(out):
    with open(os.path.join(TOOLS, "nx2", "shader_translator.txt"), encoding="utf-8") as f:
        translator = f.readline().strip()
    folder = os.path.join(out, "romfs", "shaders")
    names = sorted(os.listdir(folder)) if os.path.isdir(folder) else []
    cache = os.path.join(out, "shader_cache")
    os.makedirs(cache, exist_ok=True)
    say("shader_eta", "unknown")
    began, made = time.monotonic(), 0
    for i, name in enumerate(names, 1):
        with open(os.path.join(folder, name), "rb") as f:
            source = f.read()
        key = hashlib.sha256(translator.encode() + b"\0" + source).hexdigest()[:32]
        if not os.path.exists(os.path.join(cache, key + ".bin")):
            time.sleep(PAUSE)
            with open(os.path.join(cache, key + ".bin"), "wb") as f:
                f.write(translator.encode() + b"\n" + source)
            made += 1
        say("progress", f"{i / len(names):.3f}")
        say("shader_eta", f"{(time.monotonic() - began) / i * (len(names) - i):.1f}")
    say("shader_eta", "saving")
    print(f"{made} shaders prepared, {len(names) - made} were in the cache", flush=True)


def still_running(out):
    program = os.path.join(out, "longshot")
    for pid in os.listdir("/proc") if os.path.isdir("/proc") and os.path.exists(program) else []:
        try:
            with open(f"/proc/{pid}/cmdline", "rb") as f:
                if program.encode() in f.read().split(b"\0"):
                    return True
        except OSError:
            pass
    return False


def build(a, dump):
    out = os.path.abspath(a.out)
    os.makedirs(out, exist_ok=True)
    if still_running(out):
        raise Stop(f"Longshot is still running from this folder ({out}): close it, then build again")
    if os.path.exists(os.path.join(out, "longshot")):
        os.remove(os.path.join(out, "longshot"))  # until the end the folder is one whose build did not finish
    with open(os.path.join(out, "longshot_version.txt"), "w", encoding="utf-8") as f:
        f.write(TAG + "\n")
    times = []

    def stage(name, title, run):
        say("stage", name, title)
        began = time.monotonic()
        result = run()
        times.append(int((time.monotonic() - began) * 1000))
        return result
    stage("read", "Read your game files", lambda: read(a, dump, out))
    store = stage("lift", "Translate the game to PC code", lambda: lift(a, out))
    stage("compile", "Compile", lambda: compile_(a, store, out))
    stage("finish", "Put the game together", lambda: finish(a, out))
    say("times", *times[:3])
    say("stage", "shaders", "Prepare the shaders")
    shaders(out)
    say("done", out)


def main():
    p = argparse.ArgumentParser(description="Builds Longshot from the game files (stand-in).")
    p.add_argument("--nup")
    p.add_argument("--romfs")
    p.add_argument("--exefs")
    p.add_argument("--check", action="store_true")
    p.add_argument("--out")
    p.add_argument("--work", required=True)
    p.add_argument("--jobs", type=int)
    p.add_argument("--memory-gb", type=int)
    p.add_argument("--language")
    p.add_argument("--shader-caches-from")
    p.add_argument("--launcher")
    p.add_argument("--dlss", action="store_true")
    p.add_argument("--ngx-sdk")
    p.add_argument("--fsr", action="store_true")
    p.add_argument("--ffx-sdk")
    a = p.parse_args()
    a.work = os.path.abspath(a.work)
    try:
        dump = Dump(a)
        if a.check:
            ok, text = dump.title()
            say("check", "ok" if ok else "bad", text)
        else:
            build(a, dump)
        return 0
    except Stop as e:
        say("error", str(e))
    except OSError as e:
        say("error", str(e))
    except zipfile.BadZipFile as e:
        say("error", f"the {'.nx' if a.nup.lower().endswith('.nx') else '.nup'} file is damaged: {e}")
    except Exception as e:  # noqa: BLE001 - the launcher reads these words as the tools' own fault
        say("error", f"make_game.py did not expect this: {e!r}")
    return 1


if __name__ == "__main__":
    sys.exit(main())
