namespace LongshotLauncher.Core;

/// <summary>
/// An instance's performance reports: the choice file in the instance's folder that turns sending on, the reports
/// waiting there to be sent, and the command that sends them.
/// </summary>
public static class PerfReports
{
    /// <summary>The file naming what the next launch does about sending.</summary>
    public const string ChoiceName = "longshot_perf.ini";

    /// <summary>The folder reports wait in to be sent.</summary>
    public const string PendingName = "perf_pending";

    /// <summary>The folder a kept report is moved into.</summary>
    public const string SentName = "perf_sent";

    public static string Script(Toolchain tools) => System.IO.Path.Combine(tools.ToolsRoot, "nx2", "perf_report.py");

    /// <summary>Whether the instance's choice file turns sending on.</summary>
    public static bool Ticked(string folder)
    {
        try
        {
            return System.IO.File.ReadLines(System.IO.Path.Combine(folder, ChoiceName))
                .Any(l => l.Trim() == "send=1");
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Whether a send keeps its report afterwards, as on by default.</summary>
    public static bool KeptSent(string folder)
    {
        try
        {
            return !System.IO.File.ReadLines(System.IO.Path.Combine(folder, ChoiceName))
                .Any(l => l.Trim() == "keep_sent=0");
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>Whether reports are waiting in the instance's pending folder.</summary>
    public static bool Waiting(string folder)
    {
        try
        {
            string pending = System.IO.Path.Combine(folder, PendingName);
            return System.IO.Directory.Exists(pending)
                && System.IO.Directory.EnumerateFiles(pending, "*.json").Any();
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The toolchain for the instance's version when it has the report script, or null.</summary>
    public static Toolchain? ToolsFor(string folder, Toolchains tools, System.Func<string, bool>? fileExists = null)
    {
        fileExists ??= System.IO.File.Exists;

        string? version = GameFolder.Version(folder);
        Toolchain? found = version is null ? null : tools.Find(version);
        return found is not null && fileExists(Script(found)) ? found : null;
    }

    /// <summary>What a launch must write and send before it starts the game; null when the file is as it should be.</summary>
    public static (bool? Set, bool Send) Plan(bool on, bool keep, bool ticked, bool kept, bool waiting)
    {
        bool? set = on == ticked && (!on || keep == kept) ? null : on;
        return (set, on && waiting);
    }

    /// <summary>
    /// Before the game starts: writes the instance's choice when it differs from the settings, and sends what
    /// an earlier run left waiting with the instance's own tools, without waiting for the send. A send that
    /// can't start is logged and the game starts all the same.
    /// </summary>
    public static void BeforePlay(string folder, bool on, bool keep, Toolchains tools)
    {
        var (set, send) = Plan(on, keep, Ticked(folder), KeptSent(folder), Waiting(folder));
        if (set is { } write)
        {
            SetSending(folder, write, keep);
        }

        if (!send)
        {
            return;
        }

        if (ToolsFor(folder, tools) is not { } chain)
        {
            LauncherLog.Add("performance reports: not sent, this version's tools are not here: " + folder);
            return;
        }

        try
        {
            using var process = System.Diagnostics.Process.Start(SendCommand(chain, folder));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            LauncherLog.Add("performance reports: not sent: " + e.Message);
        }
    }

    public static System.Diagnostics.ProcessStartInfo SendCommand(Toolchain tools, string folder)
        => Command(tools, folder, "--send");

    /// <summary>Writes the instance's choice for its next launch, and when sending is off drops whatever was
    /// left waiting there, so that turning it off is the whole of it.</summary>
    public static void SetSending(string folder, bool on, bool keep = true)
    {
        string path = System.IO.Path.Combine(folder, ChoiceName);
        if (on)
        {
            try
            {
                System.IO.File.WriteAllText(path + ".tmp", "send=1\n" + (keep ? "" : "keep_sent=0\n"));
                System.IO.File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                return;
            }

            // When sent reports are not kept, those already kept are dropped.
            if (!keep)
            {
                RemoveAll(folder, SentName, ".json", ".tmp");
            }

            return;
        }

        try
        {
            System.IO.File.Delete(path);
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
        }

        RemoveAll(folder, PendingName, ".json", ".tmp", NextName);
        RemoveAll(folder, SentName, ".json", ".tmp");
    }

    /// <summary>The ending of a file in the pending folder that is dropped when sending is turned off.</summary>
    public const string NextName = ".next";

    private static void RemoveAll(string folder, string sub, params string[] ends)
    {
        string[] files;
        try
        {
            files = System.IO.Directory.GetFiles(System.IO.Path.Combine(folder, sub));
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return;
        }

        foreach (string file in files)
        {
            if (ends.Any(end => System.IO.Path.GetFileName(file).EndsWith(end, StringComparison.Ordinal)))
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static System.Diagnostics.ProcessStartInfo Command(Toolchain tools, string folder, params string[] options)
    {
        var start = new System.Diagnostics.ProcessStartInfo(tools.Python)
        {
            WorkingDirectory = tools.ToolsRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("-I");
        start.ArgumentList.Add(Script(tools));
        start.ArgumentList.Add(folder);
        foreach (string option in options)
        {
            start.ArgumentList.Add(option);
        }

        // The step runs with the game's environment, built from this process's own.
        var outer = System.Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");
        start.Environment.Clear();
        foreach (var (name, value) in GamePlay.Environment(Platforms.Current, outer))
        {
            start.Environment[name] = value;
        }

        // The helper's output is written as UTF-8.
        start.Environment["PYTHONIOENCODING"] = "utf-8";

        return start;
    }
}
