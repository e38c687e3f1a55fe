namespace LongshotLauncher.Core;

/// <summary>A game folder on disk that the list of builds doesn't hold, and the version it carries, if it says.</summary>
public sealed record Leftover(string Folder, string? Version)
{
    /// <summary>How the leftover is named to a person: its version, else its folder's name.</summary>
    public string Shown => Version is { } version ? Versions.Shown(version) : Path.GetFileName(Folder);
}
