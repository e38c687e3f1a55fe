using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// The save system: where each program keeps its saves, what a save folder holds, who is running, copying with a
/// backup first, and bringing the versions' own saves together into the one set every build shares.
/// </summary>
/// <remarks>
/// A save folder holds profile folders, each named by an account's hash; a profile holds account.sav, option.sav
/// and numbered slot_NN folders with a progress.sav (and a caption.sav) in each. Longshot itself keeps one profile,
/// <see cref="LongshotId"/>.
/// </remarks>
public static partial class Saves
{
    /// <summary>The profile the PC game keeps its saves under.</summary>
    public const string LongshotId = "5a3c9e1f0b7d24680000000000000001";

    /// <summary>Called at the steps a test may want to break ("file", "swap"); null in the program.</summary>
    internal static Action<string>? Fault { get; set; }

    /// <summary>Longshot itself: the game whose running stops every copy.</summary>
    public static readonly SaveProgram Longshot = new("longshot", "Longshot",
        new Dictionary<Platform, string[]>
        {
            [Platform.Linux] = ["{data}/longshot/user/save", "{data}/longshot/save"],
            [Platform.Windows] = ["{appdata}/Longshot/save"],
        },
        Exes: [Platforms.GameExe(Platform.Windows), Platforms.GameExe(Platform.Linux)],
        Processes: ["longshot"]);

    /// <summary>NX2navi, which keeps a save it has not moved into place yet in save-tx beside its save folder.</summary>
    public static readonly SaveProgram Nx2navi = new("nx2navi", "NX2navi",
        new Dictionary<Platform, string[]>
        {
            [Platform.Linux] = ["{data}/nx2navi/profile/save"],
            [Platform.Windows] = ["{appdata}/nx2navi/profile/save"],
        },
        Exes: ["nx2navi"],
        Processes: ["nx2navi"]);

    /// <summary>The emulators saves are imported from and exported to.</summary>
    public static IReadOnlyList<SaveProgram> Emulators { get; } = [Nx2navi];

    /// <summary>A .zip of saves, as the other side of a copy; the name its backups are filed under.</summary>
    public static readonly SaveProgram Zip = new("zip", "a .zip file", new Dictionary<Platform, string[]>(), [], []);

    /// <summary>A folder the player chose, as the other side of a copy.</summary>
    public static readonly SaveProgram Folder = new("folder", "a folder", new Dictionary<Platform, string[]>(), [], []);

    /// <summary>The player's own files in a user folder beside its saves: the game's settings and language.</summary>
    public static IEnumerable<string> PlayerFiles => [SettingsCarry.FileName, "language.txt"];

    // A slot folder: two or three ASCII digits, as the game and the .zip code name them.
    private static readonly Regex SlotName = new("^slot_[0-9]{2,3}$", RegexOptions.CultureInvariant);

    /// <summary>The emulator of that name.</summary>
    public static SaveProgram Named(string name) => Emulators.First(p => p.Name == name);

    /// <summary>
    /// The profiles in a folder: the folder itself when it is one, else the profiles in it, in its save folder or in
    /// its user folder's save folder, so a save folder, a user folder and a game folder all find theirs. A linked
    /// profile folder is not listed.
    /// </summary>
    /// <exception cref="SaveFailure">The folder could not be read, or went while it was.</exception>
    public static IReadOnlyList<SaveProfile> Find(string folder)
    {
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            if (IsProfile(full)) return [new(Path.GetFileName(full), full)];
            var found = new List<SaveProfile>();
            foreach (var root in new[] { full, Path.Combine(full, "save"), Path.Combine(full, "user", "save") })
            {
                if (!Directory.Exists(root)) continue;
                // Ordinal order, so two listings of one folder agree; what a copy left beside a profile is no profile.
                foreach (var dir in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
                    if (!SetAside(dir) && IsProfile(dir)) found.Add(new(Path.GetFileName(dir), dir));
            }
            return found;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SaveFailure(Tr.F("{0} could not be read: {1}", folder, e.Message), SaveRefusal.Other);
        }
    }

    /// <summary>A profile: a real folder holding account.sav or a slot folder.</summary>
    private static bool IsProfile(string dir)
    {
        var info = new DirectoryInfo(dir);
        return info.Exists && info.LinkTarget is null
            && (File.Exists(Path.Combine(dir, "account.sav"))
                || info.EnumerateDirectories().Any(d => SlotName.IsMatch(d.Name)));
    }

