namespace LongshotLauncher.Core;

/// <summary>A build that could be taken, and whether it is the one that was.</summary>
public sealed record OtherBuild(string Folder, string Version, string Channel, bool Default);

/// <summary>How taking a build went, for the window to say.</summary>
public sealed record OtherTaken(IReadOnlyList<BuildEntry> Added, bool SavesCopied, string? SavesLeft, bool Busy = false);
