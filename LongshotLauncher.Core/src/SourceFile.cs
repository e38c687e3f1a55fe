namespace LongshotLauncher.Core;

/// <summary>One file of an assembled pull-request build about to be cached.</summary>
public sealed record SourceFile(string Path, byte[] Bytes, bool Executable);
