using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// A .zip of Longshot's saves: the whole folder, for another machine to open in
/// Saves > From an emulator… > A .zip file…, or one slot's folder (slot_01, slot_02…).
///
/// The unpacking is checked before anything is put down: every entry's name is
/// that of a save file, Longshot's profile in the .zip holds a save, nothing
/// escapes the folder, and a .zip that unpacks to far more than a save folder
/// is refused.
/// </summary>
public static class SaveArchive
{
    /// <summary>The top-level folder of the game's saves.</summary>
    public const string Top = "save";

    // The names a save file may have within a folder's files.
    private static readonly Regex SaveName = new(
        "^(account\\.sav|option\\.sav|slot_[0-9]{2,3}/(progress|caption)\\.sav)$",
        RegexOptions.CultureInvariant);

    private static readonly Regex SlotFolder = new("^slot_[0-9]{2,3}$", RegexOptions.CultureInvariant);

    /// <summary>The limits a save .zip is held to.</summary>
    public static long MaxZip { get; internal set; } = 512L << 20;
    public static long MaxUnpacked { get; internal set; } = 512L << 20;
    public static int MaxEntries { get; internal set; } = 10_000;
    public static long MaxFile { get; internal set; } = 64L << 20;

    // The folder unpacked .zips go under; settable, so it can be pointed elsewhere.
    internal static string TempRoot { get; set; } = Path.GetTempPath();
    private const string TempPrefix = "longshot-saves-zip-";

    // The manifest of older save .zips, skipped so that such a .zip still imports.
    public const string OldManifest = "longshot-save.json";

    // Files a system leaves beside a save (__MACOSX, .DS_Store, Thumbs.db,
    // desktop.ini): skipped, not a reason to refuse a .zip.
    private static bool Junk(string name)
    {
        // Directory entries carry a trailing '/', so the component is taken
        // from the part between the slashes, where the name actually is.
        string[] parts = name.TrimEnd('/').Split('/');
        string leaf = parts[^1];
        return parts.Contains("__MACOSX")
            || leaf == ".DS_Store" || leaf == "Thumbs.db" || leaf == "desktop.ini";
    }

    /// <summary>"Longshot saves 2026-07-01.zip".</summary>
    public static string DefaultName(DateTime now) =>
        "Longshot saves " + now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".zip";

    // Longshot running while its folder is packed can take a write half made,
    // as the copy does.
    private static void NotRunning(Func<IReadOnlyList<string>>? running)
    {
        IReadOnlyList<string> r = running is not null ? running() : Saves.Running(Platforms.Current);
        if (r is { Count: > 0 })
        {
            throw new SaveFailure(
                "Close " + string.Join(" and ", r) + " first: a running game can write its save while it is copied.",
                SaveRefusal.Running, r);
        }
    }

    // A link anywhere on a path: .zip does not carry one, and a packed save
    // should be what the folder holds, nothing reached elsewhere.
    private static bool IsLink(FileSystemInfo f) =>
        f.LinkTarget is not null || f.Attributes.HasFlag(FileAttributes.ReparsePoint);

    // When the save was made, in UTC: "2026-05-04 07:03:00 UTC", so that it
    // reads the same wherever the .zip is opened.
    private static string Stamp(DateTime t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture);

    private static string SlotsLine(IReadOnlyList<SaveSlot> slots) =>
        slots.Count == 0
            ? "none"
            : string.Join(", ", slots.Select(s => s.Saved is { } t ? $"{s.Name} (saved {Stamp(t)})" : s.Name));

