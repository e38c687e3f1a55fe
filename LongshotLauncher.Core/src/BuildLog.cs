using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// Log levels read off a line's prefix, with a short and a display name for each.
/// </summary>
public static class LogLevels
{
    public static IReadOnlyList<LogLevel> All { get; } =
        [LogLevel.Error, LogLevel.Warning, LogLevel.Info, LogLevel.Debug, LogLevel.Trace];

    /// <summary>
    /// Matches an optional "[hos ...] " prefix before the tag; untagged lines fall through to Info.
    /// </summary>
    static readonly Regex Tag = new(@"^(?:\[hos [^\]\r\n]*\] )?\[(error|warn|debug|trace)\] ",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// "error: " is checked first; a "trace" tag reaches the default arm.
    /// </summary>
    public static LogLevel Of(string line) =>
        line.StartsWith("error: ", StringComparison.Ordinal) ? LogLevel.Error
            : Tag.Match(line) is { Success: true } m ? m.Groups[1].Value switch
            {
                "error" => LogLevel.Error, "warn" => LogLevel.Warning,
                "debug" => LogLevel.Debug, _ => LogLevel.Trace,
            } : LogLevel.Info;

    public static string Prefix(LogLevel level) => level switch
    {
        LogLevel.Error => "ERR", LogLevel.Warning => "WRN", LogLevel.Info => "INF",
        LogLevel.Debug => "DBG", _ => "TRC",
    };

    public static string Name(LogLevel level) => level switch
    {
        LogLevel.Error => "Errors", LogLevel.Warning => "Warnings", LogLevel.Info => "Info",
        LogLevel.Debug => "Debug", _ => "Trace",
    };
}

/// <summary>
/// The launcher's copy of a build's log, with each line's level.
/// </summary>
public sealed class BuildLog
{
    readonly List<string> lines = new();
    readonly List<LogLevel> levels = new();

    public void Add(string line)
    {
        // Classified outside the lock so the regex never holds it.
        var level = LogLevels.Of(line);
        // Both lists change under one lock so each index pairs a line with its level.
        lock (lines) { lines.Add(line); levels.Add(level); }
    }

    public int Count { get { lock (lines) return lines.Count; } }

    public IReadOnlyList<string> Last(int limit)
    {
        // A limit of zero or less yields nothing; a limit above the count yields every line.
        lock (lines) return lines.Skip(Math.Max(0, lines.Count - limit)).ToList();
    }

    public IReadOnlyList<string> Tail(LogLevel most, string? search, int limit) =>
        TailWithLevels(most, search, limit).Select(l => l.Line).ToList();

    /// The tail with each line's level.
    public IReadOnlyList<(LogLevel Level, string Line)> TailWithLevels(
        LogLevel most, string? search, int limit)
    {
        // Walks back from the newest line and stops once the limit is reached.
        var term = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        var kept = new List<(LogLevel Level, string Line)>();
        lock (lines)
            for (var i = lines.Count - 1; i >= 0 && kept.Count < limit; i--)
                if (levels[i] <= most && (term is null ||
                    lines[i].Contains(term, StringComparison.OrdinalIgnoreCase)))
                    kept.Add((levels[i], lines[i]));
        // Collected newest-first, then turned back to oldest-first.
        kept.Reverse();
        return kept;
    }
}
