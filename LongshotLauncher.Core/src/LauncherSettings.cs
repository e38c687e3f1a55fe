using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LongshotLauncher.Core;

/// <summary>
/// The launcher's settings, kept in settings.json in its home (<see cref="LauncherHome.Settings"/>): what the player
/// chose, and what the launcher has asked him once already. Also how the folders under the builds folder are named.
/// A null setting is one the player never made, and the launcher's own choice stands.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>What a track or version folder is called when its channel or version is none a folder can be named
    /// by; <see cref="InstanceFolders.IsTrackName"/> takes it for a track's.</summary>
    private const string Unnamed = "Longshot";

    // --- Where things go ---------------------------------------------

    /// <summary>Where builds go; null for <see cref="DefaultBuildsFolder"/>.</summary>
    public string? BuildsFolder { get; set; }

    /// <summary>Where the builder keeps its working files; null for the launcher's own (<see cref="LauncherHome.Work"/>).</summary>
    public string? Work { get; set; }

    // --- Channels and updates ----------------------------------------

    /// <summary>The channel new builds are made of; null to follow the launcher's own (<see cref="BuildChannel"/>).</summary>
    public string? DefaultChannel { get; set; }

    /// <summary>The channel the launcher updates itself from; null for the one its own build is on.</summary>
    public string? LauncherChannel { get; set; }

    /// <summary>Whether the launcher asks for new versions when it opens.</summary>
    public bool CheckUpdates { get; set; } = true;

    /// <summary>Whether the tools of a likely update are downloaded before the player asks for it.</summary>
    public bool DownloadUpdatesEarly { get; set; } = true;

    // --- Reports -----------------------------------------------------

    public bool SendPerformanceStatistics { get; set; }

    /// <summary>Whether the game keeps a copy of the performance reports it sent.</summary>
    public bool KeepSentPerformanceStatistics { get; set; } = true;

    public bool SendCrashReportsAutomatically { get; set; }

    /// <summary>When (UTC ticks) the launcher began looking for crashes: older logs are never offered.</summary>
    public long? CrashChecksSince { get; set; }

    /// <summary>Per build folder, the write time (UTC ticks) of the last crash log offered, so a crash is offered
    /// once.</summary>
    public Dictionary<string, long> SeenCrashLogs { get; set; } = new();

    // --- Languages ---------------------------------------------------

    /// <summary>The language of the launcher's own menus; null for the system's.</summary>
    public string? UiLanguage { get; set; }

    /// <summary>The game's language for the next build; null for the builder's default.</summary>
    public string? Language { get; set; }

    // --- The last build ----------------------------------------------

    /// <summary>The game file the last build was made from: a .nup, or else a romfs and exefs folder pair.</summary>
    public string? Nup { get; set; }
    public string? Romfs { get; set; }
    public string? Exefs { get; set; }

    /// <summary>The memory the compilers may use, in GB; null for what is free.</summary>
    public int? MemoryGb { get; set; }

    /// <summary>How many compilers run at once; null for <see cref="SystemInfo.AutomaticWorkers"/>.</summary>
    public int? BuildWorkers { get; set; }

    // --- Upscalers: each asked for, and its licence accepted ---------

    public bool Dlss { get; set; }
    public bool DlssLicense { get; set; }
    public bool Fsr { get; set; }
    public bool FsrLicense { get; set; }

    /// <summary>On Linux FSR 4 needs the player's own library, and a notice saying so stands for the licence.</summary>
    public bool FsrLinuxNotice { get; set; }

    /// <summary>The player's Vulkan FSR 4 library, copied into each Linux build.</summary>
    public string? FsrLibraryPath { get; set; }

    public bool Xess { get; set; }
    public bool XessLicense { get; set; }

    /// <summary>Intel's shader compiles: one of <see cref="GamePlay.IntelCompilesAuto"/>,
    /// <see cref="GamePlay.IntelCompilesSideBySide"/> or <see cref="GamePlay.IntelCompilesOneAtATime"/>.</summary>
    public int IntelCompiles { get; set; }

    /// <summary>Whether the build and the game wait longer on a slow Intel driver (<see cref="GamePlay.IntelLongerLimits"/>).</summary>
    public bool IntelLongerLimits { get; set; }

    // --- Asked once --------------------------------------------------

    public bool HookshotSavesAsked { get; set; }
    public bool Nx2naviSavesAsked { get; set; }
    public bool InstalledLauncherAsked { get; set; }

    /// <summary>Whether the game folders no row listed were listed again: done once.</summary>
    public bool RelistedLostBuilds { get; set; }

    /// <summary>Left-over game folders the player chose to keep: never offered for deleting again.</summary>
    public List<string> KeptFolders { get; set; } = new();

    /// <summary>Build folders the player chose to keep under their old names: never offered for moving again.</summary>
    public List<string> KeptFolderNames { get; set; } = new();

    /// <summary>Why settings.json could not be read, when it was there: it is kept as settings.json.broken and
    /// these settings start over. Not saved.</summary>
    [JsonIgnore]
    public string? Problem { get; private set; }

    /// <summary>The channel a new build is made of: the player's, else the one the launcher's own build
    /// (<paramref name="ownTag"/>) is on, else stable.</summary>
    public string BuildChannel(string ownTag)
    {
        string channel = SelfUpdate.ChannelOf(ownTag, DefaultChannel);
        return Versions.IsChannel(channel) ? channel : Versions.Stable;
    }

    /// <summary>The menus' language: the player's, else <paramref name="system"/>.</summary>
    public string UiLanguageOr(string system) => UiLanguage is { Length: > 0 } chosen ? chosen : system;

    /// <summary>Where builds go: the player's folder, else <see cref="DefaultBuildsFolder"/>.</summary>
    public string BuildsFolderOrDefault() =>
        string.IsNullOrWhiteSpace(BuildsFolder) ? DefaultBuildsFolder(Environment.GetEnvironmentVariable) : BuildsFolder;

    /// <summary>Where builds go unless the player says otherwise: Games/Longshot in the user's home, where he finds
    /// it, and outside the launcher's data, so an uninstall keeps it.</summary>
    public static string DefaultBuildsFolder(Func<string, string?> getenv) =>
        Path.Combine(LauncherHome.Home(getenv), "Games", "Longshot");

    /// <summary>The folder under the builds folder a track's builds go in: the track's own name, or
    /// <see cref="Unnamed"/> for none.</summary>
    public static string TrackFolder(string? channel) => Versions.IsTrack(channel) ? channel! : Unnamed;

    /// <summary>The folder in its track's folder a build goes in: its version's tag, or <see cref="Unnamed"/> for
    /// none.</summary>
    public static string VersionFolder(string? version) => Versions.IsTagName(version) ? version! : Unnamed;

    /// <summary>
    /// The folder a build of this channel and version gets under <paramref name="parent"/>:
    /// &lt;track&gt;/&lt;version&gt;, each with " (2)", " (3)" and so on after it while
    /// <paramref name="trackTaken"/> or <paramref name="taken"/> says that name is taken. Both are given full paths.
    /// </summary>
    public static string FolderFor(string parent, string? channel, string? version, Func<string, bool> taken, Func<string, bool> trackTaken)
    {
        string track = Free(Path.Combine(parent, TrackFolder(channel)), trackTaken);
        return Free(Path.Combine(track, VersionFolder(version)), taken);

        static string Free(string path, Func<string, bool> taken)
        {
            string name = path;
            for (int n = 2; taken(name); n++)
            {
                name = path + " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
            }
            return name;
        }
    }

    /// <summary>A folder was moved from <paramref name="from"/> to <paramref name="to"/>: every path setting that lay
    /// inside it follows. Returns whether any did, so that only then the settings are saved.</summary>
    public bool Follow(string from, string to)
    {
        bool changed = false;
        string? Moved(string? path)
        {
            if (path is null)
            {
                return null;
            }

            string now = InstanceFolders.Follow(path, from, to);
            changed |= now != path;
            return now;
        }

        BuildsFolder = Moved(BuildsFolder);
        Work = Moved(Work);
        Nup = Moved(Nup);
        Romfs = Moved(Romfs);
        Exefs = Moved(Exefs);
        FsrLibraryPath = Moved(FsrLibraryPath);
        KeptFolders = [.. KeptFolders.Select(k => Moved(k)!)];
        KeptFolderNames = [.. KeptFolderNames.Select(k => Moved(k)!)];
        SeenCrashLogs = SeenCrashLogs.Select(kv => (Folder: Moved(kv.Key)!, kv.Value))
            .GroupBy(kv => kv.Folder)
            .ToDictionary(g => g.Key, g => g.Max(kv => kv.Value));
        return changed;
    }

    /// <summary>Reads the settings; a missing file gives the defaults. One that is there but cannot be read is kept
    /// aside as settings.json.broken, and the defaults come back with <see cref="Problem"/> saying why.</summary>
    public static LauncherSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            return new LauncherSettings();
        }

        try
        {
            // A file of only the JSON literal null is as unreadable as a broken one.
            LauncherSettings settings = JsonSerializer.Deserialize(File.ReadAllText(path), CoreJson.Default.LauncherSettings)
                ?? throw new JsonException("settings.json is empty");
            // A list written as null reads as empty, so no caller meets a null list.
            settings.SeenCrashLogs ??= new();
            settings.KeptFolders ??= new();
            settings.KeptFolderNames ??= new();
            return settings;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            string kept;
            try
            {
                File.Copy(path, path + ".broken", true);
                kept = "kept as " + path + ".broken";
            }
            catch (Exception ke) when (ke is IOException or UnauthorizedAccessException)
            {
                kept = "not kept aside: " + ke.Message;
            }
            LauncherLog.Add($"settings.json could not be read ({e.GetType().Name}: {e.Message}): {kept}; the settings start over");
            return new LauncherSettings { Problem = e.Message };
        }
    }

    /// <summary>Writes the settings, all at once (<see cref="AtomicFile"/>), so a launcher stopped midway leaves the
    /// old file whole.</summary>
    /// <exception cref="IOException">The file could not be written.</exception>
    public void Save(string path) => AtomicFile.Write(path, JsonSerializer.Serialize(this, CoreJson.Default.LauncherSettings));
}