    /// <summary>
    /// Write `save` (the whole save folder: Longshot's profile in it, if it holds
    /// one, or else every profile found, has its slots named in the note) to `zip`
    /// atomically. The .sav files are as the game wrote them, nothing rewritten, and
    /// a Comment says what the folder is. Returns what was written.
    /// </summary>
    public static ZipWritten ExportSave(
        string saveFolder, string zip, string launcher,
        Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null)
    {
        if (!Directory.Exists(saveFolder) || Saves.Find(saveFolder).Count == 0)
        {
            throw new SaveFailure(saveFolder + " holds no save to put in a .zip.", SaveRefusal.Other);
        }

        DateTime date = now?.Invoke() ?? DateTime.Now;
        // When the profile folder is there, only its slots are named in the comment. Otherwise the
        // slots of every profile Find returns are named.
        string longshot = Path.Combine(saveFolder, Saves.LongshotId);
        IReadOnlyList<SaveSlot> slots = Directory.Exists(longshot)
            ? Saves.Describe(longshot)
            : Saves.Find(saveFolder).SelectMany(p => Saves.Describe(p.Path)).ToList();
        string comment = $"Longshot saves: the whole save folder, made by the Longshot Launcher {launcher} on {Stamp(date)}. " +
                         $"Slots: {SlotsLine(slots)}. Import it with Saves > From an emulator… > A .zip file….";
        return Write(saveFolder, Top, zip, comment, slots, running);
    }

    /// <summary>Write one slot's folder of `save` (a slot_NN holding a progress.sav) to `zip` as `slot_NN/…`.</summary>
    public static ZipWritten ExportSlot(
        string save, string slot, string zip, string launcher,
        Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null)
    {
        // The slot's name is matched before it is combined into a path, so a name such as ".."
        // cannot point outside the save folder.
        if (!SlotFolder.IsMatch(slot))
        {
            throw new SaveFailure(slot + " is not a save slot.", SaveRefusal.Other);
        }
        string folder = Path.Combine(save, slot);
        if (!File.Exists(Path.Combine(folder, "progress.sav")))
        {
            throw new SaveFailure(folder + " holds no saved game (no progress.sav).", SaveRefusal.Other);
        }
        DateTime date = now?.Invoke() ?? DateTime.Now;
        // This can be empty, and the comment then reads "Slots: none."
        List<SaveSlot> alone = Saves.Describe(save).Where(s => s.Name == slot).ToList();
        string comment = $"Longshot saves: one slot's folder, made by the Longshot Launcher {launcher} on {Stamp(date)}. " +
                         $"Slots: {SlotsLine(alone)}.";
        return Write(folder, slot, zip, comment, alone, running);
    }