    /// <summary>Whether a folder is one a copy or a gather keeps beside a save (see <see cref="Beside"/>).</summary>
    private static bool SetAside(string dir) =>
        dir.EndsWith(WritingSuffix, StringComparison.Ordinal) || dir.EndsWith(FallbackSuffix, StringComparison.Ordinal);

    /// <summary>A profile's slots in slot order, each with when its progress.sav was written; none for a profile that
    /// is not there or cannot be read.</summary>
    public static IReadOnlyList<SaveSlot> Describe(string profile)
    {
        try
        {
            if (!Directory.Exists(profile)) return [];
            return Directory.EnumerateDirectories(profile)
                .Select(Path.GetFileName).OfType<string>()
                .Where(n => SlotName.IsMatch(n))
                .Order(StringComparer.Ordinal)
                .Select(n => new SaveSlot(n, SavedAt(Path.Combine(profile, n))))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>When a slot's progress was saved, or null when it has none.</summary>
    private static DateTime? SavedAt(string slot)
    {
        var progress = Path.Combine(slot, "progress.sav");
        return File.Exists(progress) ? File.GetLastWriteTime(progress) : null;
    }

    /// <summary>The names of a profile's slots, in slot order.</summary>
    public static IReadOnlyList<string> SlotNames(string profile) => [.. Describe(profile).Select(s => s.Name)];

    /// <summary>Whether a folder holds a save: it is a profile, or holds one.</summary>
    public static bool IsSaveFolder(string path) => Find(path).Count > 0;

    /// <summary>
    /// The place a path names, with every link along it followed: a path that does not exist yet keeps its missing
    /// end as written.
    /// </summary>
    public static string Real(string path)
    {
        var full = Path.GetFullPath(path);
        var real = Path.GetPathRoot(full)!;
        foreach (var part in full[real.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            real = Path.Combine(real, part);
            try
            {
                FileSystemInfo info = Directory.Exists(real) ? new DirectoryInfo(real) : new FileInfo(real);
                if (info.ResolveLinkTarget(true) is { } target) real = target.FullName;
            }
            // A link that cannot be followed is taken as the place it is.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return real;
    }

    private static StringComparison PathCase =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Whether a path is the root or lies under it, by path; case-blind on Windows.</summary>
    public static bool Inside(string root, string path)
    {
        var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (p.Equals(r, PathCase)) return true;
        // The separator is added so that /a/save does not hold /a/saves.
        return p.StartsWith(r.EndsWith(Path.DirectorySeparatorChar) ? r : r + Path.DirectorySeparatorChar, PathCase);
    }

    private static bool Same(string a, string b) => Inside(a, b) && Inside(b, a);

    private const string WritingSuffix = ".launcher-new";
    private const string FallbackSuffix = ".launcher-old";

    /// <summary>
    /// The two folders beside a save a copy uses: Writing, where the new one is made before it is moved into place,
    /// and Fallback, where the old one waits until it has been. A copy cut short leaves one of them behind, and the
    /// next starts by clearing them.
    /// </summary>
    public static (string Writing, string Fallback) Beside(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return (full + WritingSuffix, full + FallbackSuffix);
    }

    /// <summary>
    /// The programs of <see cref="Longshot"/> and <see cref="Emulators"/> running now, by their display names.
    /// <paramref name="processes"/> are the process names to look at; null reads the system's.
    /// </summary>
    public static IReadOnlyList<string> Running(Platform platform, IEnumerable<string>? processes = null)
    {
        var names = processes?.ToList() ?? ProcessNames();
        // Process names carry no .exe on Windows, where they are also case-blind.
        var compare = platform == Platform.Windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        return [.. Emulators.Prepend(Longshot)
            .Where(p => p.Processes.Any(n => names.Contains(n, compare)))
            .Select(p => p.Display)];
    }

    private static List<string> ProcessNames()
    {
        var all = Process.GetProcesses();
        try
        {
            // A process that ended while the list was read has no name to give.
            return [.. all.Select(p => { try { return p.ProcessName; } catch (InvalidOperationException) { return ""; } })];
        }
        finally
        {
            foreach (var p in all) p.Dispose();
        }
    }

    /// <summary>Each emulator, and whether and where its saves are on this PC.</summary>
    public static IReadOnlyList<SaveSet> Emulator(SaveEnvironment env) => [.. Emulators.Select(p => SetOf(p, env.FoldersOf(p)))];

    /// <summary>The shared saves every build plays from.</summary>
    public static SaveSet Shared(SaveEnvironment env) => SetOf(Longshot, [env.SaveFolder]);

    // The first of the folders that holds a profile; an unreadable one counts as none.
    private static SaveSet SetOf(SaveProgram program, IReadOnlyList<string> folders)
    {
        foreach (var folder in folders)
        {
            try
            {
                if (Directory.Exists(folder) && Find(folder) is { Count: > 0 } profiles)
                    return new(program.Name, program.Display, folder, true, profiles);
            }
            catch (SaveFailure) { }
        }
        return new(program.Name, program.Display, null, false, []);
    }

    /// <summary>The saves to import from a program: in the folder given, else in the program's folders.</summary>
    /// <exception cref="SaveFailure">There are none.</exception>
    public static (string Why, IReadOnlyList<SaveProfile> Profiles) Locate(SaveProgram program, string? folder, SaveEnvironment env)
    {
        var set = SetOf(program, folder is null ? env.FoldersOf(program) : [Path.GetFullPath(folder)]);
        if (!set.Found)
            throw new SaveFailure(folder is null
                ? Tr.F("No saves of {0} were found on this PC.", program.Display)
                : Tr.F("No saves in {0}: choose the folder that holds account.sav and the slot folders, or one above it.", folder),
                SaveRefusal.Other);
        return (Tr.F("The saves in {0}", set.Folder!), set.Profiles);
    }

    /// <summary>
    /// The profiles an export can go into: the ones the program, or the folder given, holds; where it holds none, a
    /// new profile of Longshot's, in the program's save folder or in a save folder inside the folder given.
    /// </summary>
    /// <exception cref="SaveFailure">The program has no save folder on this platform.</exception>
    public static (string Why, IReadOnlyList<SaveProfile> Profiles) ExportTarget(SaveProgram program, string? folder, SaveEnvironment env)
    {
        IReadOnlyList<string> places = folder is null ? env.FoldersOf(program) : [Path.GetFullPath(folder)];
        var set = SetOf(program, places);
        if (set.Found) return (Tr.F("The saves in {0}", set.Folder!), set.Profiles);
        if (places.Count == 0)
            throw new SaveFailure(Tr.F("{0} keeps no saves on this PC.", program.Display), SaveRefusal.Other);
        var save = folder is null ? places[0] : Path.Combine(places[0], SaveArchive.Top);
        return (Tr.F("A new save in {0}", save), [new SaveProfile(LongshotId, Path.Combine(save, LongshotId))]);
    }

    /// <summary>
    /// The profile a copy takes: the one of that id when one is asked for, else the only one, else Longshot's own,
    /// else the one saved last.
    /// </summary>
    /// <exception cref="SaveFailure">There is none, or none of the id asked for.</exception>
    public static SaveProfile Pick(IReadOnlyList<SaveProfile> profiles, string name, string? id)
    {
        if (id is not null)
            return profiles.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                ?? throw new SaveFailure(Tr.F("{0} has no profile {1} any more.", name, id), SaveRefusal.Other);
        if (profiles.Count == 0)
            throw new SaveFailure(Tr.F("{0} has no saves.", name), SaveRefusal.Other);
        return profiles.FirstOrDefault(p => p.Id.Equals(LongshotId, StringComparison.OrdinalIgnoreCase))
            ?? profiles.OrderByDescending(p => SaveText.Last(Describe(p.Path)) ?? DateTime.MinValue).First();
    }

    /// <summary>The shared profile shown to the player and edited, or null while there is none.</summary>
    public static string? ShownProfile(SaveEnvironment env)
    {
        try
        {
            return Find(env.SaveFolder) is { Count: > 0 } profiles ? Pick(profiles, Longshot.Display, null).Path : null;
        }
        catch (SaveFailure) { return null; }
    }

    /// <summary>Where imported saves go: Longshot's profile in the shared save folder.</summary>
    /// <exception cref="SaveFailure">A file stands where that folder would be.</exception>
    public static string ImportTarget(SaveEnvironment env)
    {
        var target = Path.Combine(env.SaveFolder, LongshotId);
        foreach (var p in new[] { env.SaveFolder, target })
            if (File.Exists(p))
                throw new SaveFailure(Tr.F("{0} is a file where Longshot keeps its saves: move it away, then try again.", p),
                    SaveRefusal.Other);
        return target;
    }

    /// <summary>
    /// The save an emulator wrote but has not moved into place yet (NX2navi's save-tx, beside its save folder),
    /// which it loads instead at its next start; null when there is none.
    /// </summary>
    public static string? PendingCommit(string profile)
    {
        var save = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile)));
        if (save is null) return null;
        var waiting = save + "-tx";
        try
        {
            return Directory.Exists(waiting) && Directory.EnumerateFiles(waiting, "*", SearchOption.AllDirectories).Any()
                ? waiting : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
