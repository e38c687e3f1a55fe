using System.Runtime.Versioning;
using LongshotLauncher.Core;

namespace LongshotLauncher;

/// <summary>
/// The game's shortcuts on Windows: <c>Longshot.lnk</c> on the desktop and in the Start menu, starting this launcher
/// with <c>--play</c>, so they play the default build wherever it moves. The launcher's own Start menu shortcut is
/// the installer's (<see cref="Installer"/>).
/// </summary>
public static class WindowsShortcuts
{
    private const string Name = "Longshot.lnk";

    /// <summary>Whether the game's shortcut on the desktop and in the Start menu are there and start this launcher.</summary>
    public static (bool Desktop, bool Menu) Own(string? launcher)
    {
        if (launcher is null || !OperatingSystem.IsWindows()) return (false, false);
        return (Shortcuts.Same(ShellLink.TargetOf(DesktopLink), launcher),
            Shortcuts.Same(ShellLink.TargetOf(MenuLink), launcher));
    }

    /// <summary>
    /// Makes or takes away the game's shortcut on the desktop and in the Start menu, as ticked. One that starts
    /// another Longshot Launcher is left as it is, and returned, so the player can be told.
    /// </summary>
    public static IReadOnlyList<string> Write(string? launcher, bool desktop, bool menu)
    {
        var program = launcher ?? throw new InvalidOperationException(Tr.T("This launcher was not started from a file of its own, so no shortcut can start it."));
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException(Tr.T("Windows shortcuts are made on Windows only."));
        var held = new List<string>();
        foreach (var (link, wanted) in new[] { (DesktopLink, desktop), (MenuLink, menu) })
        {
            var starts = ShellLink.TargetOf(link);
            if (Shortcuts.StartsOther(starts, program))
            {
                if (wanted) held.Add(link);
                continue;
            }
            if (wanted) Make(link, program);
            else if (Shortcuts.Same(starts, program)) File.Delete(link);
        }
        return held;
    }

    /// <summary>
    /// Writes again the game's shortcuts that start this launcher, once it has been updated, so their icon and words
    /// are this version's. Shortcuts that are not there stay away.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Refresh(string? launcher)
    {
        if (launcher is null) return;
        foreach (var link in new[] { DesktopLink, MenuLink })
        {
            if (Shortcuts.Same(ShellLink.TargetOf(link), launcher)) Make(link, launcher);
        }
    }

    /// <summary>Takes away the game's shortcuts that start the launcher being uninstalled: the installed one, or this one.</summary>
    [SupportedOSPlatform("windows")]
    public static void RemoveGame()
    {
        var launchers = new[] { InstallPlaces.Of().Program, SelfUpdate.StartPath() };
        foreach (var link in new[] { DesktopLink, MenuLink })
        {
            var starts = ShellLink.TargetOf(link);
            if (launchers.Any(l => Shortcuts.Same(starts, l))) File.Delete(link);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void Make(string link, string launcher) =>
        ShellLink.Write(link, launcher, Shortcuts.PlayArgument, launcher, Tr.T("Play Longshot: the build the launcher plays by default"), null);

    private static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name);

    private static string MenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name);
}
