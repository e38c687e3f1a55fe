namespace LongshotLauncher.Core;

public enum Platform
{
    /// <summary>
    /// Windows is the zero value, so an unset Platform reads as Windows.
    /// </summary>
    Windows,
    Linux,
}

/// <summary>The platform a launcher runs on, and what follows from it.</summary>
public static class Platforms
{
    /// <summary>The platform this process is running on.</summary>
    public static Platform Current =>
        System.OperatingSystem.IsWindows() ? Platform.Windows : Platform.Linux;

    /// <summary>The executable a game's folder holds.</summary>
    public static string GameExe(Platform platform) => platform == Platform.Windows ? "longshot.exe" : "longshot";
}
