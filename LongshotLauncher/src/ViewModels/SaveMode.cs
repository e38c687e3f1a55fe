namespace LongshotLauncher.ViewModels;

/// <summary>Which way the saves page moves saves: into Longshot, out of it, or back from a backup.</summary>
public enum SaveMode
{
    Import,
    Export,
    Restore,
}

/// <summary>How a save move ended: done, refused while a game runs, refused while a save is still being written, or failed.</summary>
public enum SaveResult
{
    Done,
    Running,
    Waiting,
    Failed,
}
