using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher;

/// <summary>The small windows, built in code, that install the launcher or uninstall it.</summary>
public static class SetupWindows
{
    /// <summary>
    /// Falls back to gray when there is no application yet, the key is missing, or the resource is
    /// not a brush.
    /// </summary>
    internal static IBrush Brush(string key) =>
        Application.Current?.TryFindResource(key, out var brush) is true && brush is IBrush found
            ? found : Brushes.Gray;

    static TextBlock Text(string text, double size = 13, string ink = "InkSoft", FontWeight weight = FontWeight.Normal) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(ink),
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
    };

    static Button Button(string text, string? classes, Action click)
    {
        var item = new Button { Content = text, MinWidth = 120, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        if (classes is not null) item.Classes.Add(classes);
        item.Click += (_, _) => click();
        return item;
    }

    static Window Frame(StackPanel body) => new()
    {
        Title = "Longshot Launcher",
        Width = 520,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        Background = Brush("Page"),
        Content = new Border { Padding = new Thickness(28, 24), Child = body },
    };

    static StackPanel Buttons(params Control[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    /// <summary>The window that offers to install the launcher or to run it portable.</summary>
    public static Window Offer(IClassicDesktopStyleApplicationLifetime desktop, Action opened)
    {
        var folder = LauncherLayout.InstallFolder(Environment.GetEnvironmentVariable);
        var problem = Text("", 12, "Bad");
        problem.IsVisible = false;

        var body = new StackPanel { Spacing = 10 };
        var window = Frame(body);

        void Portable()
        {
            try
            {
                if (!Program.BecomePortable())
                {
                    desktop.Shutdown();                 // another launcher holds this data and was brought forward
                    return;
                }
                // The next window is opened before this one closes, so no moment passes with no
                // window open.
                opened();
                window.Close();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Show(error);
            }
        }

        void Install()
        {
            try
            {
                Program.Install();
                // Install has already started the installed copy, so this one ends.
                desktop.Shutdown();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or InvalidOperationException or PlatformNotSupportedException
                or System.ComponentModel.Win32Exception or System.Security.SecurityException)
            {
                Show(error);
            }
        }

        void Show(Exception error)
        {
            problem.Text = error.Message;
            problem.IsVisible = true;
        }

        body.Children.Add(Text(Tr.T("Install the Longshot Launcher?"), size: 20, weight: FontWeight.SemiBold, ink: "Ink"));
        body.Children.Add(Text(Tr.F("Install puts it in {0}, with a Start menu shortcut and an entry in Apps & features to uninstall it. It is for you alone: no administrator rights are needed.", folder)));
        body.Children.Add(Text(Tr.T("Run portable keeps it where it is: everything it saves goes in a LongshotLauncher-data folder beside it, and nothing is written anywhere else (no shortcut, no registry). A file named portable beside it remembers the choice."), size: 12, ink: "InkFaintText"));
        body.Children.Add(problem);
        body.Children.Add(Buttons(
            Button(Tr.T("Run portable"), null, Portable),
            Button(Tr.T("Install"), "primary", Install)));
        return window;
    }

    /// <summary>The window an uninstall shows before doing anything, with the option to delete the launcher's own files too.</summary>
    public static Window Uninstall(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var places = InstallPlaces.Of();
        var body = new StackPanel { Spacing = 10 };
        var window = Frame(body);

        var data = new CheckBox { Content = Text(Tr.F("Also delete the launcher's data in {0}: its list of builds, its settings, the downloaded builder tools and the build files. Builds inside it are kept.", places.Home), size: 12), Classes = { "tick" } };
        var heading = Text(Tr.T("Uninstall the Longshot Launcher?"), size: 20, weight: FontWeight.SemiBold, ink: "Ink");
        var about = Text(Tr.T("This removes the launcher, its Start menu shortcut, the Longshot shortcuts it made, and its entry in Apps & features. Your builds (the game folders) and your saves stay where they are."));
        var problem = Text("", 12, "Bad");
        problem.IsVisible = false;

        // Both buttons are declared first because each click handler refers to the other. The
        // handlers only run on a click, after both are assigned.
        Button go = null!;
        Button cancel = null!;
        go = Button(Tr.T("Uninstall"), "bad", () =>
        {
            try
            {
                // Taken from the data before Installer.Uninstall can delete it; the builds
                // registry, settings and backup roots are read only here.
                var kept = Keep(places);
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Only the Windows launcher uninstalls itself.");
                var result = Installer.Uninstall(places, new UserRegistry(), new ShellShortcuts(), data.IsChecked == true, kept, Environment.ProcessPath);
                // The Longshot shortcuts the launcher made go with it.
                WindowsShortcuts.RemoveGame();
                // The home's lock is given up before anything is scheduled for deletion after
                // exit.
                Program.ReleaseLock();
                if (result.Pending is { } pending) WindowsInstall.DeleteAfterExit(pending);
                heading.Text = Tr.T("The Longshot Launcher is uninstalled");
                // Anything kept is reported ahead of whether the data was deleted.
                about.Text = result.Kept.Count > 0
                    ? Tr.F("Kept, because they hold builds or saves: {0}.", string.Join(", ", result.Kept))
                    : data.IsChecked == true ? Tr.T("Its data is deleted too. Your builds and saves are where they were.") : Tr.F("Its data is still in {0}.", places.Home);
                // All three are hidden at once, so the window leaves only the result and the Close
                // button.
                data.IsVisible = problem.IsVisible = go.IsVisible = false;
                cancel.Content = Tr.T("Close");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or PlatformNotSupportedException or System.Security.SecurityException or System.ComponentModel.Win32Exception)
            {
                problem.Text = Tr.F("The launcher could not be uninstalled: {0}", error.Message);
                problem.IsVisible = true;
            }
        });
        cancel = Button(Tr.T("Cancel"), null, () => desktop.Shutdown());

        body.Children.Add(heading);
        body.Children.Add(about);
        body.Children.Add(data);
        body.Children.Add(problem);
        body.Children.Add(Buttons(cancel, go));
        return window;
    }

    /// <summary>What the uninstall keeps out of the launcher's own files: its builds, the builds folder and the save backups.</summary>
    internal static List<string> Keep(InstallPlaces places)
    {
        var home = new LauncherHome(places.Home, null);
        var keep = BuildRegistry.Load(home.Builds).Builds.Select(b => b.Folder).ToList();
        var settings = LauncherSettings.Load(home.Settings);
        keep.Add(settings.BuildsFolderOrDefault());
        keep.AddRange(SaveEnvironment.Current().BackupRoots);
        return keep;
    }
}

/// <summary>The launcher's start-up: its window, or the install offer if there is none.</summary>
internal static class Program
{
    static InstanceLock? hold;

    /// <summary>What the command line asked the launcher to do.</summary>
    public static StartRequest Start { get; private set; } = StartRequest.Parse([]);
    public static IReadOnlyList<string> Args { get; private set; } = [];
    /// <summary>Where the running launcher is and what kind of copy it is.</summary>
    public static LauncherLayout Layout { get; private set; } = new(Platforms.Current, null, LauncherKind.Plain);
    public static LauncherHome Home { get; private set; } = LauncherHome.Resolve(Platforms.Current, null, null);

    /// <summary>True when the launcher was started to uninstall itself.</summary>
    public static bool Uninstalling { get; private set; }

    /// <summary>What recovering the launcher's own file gave back at start-up (or null).</summary>
    public static string? Recovered { get; private set; }

    /// <summary>Where a crash is written: the home's own folder, not the working directory.</summary>
    public static string? CrashLogs { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Only the exact single argument counts. It is answered before the crash handlers, the
        // font check and the recovery, so the reply reflects only this file's tag and touches
        // nothing on disk.
        if (args is [var check] && check == "--self-check")
        {
            // The update helper's health check: answered from a process with no window at all, so a copy
            // that cannot run is seen without one.
            Console.WriteLine(SelfUpdate.CheckLine(SelfUpdate.OwnTag()));
            return 0;
        }

        // Until CrashLogs is set from the home, a crash is logged with no folder.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LauncherLog.Crash(e.IsTerminating ? "unhandled exception, the launcher ends" : "unhandled exception", e.ExceptionObject, CrashLogs);
        // An exception nobody observes (a fire-and-forget download that fails) would otherwise go completely
        // unseen: at least keep it in the log.
        TaskScheduler.UnobservedTaskException += (_, e) => LauncherLog.Crash("a background task's exception nobody saw", e.Exception, CrashLogs);

        FontCheck.FindDWriteCore();
        var platform = Platforms.Current;
        // Before any window draws: a copy an update left aside is brought back.
        var own = SelfUpdate.CurrentFile(platform);
        if (own is not null)
        {
            var old = SelfUpdate.LeftoverOf(own);
            // The leftover is restored only when no file stands at its path yet. If Recover puts
            // one there, that copy is started with the same arguments and this process ends with
            // 0.
            if (old is not null && !File.Exists(old))
            {
                try
                {
                    SelfUpdate.Recover(old);
                    if (File.Exists(old))
                    {
                        // The recovered copy is the one that runs.
                        WindowsInstall.Start(old, args);
                        return 0;
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    // Nothing could be recovered: open as the launcher that is there.
                }
            }
        }
        // Only as the sole argument. It runs before the layout, home, lock and log exist, so a
        // rollback takes no lock and writes no log.
        if (args is ["--rollback"])
        {
            return Rollback();
        }
        // Before any window, so the taskbar knows the launcher by its own app id.
        if (OperatingSystem.IsWindows()) WindowsInstall.UseAppId();
        Args = args;
        Layout = LauncherLayout.Current(platform);
        Home = LauncherHome.Resolve(platform, null, Layout);
        CrashLogs = Home.Logs;
        Start = StartRequest.Parse(args);

        // Playing needs no window.
        if (Start.Kind == StartKind.Play) return PlayWithoutWindow(Start);
        // The flag is looked for among the arguments StartRequest.Parse left aside, and it only
        // counts on Windows.
        Uninstalling = platform == Platform.Windows && Start.Ignored.Contains("--uninstall");

        // At most one launcher per home: two on one home would both write the list of builds and
        // both would move the user's cache. A second one started just brings the first forward.
        if (!TakeLock())
        {
            if (Uninstalling)
            {
                // The open launcher cannot be removed from under itself: say so rather than pretending
                // nothing was asked.
                WindowsInstall.Tell("The Longshot Launcher is open. Close it, then uninstall it.");
            }
            else
            {
                // The launcher already open is asked to bring its window forward, and this one leaves.
                WindowsInstall.LetOthersForward();
                InstanceLock.Poke(Home.Root);
                Console.Error.WriteLine("Longshot: the launcher is already open; its window was brought forward.");
            }
            // Both paths end with 0: a second start is not treated as a failure.
            return 0;
        }

        // When both --uninstall and --install are given, the uninstall wins and no install
        // happens.
        var install = platform == Platform.Windows && !Uninstalling && Start.Ignored.Contains("--install");
        // An install, or a start that offers one, does not roll the log over.
        OpenLog(roll: !install && (Uninstalling || !Layout.OffersInstall(SelfUpdate.OwnTag(), Environment.GetEnvironmentVariable)));
        if (install) return InstallNow();
        // An uninstall moves nothing.
        if (!Uninstalling) MoveToCache();
        // A newer copy already installed takes the window instead of this one.
        if (!Uninstalling && Layout.OffersInstall(SelfUpdate.OwnTag(), Environment.GetEnvironmentVariable)
            && StartNewerInstalled(args)) return 0;
        // What an earlier update left of this copy is recovered; a copy that cannot write still runs. What it
        // recovered is noted, so it can be said once the window has opened.
        if (Layout.File is { } file)
        {
            try { Recovered = SelfUpdate.Recover(file); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // This copy is there to be used; a refused write later will say what is wrong.
            }
        }
        // The installed copy keeps its own registration and shortcuts current, before the window.
        if (OperatingSystem.IsWindows()
            && Layout.Kind == LauncherKind.Installed
            && SelfUpdate.OwnTag() != "dev")
        {
            try
            {
                var registry = new UserRegistry();
                if (Installer.IsRegistered(registry)
                    && Installer.Refresh(InstallPlaces.Of(), SelfUpdate.OwnTag(), registry, new ShellShortcuts()))
                    WindowsShortcuts.Refresh(LauncherService.LauncherPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A shortcut that cannot be mended now is mended on a start that can; the launcher itself is fine.
            }
        }
        // On SIGTERM the running build step is told first, so it can stop what it was doing.
        using var terminated = OperatingSystem.IsWindows() ? null : PosixSignalRegistration.Create(PosixSignal.SIGTERM,
            _ => BuildStepViewModel.Current?.Terminated());
        try
        {
            var exit = BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            LauncherLog.Add($"the launcher closed ({exit})");
            return exit;
        }
        catch (Exception error) when (FontCheck.IsFontFailure(error))
        {
            // An environment with no fonts at all (headless without a font pack): no page could draw
            // text. Tell the user what was missing, here and in the log, rather than a stack trace.
            LauncherLog.Crash("the window could not start: no fonts", error);
            WindowsInstall.Tell(FontCheck.Message(error));
            return 1;
        }
        finally
        {
            // Reached after a normal close and after the font failure alike, so the home is never
            // left locked by this process.
            ReleaseLock();
        }
    }

    /// <summary>
    /// Opens the launcher's log in its home, with a first line naming the version, the kind of copy,
    /// the system, the home and the arguments.
    /// </summary>
    static void OpenLog(bool roll = true, string file = "launcher.log")
    {
        string kind = Layout.Kind switch
        {
            LauncherKind.Installed => "installed",
            LauncherKind.Portable => "portable",
            _ => "not installed",
        };
        LauncherLog.OpenFile(
            Home.Logs,
            $"Longshot Launcher {SelfUpdate.OwnTag()} ({kind}) started; {BugReport.System()}; home {Home.Root}"
            + (Args.Count > 0 ? $"; arguments: {string.Join(" ", Args)}" : ""),
            file: file,
            roll: roll);
    }

    /// <summary>
    /// Moves what was left in the old place's folder to the cache, unless that folder is the chosen work
    /// folder. A broken settings file moves nothing: the folder it pointed at is not known.
    /// </summary>
    static void MoveToCache()
    {
        // With no lock held, another launcher may be using this home, or the home could not be
        // locked, so nothing is moved.
        if (hold is null) return;
        try
        {
            var settings = LauncherSettings.Load(Home.Settings);
            // A settings file that failed to load leaves the work folder unknown, so nothing is
            // moved rather than risking moving it.
            if (settings.Problem is not null) return;
            var work = settings.Work;
            // An empty or missing work setting excludes nothing.
            var chosen = work is { Length: > 0 } ? Path.GetFullPath(work) : null;
            foreach (var note in Home.MoveToCache(
                old => chosen is not null && Path.TrimEndingDirectorySeparator(Path.GetFullPath(old))
                    .Equals(Path.TrimEndingDirectorySeparator(chosen), StringComparison.Ordinal)))
                LauncherLog.Add("cache: " + note);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            LauncherLog.Add("cache: not moved: " + error.Message);
        }
    }

    static bool TakeLock()
    {
        // TryAcquire gives null when another launcher holds this home.
        try { hold = InstanceLock.TryAcquire(Home.Root, Layout.Platform); }
        // A home that cannot be written is the window's to explain; refusing to start with no window
        // would say nothing.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            hold = null;
            return true;
        }
        return hold is not null;
    }

    public static void ReleaseLock()
    {
        // Safe to call more than once: a second call finds hold already null.
        hold?.Dispose();
        hold = null;
    }

    /// <summary>Keeps the launcher where it is: everything it saves goes in a folder beside it. The lock follows the file.</summary>
    public static bool BecomePortable()
    {
        // The marker is written before the lock is released, because LauncherLayout.Current
        // re-reads the layout and must see it. If the lock is then refused, the marker stays and
        // this launcher holds no lock.
        File.WriteAllText(
            Path.Combine(
                Path.GetDirectoryName(Layout.File ?? throw new InvalidOperationException("This launcher was not started from its own file."))!,
                "portable"),
            "This file makes the Longshot Launcher beside it portable: its data stays in the LongshotLauncher-data folder here.\r\n");
        ReleaseLock();
        Layout = LauncherLayout.Current(Layout.Platform);
        Home = LauncherHome.Resolve(Layout.Platform, null, Layout);
        // The new home is locked fresh; the old home's lock is already gone, so a refusal leaves
        // nothing held.
        if (!TakeLock())
        {
            // Another launcher already uses this data: it is brought forward instead.
            InstanceLock.Poke(Home.Root);
            return false;
        }
        LauncherLog.Add("now portable: its home is " + Home.Root);
        // The logs follow the new home.
        CrashLogs = Home.Logs;
        // A new log is opened in the new home; logging in the old one stops.
        OpenLog(roll: true, file: "launcher.log");
        return true;
    }

    /// <summary>Installs the running launcher; throws when a move or a registry write is refused. The lock is given up first.</summary>
    public static string Install()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Only the Windows launcher installs itself.");
        var source = Layout.File ?? throw new InvalidOperationException("This launcher was not started from its own file.");
        var places = InstallPlaces.Of();
        // The lock is released only after Installer.Install succeeds. A refused write leaves this
        // launcher locked and its window usable.
        var destination = Installer.Install(source, SelfUpdate.OwnTag(), places, new UserRegistry(), new ShellShortcuts());
        // The installed copy starts with the lock free.
        ReleaseLock();
        // --install is dropped so the installed copy does not install itself again.
        WindowsInstall.Start(destination, Args.Where(a => a != "--install"));
        return destination;
    }

    /// <summary>Starts the installed launcher instead when it is a newer version.</summary>
    static bool StartNewerInstalled(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var places = InstallPlaces.Of();
        // A version or registry lookup that fails counts as "not newer" and this copy carries on.
        try { if (!Installer.InstalledIsNewer(SelfUpdate.OwnTag(), places, new UserRegistry())) return false; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
        ReleaseLock();
        try
        {
            // The lock is released first so the installed copy can take it.
            WindowsInstall.Start(places.Program, args);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Did not start: this launcher takes the lock back and carries on.
            TakeLock();
            return false;
        }
    }

    static int InstallNow()
    {
        try
        {
            Install();
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            WindowsInstall.Tell("The launcher could not be installed: " + error.Message);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(App.Fonts())
            .UseWaylandWithFallback()
            .With(new X11PlatformOptions { WmClass = "longshot-launcher" })
            .LogToTrace();
    }

    /// <summary>Swaps the kept earlier copy of the launcher back in place.</summary>
    static int Rollback()
    {
        // The result goes to the console the launcher was started from.
        var platform = Platforms.Current;
        var own = SelfUpdate.CurrentFile(platform);
        if (own is null)
        {
            Console.Error.WriteLine("Longshot: --rollback works from the launcher's own file (its .exe, or the AppImage).");
            return 1;
        }
        try
        {
            if (!SelfUpdate.Rollback(own, platform))
            {
                Console.Error.WriteLine("Longshot: no earlier launcher was kept beside " + own + ".");
                return 1;
            }
            Console.WriteLine("Longshot: the earlier launcher is back in place. Start it again.");
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Longshot: the earlier launcher could not be put back: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Starts a built game with no window. The game named on the command line or the registered
    /// default; anything refused is said on stderr and ends the run.
    /// </summary>
    static int PlayWithoutWindow(StartRequest start)
    {
        OpenLog(roll: true, file: "play.log");
        try
        {
            var service = LauncherService.Open();
            // A folder from the command line wins over the registered default.
            var path = start.Folder ?? service.Registry.Default?.Folder;
            if (path is null || !GameFolder.IsBuilt(path, service.Platform))
            {
                Console.Error.WriteLine("Longshot: no built game to start. Open the launcher and build one, or pass its folder.");
                return 1;
            }
            // The game is started from a full path, so a relative folder does not depend on the
            // later working directory.
            service.PlayFolder(Path.GetFullPath(path));
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Console.Error.WriteLine("Longshot: the game could not start: " + error.Message);
            return 1;
        }
    }
}
