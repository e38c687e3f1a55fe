namespace LongshotLauncher.Core;

// One run of text from a release note, with what the markdown around it said.
public sealed record MdSpan(string Text, bool Bold = false, bool Italic = false, bool Code = false, string Link = null);
