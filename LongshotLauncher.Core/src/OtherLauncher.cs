using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// A launcher's folder other than this launcher's own: the installed one or a portable copy. Taking one over brings
/// its builds and its saves here.
/// </summary>
public sealed record OtherLauncher(string Home, bool Installed,
    System.Collections.Generic.IReadOnlyList<OtherBuild> Builds, string User)
{
    /// <summary>The save under its folder, if it has one.</summary>
    public string? Save => User is null ? null : System.IO.Path.Combine(User, "save");

    /// <summary>The saves under its user folder that hold something.</summary>
    public System.Collections.Generic.IReadOnlyList<SaveProfile> Profiles
    {
        get
        {
            try
            {
                return User is not null && System.IO.Directory.Exists(User)
                    ? [.. Saves.Find(User).Where(p => Saves.Describe(p.Path).Count > 0)]
                    : [];
            }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>Whether taking it over would bring anything along.</summary>
    public bool HasAnything => Builds.Count > 0 || Profiles.Count > 0;

    /// <summary>Whether its saves can be carried here: it has some, they are not already this launcher's save folder,
    /// and that folder holds none.</summary>
    public bool SavesFitIn(SaveEnvironment env)
    {
        string? save = Save;
        return save is not null && Profiles.Count > 0
            && !BuildRegistry.SameFolder(save, System.IO.Path.Combine(env.LongshotUser, "save"))
            && !HoldsSave(System.IO.Path.Combine(env.LongshotUser, "save"));
    }

    /// <summary>Whether a save folder already holds saves: it is a link, or it or the folder set aside beside it
    /// holds files.</summary>
    private static bool HoldsSave(string save)
    {
        try
        {
            if (System.IO.Directory.Exists(save) && new System.IO.DirectoryInfo(save).LinkTarget is not null)
            {
                return true;
            }

            return HasFiles(save) || HasFiles(Saves.Beside(save).Fallback);
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A folder it cannot even be asked about already holds something.
            return true;
        }
    }

    /// <summary>The installed launcher, unless it is this one.</summary>
    public static OtherLauncher? InstalledOne(Platform platform,
        System.Func<string, string?> getenv, string ownHome)
    {
        string? Env(string name) => name == "LONGSHOT_LAUNCHER_HOME" ? null : getenv(name);
        string home = LauncherHome.Resolve(platform, Env).Root;
        if (BuildRegistry.SameFolder(home, ownHome))
        {
            return null;
        }

        return Read(home, true,
            platform == Platform.Windows ? new SaveEnvironment(platform, Env).LongshotUser : null, platform);
    }

    /// <summary>The launcher at a folder, taking either the folder itself or the data folder a portable copy keeps next
    /// to it, or null when neither is one.</summary>
    public static OtherLauncher? At(string folder, Platform platform,
        System.Func<string, string?> getenv)
    {
        string full = System.IO.Path.GetFullPath(folder);
        string? home = new[] { full, System.IO.Path.Combine(full, "LongshotLauncher-data") }.FirstOrDefault(
            h => System.IO.File.Exists(System.IO.Path.Combine(h, "builds.json")));
        if (home is null)
        {
            return null;
        }

        string? Env(string name) => name == "LONGSHOT_LAUNCHER_HOME" ? null : getenv(name);
        bool installed = BuildRegistry.SameFolder(home, LauncherHome.Resolve(platform, Env).Root);
        string? user = platform == Platform.Windows
            ? installed ? new SaveEnvironment(platform, Env).LongshotUser : System.IO.Path.Combine(home, "user")
            : null;
        return Read(home, installed, user, platform);
    }

    private static OtherLauncher Read(string home, bool installed, string? user, Platform platform)
    {
        var builds = new System.Collections.Generic.List<OtherBuild>();
        foreach (BuildEntry entry in BuildRegistry.Peek(System.IO.Path.Combine(home, "builds.json")))
        {
            try
            {
                if (GameFolder.IsBuilt(entry.Folder, platform)
                    && !builds.Any(b => BuildRegistry.SameFolder(b.Folder, entry.Folder)))
                {
                    builds.Add(new OtherBuild(System.IO.Path.GetFullPath(entry.Folder), entry.Version, entry.Channel,
                        entry.Default));
                }
            }
            catch (System.Exception e) when (e is System.ArgumentException or System.NotSupportedException
                or System.IO.IOException or System.UnauthorizedAccessException)
            {
                // An entry with a malformed folder, or one that cannot be asked about, is skipped.
            }
        }

        foreach (string dir in GamesIn(System.IO.Path.Combine(home, "builds"), platform))
        {
            if (!builds.Any(b => BuildRegistry.SameFolder(b.Folder, dir)))
            {
                builds.Add(new OtherBuild(dir, GameFolder.Version(dir), ChannelNamed(dir, GameFolder.Version(dir)), false));
            }
        }

        return new OtherLauncher(home, installed, builds, user);
    }

    /// <summary>The built games under a folder: the folder itself when it is a game, or otherwise its direct children,
    /// links skipped. Only a release or a nightly counts.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> GamesIn(string folder, Platform platform)
    {
        bool Built(string d)
        {
            if (!GameFolder.IsBuilt(d, platform))
            {
                return false;
            }

            string? v = GameFolder.Version(d);
            return v is not null && (Versions.IsRelease(v) || Versions.TrackOf(v) == "nightly");
        }

        try
        {
            string full = System.IO.Path.GetFullPath(folder);
            if (!System.IO.Directory.Exists(full))
            {
                return [];
            }

            if (GameFolder.IsGameFolder(full, platform))
            {
                return Built(full) ? [full] : [];
            }

            return InstanceFolders.Folders(full, platform)
                .Where(d => new System.IO.DirectoryInfo(d).LinkTarget is null && Built(d))
                .ToList();
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException
            or System.ArgumentException or System.NotSupportedException)
        {
            return [];
        }
    }

    /// <summary>The channel a build's parent folder or its own folder is named after, less a copy's " (n)" ending, when
    /// the build's version is on that channel; null otherwise, and null as soon as a name is a channel the version is
    /// not on.</summary>
    public static string? ChannelNamed(string folder, string? version)
    {
        string full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder));
        foreach (string name in new[] { System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(full) ?? ""),
                                        System.IO.Path.GetFileName(full) })
        {
            string stripped = Suffix.Replace(name, "");
            if (Versions.IsChannel(stripped))
            {
                string? track = Versions.TrackOf(version);
                return version is not null && track == stripped ? stripped : null;
            }
        }

        return null;
    }

    private static readonly Regex Suffix = new(@" \(\d+\)$");

    /// <summary>Takes its builds and its saves into this registry and those folders: whatever a folder given for them
    /// already holds is left alone.</summary>
    public OtherTaken TakeInto(BuildRegistry registry, SaveEnvironment env,
        System.Func<System.Collections.Generic.IReadOnlyList<string>> running)
    {
        // Builds are registered where they are; a build becomes the default only when the registry had none.
        bool first = registry.Builds.Count == 0;
        var brought = new System.Collections.Generic.List<BuildEntry>();
        foreach (OtherBuild build in Builds)
        {
            if (registry.FindByFolder(build.Folder) is null)
            {
                brought.Add(registry.Add(build.Folder, build.Version, build.Channel, null, first && build.Default));
            }
        }

        string? from = Save;
        if (from is null || Profiles.Count == 0)
        {
            return new OtherTaken(brought, false, null, false);
        }

        string save = System.IO.Path.Combine(env.LongshotUser, "save");
        if (BuildRegistry.SameFolder(from, save))
        {
            return new OtherTaken(brought, false, null, false);
        }

        // The rest moves and copies saves, so it holds the gather lock throughout.
        System.IO.FileStream lockForGather;
        try
        {
            lockForGather = Saves.HoldGatherLock(env);
        }
        catch (Exception e) when (e is SaveFailure or System.IO.IOException or System.UnauthorizedAccessException)
        {
            // The builds are kept whatever became of the saves.
            return new OtherTaken(brought, false,
                Tr.F("The saves in {0} could not be copied: {1}", from, e.Message), true);
        }

        using (lockForGather)
        {

        string staging = Saves.Beside(save).Fallback;
        try
        {
            // A save a gather cut short set aside is put back first, so the check below sees it.
            if (!System.IO.Directory.Exists(save) && System.IO.Directory.Exists(staging))
            {
                System.IO.Directory.Move(staging, save);
                LauncherLog.Add($"the save a gather cut short set aside in {staging} put back in {save}");
            }
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Nothing was moved; the check below decides.
        }

        if (HoldsSave(save))
        {
            // Saves already here are never put aside for another launcher's; when they are a whole copy of those,
            // there is nothing to report.
            return new OtherTaken(brought, false,
                Saves.CopiedWhole(from, save) ? null
                    : Tr.F("This launcher has saves of its own already, so the ones in {0} were not copied over them: Manage saves imports them, after a backup.", from), false);
        }

        // Saves are not copied while the game may be writing them.
        if (running().Any(n => n.Contains(Saves.Longshot.Display, System.StringComparison.Ordinal)))
        {
            return new OtherTaken(brought, false,
                Tr.F("Longshot is running, so the saves in {0} were not copied: close it, then import them from Manage saves.", from), false);
        }

        string writing = Saves.Beside(save).Writing;
        try
        {
            // Built beside the place the saves are going, copied and checked there and only then moved in, so a copy
            // that fell short never stands as the saves.
            Saves.DeleteTree(writing);
            Saves.CopyTree(from, writing);
            if (!Saves.CopiedWhole(from, writing))
            {
                throw new System.IO.IOException("the copy differs from the saves; they changed while it was made");
            }

            RemoveEmpty(save);
            System.IO.Directory.Move(writing, save);
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A copy that fell short is removed, so the next one does not build on it.
            Saves.DeleteTree(writing);
            LauncherLog.Add($"saves of the launcher in {Home} not copied from {from} into {save}: {e.GetType().Name}: {e.Message}");
            return new OtherTaken(brought, false,
                Tr.F("The saves in {0} could not be copied: {1}", from, e.Message), false);
        }

        // The player's own files come along where there are none here yet.
        foreach (string file in Saves.PlayerFiles)
        {
            try
            {
                string source = System.IO.Path.Combine(User, file);
                string dest = System.IO.Path.Combine(env.LongshotUser, file);
                if (System.IO.File.Exists(source) && !System.IO.File.Exists(dest))
                {
                    System.IO.File.Copy(source, dest);
                }
            }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // A file that cannot be copied is left behind.
            }
        }

        LauncherLog.Add($"saves of the launcher in {Home} copied from {from} into {save}");
        return new OtherTaken(brought, true, null, false);
        }
    }

    /// <summary>Deletes a folder and the folders under it, deepest first; a file in any of them makes the deleting
    /// fail.</summary>
    private static void RemoveEmpty(string folder)
    {
        if (!System.IO.Directory.Exists(folder))
        {
            return;
        }

        foreach (string d in System.IO.Directory.EnumerateDirectories(folder, "*", System.IO.SearchOption.AllDirectories)
            .OrderByDescending(d => d.Length))
        {
            System.IO.Directory.Delete(d);
        }

        System.IO.Directory.Delete(folder);
    }

    private static bool HasFiles(string folder)
    {
        try
        {
            return System.IO.Directory.Exists(folder)
                && System.IO.Directory.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories).Any();
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // One that cannot be looked into is one whose saves cannot be moved into either.
            return true;
        }
    }
}
