using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>A save folder a player already has, somewhere other than where this launcher looks.</summary>
public sealed record HookshotSource(
    string Where,
    string Profile,
    string Path,
    IReadOnlyList<SaveSlot> Slots,
    IReadOnlyList<string> Problems)
{
    /// <summary>Whether the source reads as a Hookshot save.</summary>
    public bool Valid => Problems.Count == 0;
}

/// <summary>
/// Brings a player's progress over from the folders Hookshot uses, or from one they
/// point at. The copy itself is done by the save system.
/// </summary>
public static class HookshotSaves
{
    public static readonly SaveProgram Program = new(
        "hookshot", "Hookshot",
        new Dictionary<Platform, string[]>
        {
            [Platform.Linux] = ["{data}/hookshot"],
            [Platform.Windows] = ["{home}/Games/Hookshot"],
        },
        Exes: ["hookshot"],
        Processes: []);

    /// <summary>A game save is this small; the cap only has to stop a hard link into something huge, or a gigabyte of music sharing a file's name.</summary>
    public const long MaxSaveFile = 4 * 1024 * 1024;

    /// <summary>
    /// [0-9] matches ASCII digits only. Exactly two or three of them are required, so "slot_1" and
    /// "slot_1000" do not count as slots.
    /// </summary>
    private static readonly Regex SlotName = new("^slot_[0-9]{2,3}$", RegexOptions.CultureInvariant);

    private static readonly string[] ProfileFiles = ["account.sav", "option.sav"];

    private static readonly string[] SlotFiles = ["progress.sav", "caption.sav"];

    /// <summary>The folders Hookshot would use on this machine.</summary>
    public static IReadOnlyList<string> Roots(SaveEnvironment env)
    {
        var roots = new List<string>();

        foreach (var folder in env.FoldersOf(Program))
        {
            roots.Add(folder);

            // On Linux, folders beneath it that hold a user/save folder are looked in too.
            if (env.Platform == Platform.Linux && Directory.Exists(folder))
            {
                try
                {
                    // Ordinal sorting gives the same root order on every run. If listing fails,
                    // the top folder itself is still kept as a root.
                    roots.AddRange(Directory.EnumerateDirectories(folder).Where(d => Directory.Exists(Path.Combine(d, "user", "save"))).OrderBy(d => d, StringComparer.Ordinal));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }

        return roots;
    }

    /// <summary>
    /// The profiles found in Hookshot's folders, or in the one given, each with its
    /// slots and whatever keeps it from being imported.
    /// </summary>
    public static IReadOnlyList<HookshotSource> Find(SaveEnvironment env, string? folder = null)
    {
        var sources = new List<HookshotSource>();
        // A folder the player names is the only place looked in; the usual roots are not searched.
        var places = folder is null ? Roots(env) : [Path.GetFullPath(folder)];

        foreach (var root in places)
        {
            if (!Directory.Exists(root)) continue;

            IReadOnlyList<SaveProfile> profiles;
            try
            {
                profiles = Saves.Find(root);
            }
            catch (SaveFailure)
            {
                // A folder which has stopped being there, or whose profile has been
                // replaced with something that is not one, is not found rather than fatal.
                continue;
            }

            foreach (var profile in profiles)
            {
                // A profile reached from two roots is listed once, under the first root it was
                // found in.
                if (sources.Any(s => s.Path == profile.Path)) continue;

                // Profiles with problems are still listed, so their problems can be shown; Valid
                // tells them apart.
                sources.Add(new(root, profile.Id, profile.Path, Saves.Describe(profile.Path), Validate(profile.Path)));
            }
        }

        return sources;
    }

    /// <summary>
    /// Everything a game save is: the two files the game itself writes, and numbered
    /// slots with a progress file in each. Anything else is reported rather than copied.
    /// </summary>
    public static IReadOnlyList<string> Validate(string profile)
    {
        var problems = new List<string>();

        void Check(FileSystemInfo o)
        {
            // Returning here means a link is reported only as a link; its length is never checked.
            if (o.LinkTarget is not null || o.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                problems.Add(o.Name + " is a link");
                return;
            }

            // Only files are size-checked. The limit is 4 * 1024 * 1024 = 4,194,304 bytes.
            if (o is FileInfo f && (f.Length == 0 || f.Length > MaxSaveFile))
                problems.Add(o.Name + " is " + (f.Length == 0 ? "empty" : "too large to be a save"));
        }

        try
        {
            var folder = new DirectoryInfo(profile);
            // A linked profile folder is not listed at all, so this is its only problem.
            if (folder.LinkTarget is not null) return ["The save folder is a link"];

            var slots = 0;

            foreach (var entry in folder.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo slot && SlotName.IsMatch(slot.Name))
                {
                    Check(slot);
                    // A linked slot is neither counted nor entered.
                    if (slot.LinkTarget is not null) continue;

                    slots++;
                    var readable = false;

                    foreach (var file in slot.EnumerateFileSystemInfos())
                    {
                        if (file is FileInfo f && SlotFiles.Contains(f.Name))
                        {
                            Check(f);
                            // caption.sav alone does not make a slot readable.
                            readable |= f.Name == "progress.sav";
                        }
                        else
                        {
                            // Subfolders inside a slot are reported here too.
                            problems.Add(slot.Name + "/" + file.Name + " is not a save file");
                        }
                    }

                    if (!readable) problems.Add(slot.Name + " has no progress.sav");
                }
                else if (entry is FileInfo top && ProfileFiles.Contains(top.Name))
                {
                    Check(top);
                }
                else
                {
                    // This also catches folders whose names only resemble a slot, such as
                    // "slot_1".
                    problems.Add(entry.Name + " is not a save file");
                }
            }

            // A profile with only account.sav and option.sav is not importable.
            if (slots == 0) problems.Add("There is no save slot");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Problems found before the failure are kept, and this one is added to them.
            problems.Add("It cannot be read: " + e.Message);
        }

        return problems;
    }

    /// <summary>Whether asking to take these saves would replace some the player already has.</summary>
    public static bool WouldReplace(string target) => Directory.Exists(target) && Saves.IsSaveFolder(target);

    /// <summary>
    /// Takes a source's saves as the instance's own — what is there is backed up first.
    ///
    /// Refuses rather than replaces when the source is not a Hookshot save or the
    /// target already has one and the player did not say to take theirs instead.
    /// </summary>
    public static SaveCopy Import(HookshotSource source, string target, string backupRoot, bool overwrite, Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null)
    {
        // Validated again rather than trusting Valid, because the folder can change between Find
        // and Import.
        var problems = Validate(source.Path);
        if (problems.Count > 0)
            throw new SaveFailure(
                "This is not a Hookshot save that can be imported: " + string.Join("; ", problems) + ". Nothing was copied.",
                SaveRefusal.Other);

        // Only an existing save folder triggers this refusal; any other target folder does not.
        // Validation runs first, so an invalid source reports that problem instead.
        if (WouldReplace(target) && !overwrite)
            throw new SaveFailure(
                "Longshot already has a save there. Say to replace it (it is backed up first), or keep it.",
                SaveRefusal.Exists);

        return Saves.Copy(source.Path, target, backupRoot, "hookshot", source.Profile, running: running, now: now);
    }
}
