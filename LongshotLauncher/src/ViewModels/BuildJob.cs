using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public sealed class BuildJob {
    public readonly CancellationTokenSource Cancel = new();

    public BuildJob(MainViewModel main, JobKind kind, string channel,
        string version, BuildEntry? replaces) {
        Main = main;
        Kind = kind;
        Channel = channel;
        Version = version;
        Replaces = replaces;
        // Only an update has a From version; a rebuild replaces an entry but has no From.
        From = kind == JobKind.Update ? replaces?.Version : null;
        // Picks the "Go back to" wording for an update.
        Older = kind == JobKind.Update && Versions.Newer(From, version);
        // Run here so InstallDir and the rename pair are set before anything reads them.
        Place();
    }

    public MainViewModel Main { get; }
    public LauncherService Service => Main.Service;
    public JobKind Kind { get; }
    public string Channel { get; }
    public string Version { get; }
    public BuildEntry? Replaces { get; }
    public string? From { get; }
    public bool Older { get; }
    public string Shown => Versions.Shown(Version);
    public string? ShownFrom => From == null ? null : Versions.Shown(From);
    public string InstallDir { get; set; } = "";

    /// <summary>
    /// The old build's folder when this build goes to another one. Null when the install
    /// folder is that folder already, or when the install folder has changed since.
    /// </summary>
    private string? renameFrom;
    private string? renameTo;
    /// <summary>
    /// The rename holds only while InstallDir is still the folder Place chose; once InstallDir is
    /// set elsewhere, RenameFrom reads null.
    /// </summary>
    public string? RenameFrom => renameTo != null
        && BuildRegistry.SameFolder(renameTo, InstallDir) ? renameFrom : null;

    /// <summary>
    /// Works out the install folder, and whether the old build's folder moves there.
    /// </summary>
    public void Place() {
        var s = Service;
        InstallDir = s.Registry.FolderOf(
            Kind == JobKind.Build ? null : Replaces, s.BuildsFolder,
            Channel, Version, s.Platform);
        // Cleared first, so a second Place drops a rename from an earlier placement.
        renameFrom = renameTo = null;
        // A plain build never moves a folder; an update or rebuild moves the old one only when the
        // folders differ.
        if (Kind != JobKind.Build && Replaces != null
            && !BuildRegistry.SameFolder(Replaces.Folder, InstallDir)) {
            renameFrom = Replaces.Folder;
            renameTo = InstallDir;
        }
    }

    public FoundGameFile? Picked { get; set; }
    public Toolchain? Tools { get; set; }
    public bool ToolsDownloaded { get; set; }
    public bool ToolsEarly { get; set; }
    public TimeSpan ToolsTime { get; set; }
    public bool AdvancedOpen { get; set; }
    public bool Cold { get; set; }
    public FilesStepViewModel? Files { get; set; }
    public SettingsStepViewModel? Settings { get; set; }

    public string Verb => Kind switch {
        JobKind.Rebuild => "Rebuild ",
        JobKind.Update => Older ? "Go back to " : "Update to ",
        _ => "Build "
    };

    public string StartText => Tr.F(Kind switch {
        JobKind.Rebuild => "Rebuild {0}",
        JobKind.Update => Older ? "Go back to {0}" : "Update to {0}",
        _ => "Build {0}"
    }, Shown);

    public void Stop() {
        // Benign: the token source can already be disposed when the window closes late.
        try { Cancel.Cancel(); } catch (ObjectDisposedException) { }
    }
}