    // Walk `folder`, `top` (save, or a slot_NN) leading, to zip; a link within it is
    // left behind and named in the result (never written inside, never followed).
    private static ZipWritten Write(
        string folder, string top, string zip, string comment,
        IReadOnlyList<SaveSlot> slots, Func<IReadOnlyList<string>>? running)
    {
        NotRunning(running);
        // A relative path, or one with ".." parts, is compared as the place it actually names.
        string target = Path.GetFullPath(zip);
        string source = Saves.Real(folder);
        if (Saves.Inside(source, Saves.Real(target)))
        {
            throw new SaveFailure("Choose a place outside the save folder (" + folder + ") for the .zip.", SaveRefusal.Other);
        }
        if (IsLink(new DirectoryInfo(folder)))
        {
            throw new SaveFailure(folder + " is a link: a .zip of saves holds only the folder's own files.", SaveRefusal.Other);
        }

        List<(string, string)> files = new();
        List<string> foldersIn = new();
        List<string> skipped = new();
        void Walk(string dir, string name)
        {
            bool any = false;
            // Ordinal name order makes the entries come out the same way whatever order the file
            // system lists them in.
            foreach (FileSystemInfo s in new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                any = true;
                string inZip = name + "/" + s.Name;
                if (IsLink(s))
                {
                    skipped.Add(inZip);
                    continue;
                }
                if (s is DirectoryInfo d)
                {
                    Walk(d.FullName, inZip);
                    continue;
                }
                // Every limit is checked during the walk or before the part file is created, so a
                // refused folder leaves no file behind.
                if (((FileInfo)s).Length > MaxFile)
                {
                    throw new SaveFailure($"{inZip} is larger than a .zip of saves may hold ({MaxFile >> 20} MB a file), so nothing was written.", SaveRefusal.Other);
                }
                files.Add((inZip, s.FullName));
            }
            // Only an empty folder gets its own entry. A folder with contents is carried by its
            // files' names.
            if (!any)
            {
                foldersIn.Add(name + "/");
            }
        }
        Walk(source, top);
        if (files.Count + foldersIn.Count > MaxEntries)
        {
            throw new SaveFailure($"{folder} holds {files.Count + foldersIn.Count} files and folders, more than a .zip of saves may ({MaxEntries}), so nothing was written.", SaveRefusal.Other);
        }
        if (files.Sum(f => new FileInfo(f.Item2).Length) > MaxUnpacked)
        {
            throw new SaveFailure($"{folder} is larger than a .zip of saves may hold ({MaxUnpacked >> 20} MB), so nothing was written.", SaveRefusal.Other);
        }

        // The .zip is written beside its place and then moved over it. A .zip already at target is
        // replaced only by a complete one, and on failure only the part is deleted.
        string part = target + ".longshot-part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // FileShare.None keeps others from opening the part file while it is written.
            using (FileStream s = new(part, FileMode.Create, FileAccess.Write, FileShare.None))
            using (ZipArchive z = new(s, ZipArchiveMode.Create))
            {
                z.Comment = comment;
                foreach (string dir in foldersIn) {
                    z.CreateEntry(dir);
                }
                foreach ((string inZip, string path) in files)
                {
                    Saves.Fault?.Invoke("file");
                    z.CreateEntryFromFile(path, inZip, CompressionLevel.Optimal);
                }
            }
            Saves.Fault?.Invoke("swap");
            // true overwrites a .zip already at target.
            File.Move(part, target, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            DeleteQuietly(part);
            throw new SaveFailure("The .zip could not be written (" + e.Message + "). Nothing was changed.", SaveRefusal.Other);
        }
        return new ZipWritten(target, files.Count, slots, skipped);
    }

    // The zip, checked. Two shapes are taken: a whole save folder
    // (save/<Longshot's profile>/…), or a folder's save files (slot_NN/progress.sav
    // and the like, under whatever folders all of them share).
    private sealed record ZipPlan(List<Entry> Entries, List<string> Problems, bool Whole);
    private sealed record Entry(ZipArchiveEntry Zip, string Name);

    private static ZipPlan Plan(ZipArchive archive)
    {
        List<string> problems = new();
        // The count is checked before any name is looked at. Entries are counted the same way
        // Write counts files and empty folders.
        if (archive.Entries.Count > MaxEntries)
        {
            return new ZipPlan(new List<Entry>(), new List<string> { $"It holds {archive.Entries.Count} files, far more than a save folder" }, false);
        }
        List<(ZipArchiveEntry Zip, string Name)> named = new();
        foreach (ZipArchiveEntry e in archive.Entries)
        {
            // Backslashes become '/' first, so a name written with Windows separators meets the
            // same rules and cannot hide a "..".
            string n = e.FullName.Replace('\\', '/');
            if (n.Length == 0 || Junk(n))
            {
                continue;
            }
            string[] parts = n.TrimEnd('/').Split('/');
            // These names are refused: ones starting at a root, ones with a drive or stream colon,
            // ones with control characters, and ones with an empty, "." or ".." part (an empty
            // part is a doubled slash). Any of these could be placed outside the folder, or read
            // differently by another system.
            if (n.StartsWith('/') || n.Contains(':') || n.Any(char.IsControl)
                || parts.Any(p => p is "" or "." or ".."))
            {
                problems.Add(e.FullName + " is not a save file's name");
            }
            // Unix mode 0120000 in the high bits: a symbolic link.
            else if ((e.ExternalAttributes >> 16 & 0xF000) == 0xA000)
            {
                problems.Add(e.FullName + " is a link");
            }
            else
            {
                named.Add((e, n));
            }
        }

        // A whole save folder: everything under save/, and Longshot's profile
        // in it holding its account or a slot's file.
        bool whole = named.Count > 0 && named.All(n => n.Name.StartsWith(Top + "/", StringComparison.Ordinal))
            && named.Any(e => e.Name.StartsWith(Top + "/" + Saves.LongshotId + "/", StringComparison.Ordinal)
                && !e.Name.EndsWith('/')
                && (e.Name == Top + "/" + Saves.LongshotId + "/account.sav"
                    || e.Name.Split('/') is { Length: 4 } p && SlotFolder.IsMatch(p[2])));
        List<Entry> kept = whole ? Whole(named, problems) : Files(named, problems);
        if (kept.Sum(p => p.Zip.Length) > MaxUnpacked)
        {
            problems.Add("It unpacks to far more than a save folder");
        }
        return new ZipPlan(kept, problems, whole);
    }

