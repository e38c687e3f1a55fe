using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// Replacing the people's names in what may leave the player's machine in a report, so that a report explains the
/// machine without naming who is using it.
/// </summary>
public static class Privacy
{
    /// <summary>What a person's name is put back as.</summary>
    public const string User = "<user>";

    /// <summary>What a Windows user's home is put back as, slashes either way.</summary>
    public const string WindowsHome = "%USERPROFILE%";

    /// <summary>What a Linux user's home is put back as.</summary>
    public const string LinuxHome = "~";

    /// <summary>The shortest name that is replaced.</summary>
    public const int MinName = 2;

    /// <summary>What may follow a folder's name: a separator, a line end, the text's end, a quote or bracket, a
    /// sentence's full stop, or a space not followed by more of a path.</summary>
    private const string FolderEnd = "(?=[\\\\/]|[\\r\\n]|$|[\"'`<>|)\\]},;:?*]|\\.(?:\\s|$)|[ \\t](?![^\\s\\\\/\"'<>|]*[\\\\/]))";

    /// <summary>The text with the home folder and the users' names as folder names replaced. Without a home, the
    /// current user's home and name are used; a Windows home is matched without regard to case, and a name there
    /// also in its short 8.3 form.</summary>
    public static string Scrub(string text, string? home = null, System.Collections.Generic.IEnumerable<string>? users = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        bool own = home is null;
        home ??= System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        string trimmed = home.TrimEnd('/', '\\');
        bool windows = trimmed.Contains('\\') || (trimmed.Length > 1 && trimmed[1] == ':')
            || (trimmed.Length == 0 && System.OperatingSystem.IsWindows());
        text = HomeFolder(text, trimmed, windows);

        System.Collections.Generic.IEnumerable<string> names = users ?? (own ? new[] { System.Environment.UserName } : []);
        string last = trimmed.Length <= 3 ? "" : trimmed.Split('\\', '/')[^1];
        foreach (string name in names.Append(last)
            .Where(n => n.Trim().Length >= MinName)
            .Distinct(windows ? System.StringComparer.OrdinalIgnoreCase : System.StringComparer.Ordinal)
            .OrderByDescending(n => n.Length))
        {
            string pattern = Spaced(name);
            if (windows)
            {
                string? shortName = ShortName(name);
                if (shortName is not null)
                {
                    pattern = $"(?:{pattern}|{Regex.Escape(shortName)}~[0-9]{{1,6}})";
                }
            }

            text = Regex.Replace(text, @"(?<=[\\/])" + pattern + FolderEnd, User,
                windows ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        return text;
    }

    /// <summary>The text with the home folder's path replaced; a home of a drive or the root alone is left.</summary>
    private static string HomeFolder(string text, string home, bool windows)
    {
        if (home.Length <= 3)
        {
            return text;
        }

        string[] parts = home.Split(windows ? new[] { '\\', '/' } : new[] { '/' });
        string path = string.Join(windows ? @"[\\/]{1,2}" : "/", parts.Select(Spaced));
        string before = windows ? "" : @"(?<![\w.-])";
        return Regex.Replace(text, before + path + FolderEnd, windows ? WindowsHome : LinuxHome,
            windows ? RegexOptions.IgnoreCase : RegexOptions.None);
    }

    /// <summary>A name as a pattern, a space in it also matching its URL form.</summary>
    private static string Spaced(string name) => Regex.Escape(name).Replace("\\ ", "(?:\\ |%20)");

    /// <summary>The first six characters of a name's 8.3 short form, or null when the name needs none.</summary>
    private static string? ShortName(string name)
    {
        var kept = new System.Text.StringBuilder();
        foreach (char c in name.ToUpperInvariant())
        {
            if (c is ' ' or '.')
            {
                continue;
            }

            kept.Append(c < 128 && (char.IsLetterOrDigit(c) || "!#$%&'()-@^_`{}~".Contains(c)) ? c : '_');
        }

        return (name.Length <= 8 && kept.ToString() == name.ToUpperInvariant()) || kept.Length == 0
            ? null
            : kept.ToString()[..System.Math.Min(6, kept.Length)];
    }
}
