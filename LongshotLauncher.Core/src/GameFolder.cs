namespace LongshotLauncher.Core;

/// <summary>
/// What makes a folder a Longshot game folder, as the builder leaves it. The builder writes <see cref="VersionFile"/>
/// (the version's tag, one line) as soon as it starts on a folder, and the game program
/// (<see cref="Platforms.GameExe"/>) last, once the game is made. So a folder with the version file and no program is
/// a game folder whose build did not finish: the launcher may still list, replace or delete it, but not play it.
/// </summary>
public static class GameFolder
{
    /// <summary>The file that names the version a folder holds: its first line that is not blank or a # comment.</summary>
    public const string VersionFile = "longshot_version.txt";

    /// <summary>The game's own language file, written by the builder for the build's language (and by the Hookshot
    /// settings import).</summary>
    public const string LanguageFile = "language.txt";

    /// <summary>NVIDIA's DLSS library beside the game: the Windows one by name, the Linux one by the start of its
    /// versioned name.</summary>
    private const string DlssWindows = "nvngx_dlss.dll", DlssLinux = "libnvidia-ngx-dlss.so";

    /// <summary>The game program a folder holds, or would hold once built.</summary>
    public static string ExePath(string folder, Platform platform) => Path.Combine(folder, Platforms.GameExe(platform));

    /// <summary>Whether the folder is a game folder at all, built or not: the only kind the launcher deletes, renames
    /// into or lists as left over. Its version file or its game program says so; marks an unpack left, on their own,
    /// do not.</summary>
    public static bool IsGameFolder(string folder, Platform platform) =>
        Directory.Exists(folder) && (File.Exists(Path.Combine(folder, VersionFile)) || IsBuilt(folder, platform));

    /// <summary>Whether the folder holds a finished game: its program is there, since the builder writes it last.</summary>
    public static bool IsBuilt(string folder, Platform platform) => File.Exists(ExePath(folder, platform));

    /// <summary>The version the folder was built from, or null when it names none, or one that is no tag a folder
    /// could be named by.</summary>
    public static string? Version(string folder) =>
        FirstLine(Path.Combine(folder, VersionFile)) is { } version && Versions.IsTagName(version) ? version : null;

    /// <summary>The language the game in the folder speaks, in the game's list; null when it says none the game
    /// has.</summary>
    public static string? Language(string folder) => Languages.Normalize(FirstLine(Path.Combine(folder, LanguageFile)));

    /// <summary>Whether NVIDIA's DLSS library sits beside the game: how a folder from before builds recorded their
    /// upscalers tells whether it has DLSS.</summary>
    public static bool HasDlss(string folder)
    {
        try
        {
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder).Select(Path.GetFileName).Any(name =>
                string.Equals(name, DlssWindows, StringComparison.OrdinalIgnoreCase)
                || name?.StartsWith(DlssLinux, StringComparison.Ordinal) == true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The first line of a small text file that is neither blank nor a # comment, trimmed; null when the
    /// file is missing, unreadable or says nothing.</summary>
    private static string? FirstLine(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // ReadLines reads lazily and drops a UTF-8 byte order mark, so only the start of the file is read.
            foreach (string line in File.ReadLines(path))
            {
                string trimmed = line.Trim();
                if (trimmed.Length > 0 && !trimmed.StartsWith('#'))
                {
                    return trimmed;
                }
            }
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
