using System.Text;

namespace LongshotLauncher.Core;

// Finds the log a crashed game left in its build folder and reads what went
// wrong from its end.
public static class CrashCheck
{
    public const string LogName = "longshot_log.txt";
    public const string LogsFolder = "logs";
    /// <summary>
    /// 196608 = 192 × 1024, so the last 192 KiB of the log are read.
    /// </summary>
    public const int LogTailBytes = 196608;

    // The newer of the log in the logs folder and the one beside the game.
    public static string? LogPath(string buildFolder)
    {
        string? newest = null;
        long newestTicks = long.MinValue;
        // A missing file is skipped, and with neither file there the result is null. On equal
        // write times the logs-folder copy wins, since only a strictly newer file replaces it.
        foreach (var path in new[] { Path.Combine(buildFolder, LogsFolder, LogName), Path.Combine(buildFolder, LogName) })
        {
            if (!File.Exists(path)) continue;
            long ticks = File.GetLastWriteTimeUtc(path).Ticks;
            if (ticks > newestTicks)
            {
                newestTicks = ticks;
                newest = path;
            }
        }
        return newest;
    }

    // The last max bytes of the log, starting at a whole line, read while the
    // game may still be writing it.
    public static string Tail(string path, int max = LogTailBytes)
    {
        // Sharing write and delete lets the game keep writing, or remove, the log while it is
        // read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // A log shorter than max is read whole.
        long start = Math.Max(0L, stream.Length - max);
        stream.Seek(start, SeekOrigin.Begin);
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        if (start > 0)
        {
            // The seek can land mid-line or inside a UTF-8 character, so everything up to the
            // first newline is dropped. With no newline the text is kept as read.
            int newline = text.IndexOf('\n');
            if (newline >= 0)
                text = "[the log's start left out]\n" + text.Substring(newline + 1);
        }
        return text;
    }

    // A crash from a log written after seenTicks and not before notBeforeTicks.
    public static Found? Find(string buildFolder, long seenTicks, long notBeforeTicks = 0,
                              string? vendor = null)
    {
        try
        {
            var log = LogPath(buildFolder);
            if (log == null) return null;
            long ticks = File.GetLastWriteTimeUtc(log).Ticks;
            // A log no newer than seenTicks was already seen. Passing a Found's WriteTicks back as
            // seenTicks therefore reports each log once.
            if (ticks <= seenTicks || ticks < notBeforeTicks) return null;
            var problem = Problems.FromLog(Tail(log, LogTailBytes).Split('\n'), vendor);
            return problem == null ? null : new Found(problem, log, ticks);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public sealed record Found(Problem Problem, string Log, long WriteTicks);
}
