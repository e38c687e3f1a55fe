using System.IO;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// Where the launcher files build instances under its builds folder: a track's folder with a folder per
/// version in it, and the moving of instances into that layout along with their list entries.
/// </summary>
public static class InstanceFolders
{
    /// <summary>
    /// A name with a number in brackets after it, as a second folder of one name gets.  Dropping the number gathers them under one name.
    /// </summary>
    private static readonly Regex Numbered = new(@"^(.+?)(?: \(\d+\))?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The last <paramref name="count"/> parts of a path, joined by the separator the path is spelt with.
    /// </summary>
    private static string Tail(string path, int count)
    {
        // A path with any backslash in it is joined with backslashes, and otherwise with slashes,
        // so the tail is spelt the way the path is.
        char separator = path.Contains('\\') ? '\\' : '/';
        // Empty parts are dropped, so a trailing or doubled separator is not counted as a part.
        List<string> parts = Path.TrimEndingDirectorySeparator(path).Split(['\\', '/']).Where(n => n.Length > 0).ToList();
        // Where the path has fewer parts than asked for, all of them are kept. For example, a
        // count of 2 on "builds\stable\1.2" gives "stable\1.2".
        return string.Join(separator, parts.Skip(Math.Max(0, parts.Count - count)));
    }

    private static string? Name(string folder) => Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));

    private static string? Base(string name)
    {
        // The lazy first group leaves a bracketed number to the optional group, so "stable (2)"
        // gives "stable" and "stable" stays as it is. An empty name does not match, because the
        // group needs a character, so it comes back unchanged.
        Match match = Numbered.Match(name);
        return match.Success ? match.Groups[1].Value : name;
    }

    /// <summary>The folder <paramref name="folder"/> is in, or null for a root or a path that cannot be read.</summary>
    private static string? Parent(string folder)
    {
        try
        {
            // The path is made full first so a relative one has a parent, and trimmed so "a\b\"
            // gives "a" rather than "a\b". GetDirectoryName gives null for a root.
            return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="name"/>, without a number in brackets after it, is a build track's name or Longshot's.
    /// </summary>
    public static bool IsTrackName(string name)
    {
        string? unnumbered = Base(name);
        // == is an ordinal, case-sensitive match, so "longshot" is not Longshot's name.
        return Versions.IsTrack(unnumbered) || unnumbered == "Longshot";
    }

    /// <summary>
    /// Where <paramref name="path"/> is once the folder <paramref name="from"/> has moved to <paramref name="to"/>.
    /// A path that is not under <paramref name="from"/> is not what this is about and stays what it is.
    /// </summary>
    public static string Follow(string path, string from, string to)
    {
        if (string.IsNullOrEmpty(path) || !BuildRegistry.Holds(from, path))
        {
            return path;
        }

        try
        {
            string relative = Path.GetRelativePath(Path.GetFullPath(from), Path.GetFullPath(path));
            // GetRelativePath gives "." when path is from itself, and that maps to to itself
            // rather than to "to\.".
            return relative == "." ? to : Path.Combine(to, relative);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>Whether <paramref name="folder"/> is under <paramref name="buildsFolder"/>, the way the launcher files one.</summary>
    public static bool InLayout(string folder, string buildsFolder)
    {
        string? track = Parent(folder);
        // A folder straight under a root has the root as its track, and the root's name is empty,
        // so it is never a track's.
        if (track is null || !IsTrackName(Name(track)!))
        {
            return false;
        }

        string? home = Parent(track);
        return home is not null && BuildRegistry.SameFolder(home, buildsFolder);
    }

    /// <summary>The channel <paramref name="folder"/>'s build is filed under, or null if it is none of ours.</summary>
    public static string? ChannelNamed(string folder, string buildsFolder)
    {
        // A folder in the layout takes its channel from its track folder. Any other folder takes
        // it from its own name, as a build filed straight in the builds folder does.
        string? candidate = InLayout(folder, buildsFolder) ? Parent(folder) : folder;
        return candidate is null || !Versions.IsChannel(Base(Name(candidate)!)!) ? null : Base(Name(candidate)!);
    }

    /// <summary>
    /// Whether <paramref name="folder"/> is named the way the launcher files a build of this channel and
    /// version: its parent for the channel's track and itself for the version, each without a number in
    /// brackets after it.
    /// </summary>
    public static bool NamedFor(string folder, string channel, string version)
    {
        string? track = Parent(folder);
        // Both names are compared without their bracketed numbers, so "stable (2)\1.0 (3)" still
        // counts as filed for its channel and version.
        return track is not null && Base(Name(track)!) == LauncherSettings.TrackFolder(channel) && Base(Name(folder)!) == LauncherSettings.VersionFolder(version);
    }

    public sealed record Move(BuildEntry Build, string From, string To)
    {
        public string FromName => Tail(From, 1);
        /// <summary>
        /// The new place is shown as track and version, for example "stable\1.2", and the old one
        /// by its own name.
        /// </summary>
        public string ToName => Tail(To, 2);
    }

    /// <summary>
    /// Every folder in <paramref name="buildsFolder"/>, and every folder in those of them named for a track
    /// that are neither a game folder nor a link.
    /// </summary>
    public static IReadOnlyList<string> Folders(string buildsFolder, Platform platform)
    {
        List<string> folders = new();
        try
        {
            if (!Directory.Exists(buildsFolder))
            {
                return folders;
            }

            // Ordinal order keeps the list the same from run to run, whatever order the file
            // system lists folders in.
            foreach (string top in Directory.EnumerateDirectories(buildsFolder).Order(StringComparer.Ordinal))
            {
                folders.Add(top);
                // The walk goes only one level down, and only into track-named folders. It skips a
                // track-named folder that is itself a game's, and one that is a link, which would
                // list folders from somewhere else.
                if (IsTrackName(Name(top)!) && !GameFolder.IsGameFolder(top, platform) && new DirectoryInfo(top).LinkTarget is null)
                {
                    try
                    {
                        // One unreadable track folder loses only its own entries. The outer catch
                        // returns whatever was gathered before the failure.
                        folders.AddRange(Directory.EnumerateDirectories(top).Order(StringComparer.Ordinal));
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return folders;
    }

    /// <summary>
    /// The renaming of every build the launcher filed straight in <paramref name="buildsFolder"/> into the
    /// track and version layout, those in a folder named like a track first.  A folder in
    /// <paramref name="kept"/> is left out.
    /// </summary>
    public static IReadOnlyList<Move> Plan(BuildRegistry registry, string buildsFolder, Platform platform, IEnumerable<string>? kept = null)
    {
        List<string> keep = (kept ?? []).ToList();
        List<BuildEntry> old = registry.Builds
            .Where(b => Directory.Exists(b.Folder) && Parent(b.Folder) is { } f && BuildRegistry.SameFolder(f, buildsFolder) && !keep.Any(k => BuildRegistry.SameFolder(k, b.Folder)))
            .OrderBy(b => !IsTrackName(Name(b.Folder)!) ? 1 : 0)
            .ThenBy(b => b.Folder, StringComparer.Ordinal)
            .ToList();
        List<string> planned = new();
        List<Move> moves = new();
        foreach (BuildEntry build in old)
        {
            // A name counts as taken if it is on disk, in the list, or planned earlier in this
            // same plan, so two builds of one channel and version get different names. A track
            // folder held by a build in this plan is not counted against it, since that build
            // moves too.
            string to = LauncherSettings.FolderFor(buildsFolder, build.Channel, build.Version,
                p => Path.Exists(p) || registry.FindByFolder(p) is not null || planned.Any(q => BuildRegistry.SameFolder(q, p)),
                t => !old.Any(o => BuildRegistry.SameFolder(o.Folder, t)) && (File.Exists(t) || registry.FindByFolder(t) is not null || Directory.Exists(t) && GameFolder.IsGameFolder(t, platform)));
            // Later builds in the loop check against this entry.
            planned.Add(to);
            moves.Add(new Move(build, build.Folder, to));
        }
        return moves;
    }

    /// <summary>Putting one build's folder back where the plan found it, its list entry with it: what a run that will not start on the new folder asks for.</summary>
    /// <returns>
    /// Whether it went back: false where something else is at the old place, or where the move kept failing
    /// for <paramref name="wait"/>.
    /// </returns>
    public static bool MoveBack(BuildRegistry registry, Move moved, TimeSpan wait, Action<TimeSpan>? sleep = null)
    {
        sleep ??= Thread.Sleep;
        // Failed tries are repeated every 250 ms until the deadline. A zero wait gives exactly one
        // try.
        DateTime until = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                // Only where nothing has taken its place since.
                if (Path.Exists(moved.From) && !BuildRegistry.Holds(moved.From, moved.To))
                {
                    return false;
                }

                Place(moved.To, moved.From);
                // The entry moves only after the folder is back, so a failed Place leaves the list
                // untouched.
                registry.Moved(moved.Build.Id, moved.From);
                try
                {
                    registry.Save();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The folder is put back, which is what the run needs.
                    LauncherLog.Add("instance folder: back to " + moved.From + ", the list not saved: " + e.Message);
                }
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow >= until)
                {
                    LauncherLog.Add($"instance folder: {moved.To} could not go back to {moved.From}: {e.Message}");
                    return false;
                }

                sleep(TimeSpan.FromMilliseconds(250));
            }
        }
    }

    /// <summary>
    /// Moves the folder and takes its list entry with it, the folder first, and saves the list.  Where the list
    /// cannot be saved, the folder and its entry go back to where they were.
    /// </summary>
    /// <exception cref="IOException">
    /// Longshot is running, the folder changed or is gone, is a link to another one, holds the launcher's home
    /// or the saves, the new name is taken already, or the new folder would be inside another instance's.
    /// </exception>
    public static void Rename(BuildRegistry registry, Move move, Platform platform, SaveEnvironment? saves = null,
        Func<IReadOnlyList<string>>? running = null, Func<string, string?>? getenv = null)
    {
        // No Longshot may be running while its folder moves.
        if ((running ?? (() => Saves.Running(platform))).Invoke().Any(n => n.Contains(Saves.Longshot.Display, StringComparison.Ordinal)))
        {
            throw new IOException("Longshot is running: close it, then build or move its folder again.");
        }

        // The entry is looked up again by Id because the plan may be older than the list. Its
        // folder must still be From.
        BuildEntry? build = registry.Find(move.Build.Id);
        if (build is null || !BuildRegistry.SameFolder(build.Folder, move.From))
        {
            throw new IOException("This instance's folder changed since, so it is left as it is: " + move.From);
        }

        string from = Path.GetFullPath(move.From);
        if (!Directory.Exists(from))
        {
            throw new IOException("The folder is gone: " + move.From);
        }

        if (new DirectoryInfo(from).LinkTarget is not null)
        {
            throw new IOException("This folder is a link to another one, so the launcher leaves it as it is: " + move.From);
        }

        if (BuildRegistry.Holds(from, LauncherHome.Home(getenv ?? Environment.GetEnvironmentVariable)))
        {
            throw new IOException("This folder holds your home folder, so the launcher leaves it as it is: " + move.From);
        }

        if (saves is not null && new[] { saves.LongshotRoot, saves.LongshotUser }.FirstOrDefault(u => BuildRegistry.Holds(Saves.Real(from), Saves.Real(u))) is { } mine)
        {
            throw new IOException("This folder holds " + mine + ", Longshot's saves, so the launcher leaves it as it is: " + move.From);
        }

        if (Path.Exists(move.To))
        {
            throw new IOException("A folder of that name is there already: " + move.To);
        }

        string? inside = Parent(move.To);
        // The parent of the new folder must not be another build's folder. It may be the moving
        // folder itself, because Place handles a move into a folder of its own.
        if (inside is not null && !BuildRegistry.SameFolder(inside, from) && Directory.Exists(inside) && (registry.FindByFolder(inside) is not null || GameFolder.IsGameFolder(inside, platform)))
        {
            throw new IOException(move.To + " would be inside another instance's folder, " + inside + ": move that one first.");
        }

        // The folder moves first and the entry second. Nothing in the list changes unless the
        // folder has moved.
        Place(from, move.To);
        try
        {
            registry.Moved(build.Id, move.To);
            registry.Save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The entry goes back in memory before the folder does.
            registry.Moved(build.Id, move.From);
            try
            {
                Place(move.To, from);
            }
            catch (Exception back) when (back is IOException or UnauthorizedAccessException)
            {
                // The folder is stuck at To, so the entry is set to To again to match the disk.
                registry.Moved(build.Id, move.To);
                throw new IOException($"The list could not be saved ({e.Message}), and {move.To} could not go back to {move.From}: {back.Message}", e);
            }
            // After a full rollback the caller sees the original save error.
            throw;
        }
    }

    /// <summary>
    /// Moves one folder to another, also where one of them holds the other, by way of a spare name beside it.
    /// A track's folder the move leaves empty is taken away.
    /// </summary>
    private static void Place(string from, string to)
    {
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        to = Path.TrimEndingDirectorySeparator(Path.GetFullPath(to));
        // The invariant culture keeps the stamp in plain digits. The stamp keeps two spares apart
        // unless both are made in the same millisecond.
        string aside = from + ".moving-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        string? emptied = Parent(from);
        // Into a folder of its own: the folder moves away, then its name goes where it has to be.
        if (BuildRegistry.Holds(from, to))
        {
            // Directory.Move cannot put a folder inside itself. Instead, "stable" goes to
            // "stable.moving-…", a new "stable" is made, and the spare becomes "stable\1.2".
            Directory.Move(from, aside);
            try
            {
                Directory.CreateDirectory(Parent(to)!);
                Directory.Move(aside, to);
            }
            catch (Exception) when (Directory.Exists(aside))
            {
                // Back under its old name.
                TryDeleteEmpty(Parent(to)!, Parent(from)!);
                Directory.Move(aside, from);
                throw;
            }
            return;
        }

        // Out to a folder that holds it: that folder must be empty once this one is out of it, and this one takes its place.
        if (BuildRegistry.Holds(to, from))
        {
            // The spare sits beside to. For example, "stable\1.2" going to "stable" uses
            // "stable.moving-…", because the suffix after from's length is ".moving-…".
            string spare = to + aside.Substring(from.Length);
            Directory.Move(from, spare);
            try
            {
                // The delete is not recursive, so it throws if to holds anything else. The catch
                // then puts the folder back.
                Directory.Delete(to);
                Directory.Move(spare, to);
            }
            catch (Exception) when (Directory.Exists(spare))
            {
                // The old parent may be the folder just deleted, so it is made again before the
                // move back.
                Directory.CreateDirectory(Parent(from)!);
                Directory.Move(spare, from);
                throw;
            }
            return;
        }

        string parent = Parent(to)!;
        // A failed move removes the parent only if this call created it.
        bool created = !Directory.Exists(parent);
        Directory.CreateDirectory(parent);
        try
        {
            Directory.Move(from, to);
        }
        catch (Exception)
        {
            if (created)
            {
                TryDeleteEmpty(parent, Parent(parent)!);
            }
            throw;
        }

        // A track's folder left empty by the move goes too; any other folder stays.
        if (emptied is not null && IsTrackName(Name(emptied)!))
        {
            TryDeleteEmpty(emptied, Parent(emptied)!);
        }
    }

    /// <summary>
    /// Removes <paramref name="folder"/> if it is empty, but never <paramref name="stopAt"/>.  Left as it is on any error.
    /// </summary>
    private static void TryDeleteEmpty(string folder, string stopAt)
    {
        // stopAt is the folder whose contents are being tidied, so it is never removed itself.
        if (BuildRegistry.SameFolder(folder, stopAt))
        {
            return;
        }

        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
