using LongshotLauncher.Core;

namespace LongshotLauncher;

/// <summary>
/// The player's choice about crash reports, handed to the game before it starts. The game does the rest: after a
/// crash it posts its report on Longshot's crash issue by itself when the choice file in its folder says
/// <c>send=1</c>, and otherwise opens its crash window as usual. The file sits beside the performance choice
/// (<see cref="PerfReports.ChoiceName"/>) and reads the same way.
/// </summary>
public static class CrashReports
{
    /// <summary>The file in the game's folder naming what the game does after a crash.</summary>
    public const string ChoiceName = "longshot_crash.ini";

    /// <summary>
    /// Writes the choice into the game's folder, or takes it away when sending is off, so the game started next
    /// follows the setting. A folder that cannot be written keeps what it had: the game still starts.
    /// </summary>
    public static void BeforePlay(string folder, bool send)
    {
        var path = Path.Combine(folder, ChoiceName);
        try
        {
            if (!send)
            {
                File.Delete(path);
                return;
            }
            File.WriteAllText(path + ".tmp", "send=1\n");
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Add($"crash reports: the choice in {folder} not written: {e.Message}");
        }
    }
}
