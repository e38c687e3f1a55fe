using System.Globalization;

namespace LongshotLauncher.Core;

public static partial class Saves
{
    // The two files of a profile that are no slot's.
    private const string Account = "account.sav";
    private const string Options = "option.sav";

    /// <summary>
    /// Copies one profile's saves over another's, taking a backup of what is there first, under
    /// <paramref name="backupRoot"/> as <c>&lt;kind&gt;-&lt;name&gt;-&lt;date&gt;</c>. The source's slots replace the
    /// target's; its account.sav and option.sav replace the target's where it has them, except that
    /// <paramref name="keepSettings"/> keeps the target's option.sav. The new profile is made beside the target and
    /// only then moved into its place, so a copy cut short leaves the target as it was.
    /// </summary>
    /// <param name="dryRun">Says what the copy would do, after the checks on the folders alone, and changes nothing.</param>
    /// <exception cref="SaveFailure">The source holds no save, the two overlap, a game is running, an emulator has a
    /// save waiting, or the backup or the copy failed; <see cref="SaveFailure.Backup"/> names a backup already made.</exception>
    public static SaveCopy Copy(string from, string to, string backupRoot, string kind, string name,
        bool keepSettings = false, bool dryRun = false, bool refuseExisting = false,
        Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null)
    {
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        to = Path.TrimEndingDirectorySeparator(Path.GetFullPath(to));
        if (!IsProfile(from))
            throw new SaveFailure(Tr.F("{0} holds no save to copy.", from), SaveRefusal.Other);
        if (Inside(Real(from), Real(to)) || Inside(Real(to), Real(from)))
            throw new SaveFailure(Tr.F("{0} and {1} are the same saves: nothing to copy.", from, to), SaveRefusal.Other);
        // A backup inside the target would be replaced along with it.
        if (Inside(Real(to), Real(backupRoot)))
            throw new SaveFailure(Tr.F("Choose a backup folder outside the save folder ({0}).", to), SaveRefusal.Other);

        var holds = Directory.Exists(to) && Directory.EnumerateFileSystemEntries(to).Any();
        var backup = holds ? NewBackup(backupRoot, kind, name, now) : null;
        var copy = new SaveCopy(from, to, backup, SlotNames(from), [], keepSettings, dryRun);
        if (dryRun) return copy;

        var who = (running ?? (() => Running(Platforms.Current)))();
        if (who.Count > 0)
            throw new SaveFailure(Tr.F("Close {0} first: a running game can write its save while it is copied.",
                string.Join(Tr.T(" and "), who)), SaveRefusal.Running, who);
        if ((PendingCommit(from) ?? PendingCommit(to)) is { } waiting)
            throw new SaveFailure(Tr.F("A save is still waiting in {0} to be moved into place. Start the emulator and quit it, then try again.", waiting),
                SaveRefusal.Waiting);

        if (backup is not null)
        {
            var part = Path.Combine(backup, Path.GetFileName(to));
            try
            {
                CopyTree(to, part);
                if (!CopiedWhole(to, part)) throw new IOException(Tr.T("the backup differs from the saves"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                DeleteTree(backup);
                throw new SaveFailure(Tr.F("{0} could not be backed up ({1}), so nothing was copied.", to, e.Message), SaveRefusal.Other);
            }
        }

        var (writing, fallback) = Beside(to);
        // What a copy cut short left beside the target is cleared; Directory.Move needs its destination free.
        DeleteTree(writing);
        DeleteTree(fallback);
        try
        {
            Directory.CreateDirectory(writing);
            // The target's own files stay where the source brings none in their place.
            if (Directory.Exists(to))
                foreach (var file in new DirectoryInfo(to).EnumerateFiles().Where(f => !IsLink(f)))
                    CopyFile(file.FullName, Path.Combine(writing, file.Name));
            foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos().Where(e => !IsLink(e)))
            {
                if (entry is DirectoryInfo slot && SlotName.IsMatch(slot.Name))
                    CopyTree(slot.FullName, Path.Combine(writing, slot.Name));
                else if (entry is FileInfo { Name: Account or Options } file
                         && !(keepSettings && file.Name == Options && File.Exists(Path.Combine(to, Options))))
                    CopyFile(file.FullName, Path.Combine(writing, file.Name));
            }
            Swap(writing, to);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            DeleteTree(writing);
            throw new SaveFailure(Tr.F("The copy failed ({0}). Nothing was changed: {1} is as it was.", e.Message, to),
                SaveRefusal.Other, null, backup);
        }
        return copy;
    }

    /// <summary>
    /// Imports a program's saves into Longshot's, or exports Longshot's into the program's, through
    /// <see cref="Copy"/>: <paramref name="folder"/> is where the player pointed, or null for the program's own
    /// folders, and <paramref name="profile"/> the profile chosen there, or null to let <see cref="Pick"/> choose.
    /// </summary>
    public static SaveCopy ImportExport(bool import, SaveProgram program, string? folder, SaveEnvironment env,
        string? profile, bool keepSettings = false, bool dryRun = false, bool refuseExisting = false)
    {
        if (import)
        {
            var (_, found) = Locate(program, folder, env);
            return Copy(Pick(found, program.Display, profile).Path, ImportTarget(env), env.BackupRoot, "import",
                program.Name, keepSettings, dryRun, refuseExisting);
        }
        var own = Pick(Shared(env).Profiles, Longshot.Display, null);
        var (_, targets) = ExportTarget(program, folder, env);
        return Copy(own.Path, Pick(targets, program.Display, profile).Path, env.BackupRoot, "export",
            program.Name, keepSettings, dryRun, refuseExisting);
    }

    /// <summary>Moves a finished copy into a save's place: the old one aside first, back again if the new one cannot
    /// go in, and deleted only once it has.</summary>
    private static void Swap(string made, string place)
    {
        var fallback = Beside(place).Fallback;
        if (!Directory.Exists(place))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(place)!);
            Directory.Move(made, place);
            return;
        }
        Directory.Move(place, fallback);
        try
        {
            Directory.Move(made, place);
        }
        catch when (!Directory.Exists(place))
        {
            Directory.Move(fallback, place);
            throw;
        }
        DeleteTree(fallback);
    }

    private static bool IsLink(FileSystemInfo f) =>
        f.LinkTarget is not null || f.Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>A new backup folder's path under the root: <c>&lt;kind&gt;[-&lt;name&gt;]-&lt;yyyyMMdd-HHmmss&gt;</c>, as
    /// <see cref="SaveBackups.List"/> reads it back, with -2, -3… when that one is taken.</summary>
    private static string NewBackup(string root, string kind, string? name, Func<DateTime>? now)
    {
        var stamp = (now ?? (() => DateTime.Now))().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var bare = kind + (name is null ? "" : "-" + name) + "-" + stamp;
        var backup = Path.Combine(Path.GetFullPath(root), bare);
        for (var n = 2; Directory.Exists(backup) || File.Exists(backup); n++)
            backup = Path.Combine(Path.GetFullPath(root), $"{bare}-{n}");
        return backup;
    }

    /// <summary>Copies a folder and everything in it, links left behind (never followed); files keep their times.</summary>
    public static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos().Where(e => !IsLink(e)))
        {
            var dest = Path.Combine(to, entry.Name);
            if (entry is DirectoryInfo dir) CopyTree(dir.FullName, dest);
            else CopyFile(entry.FullName, dest);
        }
    }

    // The time a save was written is when it was saved, so a copy keeps it.
    private static void CopyFile(string from, string to)
    {
        File.Copy(from, to, true);
        File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
    }

    /// <summary>Whether every file of <paramref name="from"/> (links aside) is in <paramref name="to"/> with the same
    /// bytes; false when either cannot be read.</summary>
    public static bool CopiedWhole(string from, string to)
    {
        static bool Holds(DirectoryInfo dir, string to) => dir.EnumerateFileSystemInfos().Where(e => !IsLink(e)).All(e =>
            e is DirectoryInfo d
                ? Holds(d, Path.Combine(to, d.Name))
                : Path.Combine(to, e.Name) is var other && File.Exists(other)
                  && new FileInfo(other).Length == ((FileInfo)e).Length
                  && File.ReadAllBytes(other).AsSpan().SequenceEqual(File.ReadAllBytes(e.FullName)));
        try { return Holds(new DirectoryInfo(from), to); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Deletes a folder and everything in it, or the link alone when it is one (never what a link points to);
    /// nothing there is nothing to do, and what cannot be deleted is left.</summary>
    public static void DeleteTree(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if (info.LinkTarget is not null)
            {
                // Windows removes a folder link as a folder; elsewhere a link is a file whatever it points to.
                if (OperatingSystem.IsWindows()) Directory.Delete(path);
                else File.Delete(path);
            }
            else if (info.Exists) info.Delete(true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
