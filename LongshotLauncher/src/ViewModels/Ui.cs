using Avalonia.Threading;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public static class ShownPath {
    /// <summary>
    /// The path with your own folder written as ~, because the window's path slot is capped
    /// only by its width and a user folder would otherwise crowd the text right out.
    /// </summary>
    public static string Of(string path) {
        // Windows paths are returned as they are; null comes back as an empty string.
        if (string.IsNullOrEmpty(path) || OperatingSystem.IsWindows()) return path ?? "";
        // GetFolderPath is what GUI programs use on every platform, so a $HOME that differs
        // from the account's home directory still shortens.
        // A trailing slash is dropped, so "/home/ann/" and "/home/ann" match alike.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/');
        // Root, or a HOME that is not absolute, is no prefix worth matching on: the check
        // below would shorten every path on the machine to "~/...".
        if (home.Length <= 1) return path;
        if (path == home) return "~";
        // The slash after home keeps "/home/annex" from shortening under "/home/ann";
        // "/home/ann/games" becomes "~/games".
        return path.StartsWith(home + "/", StringComparison.Ordinal)
            ? "~" + path[home.Length..] : path;
    }

    /// <summary>
    /// The inverse, at paste time: a typed ~ path is handed to a native dialog and to disk
    /// services as a literal directory name, where it fails and the user is told the path does
    /// not exist. Expanded again, ~ means what the display abbreviates from.
    /// </summary>
    public static string Typed(string path) {
        if (OperatingSystem.IsWindows()) return path;
        // Only "~" and "~/…" expand; "~other/x" is left as typed.
        if (path != "~" && !path.StartsWith("~/", StringComparison.Ordinal)) return path;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            .TrimEnd('/');
        return home + path[1..];
    }
}

public static class Ui {
    /// <summary>Where worker output lands; settable, so it can run inline instead.</summary>
    public static Action<Action> Post { get; set; } = a => Dispatcher.UIThread.Post(a);
}