    // A whole save folder: each entry once, each at most MaxFile, and a slot
    // of Longshot's profile with its saved game.
    private static List<Entry> Whole(List<(ZipArchiveEntry Zip, string Name)> named, List<string> problems)
    {
        // Case is ignored, so two names that would be one file on a case-insensitive file system
        // count as a duplicate. TrimEnd('/') also makes a folder entry "x/" collide with a file
        // "x".
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<Entry> kept = new();
        foreach ((ZipArchiveEntry e, string n) in named)
        {
            // In this shape every name starts with "save/", so the slice is in range. It is empty
            // only for the "save/" entry itself.
            string rel = n[(Top.Length + 1)..];
            if (rel.Length == 0)
            {
                continue;
            }
            if (!seen.Add(rel.TrimEnd('/')))
            {
                problems.Add(rel + " is in it twice");
                continue;
            }
            if (e.Length > MaxFile)
            {
                problems.Add($"{rel} is larger than a save folder's files are ({MaxFile >> 20} MB)");
                continue;
            }
            kept.Add(new Entry(e, rel));
        }
        if (!kept.Any(p => p.Name.Split('/') is { Length: 3 } b
            && b[0] == Saves.LongshotId && SlotFolder.IsMatch(b[1]) && b[2] == "progress.sav"))
        {
            problems.Add("Longshot's profile in it holds no save");
        }
        return kept;
    }

    // A folder's own save files: the folders every file shares (up to the
    // first slot_NN) are taken as its top and left off each name.
    private static List<Entry> Files(List<(ZipArchiveEntry Zip, string Name)> named, List<string> problems)
    {
        var files = named.Where(n => !n.Name.EndsWith('/')).ToList();
        string top = "";
        if (files.Count > 0)
        {
            // [..^1] drops each file's own name and leaves only its folders.
            var folders = files.Select(f => f.Name.Split('/')[..^1]).ToList();
            int depth = 0;
            // The shared top stops at the first slot_NN folder, at the shortest file's folders, or
            // where two files' folders differ. For example, "backup/save/slot_01/progress.sav" and
            // "backup/save/account.sav" give folders ["backup","save","slot_01"] and
            // ["backup","save"], so depth stops at 2 and top is "backup/save/".
            while (folders.All(f => f.Length > depth) && folders.All(f => f[depth] == folders[0][depth]) && !SlotFolder.IsMatch(folders[0][depth]))
            {
                depth++;
            }
            top = string.Concat(folders[0].Take(depth).Select(p => p + "/"));
        }

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<Entry> kept = new();
        foreach ((ZipArchiveEntry e, string n) in named)
        {
            // Folder entries for the top or its parents, such as "backup/" and "backup/save/", are
            // passed over rather than reported.
            if (n.EndsWith('/') && top.StartsWith(n, StringComparison.Ordinal))
            {
                continue;
            }
            if (!n.StartsWith(top, StringComparison.Ordinal))
            {
                problems.Add(e.FullName + " is not a save file");
                continue;
            }
            string rel = n[top.Length..];
            if (rel.EndsWith('/'))
            {
                string folder = rel.TrimEnd('/');
                if (folder.Length > 0 && !SlotFolder.IsMatch(folder))
                {
                    problems.Add(e.FullName + " is not a save file");
                }

                continue;
            }
            if (rel == OldManifest)
            {
                continue; // the manifest an older save .zip carried
            }

            if (!SaveName.IsMatch(rel))
            {
                problems.Add(rel + " is not a save file");
            }
            else if (!seen.Add(rel))
            {
                problems.Add(rel + " is in it twice");
            }
            else if (e.Length == 0)
            {
                problems.Add(rel + " is empty");
            }
            else if (e.Length > HookshotSaves.MaxSaveFile)
            {
                problems.Add(rel + " is too large to be a save");
            }
            else
            {
                kept.Add(new Entry(e, rel));
            }
        }
        // Only two-part names are a slot's files. account.sav and option.sav have one part and
        // make no slot.
        List<IGrouping<string, string[]>> slots = kept
            .Select(p => p.Name.Split('/')).Where(p => p.Length == 2)
            .GroupBy(p => p[0], StringComparer.Ordinal).ToList();
        if (slots.Count == 0)
        {
            problems.Add("There is no save slot");
        }
        foreach (IGrouping<string, string[]> s in slots.Where(s => s.All(p => p[1] != "progress.sav")))
        {
            problems.Add(s.Key + " has no progress.sav");
        }
        return kept;
    }

