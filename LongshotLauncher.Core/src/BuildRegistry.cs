using System.Text.Json;
using System.Text.Json.Serialization;

namespace LongshotLauncher.Core;

/// <summary>The list of registered builds, kept in builds.json.</summary>
public sealed class BuildRegistry
{
    private readonly string path;
    private readonly List<BuildEntry> builds;
    private readonly Func<DateTimeOffset> now;
    private readonly string? savedHome;

    /// <summary>
    /// Normalize runs here, so every registry starts with exactly one default when it has any
    /// builds.
    /// </summary>
    private BuildRegistry(string path, List<BuildEntry> builds, Func<DateTimeOffset>? now, bool existed, string? problem, string? savedHome = null)
    {
        this.path = path;
        this.savedHome = savedHome;
        this.builds = builds;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        Existed = existed;
        Problem = problem;
        Normalize();
    }

    /// <summary>Whether builds.json was there to read at all.</summary>
    public bool Existed { get; }

    /// <summary>Why builds.json was not read, when it was there but could not be: kept aside and the list starts empty.</summary>
    public string? Problem { get; }

    public IReadOnlyList<BuildEntry> Builds => builds;

    public BuildEntry? Default => builds.FirstOrDefault(b => b.Default);

    public static BuildRegistry Load(string path, Func<DateTimeOffset>? now = null)
    {
        if (!File.Exists(path))
            return new BuildRegistry(path, [], now, false, null);
        try
        {
            // A file holding only the JSON literal null deserializes to null; it is treated as
            // unreadable so it goes down the .broken path.
            var f = JsonSerializer.Deserialize(File.ReadAllText(path), CoreJson.Default.RegistryFile)
                ?? throw new JsonException("builds.json is empty");
            if (f.Format != 1)
                throw new JsonException($"builds.json has format {f.Format}, which this launcher does not know");
            // Records without a folder are dropped, because folders are how builds are matched.
            var read = f.Builds.Where(b => b is not null && b.Folder.Length > 0).ToList();
            foreach (var b in read)
            {
                // A record with an empty id gets a fresh one, so Find and SetDefault can reach it.
                if (b.Id.Length == 0) b.Id = NewId();
                // A record without a known channel follows the track its version belongs to.
                if (!Versions.IsChannel(b.Channel)) b.Channel = Versions.TrackOf(b.Version);
            }
            return new BuildRegistry(path, read, now, true, null, f.Home);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            string kept;
            // An earlier .broken copy is overwritten. If the copy itself fails, the list still
            // starts empty instead of the load failing.
            try { File.Copy(path, path + ".broken", true); kept = "kept as " + path + ".broken"; }
            catch (Exception ke) { kept = "not kept aside: " + ke.Message; }
            LauncherLog.Add($"builds.json could not be read ({e.GetType().Name}: {e.Message}): {kept}; the list starts empty");
            // Existed stays true with Problem set, and no saved home is passed, so FollowHome
            // falls back to guessing homes.
            return new BuildRegistry(path, [], now, true, e.Message);
        }
    }

