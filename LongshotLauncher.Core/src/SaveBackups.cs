using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// One recorded version of the game's save: the folder a rescue program put aside
/// before it changed anything, which of them it was, and what is in it.
/// </summary>
/// <param name="Folder">The dated folder holding the copy.</param>
/// <param name="Path">The save inside it.</param>
/// <param name="Part">The sub-folder of the backup the save was found in, when it was not found at its top.</param>
/// <param name="When">When it was taken, read off the name, or the folder's own clock.</param>
/// <param name="Profile">The account's hash, for a backup of these that holds several.</param>
public sealed record BackupSave(string Folder, string Path, BackupKind Kind, string Name,
    string Part, DateTime When, IReadOnlyList<SaveSlot> Slots, long Bytes, string? Profile = null)
{
    /// <summary>The place holding every version of it, for someone rummaging through by hand.</summary>
    public string Root => System.IO.Path.GetDirectoryName(Folder) ?? Folder;
}

/// <summary>Looking back through the saves the rescue programs set aside, and copying one back.</summary>
public static class SaveBackups
{
    /// <summary>
    /// Not the program any stamp is read under: a copy brought back is a way of importing it,
    /// so it is taken and put aside as one.
    /// </summary>
    public static readonly SaveProgram Program = new("backup", "the backup",
        new Dictionary<Platform, string[]>(), [], []);

    // What names these folders: <kind>[-<name>]-<yyyyMMdd-HHmmss>. A folder whose name does not
    // fit is still listed, as another kind, dated by its own clock.
    private static readonly Regex Named = new(
        @"^(?<kind>[a-z]+)(?:-(?<name>.+?))?-(?<stamp>\d{8}-\d{6})(?:-\d+)?$",
        RegexOptions.CultureInvariant);

    private static BackupKind KindOf(string kind) => kind switch
    {
        "import" => BackupKind.Import,
        "export" => BackupKind.Export,
        "hookshot" => BackupKind.Hookshot,
        "restore" => BackupKind.Restore,
        "gather" => BackupKind.Gather,
        "delete" => BackupKind.Delete,
        "edit" => BackupKind.Edit,
        _ => BackupKind.Other
    };

    /// <summary>
    /// Every version of the game's save the rescue programs put aside — depth and all, for a
    /// rescue taken when one account held them all is still found now nothing holds them all.
    /// Newest first.
    /// </summary>
    /// <remarks>
    /// A rescue taken one account at a time puts one copy aside per account, in a folder of
    /// its own, and a rescue taken when one folder held them all put them aside there
    /// together. Which of those each found is read off what is there now.
    /// </remarks>
    public static IReadOnlyList<BackupSave> List(SaveEnvironment env)
    {
        var found = new List<BackupSave>();
        var candidates = new List<string>();
        // On Windows two spellings of one path that differ only in case are the same folder.
        foreach (var root in env.BackupRoots.Distinct(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
        {
            try
            {
                if (Directory.Exists(root)) candidates.AddRange(Directory.EnumerateDirectories(root));
            }
            // A backup place that cannot be read yet is just empty, not something to bring to
            // the surface — and not a reason to miss the copies already made elsewhere.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        foreach (var dir in candidates)
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('.')) continue;        // our own bookkeeping, not a backup

            // The name part is lazy and a trailing "-<digits>" is allowed after the stamp, so
            // "edit-a-b-<stamp>-2" reads as kind edit and name "a-b", and the counter is dropped.
            var parsed = Named.Match(name);
            var kind = parsed.Success ? KindOf(parsed.Groups["kind"].Value) : BackupKind.Other;
            // The stamp is read as local time, the same clock as the folder's own write time, so
            // both kinds of date sort together. A stamp with impossible digits also falls back to
            // that write time.
            var when = parsed.Success
                && DateTime.TryParseExact(parsed.Groups["stamp"].Value, "yyyyMMdd-HHmmss",
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeLocal, out var stamp)
                ? stamp
                : Directory.GetLastWriteTime(dir);
            var named = parsed.Success && parsed.Groups["name"].Success
                ? parsed.Groups["name"].Value : null;

            var profiles = new List<(SaveProfile Profile, string? Name)>();
            try
            {
                profiles.AddRange(Saves.Find(dir).Select(p => (p, (string?)null)));
                // Sub-folders are searched only when the top holds no save, and only one level
                // down, in ordinal order so repeated listings match.
                if (profiles.Count == 0)
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir).Order(StringComparer.Ordinal))
                        foreach (var profile in Saves.Find(sub))
                            profiles.Add((profile, Path.GetFileName(sub)));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SaveFailure)
            {
                // One unreadable part drops the whole folder, including anything already found in
                // it.
                continue;       // a backup we cannot read is not one we can bring back
            }

            // The same account recorded twice — a rescue taken once under each of two spellings
            // of its id would hold it twice over, and neither is a thing it has to choose
            // between; when one is there under the id it is meant to have, that is the one.
            foreach (var group in profiles.GroupBy(f => f.Name))
            {
                var options = group.ToList();
                if (options.Count > 1)
                {
                    var canonical = options.FirstOrDefault(
                        f => string.Equals(f.Profile.Id, Saves.LongshotId, StringComparison.OrdinalIgnoreCase));
                    // When no option carries that id, the default tuple has a null Profile and
                    // every option is kept.
                    if (canonical.Profile is not null) options = [canonical];
                }
                foreach (var (profile, part) in options)
                {
                    var slots = Saves.Describe(profile.Path);
                    // A save with no slots is left out of the list entirely.
                    if (slots.Count == 0) continue;         // nothing of its progress there
                    found.Add(new BackupSave(dir, profile.Path, kind, named, part, when,
                        slots, Bytes(profile.Path),
                        options.Count > 1 ? profile.Id : null));
                }
            }
        }
        // Ties on the date are broken by folder, part and account, so the order never depends on
        // the order the folders were enumerated in.
        return found.OrderByDescending(b => b.When)
            .ThenBy(b => b.Folder, StringComparer.Ordinal)
            .ThenBy(b => b.Part, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.Profile, StringComparer.Ordinal)
            .ToList();
    }

    private static long Bytes(string folder)
    {
        // A size that cannot be read shows as 0 rather than hiding the backup.
        try { return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Copy one back over the game's save, taking another copy of whatever is there first so no
    /// step of it costs anything.
    /// </summary>
    public static SaveCopy Restore(BackupSave backup, SaveEnvironment env,
        bool keepSettings = false, bool dryRun = false,
        Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null)
    {
        // This is checked here because the backup may have been moved or deleted since it was
        // listed.
        if (!Directory.Exists(backup.Path))
            throw new SaveFailure($"The backup in {backup.Path} is not there any more.", SaveRefusal.Other);
        // Overwriting the live save is the point of this, so an existing save is not refused. The
        // "restore" kind is one KindOf reads back.
        return Saves.Copy(backup.Path, Saves.ImportTarget(env), env.BackupRoot, "restore",
            Program.Name, keepSettings, dryRun, refuseExisting: false, running, now);
    }
}
