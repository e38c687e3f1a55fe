using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LongshotLauncher.Core;

namespace LongshotLauncher;

/// <summary>
/// What an install, an uninstall and a second start need of Windows beyond files and the registry: starting the
/// other copy, a message with no window open, the taskbar's app id, handing the foreground on, and deleting the
/// running program once it has ended. Start, Tell and LetOthersForward are also reached off Windows, where they do
/// the nearest thing or nothing.
/// </summary>
public static class WindowsInstall
{
    /// <summary>The launcher's AppUserModelID, the same one its Start menu shortcut carries.</summary>
    private const string AppId = "RalviRel.LongshotLauncher";

    /// <summary>
    /// Starts another copy of the launcher with these arguments, telling it its own path
    /// (<see cref="SelfUpdate.StartVariable"/>) so it answers for itself and not for whoever started it.
    /// </summary>
    public static void Start(string exe, IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment[SelfUpdate.StartVariable] = exe;
        // Disposing lets go of the handle only; the copy started keeps running.
        using var started = Process.Start(start);
    }

    /// <summary>
    /// Says something when there is no window to say it in: a message box on Windows (a WinExe has no console),
    /// the console's error stream elsewhere.
    /// </summary>
    public static void Tell(string message)
    {
        LauncherLog.Add("told: " + message);
        if (OperatingSystem.IsWindows())
            MessageBoxW(IntPtr.Zero, message, "Longshot Launcher", MbOk | MbIconWarning | MbSetForeground);
        else
            Console.Error.WriteLine("Longshot: " + message);
    }

    /// <summary>
    /// Gives this process the launcher's app id before any window opens, so its taskbar button is the Start menu
    /// shortcut's and the windows group under it. Failing leaves Windows' own grouping; nothing else depends on it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void UseAppId() => SetCurrentProcessExplicitAppUserModelID(AppId);

    /// <summary>
    /// A second start pokes the first launcher to bring its window forward, and Windows only lets a process take
    /// the foreground when the one that has it allows it: this start has it, so it allows it. Nothing to do
    /// elsewhere.
    /// </summary>
    public static void LetOthersForward()
    {
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(AsfwAny);
    }

    /// <summary>
    /// Deletes a file once this process has ended (Windows will not delete a running program), and its folder if
    /// that leaves it empty. A hidden PowerShell waits for this process, as a user may run it: scheduling the
    /// delete for the next boot would need an administrator.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void DeleteAfterExit(string path)
    {
        static string Quoted(string text) => "'" + text.Replace("'", "''") + "'";
        var file = Quoted(Path.GetFullPath(path));
        var folder = Quoted(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A program that just ended can be held a moment longer (an antivirus scan), so the delete is tried a few
        // times.
        var script = "$ErrorActionPreference = 'SilentlyContinue'; "
            + $"Wait-Process -Id {Environment.ProcessId}; "
            + $"for ($i = 0; $i -lt 20 -and (Test-Path -LiteralPath {file}); $i++) {{ Remove-Item -LiteralPath {file} -Force; if (Test-Path -LiteralPath {file}) {{ Start-Sleep -Milliseconds 500 }} }}; "
            + $"if ((Test-Path -LiteralPath {folder}) -and -not (Get-ChildItem -LiteralPath {folder} -Force)) {{ Remove-Item -LiteralPath {folder} -Force }}";
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // Not the program's folder, which the helper would otherwise keep from being deleted.
            WorkingDirectory = Path.GetTempPath(),
        };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script })
            start.ArgumentList.Add(arg);
        using var helper = Process.Start(start);
        LauncherLog.Add($"uninstall: {path} is deleted once this launcher has closed");
    }

    private const uint MbOk = 0x0, MbIconWarning = 0x30, MbSetForeground = 0x10000;
    private const int AsfwAny = -1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr window, string text, string caption, uint type);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
