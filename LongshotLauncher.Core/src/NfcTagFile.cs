namespace LongshotLauncher.Core;

/// <param name="Path">Where the tag is.</param>
/// <param name="Name">The tag's name.</param>
/// <param name="Format">The tag's format, if known.</param>
/// <param name="Model">The tag's model, if known.</param>
/// <param name="Uid">The tag's own serial number.</param>
/// <param name="Problem">What is wrong with the file, or null if nothing is.</param>
public sealed record NfcTagFile(string Path, string Name, string? Format, string? Model, string? Uid, string? Problem)
{
    /// <summary>
    /// The file's name without its folder.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// A file is valid exactly when no problem was found with it.
    /// </summary>
    public bool Valid => Problem is null;
}
