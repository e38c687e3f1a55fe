using System.IO;

namespace LongshotLauncher.Core;

/// <summary>
/// Game folders on disk that the registry knows nothing about.
/// </summary>
public static class Leftovers
{
    /// <summary>
    /// Returns unlisted game folders whose player left nothing behind, except one that is newer
    /// than every listed build on its track.
    /// </summary>
    public static IReadOnlyList<Leftover> Find(
        string buildsFolder, IEnumerable<string> builds, Platform platform,
        IEnumerable<string>? kept = null, IEnumerable<string>? homes = null,
        SaveEnvironment? saves = null)
    {
        // Materialized once because the filter below walks it again for every folder.
        var listed = builds.ToList();
        return Unlisted(buildsFolder, listed, (homes ?? []).ToList(), platform, (kept ?? []).ToList(),
                dir => GameFolder.IsGameFolder(dir, platform) && PlayerLeftNothing(dir, saves) &&
                    !NewestOfItsChannel(dir, GameFolder.Version(dir),
                        listed, platform))
            .Select(f => new Leftover(f.Folder, f.Version)).ToList();
    }

    /// Folders that no listed build holds, with the version each one carries.
    static IEnumerable<(string Folder, string? Version)> Unlisted(
        string buildsFolder, IReadOnlyList<string> listed, IReadOnlyList<string> homes,
        Platform platform, IReadOnlyList<string> kept, Func<string, bool> want)
    {
        // Ordinal order keeps the result the same whatever order the file system lists folders in.
        foreach (var dir in InstanceFolders.Folders(buildsFolder, platform).Order(StringComparer.Ordinal))
        {
            // Declared outside the try because C# forbids a yield return inside a try that has a
            // catch.
            string? version;
            try
            {
                // Linked folders never reach the filter, and a folder counts as taken whether it
                // sits inside a listed build or holds one.
                if (new DirectoryInfo(dir).LinkTarget != null || Taken(dir, listed, homes) ||
                    kept.Any(k => BuildRegistry.SameFolder(k, dir)) || !want(dir))
                    continue;
                version = GameFolder.Version(dir);
            }
            // One folder the launcher no longer has the run of is not the listing's to lose.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            yield return (dir, version);
        }
    }

    /// Relist only when the registry read cleanly, and only once unless the
    /// registry did not exist before.
    public static bool ShouldRelist(BuildRegistry registry, bool relistedBefore) =>
        registry.Problem is null && (!registry.Existed || !relistedBefore);

    /// A built folder newer than every listed built build on its track.
    static bool NewestOfItsChannel(string dir, string? version, IEnumerable<string> listed,
        Platform platform)
    {
        // With no version or no built game, a folder is never newest, so it stays a leftover.
        if (version is null || !GameFolder.IsBuilt(dir, platform)) return false;
        // Newest means no listed built build on the same track is at least as new; with none on
        // that track, the folder counts as newest.
        return !listed.Where(b => GameFolder.IsBuilt(b, platform))
            .Select(GameFolder.Version).Any(v => v is not null && OnChannel(v, Versions.TrackOf(version)) &&
                !Versions.Newer(version, v));
    }

    // The track is read from the version itself.
    static bool OnChannel(string version, string channel) => Versions.TrackOf(version) == channel;

    /// For a build that is not built, the newest unlisted built folder on its
    /// channel with a newer version than it has.
    public static Leftover? LostUpdate(string buildsFolder, BuildEntry row,
        IEnumerable<string> listed, Platform platform, IEnumerable<string>? homes = null)
    {
        // Only a build that is not built can have a lost update.
        if (GameFolder.IsBuilt(row.Folder, platform)) return null;

        var channel = UpdatePolicy.ChannelOf(row.Channel, row.Version);
        Leftover? found = null;
        // The kept list is empty here, so only listing, homes and links exclude a folder.
        foreach (var f in Unlisted(buildsFolder, listed.ToList(), (homes ?? []).ToList(),
                     platform, [], dir => GameFolder.IsBuilt(dir, platform)))
        {
            if (f.Version is not { } version) continue;
            if (OnChannel(version, channel) && Versions.Newer(version, row.Version) &&
                (found is null || Versions.Newer(version, found.Version)))
                found = new Leftover(f.Folder, version);
        }
        return found;
    }

