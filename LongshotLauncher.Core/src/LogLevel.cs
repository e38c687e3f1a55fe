namespace LongshotLauncher.Core;

public enum LogLevel
{
    Error,
    Warning,
    Info,
    Debug,
    Trace,
}
