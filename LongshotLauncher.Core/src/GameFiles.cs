namespace LongshotLauncher.Core;

/// <summary>
/// One set of game files a build can be made from: a .nup or .nx file, or a romfs folder with its exefs folder.
/// <see cref="Path"/> is the file, or the romfs folder, so together with <see cref="Exefs"/> it tells two items apart.
/// <see cref="Where"/> is how it was come by (a place's name, "Browsed", "Dropped on the window"), in English.
/// </summary>
public sealed record FoundGameFile(string Path, string Name, string Where, long Size, BuildSource Source)
{
    /// <summary>A romfs and exefs pair rather than one file; its <see cref="Size"/> is not measured.</summary>
    public bool Folders => Source is BuildSource.Folders;

    /// <summary>The exefs folder of a pair; null for a file.</summary>
    public string? Exefs => (Source as BuildSource.Folders)?.Exefs;

    /// <summary>The same files once the folder <paramref name="from"/> has moved to <paramref name="to"/>: a build
    /// folder renamed around game files kept inside it. Files outside it come back equal.</summary>
    public FoundGameFile Follow(string from, string to) => this with
    {
        Path = InstanceFolders.Follow(Path, from, to),
        Source = Source switch
        {
            BuildSource.Folders f => new BuildSource.Folders(InstanceFolders.Follow(f.Romfs, from, to), InstanceFolders.Follow(f.Exefs, from, to)),
            BuildSource.Nup n => new BuildSource.Nup(InstanceFolders.Follow(n.Path, from, to)),
            _ => Source,
        },
    };
}

/// <summary>
/// Finds the player's dump of the game: .nup and .nx files, and folders holding romfs and exefs, in the places a dump
/// is usually left, and makes the same items of what the player browses to or drops on the window.
/// </summary>
public static class GameFiles
{
    /// <summary>The game file kinds, by extension.</summary>
    private static readonly string[] Extensions = [".nup", ".nx"];

    /// <summary>How far below a place the search goes: a dump unpacked into a folder of its own in Downloads is found,
    /// a whole drive is not walked.</summary>
    private const int Depth = 2;

    /// <summary>Hidden and system files and folders are no place for a dump.</summary>
    private static readonly EnumerationOptions FileListing = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
    };

    /// <summary>Nor are linked folders followed, so a link loop cannot keep the search going.</summary>
    private static readonly EnumerationOptions FolderListing = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
    };

    /// <summary>The folders looked in, each with its name: Downloads, Desktop and Documents, and the emulator's own
    /// folder, where a dump is usually left. Only the ones that are there.</summary>
    public static IReadOnlyList<(string Folder, string Where)> Places(Platform platform)
    {
        Func<string, string?> getenv = Environment.GetEnvironmentVariable;
        string home = LauncherHome.Home(getenv);
        (string Folder, string Where)[] places = platform == Platform.Windows
            ?
            [
                (Path.Combine(home, "Downloads"), "Downloads"),
                // Desktop and Documents may be moved (to OneDrive, say); Windows knows where.
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop"),
                (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents"),
                (Path.Combine(getenv("APPDATA") is { Length: > 0 } appdata ? appdata : Path.Combine(home, "AppData", "Roaming"), "nx2navi"), Saves.Nx2navi.Display),
            ]
            :
            [
                (Path.Combine(home, "Downloads"), "Downloads"),
                (Path.Combine(home, "Desktop"), "Desktop"),
                (Path.Combine(home, "Documents"), "Documents"),
                (Path.Combine(new SaveEnvironment(platform, getenv).Data, "nx2navi"), Saves.Nx2navi.Display),
            ];
        return [.. places.Where(p => p.Folder.Length > 0 && Directory.Exists(p.Folder))
            .DistinctBy(p => Path.GetFullPath(p.Folder))];
    }

    /// <summary>The game files in the places and the folders below them, each once, in the places' order. A folder
    /// that cannot be read is passed over.</summary>
    public static IReadOnlyList<FoundGameFile> Find(IReadOnlyList<(string Folder, string Where)> places)
    {
        var found = new List<FoundGameFile>();
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        void Look(string folder, string where, int depth)
        {
            List<string> files, subfolders;
            try
            {
                files = [.. Directory.EnumerateFiles(folder, "*", FileListing).Order(StringComparer.Ordinal)];
                subfolders = [.. Directory.EnumerateDirectories(folder, "*", FolderListing).Order(StringComparer.Ordinal)];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }
            foreach (string file in files)
            {
                if (FromPath(file, where) is { } f && seen.Add(f.Path)) found.Add(f);
            }
            // A dump's own romfs and exefs are never walked: they hold thousands of the game's files, none a dump.
            if (Pair(folder) is { } pair)
            {
                if (FromFolders(pair.Romfs, pair.Exefs, where) is { } f && seen.Add(f.Path)) found.Add(f);
                return;
            }
            if (depth < Depth)
            {
                foreach (string sub in subfolders) Look(sub, where, depth + 1);
            }
        }
        foreach (var (folder, where) in places)
        {
            if (Directory.Exists(folder)) Look(Path.GetFullPath(folder), where, 0);
        }
        return found;
    }

    /// <summary>A .nup or .nx file, or a folder holding romfs and exefs; null for anything else.</summary>
    public static FoundGameFile? FromPath(string path, string where)
    {
        try
        {
            string full = Path.GetFullPath(path);
            if (File.Exists(full))
            {
                return Extensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase)
                    ? new FoundGameFile(full, Path.GetFileName(full), where, new FileInfo(full).Length, new BuildSource.Nup(full))
                    : null;
            }
            return Pair(full) is { } pair ? FromFolders(pair.Romfs, pair.Exefs, where) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>A romfs folder and its exefs folder as one item, named after the folder the romfs is in; null unless
    /// both are there and are two folders.</summary>
    public static FoundGameFile? FromFolders(string romfs, string exefs, string where)
    {
        try
        {
            string romfsFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(romfs));
            string exefsFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(exefs));
            if (!Directory.Exists(romfsFull) || !Directory.Exists(exefsFull) || BuildRegistry.SameFolder(romfsFull, exefsFull))
            {
                return null;
            }
            string name = Path.GetFileName(Path.GetDirectoryName(romfsFull) ?? "") is { Length: > 0 } parent ? parent : Path.GetFileName(romfsFull);
            return new FoundGameFile(romfsFull, name, where, 0, new BuildSource.Folders(romfsFull, exefsFull));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The romfs and exefs folders a folder holds, when it holds both.</summary>
    private static (string Romfs, string Exefs)? Pair(string folder)
    {
        string romfs = Path.Combine(folder, "romfs"), exefs = Path.Combine(folder, "exefs");
        return Directory.Exists(romfs) && Directory.Exists(exefs) ? (romfs, exefs) : null;
    }
}
