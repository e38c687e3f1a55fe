namespace LongshotLauncher.Core;

public enum Platform
{
    /// <summary>
    /// Windows is the zero value, so an unset Platform reads as Windows.
    /// </summary>
    Windows,
    Linux,
}
