namespace LongshotLauncher.Core;

/// <summary>What a settings copy wrote, from where, and where the old files were backed up.</summary>
/// <param name="SkippedKeys">Keys that were left as the target had them.</param>
public sealed record HookshotSettingsCopy(
    string Source,
    string Target,
    IReadOnlyList<string> Files,
    string? Backup,
    IReadOnlyList<string> SkippedKeys,
    string? Language = null);