    // The zip, opened and checked, or, if it cannot be used, the reasons.
    private static ZipArchive? Open(string zip, List<string> problems, out FileStream? stream)
    {
        stream = null;
        try
        {
            FileInfo f = new(zip);
            if (!f.Exists)
            {
                problems.Add("There is no file at " + zip);
                return null;
            }
            if (IsLink(f))
            {
                problems.Add("The .zip is a link");
                return null;
            }
            if (f.Length > MaxZip)
            {
                problems.Add("The .zip is far larger than a save folder is");
                return null;
            }
            // Others may read the .zip while it is open, but not write to it.
            stream = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The ZipArchive constructor can fail on bad data after the stream is opened, so the
            // stream is closed here. The caller's using blocks accept null.
            stream?.Dispose();
            stream = null;
            problems.Add("It is not a .zip that can be read: " + e.Message);
            return null;
        }
    }

    /// <summary>The contents of a save .zip, without unpacking it (so its slots can be shown).</summary>
    public static SaveArchiveContents Read(string zip)
    {
        List<string> problems = new();
        ZipArchive? opened = Open(zip, problems, out FileStream? stream);
        // The archive is disposed before the stream it reads from.
        using (stream)
        using (opened)
        {
            if (opened is null)
            {
                return new SaveArchiveContents(zip, Array.Empty<SaveSlot>(), problems, false);
            }
            ZipPlan plan = Plan(opened);
            problems.AddRange(plan.Problems);
            // In the whole shape the names are relative to save/, and the slots are under the
            // profile folder.
            string under = plan.Whole ? Saves.LongshotId + "/" : "";
            var slots = plan.Entries
                .Where(f => f.Name.StartsWith(under, StringComparison.Ordinal))
                .Select(f => f.Name[under.Length..].Split('/'))
                .Where(p => p.Length == 2 && SlotFolder.IsMatch(p[0]))
                .Select(p => p[0])
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Select(s => new SaveSlot(s, plan.Entries.FirstOrDefault(f => f.Name == under + s + "/progress.sav")?.Zip.LastWriteTime.LocalDateTime))
                .ToList();
            return new SaveArchiveContents(zip, slots, problems, plan.Whole);
        }
    }

