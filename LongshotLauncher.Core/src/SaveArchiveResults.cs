using System.IO.Compression;

namespace LongshotLauncher.Core;

public sealed record SaveArchiveContents(string Path, IReadOnlyList<SaveSlot> Slots, IReadOnlyList<string> Problems,
    bool Whole)
{
    /// <summary>
    /// Depends only on Problems, so Valid can be true while Whole is false.
    /// </summary>
    public bool Valid => Problems.Count == 0;
}

/// <summary>What was written, and which of the source's folders made it in.</summary>
public sealed record ZipWritten(string Zip, int Files, IReadOnlyList<SaveSlot> Slots, IReadOnlyList<string> Skipped);

/// <summary>A zip unpacked to folders, deleted again on dispose.</summary>
public sealed class UnpackedSaves(string root, string folder, bool whole, IReadOnlyList<string> problems) : IDisposable
{
    public string Root { get; } = root;
    public string Folder { get; } = folder;
    public bool Whole { get; } = whole;
    public IReadOnlyList<string> Problems { get; } = problems;
    public bool Valid => Problems.Count == 0;

    /// <summary>
    /// Removes Root, not Folder, so Folder is cleaned up only when it sits inside Root.
    /// </summary>
    public void Dispose() => SaveArchive.DeleteQuietly(Root);
}
