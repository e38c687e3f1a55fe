namespace LongshotLauncher.Core;

public enum StageState
{
    /// <summary>
    /// Waiting is the zero value, so a new StageState starts as Waiting.
    /// </summary>
    Waiting,
    Running,
    Done,
    Skipped,
}
