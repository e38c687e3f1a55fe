namespace LongshotLauncher.Core;

public enum SaveRefusal
{
    Other,
    Running,
    Waiting,
    Exists,
}
