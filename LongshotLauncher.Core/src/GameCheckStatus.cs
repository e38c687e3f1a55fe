namespace LongshotLauncher.Core;

public enum GameCheckStatus
{
    /// <summary>
    /// Supported is the zero value, so a default GameCheckStatus reads as Supported.
    /// </summary>
    Supported,
    OtherVersion,
    Unreadable,
    CheckFailed,
}
