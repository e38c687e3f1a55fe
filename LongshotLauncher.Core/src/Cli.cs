namespace LongshotLauncher.Core;

public enum ListKind
{
    /// <summary>
    /// Setup is the zero value, so an unset ListKind reads as Setup.
    /// </summary>
    Setup,
    Linux,
}

public enum LauncherKind
{
    Plain,
    Installed,
    Portable,
}

public enum StartKind
{
    Window,
    Launch,
    Play,
}