    /// <summary>
    /// Check the .zip and unpack what it holds into a fresh folder under
    /// TempRoot; a failed unpack or check deletes that folder again.
    /// </summary>
    public static UnpackedSaves Unpack(string zip)
    {
        // Folders from earlier unpacks that are more than a day old are removed first.
        CleanTemp();
        // "N" gives a GUID's 32 hex digits without hyphens, and the first 12 are kept.
        string folder = Path.Combine(TempRoot, TempPrefix + Guid.NewGuid().ToString("N")[..12]);
        List<string> problems = new();
        ZipArchive? opened = Open(zip, problems, out FileStream? stream);
        using (stream)
        using (opened)
        {
            if (opened is null)
            {
                // No folder has been made yet; the paths are returned alongside the problems.
                return new UnpackedSaves(folder, folder, false, problems);
            }
            ZipPlan plan = Plan(opened);
            bool whole = plan.Whole;
            string saveFolder = whole ? Path.Combine(folder, Top) : folder;
            problems.AddRange(plan.Problems);
            if (problems.Count > 0)
            {
                return new UnpackedSaves(folder, saveFolder, whole, problems);
            }
            // The sizes a .zip claims are checked again against the bytes it unpacks to.
            long cap = whole ? MaxFile : HookshotSaves.MaxSaveFile;
            try
            {
                Directory.CreateDirectory(saveFolder);
                string root = Path.GetFullPath(saveFolder);
                long total = 0;
                foreach (Entry f in plan.Entries)
                {
                    // GetFullPath resolves whatever a name still holds, and Inside checks the
                    // result. This guards the path itself as well as the name rules Plan applied.
                    string dest = Path.GetFullPath(Path.Combine(saveFolder, f.Name.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)));
                    if (!Saves.Inside(root, dest))
                    {
                        throw new InvalidDataException(f.Name + " is not a save file's name");
                    }
                    if (f.Name.EndsWith('/'))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    using (Stream src = f.Zip.Open())
                    using (FileStream dst = new(dest, FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] buf = new byte[81920];
                        long size = 0;
                        int read;
                        while ((read = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            size += read;
                            total += read;
                            // Sizes are counted from the bytes actually unpacked, not from what
                            // the entry's header claims. The check runs before the write, so
                            // nothing past the cap reaches the disk.
                            if (size > cap)
                            {
                                throw new InvalidDataException(f.Name + " is larger than a save folder's files are");
                            }
                            if (total > MaxUnpacked)
                            {
                                throw new InvalidDataException("It unpacks to far more than a save folder");
                            }
                            dst.Write(buf, 0, read);
                        }
                    }
                    // The unpacked file keeps the time the .zip recorded for it, rather than the
                    // time of unpacking.
                    File.SetLastWriteTime(dest, f.Zip.LastWriteTime.LocalDateTime);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                DeleteQuietly(folder);
                // The InvalidDataException messages are these checks' own and go out as they are.
                // Other errors get a prefix.
                return new UnpackedSaves(folder, saveFolder, whole, new[] { e is InvalidDataException ? e.Message : "It could not be unpacked: " + e.Message });
            }

            IReadOnlyList<string> findings = whole
                ? (Saves.Describe(Path.Combine(saveFolder, Saves.LongshotId)).Any(s => s.Saved is not null)
                    ? Array.Empty<string>() : new[] { "Longshot's profile in it holds no save" })
                : HookshotSaves.Validate(saveFolder);
            if (findings.Count > 0)
            {
                DeleteQuietly(folder);
                return new UnpackedSaves(folder, saveFolder, whole, findings);
            }
            return new UnpackedSaves(folder, saveFolder, whole, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Import an unpacked whole save folder as Longshot's, over what is there
    /// now. What it replaces is backed up by date under `backupRoot`; a dry run
    /// says what would happen and writes nothing. The errors are the save
    /// copy's; while Longshot is running, nothing is copied.
    /// </summary>
    public static SaveCopy ImportWhole(
        UnpackedSaves unpacked, SaveEnvironment env, bool keepSettings = false, bool dryRun = false,
        string? backupRoot = null, Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null)
    {
        if (!unpacked.Whole || !unpacked.Valid)
        {
            throw new SaveFailure("This .zip is not a whole save folder that can be imported.", SaveRefusal.Other);
        }
        string longshot = Path.Combine(env.LongshotUser, Top);
        bool holds = Directory.Exists(longshot);
        DateTime date = now?.Invoke() ?? DateTime.Now;
        // For example, "20260701-120000".
        string stamp = date.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string root = backupRoot ?? env.BackupRoot;
        string backup = Path.Combine(root, "import-zip-" + stamp);
        // One backup per import, even done twice in one second.
        for (int i = 2; Directory.Exists(backup) || File.Exists(backup); i++)
        {
            backup = Path.Combine(root, $"import-zip-{stamp}-{i}");
        }

        IReadOnlyList<string> names = Saves.SlotNames(Path.Combine(unpacked.Folder, Saves.LongshotId));
        // A backup is named only when there is a folder there to back up.
        SaveCopy copy = new(
            unpacked.Folder, longshot, holds ? backup : null, names, Array.Empty<string>(), keepSettings, dryRun);
        // A dry run returns before the running check and before any folder is made.
        if (dryRun)
        {
            return copy;
        }

        NotRunning(running);
        // A backup inside the folder would be copied into itself. It would then be moved aside
        // with the old folder and deleted along with it.
        if (holds && Saves.Inside(Saves.Real(longshot), Saves.Real(backup)))
        {
            throw new SaveFailure("Choose a backup folder outside the save folder (" + longshot + ").", SaveRefusal.Other);
        }

        // The copy is made beside the place, so the switch is a rename on one
        // volume; what is there goes last, and only once the copy is certain.
        string target = holds ? Saves.Real(longshot) : Path.GetFullPath(longshot);
        (string staged, string installed) = Saves.Beside(target);
        // Leftovers of an interrupted import are cleared first. Directory.Move fails when its
        // destination already exists.
        Saves.DeleteTree(staged);
        Saves.DeleteTree(installed);
        if (holds)
        {
            try
            {
                Directory.CreateDirectory(root);
                Saves.CopyTree(target, backup);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A half-made backup is removed, so a partial copy is never left looking like a
                // backup.
                Saves.DeleteTree(backup);
                throw new SaveFailure(longshot + " could not be backed up (" + e.Message + "), so nothing was copied: it is as it was.", SaveRefusal.Other);
            }
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Saves.CopyTree(unpacked.Folder, staged);
            if (keepSettings && holds)
            {
                foreach (string profile in Directory.EnumerateDirectories(staged))
                {
                    string name = Path.GetFileName(profile);
                    string old = Path.Combine(target, name, "option.sav");
                    if (File.Exists(old))
                    {
                        File.Copy(old, Path.Combine(profile, "option.sav"), true);
                    }
                }
            }
            if (holds)
            {
                // The folder in place is moved aside, not deleted, so it can be moved back if the
                // new one cannot be put in.
                Directory.Move(target, installed);
                try
                {
                    Saves.Fault?.Invoke("swap");
                    Directory.Move(staged, target);
                }
                catch when (!Directory.Exists(target))
                {
                    Directory.Move(installed, target);
                    throw;
                }
                Saves.DeleteTree(installed);
            }
            else
            {
                Directory.Move(staged, target);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Saves.DeleteTree(staged);
            string kept = holds ? " A backup of it is in " + backup + "." : "";
            throw new SaveFailure($"The copy failed ({e.Message}). Nothing was changed: {longshot} is as it was.{kept}", SaveRefusal.Other, null, holds ? backup : null);
        }
        return copy;
    }

    // Repeat attempts do not gather temporary folders: a day-old one goes.
    private static void CleanTemp()
    {
        try
        {
            foreach (string f in Directory.EnumerateDirectories(TempRoot, TempPrefix + "*"))
            {
                // Compared to the folder's last write time, so a folder touched within the last 24
                // hours stays.
                if (Directory.GetLastWriteTime(f) < DateTime.Now.AddDays(-1))
                {
                    DeleteQuietly(f);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Deletes a folder or a file, leaving what cannot be deleted.
    internal static void DeleteQuietly(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
