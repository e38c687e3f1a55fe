using System.Diagnostics;

namespace LongshotLauncher.Core;

/// <summary>
/// the bits that prepare the game to run: the environment it gets, its user folder and how
/// its process is started
/// </summary>
public static class GamePlay
{
    /// <summary>
    /// the environment the game runs with: on Windows the current variables as they are, elsewhere
    /// without the ones the launcher doesn't want; never an update check when run from the launcher
    /// </summary>
    public static Dictionary<string, string> Environment(Platform platform, IReadOnlyDictionary<string, string> current,
                                                          int intelCompiles = IntelCompilesAuto, bool intelLongerLimits = false)
    {
        // names are matched ignoring case on Windows and exactly elsewhere; off Windows
        // LONGSHOT_NFC_DIR is kept although it has a dropped prefix, and LD_LIBRARY_PATH always
        // goes
        var environment = platform == Platform.Windows
            ? new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(
                current.Where(kv => (kv.Key == "LONGSHOT_NFC_DIR"
                    || !Dropped.Any(p => kv.Key.StartsWith(p, StringComparison.Ordinal))) && kv.Key != "LD_LIBRARY_PATH").ToDictionary(kv => kv.Key, kv => kv.Value),
                StringComparer.Ordinal);
        // set after the copy so an inherited value is overridden
        environment["LONGSHOT_NO_UPDATE_CHECK"] = "1";
        if (platform == Platform.Windows && IntelCompilesValue(intelCompiles) is { } value)
            environment[IntelCompilesVar] = value;
        // the longer RX compile-stall limits, when asked for
        if (platform == Platform.Windows && intelLongerLimits)
            foreach (var (flag, longer) in IntelLongerLimits)
                environment[flag] = longer;
        return environment;
    }

    public static string? UserFolder(SaveEnvironment env, string folder)
    {
        if (env.Platform == Platform.Windows)
            return env.LongshotRoot;
        var overlay = Path.Combine(folder, "user");
        try
        {
            // any entry named "user" counts, even a link whose target is gone, and then there is
            // no user folder
            if (Directory.Exists(overlay) || File.Exists(overlay) || new FileInfo(overlay).LinkTarget is not null)
                return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return env.LongshotRoot;
    }

    /// <summary>
    /// the game process start: the binary in the folder, run from that folder, with the environment
    /// above and the user flag through when given. current: the variables to start from, the
    /// current environment when absent
    /// </summary>
    public static ProcessStartInfo StartInfo(string folder, Platform platform,
                                             IReadOnlyDictionary<string, string>? current = null,
                                             string? user = null, int intelCompiles = IntelCompilesAuto, bool intelLongerLimits = false)
    {
        // a variable with no value comes through as ""
        current ??= System.Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");
        var start = new ProcessStartInfo(GameFolder.ExePath(folder, platform)) { UseShellExecute = false, WorkingDirectory = folder };
        if (user is not null)
        {
            // an argument list entry, so a user with spaces stays one argument
            start.ArgumentList.Add("--user");
            start.ArgumentList.Add(user);
        }
        // the start info comes filled with this process's environment, so clear it first or the
        // variables dropped above would still reach the game
        start.Environment.Clear();
        foreach (var (name, value) in Environment(platform, current, intelCompiles, intelLongerLimits))
            start.Environment[name] = value;
        return start;
    }

    private static readonly string[] Dropped = ["LONGSHOT_", "PYTHON", "APPDIR", "APPIMAGE", "ARGV0", "OWD"];

    /// <summary>the renderer's compile switch: unset as we find it (auto), "1" side by side,
    /// or "0" to compile one at a time</summary>
    public const string IntelCompilesVar = "RX_VK_NO_INTEL_SERIAL";
    public const int IntelCompilesAuto = 0, IntelCompilesSideBySide = 1, IntelCompilesOneAtATime = 2;
    /// <summary>
    /// choices don't match their values: 2 gives "0", 1 gives "1", and 0 or anything else leaves
    /// the variable as inherited
    /// </summary>
    public static string? IntelCompilesValue(int choice) => choice switch { IntelCompilesOneAtATime => "0", IntelCompilesSideBySide => "1", _ => null };

    /// <summary>the longer RX compile-stall limits (seconds)</summary>
    public static readonly (string Flag, string Longer)[] IntelLongerLimits =
        [("RX_VK_PREPARE_STALL_S", "1800"), ("RX_VK_PRECOMPILE_STALL_S", "180"), ("RX_VK_PREDICT_STALL_S", "180")];
}
