namespace LongshotLauncher.Core;

/// <summary>
/// Where the running launcher's own file is and what kind of copy it is: the one installed for the user, a portable
/// one (a <see cref="PortableMarker"/> file beside it keeps its data in <see cref="DataFolder"/> there), or a plain
/// copy started from wherever it was downloaded to. The home, the install offer and the update asset follow from it.
/// </summary>
/// <param name="File">the launcher's own file (its .exe, or the AppImage); null when it runs from no file of its own</param>
public sealed record LauncherLayout(Platform Platform, string? File, LauncherKind Kind)
{
    /// <summary>The file whose presence beside the launcher makes it portable.</summary>
    public const string PortableMarker = "portable";

    /// <summary>The folder beside a portable launcher that holds everything it keeps.</summary>
    public const string DataFolder = "LongshotLauncher-data";

    /// <summary>The layout of the running copy, read afresh (the portable marker may just have been written).</summary>
    public static LauncherLayout Current(Platform platform)
    {
        var file = SelfUpdate.CurrentFile(platform);
        if (file is null) return new(platform, null, LauncherKind.Plain);
        var kind = platform == Platform.Windows && string.Equals(Path.GetFullPath(file), InstalledExe(Environment.GetEnvironmentVariable), StringComparison.OrdinalIgnoreCase)
            ? LauncherKind.Installed
            : System.IO.File.Exists(Path.Combine(Path.GetDirectoryName(file)!, PortableMarker))
                ? LauncherKind.Portable
                : LauncherKind.Plain;
        return new(platform, file, kind);
    }

    /// <summary>The home a portable copy keeps beside its file; null for every other kind.</summary>
    public string? PortableHome => Kind == LauncherKind.Portable && File is not null
        ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(File))!, DataFolder)
        : null;

    /// <summary>
    /// Whether this start offers to install: only a released Windows launcher started from its own file that is
    /// neither installed nor portable, and not pointed at a home of its own by <see cref="LauncherHome.Variable"/>.
    /// </summary>
    public bool OffersInstall(string tag, Func<string, string?> getenv) =>
        Platform == Platform.Windows && Kind == LauncherKind.Plain && File is not null && tag != "dev"
        && getenv(LauncherHome.Variable) is not { Length: > 0 };

    /// <summary>
    /// The release asset this copy updates from: a portable Windows copy takes the portable archive, every other
    /// copy the launcher of its platform.
    /// </summary>
    public string UpdateKey => Platform == Platform.Windows && Kind == LauncherKind.Portable
        ? ReleaseManifest.WindowsPortable
        : ReleaseManifest.PlatformKey(Platform);

    /// <summary>The user's local application data folder on Windows.</summary>
    public static string LocalAppData(Func<string, string?> getenv) =>
        getenv("LOCALAPPDATA") is { Length: > 0 } local ? local : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The folder an install puts the launcher in: the user's own programs folder, so no administrator is asked.</summary>
    public static string InstallFolder(Func<string, string?> getenv) =>
        Path.GetFullPath(Path.Combine(LocalAppData(getenv), "Programs", "LongshotLauncher"));

    /// <summary>The installed launcher's file.</summary>
    public static string InstalledExe(Func<string, string?> getenv) => Path.Combine(InstallFolder(getenv), "LongshotLauncher.exe");
}