    public static IReadOnlyList<BuildEntry> Relist(BuildRegistry registry, string buildsFolder,
        Platform platform, IEnumerable<string>? homes = null, IEnumerable<string>? kept = null)
    {
        // Only release and nightly versions are relisted; the sort puts each channel's newest
        // folder first, with ties broken by folder name.
        var entries = Unlisted(buildsFolder, registry.Builds.Select(b => b.Folder).ToList(),
                homes?.ToList() ?? [], platform, (kept ?? []).ToList(), d => GameFolder.IsBuilt(d, platform))
            .Where(f => f.Version is { } v && (Versions.IsRelease(v) || Versions.TrackOf(v) == "nightly"))
            .Select(f => (f.Folder, Version: f.Version!, Channel: ChannelOf(f.Folder, f.Version!, buildsFolder)))
            .OrderBy(f => Rank(f.Channel))
            .ThenByDescending(f => f.Version, Comparer<string>.Create(Versions.Compare))
            .ThenBy(f => f.Folder, StringComparer.Ordinal)
            .ToList();
        // One per channel, checked against every listed build - one channel's
        // releases neither raise nor hide another's.
        var latest = registry.Builds.Where(b => !BuildRegistry.Gone(b.Folder))
            .Select(b => (Channel: UpdatePolicy.ChannelOf(b.Channel, b.Version), b.Version)).ToList();
        // Gone builds are not in the channel list above, so their channel can be filled again.
        var added = new List<BuildEntry>();
        foreach (var (dir, version, channel) in entries)
        {
            // Skipped when a build already on this channel is not older.
            if (latest.Any(r => r.Channel == channel && r.Version is { } v && !Versions.Newer(version, v)))
                continue;
            added.Add(registry.Add(dir, version, channel));
            // Recorded so older folders later in the same channel are skipped.
            latest.Add((channel, version));
        }
        return added;
    }

    /// The channel the folder's home names, when the version is on it;
    /// otherwise the version's own track.
    static string ChannelOf(string dir, string version, string buildsFolder)
    {
        var home = InstanceFolders.ChannelNamed(dir, buildsFolder);
        return home is not null && OnChannel(version, home) ? home : Versions.TrackOf(version);
    }

    /// <summary>
    /// Channels that are not in the list rank after all known ones.
    /// </summary>
    static int Rank(string channel)
    {
        for (var i = 0; i < Versions.Channels.Count; i++)
            if (Versions.Channels[i] == channel) return i;
        return Versions.Channels.Count;
    }

    /// <summary>
    /// Homes hide only the folders inside them, not a home's parent.
    /// </summary>
    static bool Taken(string dir, IReadOnlyList<string> builds, IReadOnlyList<string> homes) =>
        builds.Any(b => BuildRegistry.Holds(dir, b) || BuildRegistry.Holds(b, dir)) ||
        homes.Any(h => BuildRegistry.Holds(dir, h));

    /// Left nothing of its player: no save, no mods.
    static bool PlayerLeftNothing(string dir, SaveEnvironment? saves)
    {
        var user = Path.Combine(dir, "user");
        var save = Path.Combine(user, "save");
        // A linked user folder counts as player data.
        if (IsLink(user)) return false;
        if (IsLink(save))
            return saves is not null && Saves.LinksToShared(saves, save) && NoMods(dir);
        return !Directory.Exists(save) || Saves.Find(save).Count == 0
            ? NoMods(dir)
            : false;
    }

    static bool NoMods(string dir)
    {
        var mods = Path.Combine(dir, "mods");
        // A linked mods folder counts as mods, and only files count, so a tree of empty folders is
        // still no mods.
        return !IsLink(mods) && (!Directory.Exists(mods) ||
            !Directory.EnumerateFileSystemEntries(mods, "*", SearchOption.AllDirectories).Any(File.Exists));
    }

    static bool IsLink(string path) =>
        (Directory.Exists(path) || File.Exists(path)) && new DirectoryInfo(path).LinkTarget is not null;
}
