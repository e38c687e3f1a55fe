namespace LongshotLauncher.Core;

/// <summary>
/// A fix a launcher screen can offer: its kind, its label and, for some, a link.
/// </summary>
public sealed record Fix(FixKind Kind, string Label, string? Link = null);
