namespace LongshotLauncher.Core;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// A version's tools.lock: one toolchain file per line, fields split by spaces:
///     tool &lt;name&gt; &lt;…&gt; &lt;system&gt; &lt;sha256&gt; &lt;size&gt; &lt;path&gt; &lt;from&gt; &lt;url&gt; [mirror urls…]
/// Blank lines and lines starting with # are skipped. With from "-" the file is saved as it is at path; otherwise
/// from is kept alongside the folder and the file name that path splits into.
/// </summary>
public sealed record Part(string Sha, long Size, string Dest, string? From, string? To, string Url,
    IReadOnlyList<string>? Mirrors = null)
{
    /// <summary>Whether other puts the same content in the same place, sources and size aside.</summary>
    public bool Same(Part other) => other.Sha == Sha && other.Dest == Dest && other.From == From && other.To == To;
}

public sealed record PartsList(ListKind Kind, string Tag, IReadOnlyList<Part> Parts, string Run);

public static class ToolsLock
{
    public const string Run = "LongshotBuilder/LongshotBuilder.exe";
    static readonly Regex Sha256 = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant), Name = new(@"^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>Whether s is a relative name of ASCII letters, digits and . _ - + (and slashes when path), with no empty, . or .. segment.</summary>
    public static bool NameOk(string s, bool path)
    {
        if (s.Length == 0 || s[0] is '/' or '\\') return false;
        foreach (var c in s) if (!char.IsAsciiLetterOrDigit(c) && c is not ('.' or '_' or '-' or '+') && !(path && c is '/' or '\\')) return false;
        // Splitting on both slashes turns a doubled or trailing slash into an empty segment, so
        // "a//b" and "a/" fail.
        foreach (var part in path ? s.Split('/', '\\') : [s]) if (part is "" or "." or "..") return false;
        return true;
    }

    /// <summary>Whether a name is non-empty, does not start with a slash and has no .. segment.</summary>
    public static bool SafeName(string s) => s.Length > 0 && !s.StartsWith('/') && !s.Split('/').Contains("..");

    public static IReadOnlyList<Part> Parse(string text, string system)
    {
        var parts = new List<Part>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The trimmed line is non-empty, so f[0] always exists; nine fields reach up to the
            // first url.
            if (f[0] != "tool" || f.Length < 9) throw new FormatException("Not a tools.lock line: " + line);
            var name = f[1]; var forSystem = f[3]; var sha = f[4]; var dest = f[6]; var from = f[7];
            // Every line is checked before the system filter below, so a bad line for another
            // system still throws. Backslashes pass NameOk but are refused here. NumberStyles.None
            // refuses signs, spaces and separators, and an overflowing size fails TryParse and
            // throws too.
            if (!Name.IsMatch(name) || !Sha256.IsMatch(sha) || !NameOk(dest, true) || dest.Contains('\\')
                || (from != "-" && (!NameOk(from, true) || from.Contains('\\')))
                || !long.TryParse(f[5], NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size <= 0
                || f.Skip(8).Any(u => !u.StartsWith("https://", StringComparison.Ordinal)))
                throw new FormatException("A tools.lock line the builder does not accept: " + line);
            if (forSystem != system) continue;
            // A dest of "bin/gcc/cc.exe" gives the folder "bin/gcc" and the name "cc.exe"; with no
            // slash the folder is ".".
            var slash = dest.LastIndexOf('/');
            var folder = slash < 0 ? "." : dest[..slash];
            var rest = dest[(slash + 1)..];
            var mirrors = f.Skip(9).ToList();
            parts.Add(from == "-"
                ? new Part(sha, size, dest, null, null, f[8], mirrors)
                : new Part(sha, size, folder, from, rest, f[8], mirrors));
        }
        return parts;
    }
}
