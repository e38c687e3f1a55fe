using System.ComponentModel;
using System.Globalization;

namespace LongshotLauncher.Core;

/// <summary>
/// The launcher's own log: every line goes to the file opened in the home's logs folder, when one is open, and to a
/// short memory of the last lines, which a bug report copies. Writing it never fails the launcher.
/// </summary>
public static class LauncherLog
{
    /// <summary>How many lines are remembered for <see cref="Tail"/>.</summary>
    private const int Kept = 1000;

    private static readonly object gate = new();
    private static readonly Queue<string> last = new();
    private static StreamWriter? writer;

    /// <summary>The open log file, or "" while none is open.</summary>
    public static string FilePath { get; private set; } = "";

    /// <summary>
    /// Opens the log file in a folder, beginning with a line that says who wrote it. Rolling keeps the run before
    /// as <c>name.1.log</c> and starts the file afresh; without it the file is added to.
    /// </summary>
    public static void OpenFile(string folder, string firstLine, string file = "launcher.log", bool roll = true)
    {
        lock (gate)
        {
            CloseFile();
            var path = Path.Combine(folder, file);
            try
            {
                Directory.CreateDirectory(folder);
                if (roll && File.Exists(path))
                    File.Move(path, Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + ".1" + Path.GetExtension(file)), overwrite: true);
                writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                FilePath = path;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A home that cannot be written still runs a launcher; its lines stay in memory.
                writer = null;
            }
        }
        Add(firstLine);
    }

    /// <summary>Lets go of the file, so its folder can be deleted; later lines stay in memory only.</summary>
    public static void CloseFile()
    {
        lock (gate)
        {
            writer?.Dispose();
            writer = null;
            FilePath = "";
        }
    }

    /// <summary>Adds one line, stamped with the local time.</summary>
    public static void Add(string line)
    {
        var stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line;
        lock (gate)
        {
            last.Enqueue(stamped);
            while (last.Count > Kept) last.Dequeue();
            try { writer?.WriteLine(stamped); }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // A disk that filled up stops the file, not the launcher.
                writer = null;
            }
        }
    }

    /// <summary>The last lines written, oldest first.</summary>
    public static IReadOnlyList<string> Tail(int count)
    {
        lock (gate) return last.Skip(Math.Max(0, last.Count - count)).ToList();
    }

    /// <summary>
    /// An exception filter for the failures a step that may fail expects (a program that cannot start, a file
    /// that cannot be read, a wait that ran out): notes the failure and catches it. Anything else passes on.
    /// </summary>
    public static bool Fails(Exception e)
    {
        if (e is not (IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException
            or OperationCanceledException or NotSupportedException))
            return false;
        Add($"failed: {e.GetType().Name}: {e.Message}");
        return true;
    }

    /// <summary>A download address as the log shows it: without its query, which may carry a token.</summary>
    public static string Link(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path) : url;

    /// <summary>
    /// Notes an exception nobody caught, in the log and, given the logs folder, in a crash file of its own there,
    /// so that what ended the launcher survives the next start's rolled log.
    /// </summary>
    public static void Crash(string what, object? error, string? folder = null)
    {
        var text = $"{what}: {error}";
        Add("crash: " + text);
        if (folder is null) return;
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log"),
                $"Longshot Launcher {SelfUpdate.OwnTag()}; {BugReport.System()}\n{text}\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A crash that cannot be written down is still in the log's memory.
        }
    }
}
