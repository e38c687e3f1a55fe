using System.IO;
using System.Text;

namespace LongshotLauncher.Core;

/// <summary>
/// A settings file that the shared one replaced, and the backup taken of it.
/// </summary>
/// <param name="From">The main directory whose settings file the shared one replaced.</param>
/// <param name="To">The backup taken of it.</param>
public sealed record SettingsCarried(string From, string To);

/// <summary>
/// Carrying one folder's settings file (longshot_options.ini) into another: the file's own lines are kept,
/// while the compile_shaders flag comes from the other file.
/// </summary>
public static class SettingsCarry
{
    /// <summary>Longshot's settings file, in every Longshot directory.</summary>
    public const string FileName = "longshot_options.ini";

    /// <summary>
    /// The largest settings file that is read; a larger one is not used.
    /// </summary>
    public const int MaxFileSize = 262_144;

    /// <summary>
    /// Key names are compared case-sensitively, so only exactly "compile_shaders" is this flag.
    /// </summary>
    private const string Build = "compile_shaders";

    //  A line's key and value, trimmed; no key for blanks, comments and lines without one.
    static (string? Key, string Value) Line(string line)
    {
        // "# x" and "; x" are comments, "=v" has no key, and " a = b " gives ("a", "b").
        line = line.Trim();
        if (line.Length == 0 || line[0] is '#' or ';')
        {
            return (null, "");
        }
        var at = line.IndexOf('=');
        return at <= 0 ? (null, "") : (line[..at].Trim(), line[(at + 1)..].Trim());
    }

    /// <summary>
    /// The player's settings from his other builds, carried into this folder's settings file when neither it nor the
    /// shared user folder's has any: the newest settings file among the other folders is taken, with this folder's
    /// own compile_shaders flag. Returns the file carried from, or null when nothing was carried.
    /// </summary>
    public static string? Fill(string folder, string user, IEnumerable<string> folders)
    {
        var target = Path.Combine(folder, FileName);
        var own = Read(target, out var usable);
        if (!usable || own is not null && HasSettings(own)) return null;
        if (Read(Path.Combine(user, FileName), out _) is { } shared && HasSettings(shared)) return null;
        foreach (var path in folders.Where(f => !Same(f, folder)).Select(f => Path.Combine(f, FileName))
                     .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc))
        {
            if (Read(path, out var readable) is not { } text || !readable || !HasSettings(text)) continue;
            AtomicFile.Write(target, Merge(own, text));
            return path;
        }
        return null;
    }

    /// <summary>
    /// Whether the text sets any key but the compile_shaders flag.
    /// </summary>
    public static bool HasSettings(string text) => text.Split('\n').Select(l => Line(l).Key).Any(k => k is not null and not Build);

    //  The source file's lines with the build flag taken from the built one.
    internal static string Merge(string? build, string source)
    {
        // One CRLF anywhere in the source makes every line of the result CRLF.
        var newline = source.Contains("\r\n") ? "\r\n" : "\n";
        List<string> Lines(string text)
        {
            // Splitting on '\n' and trimming '\r' reads both line endings alike.
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // The empty piece after a final newline is dropped, so repeated carries add no blank
            // lines.
            if (lines.Count > 0 && lines[^1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            return lines;
        }
        // Every line but the build flag's, then the built file's line for the flag, or none when it has
        // none (the engine's default then stands).
        var keep = Lines(source).Where(l => Line(l).Key != Build).ToList();
        // Every flag line of the built file is kept, in order; a null built file adds none.
        keep.AddRange(Lines(build ?? "").Where(l => Line(l).Key == Build));
        // Always ends with a newline: an empty source and no flag give just the newline.
        return string.Join(newline, keep) + newline;
    }

    /// <summary>
    /// The file's text as strict UTF-8. Usable when the path holds a plain file no larger than
    /// MaxFileSize, or nothing at all; not usable for a directory, a link or a file that cannot be read.
    /// </summary>
    static string? Read(string path, out bool usable)
    {
        // Starts unusable, so every early return and caught failure reports false unless set
        // otherwise.
        usable = false;
        try
        {
            var info = new FileInfo(path);
            // Directories, links and reparse points are refused before anything is read.
            if (Directory.Exists(path) || info.LinkTarget is not null || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            // A missing file is usable with no text: there is simply nothing there yet.
            usable = true;
            if (!info.Exists)
            {
                return null;
            }
            // Above 262,144 bytes (256 KiB) the file is not used at all.
            if (info.Length > MaxFileSize)
            {
                usable = false;
                return null;
            }
            // A throwing decoder: a file that is not UTF-8 is no settings file to carry anything from.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A file that vanished or cannot be read is not a file to copy either.
            usable = false;
            return null;
        }
    }

    /// <summary>
    /// Paths compare case-insensitively only on Windows, and only after full resolution, so
    /// "a/../b" equals "b".
    /// </summary>
    static bool Same(string a, string b) => Path.GetFullPath(a).Equals(Path.GetFullPath(b),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
