using System.IO;

namespace LongshotLauncher.Core;

/// <summary>
/// The launcher's folder and the layout of it.
///
/// Launcher-owned content lives here: builds.json, settings.json, toolchains, logs.
/// </summary>
public sealed class LauncherHome
{
    public const string Variable = "LONGSHOT_LAUNCHER_HOME";
    private const string WorkName = "work";

    public static readonly IReadOnlyList<string> CacheFolders = new[] { WorkName, "ngx-sdk", "ffx-sdk", "xess-sdk" };

    public string Root { get; }

    /// <summary>
    /// Where the working folder and the kept sdks go: a folder of its own where one is given, as on Linux,
    /// and otherwise the same folder as <see cref="Root"/>.
    /// </summary>
    public string Cache { get; }

    public LauncherHome(string root, string? cache = null)
    {
        Root = Path.GetFullPath(root);
        // Without a separate cache, Cache is Root, which is the case for the override, a portable
        // home and Windows.
        Cache = cache is null ? Root : Path.GetFullPath(cache);
    }

    /// <summary>
    /// Whether this is the installation layout's portable home.
    /// </summary>
    public bool Portable { get; init; }

    /// <summary>
    /// Resolves the home folder. The override wins (tests use it); otherwise the installation layout's
    /// portable home sits beside the launcher's own files, so an installed launcher keeps its builds and
    /// saves next to its own files; failing both, the platform default.
    /// </summary>
    public static LauncherHome Resolve(Platform platform, Func<string, string?>? getenv = null, LauncherLayout? layout = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        string? over = getenv(Variable);
        // An empty variable counts as unset.
        if (over is { Length: > 0 })
        {
            return new LauncherHome(over);
        }
        if (layout?.PortableHome is { } home)
        {
            return new LauncherHome(home) { Portable = true };
        }
        if (platform == Platform.Windows)
        {
            return new LauncherHome(Path.Combine(LauncherLayout.LocalAppData(getenv), "LongshotLauncher"));
        }

        string? dataHome = getenv("XDG_DATA_HOME");
        // XDG_DATA_HOME and XDG_CACHE_HOME fall back to ~/.local/share and ~/.cache when unset or
        // empty.
        string data = dataHome is { Length: > 0 } ? dataHome : Path.Combine(Home(getenv), ".local", "share");
        string? cacheHome = getenv("XDG_CACHE_HOME");
        string cache = cacheHome is { Length: > 0 } ? cacheHome : Path.Combine(Home(getenv), ".cache");
        // Every platform other than Windows keeps data and cache apart.
        return new LauncherHome(Path.Combine(data, "longshot", "launcher"), Path.Combine(cache, "longshot", "launcher"));
    }

    /// <summary>
    /// HOME is read through getenv, so tests can set it. Failing that, the user profile folder is
    /// used.
    /// </summary>
    internal static string Home(Func<string, string?> getenv) => getenv("HOME") is { Length: > 0 } home ? home : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string Builds => Path.Combine(Root, "builds.json");
    public string Settings => Path.Combine(Root, "settings.json");
    public string Toolchains => Path.Combine(Root, "toolchains");
    public string Logs => Path.Combine(Root, "logs");

    /// <summary>The working folder, in the cache.</summary>
    public string Work => InCache(WorkName);

    public string NgxSdk => InCache("ngx-sdk");
    public string FfxSdk => InCache("ffx-sdk");
    public string XessSdk => InCache("xess-sdk");

    /// <summary>
    /// The builds folder of a portable home.
    /// </summary>
    public string PortableBuilds => Path.Combine(Root, "builds");

    /// <summary>The save backups a portable launcher takes.</summary>
    public string PortableSaveBackups => Path.Combine(Root, "save-backups");

    /// <summary>
    /// The user folder of a portable home.
    /// </summary>
    public string PortableUser => Path.Combine(Root, "user");

    /// <summary>The folder of that name under <see cref="Cache"/>, unless it is still only under <see cref="Root"/>, from before the two were apart.</summary>
    private string InCache(string name)
    {
        string chosen = Path.Combine(Cache, name);
        if (SameFolder(Cache, Root))
        {
            return chosen;
        }
        string named = Path.Combine(Root, name);
        // The old folder under Root is used only while it exists and the new one does not. Once
        // moved, the folder under Cache wins.
        return Directory.Exists(named) && !Directory.Exists(chosen) ? named : chosen;
    }

    // Per the convention on Windows and not on Linux, like every name the launcher matches one by.
    private static bool SameFolder(string a, string b) => Path.TrimEndingDirectorySeparator(a).Equals(Path.TrimEndingDirectorySeparator(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Carries the kept folders from <see cref="Root"/> over to a separate <see cref="Cache"/>, for a home
    /// that kept everything in one place; the messages say what was moved, left behind because the other one
    /// was already there, or could not be moved.  A kept folder is used in place while
    /// <paramref name="inUse"/> has it.
    /// </summary>
    public IReadOnlyList<string> MoveToCache(Func<string, bool>? inUse = null)
    {
        List<string> left = new();
        if (SameFolder(Cache, Root))
        {
            return left;
        }
        foreach (string folder in CacheFolders)
        {
            string named = Path.Combine(Root, folder);
            string held = Path.Combine(Cache, folder);
            try
            {
                // A link is someone's own setup, and not ours to move.
                if (!Directory.Exists(named) || new DirectoryInfo(named).LinkTarget is not null)
                {
                    continue;
                }
                // A folder in use is skipped without a message. InCache keeps pointing at it
                // because the cache copy does not exist yet.
                if (inUse is not null && inUse(named))
                {
                    continue;
                }
                // Folders are never merged, and an existing folder or file of that name is left
                // alone.
                if (Directory.Exists(held) || File.Exists(held))
                {
                    left.Add(named + " left where it is: " + held + " is there already");
                    continue;
                }
                Directory.CreateDirectory(Cache);
                // Directory.Move throws IOException across volumes, and the catch records that as
                // not moved.
                Directory.Move(named, held);
                left.Add(named + " moved to " + held);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                left.Add($"{named} not moved to {held}, used where it is: {e.Message}");
            }
        }
        return left;
    }
}
