namespace LongshotLauncher.Core;

public enum BackupKind
{
    /// <summary>
    /// Import is the zero value, so a default BackupKind reads as Import.
    /// </summary>
    Import,
    Export,
    Hookshot,
    Restore,
    Gather,
    Delete,
    Edit,
    Other,
}