    /// <summary>The build records a builds.json holds, read without loading the list for rewriting. Empty when the file is
    /// missing, cannot be read, or is in another format.</summary>
    public static IReadOnlyList<BuildEntry> Peek(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            var f = JsonSerializer.Deserialize(File.ReadAllText(path), CoreJson.Default.RegistryFile);
            // Unlike Load, this tolerates a missing Builds array and null records, and it never
            // writes a .broken copy.
            return (f is null || f.Format != 1
                ? []
                : f.Builds?.Where(b => b?.Folder is { Length: > 0 }).ToList()) ?? [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { return []; }
    }

    /// <summary>
    /// Gives the first 12 of the 32 hex digits of a new GUID.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Whether two paths name the same folder: both made full, a trailing separator dropped, and compared case-blind
    /// on Windows or where either path uses a backslash.</summary>
    public static bool SameFolder(string a, string b)
    {
        static string Norm(string p)
        {
            try { p = Path.GetFullPath(p); }
            catch (Exception) { }  // a relative path kept as it was
            return Path.TrimEndingDirectorySeparator(p);
        }
        var caseBlind = OperatingSystem.IsWindows() || a.Contains('\\') || b.Contains('\\');
        return string.Equals(Norm(a), Norm(b), caseBlind ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>Brings every record back onto the home builds.json sits in, when that home has changed since the launcher ran
    /// there last. A path is moved only when it is gone from the old place and found at the new one. False when nothing
    /// changed.</summary>
    public bool FollowHome()
    {
        var here = Path.GetDirectoryName(Path.GetFullPath(path));
        if (here is null) return false;
        var changed = false;
        foreach (var b in builds)
        {
            // The home saved in builds.json applies to every record. Without one, each build
            // guesses its own old home as the nearest folder above it that has the same name as
            // the current home.
            var was = savedHome ?? HomeIn(b.Folder, Path.GetFileName(here));
            if (was is not null && !SameFolder(was, here))
            {
                // Paths are moved between the parents of the two homes, so the home folder's own
                // name is carried along. With was = /old/Longshot and here = /new/Longshot,
                // /old/Longshot/builds/a becomes /new/Longshot/builds/a, but only when the new
                // place exists and the old one does not.
                string? Rehomed(string? p) => Rebased(p, Path.GetDirectoryName(was), Path.GetDirectoryName(here));
                if (Rehomed(b.Folder) is { } f) { b.Folder = f; changed = true; }
                if (Rehomed(b.Nup) is { } n) { b.Nup = n; changed = true; }
                if (Rehomed(b.Romfs) is { } r) { b.Romfs = r; changed = true; }
                if (Rehomed(b.Exefs) is { } e) { b.Exefs = e; changed = true; }
            }
        }
        // Records are only changed in memory; Save must be called to keep them.
        return changed;
    }

    /// <summary>The nearest folder above the path that bears this name; null when none does.</summary>
    private static string? HomeIn(string path, string name)
    {
        try
        {
            // The walk starts at the path's parent, so the path itself never counts as its own
            // home.
            for (var d = Path.GetDirectoryName(Path.GetFullPath(path)); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                if (string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))
                    return d;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        return null;
    }

    /// <summary>The same place inside another parent folder, when it can be moved to: it is there under the new parent and no
    /// longer under the old one. Null when the path is not inside the old parent, or nothing is to be moved.</summary>
    private static string? Rebased(string? path, string? from, string? to)
    {
        if (path is not { Length: > 0 } || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return null;
        try
        {
            var p = Path.GetFullPath(path);
            var rest = Path.GetRelativePath(from, p);
            // Here "." is the old parent itself, ".." or "../…" lies outside it, and a rooted
            // result means another drive, since GetRelativePath then returns the full path. None
            // of these is rebased.
            if (rest is "." or ".." || rest.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(rest)) return null;
            var there = Path.Combine(to, rest);
            return !Path.Exists(p) && Path.Exists(there) ? there : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    public BuildEntry? Find(string id) => builds.FirstOrDefault(b => b.Id == id);

    /// <summary>The build whose game folder is this one; null when none is. Paths are made full before they are compared,
    /// and case-blind where the system is.</summary>
    public BuildEntry? FindByFolder(string folder) => builds.FirstOrDefault(b => SameFolder(b.Folder, folder));

    /// <summary>Another build unpacked from the same installer file into another folder, when this folder is not itself
    /// unpacked from it: builds on the same drive as this folder first, then the latest updated. Null when the installer file
    /// cannot be read or no build matches.</summary>
    public BuildEntry? SameGameFiles(string nup, string folder, Func<string, string?>? driveOf = null)
    {
        var stamp = UnpackStamp(nup);
        // Null also when this folder is itself unpacked from the installer, since it then needs no
        // other source.
        if (stamp is null || Unpacked(folder, stamp)) return null;
        driveOf ??= Disk.DriveName;
        var drive = driveOf(folder);
        var drives = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Ordering by the bool descending puts builds on the same drive as the folder first. Ties
        // then go to the latest Updated.
        return builds.Where(b => b.Nup is { Length: > 0 } n
                && SameFolder(n, nup) && !SameFolder(b.Folder, folder) && Unpacked(b.Folder, stamp))
            .OrderByDescending(b => drives.Equals(driveOf(b.Folder), drive))
            .ThenByDescending(b => b.Updated)
            .FirstOrDefault();
    }

    /// <summary>The mark an unpack from this installer file leaves: its file name and length. Null when the file is gone or
    /// cannot be read.</summary>
    public static string? UnpackStamp(string nup)
    {
        try
        {
            var f = new FileInfo(nup);
            // The stamp is built from the file name and length only, with an invariant culture so
            // the text matches across locales. Two installers with the same name and length give
            // the same stamp.
            return f.Exists ? "unpacked by this builder: " + Path.GetFileName(nup) + " " + f.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>Whether a folder's files are, as far as they say, the ones from an installer with this stamp; false when there
    /// is nothing to say it with ─ nothing unpacked here ─ or the files cannot be read.</summary>
    private static bool Unpacked(string folder, string stamp)
    {
        try
        {
            var romfsMark = Path.Combine(folder, ".longshot_romfs");
            // All three marks must be present, and the romfs mark's text, trimmed, must equal the
            // stamp exactly.
            return Directory.Exists(Path.Combine(folder, "romfs"))
                && Directory.Exists(Path.Combine(folder, ".longshot_exefs"))
                && File.Exists(romfsMark) && File.ReadAllText(romfsMark).Trim() == stamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>Registers a build folder, or refreshes the record for one already registered. When <paramref name="name"/> is
    /// null a record being refreshed keeps the name it had, and a new one is named after its folder.</summary>
    public BuildEntry Add(string folder, string? version, string? channel, string? name = null, bool makeDefault = false)
    {
        // One clock reading serves both Created and Updated.
        var now = this.now();
        var b = FindByFolder(folder);
        if (b is null)
        {
            b = new BuildEntry { Id = NewId(), Folder = folder, Name = name ?? DefaultName(folder), Created = now };
            builds.Add(b);
        }
        else if (name is not null)
            b.Name = name;
        b.Version = version ?? b.Version;
        // A null version keeps the old one, and an unknown channel falls back to the track of
        // whatever version results.
        b.Channel = Versions.IsChannel(channel) ? channel! : Versions.TrackOf(b.Version);
        b.Updated = now;
        if (makeDefault) SetDefault(b.Id);
        Normalize();
        return b;
    }

    static string DefaultName(string folder)
    {
        // Trailing separators are dropped first, so "C:\\Games\\Build 1\\" gives "Build 1". A path
        // that is only separators gives "Longshot".
        var f = folder.TrimEnd('/', '\\');
        var i = f.LastIndexOfAny(['/', '\\']);
        var name = i >= 0 ? f[(i + 1)..] : f;
        return name.Length > 0 ? name : "Longshot";
    }

    public bool Remove(string id)
    {
        var b = Find(id);
        if (b is null) return false;
        builds.Remove(b);
        Normalize();
        return true;
    }

    /// <summary>Drops the builds whose folder is gone, except those in <paramref name="keep"/>. Each drop is written to the
    /// log. The folder itself is not touched.</summary>
    public IReadOnlyList<BuildEntry> ForgetGone(IReadOnlyCollection<string>? keep = null)
    {
        // Entries are kept by Id. A path that cannot be checked is not gone, so it is never
        // dropped.
        var gone = builds.Where(b => keep?.Contains(b.Id) != true && Gone(b.Folder)).ToList();
        foreach (var b in gone)
        {
            builds.Remove(b);
            LauncherLog.Add("build " + (b.Version ?? "(no version)") + " dropped from the list: its folder is gone: " + b.Folder);
        }
        // Dropping the default build makes Normalize pick a new one.
        if (gone.Count > 0) Normalize();
        return gone;
    }

    /// <summary>Whether a folder is gone in the sense that matters: not there, on a parent that is. A folder whose drive is not
    /// plugged in is not gone.</summary>
    public static bool Gone(string folder)
    {
        try
        {
            // An unplugged drive has no parent either, so its folders count as present. A root has
            // no parent and is never gone.
            var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            if (Path.Exists(p)) return false;
            var parent = Path.GetDirectoryName(p);
            return parent is { Length: > 0 } && Directory.Exists(parent);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>The folder a version gets when it is prepared under <paramref name="buildsFolder"/>, given the build it is
    /// to replace. With none, a new folder. A replaced folder in the builds layout that is not named for this version gets
    /// the generated name for it; any other replaced folder stays where it is.</summary>
    public string FolderOf(BuildEntry? replaces, string buildsFolder, string? channel, string? version, Platform platform)
    {
        if (replaces is null) return NewFolder(buildsFolder, channel, version, platform);
        // In the generated name, a path counts as taken when it exists or is registered, unless it
        // is the replaced folder itself.
        return InstanceFolders.InLayout(replaces.Folder, buildsFolder) && !InstanceFolders.NamedFor(replaces.Folder, channel, version)
            ? LauncherSettings.FolderFor(buildsFolder, channel, version,
                p => !SameFolder(p, replaces.Folder) && (Path.Exists(p) || FindByFolder(p) is not null),
                t => TrackTaken(t, platform))
            : replaces.Folder;
    }

    /// <summary>A folder to unpack another version's files into: never one another build is registered at, nor one that holds
    /// something else.</summary>
    public string NewFolder(string parent, string? channel, string? version, Platform platform, BuildEntry? replaces = null)
        => LauncherSettings.FolderFor(parent, channel, version,
            p =>
            {
                // A registered folder is taken unless it belongs to the build being replaced.
                var other = FindByFolder(p);
                // A folder no build is registered at is taken only when it holds something other than a build.
                return other is null ? HoldsOtherThings(p, platform) : other.Id != replaces?.Id;
            },
            t => TrackTaken(t, platform));

    /// <summary>Whether a track's folder is taken: a file, a folder another build is registered at, or a game folder.</summary>
    bool TrackTaken(string track, Platform platform)
        => File.Exists(track) || FindByFolder(track) is not null || Directory.Exists(track) && GameFolder.IsGameFolder(track, platform);

    /// <summary>Whether a folder holds something the launcher should not unpack a game over: a file in its place, or a
    /// folder with anything in it that is neither a game folder nor marked by an earlier unpack.</summary>
    static bool HoldsOtherThings(string path, Platform platform)
    {
        if (File.Exists(path)) return true;
        if (!Directory.Exists(path) || GameFolder.IsGameFolder(path, platform)) return false;
        // A folder an earlier unpack left its marks in may be unpacked into again.
        if (StartedMarks.Any(m => Path.Exists(Path.Combine(path, m)))) return false;
        // A folder that cannot be listed counts as holding something, so it is not unpacked into.
        try { return Directory.EnumerateFileSystemEntries(path).Any(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>The marks an unpack leaves in a build folder.</summary>
    static readonly string[] StartedMarks = [".longshot_exefs", ".longshot_romfs"];

    /// <summary>Puts the unpacked files of another version into the build instead of beside it, removing any other record of
    /// the same folder.</summary>
    public BuildEntry Replace(string oldId, string folder, string? version, string? channel)
    {
        var keep = Find(oldId) ?? throw new KeyNotFoundException("No build " + oldId);
        var other = FindByFolder(folder);
        if (other is not null && other != keep)
        {
            builds.Remove(other);
            // Dropping the other record must not leave the list without the default it held.
            if (other.Default) keep.Default = true;     // the default passes to the build that stays
        }
        // A name that was just the old version follows the new version. Any other name is replaced
        // by the new folder's name, but only when the folder changes.
        if (version is not null && keep.Name == keep.Version) keep.Name = version;
        // Otherwise the name follows the new folder
        else if (!SameFolder(keep.Folder, folder)) keep.Name = DefaultName(folder);
        keep.Folder = folder;
        keep.Version = version ?? keep.Version;
        keep.Channel = Versions.IsChannel(channel) ? channel! : Versions.TrackOf(keep.Version);
        keep.Updated = now();
        keep.Unmeasured();                      // the game is different now and was not measured
        Normalize();
        return keep;
    }

    public void SetDefault(string id)
    {
        if (Find(id) is null) throw new KeyNotFoundException("No build " + id);
        foreach (var b in builds) b.Default = b.Id == id;
    }

    /// <summary>The build under <paramref name="id"/> has moved to <paramref name="folder"/>: every build's paths that lay
    /// inside the old folder follow it.</summary>
    public void Moved(string id, string folder)
    {
        // Nup, Romfs and Exefs of every build, this one included, go through Follow. Other builds'
        // Folder values are not changed.
        var b = Find(id) ?? throw new KeyNotFoundException("No build " + id);
        var was = b.Folder;
        b.Folder = folder;
        foreach (var other in builds)
        {
            other.Nup = InstanceFolders.Follow(other.Nup, was, folder);
            other.Romfs = InstanceFolders.Follow(other.Romfs, was, folder);
            other.Exefs = InstanceFolders.Follow(other.Exefs, was, folder);
        }
    }

    /// <summary>Records which track the registered build at <paramref name="id"/> is downloaded from.</summary>
    public void SetChannel(string id, string channel)
    {
        // The channel is checked before the id, so a bad channel throws ArgumentException even for
        // an unknown id.
        if (!Versions.IsChannel(channel)) throw new ArgumentException("Not a channel: " + channel, nameof(channel));
        (Find(id) ?? throw new KeyNotFoundException("No build " + id)).Channel = channel;
    }

    private void Normalize()
    {
        // Exactly one default when there are any: the first marked one, else the first.
        var keep = builds.FirstOrDefault(b => b.Default) ?? builds.FirstOrDefault();
        // An empty list leaves nothing to mark.
        foreach (var b in builds) b.Default = b == keep;
    }

    public void Save()
    {
        // Home is written so that the next Load can tell that builds.json has moved.
        Normalize();
        var doc = new RegistryFile
        {
            Home = Path.GetDirectoryName(Path.GetFullPath(path)),   // the folder builds.json is saved in
            Builds = builds,
        };
        AtomicFile.Write(path, JsonSerializer.Serialize(doc, CoreJson.Default.RegistryFile));
    }

    /// <summary>Deletes a build's game folder, after checking it may be deleted. When <paramref name="saves"/> is given, a
    /// save still in the folder is backed up first; without it, a folder holding a save is not deleted. Returns where the
    /// save was backed up, or null. The outcome is written to the log.</summary>
    public static string? DeleteFolder(string folder, Platform platform, IEnumerable<string>? keep = null,
        Func<string, string?>? getenv = null, SaveEnvironment? saves = null, Func<DateTime>? now = null)
    {
        try
        {
            var taken = DeleteGameFolder(folder, platform, keep, getenv, saves, now);
            LauncherLog.Add("build folder deleted: " + folder + (taken is not null ? "; the save it held is backed up in " + taken : ""));
            return taken;
        }
        catch (Exception e)
        {
            // Every exception is logged here, not only I/O ones, and is then rethrown unchanged.
            var why = $"build folder not deleted: {folder}: {e.GetType().Name}: {e.Message}"
                + (e is FolderNotDeleted notDeleted && notDeleted.Backup is { } taken ? "; the save it held is backed up in " + taken : "");
            LauncherLog.Add(why);
            throw;
        }
    }

    static string? DeleteGameFolder(string folder, Platform platform, IEnumerable<string>? keep, Func<string, string?>? getenv, SaveEnvironment? saves, Func<DateTime>? now)
    {
        var full = MayDelete(folder, platform, keep, getenv, saves);
        string? taken = null;
        if (Saves.SaveIn(full) is { } held)
        {
            // Without a save environment the save would be lost with the folder.
            if (saves is null) throw new IOException("This folder still holds a save, in " + held + ", so the launcher does not delete it: " + folder);
            try { taken = Saves.BackUpForDelete(saves, full, held, now); }
            catch (SaveFailure e) { throw new IOException(e.Message, e); }
        }
        // Any backup has already been taken at this point, so a failed delete must still report
        // where the save went.
        try { Toolchains.DeleteTree(full); }
        // The backup already made is passed on with the failure.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new FolderNotDeleted(e.Message, taken, e); }
        return taken;
    }

    /// <summary><paramref name="getenv"/> is where the launcher's own home would be recorded, overridden in the tests, which would
    /// otherwise point at the folder the tests run in; null means the process environment.</summary>
    static string MayDelete(string folder, Platform platform, IEnumerable<string>? keep, Func<string, string?>? getenv, SaveEnvironment? saves)
    {
        var full = Path.GetFullPath(folder);
        // A drive's root is its own path root, for example GetPathRoot("C:\\") is "C:\\".
        if (Path.GetPathRoot(full) == full)
            throw new IOException("Will not delete a drive's root: " + folder);
        if (!GameFolder.IsGameFolder(full, platform))
            throw new IOException("This folder is not a Longshot game folder, so the launcher does not delete it: " + folder);
        // A link or junction is refused, so deleting can never reach the folder it points to.
        if (new DirectoryInfo(full).LinkTarget is not null)
            throw new IOException("This folder is a link to another one, so the launcher does not delete it: " + folder);
        // Never a folder that holds the launcher's own home.
        if (Holds(full, LauncherHome.Home(getenv ?? Environment.GetEnvironmentVariable)))
            throw new IOException("This folder holds your home folder, so the launcher does not delete it: " + folder);
        if (keep?.FirstOrDefault(k => Holds(full, k)) is { } kept)
            throw new IOException("This folder holds " + kept + ", which the launcher keeps, so it does not delete it: " + folder);
        // Never a folder holding Longshot's own save folders.
        if (saves is not null && new[] { saves.LongshotRoot, saves.LongshotUser }.FirstOrDefault(u => Holds(Saves.Real(full), Saves.Real(u))) is { } some)
            throw new IOException("This folder holds " + some + ", Longshot's saves, so the launcher does not delete it: " + folder);
        return full;
    }

    /// <summary>Deletes a game folder by way of the saves: gathers its save first, when it holds one, then deletes it. A
    /// folder that could not be deleted is reported in the answer, together with what was gathered and any backup taken.
    /// Refused, with nothing changed, when the folder may not be deleted.</summary>
    public static DeletedGame DeleteGame(SaveEnvironment saves, string folder, Platform platform, IEnumerable<string>? keep,
        Func<IReadOnlyList<string>> running, Func<DateTime>? now = null, Func<string, string?>? getenv = null)
    {
        // The checks run first, so a refused folder returns an answer before any save is gathered.
        // DeleteFolder runs the same checks again before deleting.
        try { MayDelete(folder, platform, keep, getenv, saves); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Add($"build folder not deleted: {folder}: {e.GetType().Name}: {e.Message}");
            return new DeletedGame(folder, false, null, null, null, e.Message);
        }
        // Only on Windows is a save in a game folder gathered first.
        SaveGathered? gathered = null;
        string? notGathered = null;
        // A failed gather is only recorded: deletion still goes ahead, and DeleteFolder then backs
        // up any save left in the folder, or refuses without a save environment.
        if (saves.Platform == Platform.Windows && Saves.SaveIn(folder) is not null)
            try { gathered = Saves.GatherAlone(saves, [Path.Combine(Path.GetFullPath(folder), "user")], running, now); }
            catch (Exception e) when (e is SaveFailure or IOException or UnauthorizedAccessException)
            {
                notGathered = e.Message;
                LauncherLog.Add($"saves gather before deleting {folder}: not done: {e.GetType().Name}: {e.Message}");
            }
        try
        {
            // Only I/O and access failures become an answer; any other exception propagates to the
            // caller.
            var backup = DeleteFolder(folder, platform, keep, getenv, saves, now);
            return new DeletedGame(folder, true, gathered, notGathered, backup, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new DeletedGame(folder, false, gathered, notGathered, (e as FolderNotDeleted)?.Backup, e.Message);
        }
    }

    /// <summary>Whether one path is, or holds, another ─ by path, since removing a folder removes everything beneath it too.</summary>
    public static bool Holds(string folder, string path)
    {
        static string Norm(string p)
        {
            try { p = Path.GetFullPath(p); }
            catch (Exception) { }
            return Path.TrimEndingDirectorySeparator(p);
        }
        if (SameFolder(folder, path)) return true;
        var caseBlind = OperatingSystem.IsWindows() || folder.Contains('\\') || path.Contains('\\');
        var sep = caseBlind ? '\\' : '/';
        // The separator is appended so that /a/game does not count as holding /a/gameplay. On
        // Windows, full paths use backslashes, which is why '\\' goes with the case-blind
        // comparison.
        return Norm(path).StartsWith(Norm(folder) + sep, caseBlind ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}

/// <summary>A game folder could not be deleted after the checks passed. <see cref="Backup"/> says where the save it held was
/// backed up, when it was.</summary>
public sealed class FolderNotDeleted(string message, string? backup, Exception inner) : IOException(message, inner)
{
    public string? Backup { get; } = backup;
}
