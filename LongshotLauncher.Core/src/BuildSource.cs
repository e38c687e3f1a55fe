namespace LongshotLauncher.Core;

/// <summary>
/// Where a build comes from.
/// </summary>
public abstract record BuildSource
{
    /// <summary>
    /// Records, so two sources with equal fields compare equal.
    /// </summary>
    public sealed record Nup(string Path) : BuildSource;
    public sealed record Folders(string Romfs, string Exefs) : BuildSource;
    public sealed record Update(string Folder) : BuildSource;
}
