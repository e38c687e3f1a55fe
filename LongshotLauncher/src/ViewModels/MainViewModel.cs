using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// Longshot Launcher's main window and everything behind it.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private object page;
    private object? modal;
    private string? toast;
    private int toastId;
    private bool dropping;

    /// <summary>
    /// The three steps of getting a version ready, in order. Their titles are
    /// marked for translation and translated when read.
    /// </summary>
    public IReadOnlyList<StepItem> Steps { get; } =
    [
        new StepItem(1, Tr.N("Game files")),
        new StepItem(2, Tr.N("Settings")),
        new StepItem(3, Tr.N("Build")),
    ];

    public MainViewModel(LauncherService service, StartRequest start)
    {
        Service = service;
        Home = new HomeViewModel(this);
        page = Home;
        Home.Open(start);
        MinimizeCommand = new Command(() => Host?.Minimize());
        CloseCommand = new Command(() => Host?.Close());
        SettingsCommand = new Command(ShowSettings);
        // Crash advice is only offered when the launcher was started as its plain window.
        if (start.Kind == StartKind.Window) OfferCrash();
    }

    /// <summary>
    /// Offers advice when a game crashed since the last check: the first build
    /// whose logs show a new crash opens a problem page.
    /// </summary>
    private void OfferCrash()
    {
        var s = Service.Settings;
        var now = DateTime.UtcNow.Ticks;
        // The first launch of this build records the time rather than scanning
        // for crashes, however old the logs are.
        if (s.CrashChecksSince is not { } since) { s.CrashChecksSince = now; SaveSettingsQuietly(); return; }
        // Not while a game is running, nor when that cannot be told.
        try
        {
            if (Saves.Running(Service.Platform, null).Contains(Saves.Longshot.Display)) return;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception
                                  or UnauthorizedAccessException) { return; }
        // If crash checks began 30 days ago, only the last 7 days are scanned. If they began 2
        // days ago, the scan starts then.
        var wanted = Math.Max(since, now - CrashLookBack.Ticks);
        // A GPU is passed only when exactly one is known. With none or several, null is passed.
        var gpu = Service.Gpus.Count == 1 ? Service.Gpus[0] : null;
        foreach (var b in Service.Registry.Builds)
        {
            // A build folder with no entry counts as 0, so none of its logs has been seen yet.
            var crash = CrashCheck.Find(b.Folder, s.SeenCrashLogs.GetValueOrDefault(b.Folder, 0), wanted, gpu);
            if (crash is null) continue;
            // The crash log's write time is remembered so the same crash is not offered again, and
            // it is saved before the page is shown.
            s.SeenCrashLogs[b.Folder] = crash.WriteTicks;
            SaveSettingsQuietly();
            // This sets the field rather than Page, so no change is raised. Its only caller here
            // is the constructor.
            page = new ProblemPageViewModel(this, crash.Problem, ShowHome, crashed: true);
            // Only the first build with a new crash is offered. The others keep their seen times
            // and can be offered on a later check.
            return;
        }
    }

    /// <summary>Saving settings that only remember something may fail; it never does.</summary>
    private void SaveSettingsQuietly()
    {
        try { Service.SaveSettings(); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { /* an in-memory answer will do */ }
    }

    public LauncherService Service { get; }

    /// <summary>Today's launcher build, for the lines that say which version this is.</summary>
    public string LauncherVersion => Versions.Shown(Service.OwnTag);

    public HomeViewModel Home { get; }

    public IWindowHost? Host { get; set; }

    public Platform Platform => Service.Platform;
    public bool Linux => Service.Platform == Platform.Linux;

    public Command MinimizeCommand { get; }
    public Command CloseCommand { get; }
    public Command SettingsCommand { get; }

    public object Page
    {
        get => page;
        private set
        {
            // Steps and the dependent properties are refreshed only when the page really changed.
            if (!Set(ref page, value)) return;
            RefreshSteps();
            RaiseAll(nameof(IsHome), nameof(InWizard), nameof(AcceptsDrop), nameof(DropText));
        }
    }

    /// <summary>
    /// Marks each step done or current from the wizard page shown; the last
    /// step counts as done once that page is finished.
    /// </summary>
    public void RefreshSteps()
    {
        var wizard = page as IWizardPage;
        foreach (var step in Steps)
        {
            // At step 2, step 1 is done, step 2 is now and step 3 is still ahead. At step 3 with
            // the page finished, all three are done and none is now.
            step.IsDone = wizard != null && (step.Number < wizard.Step ||
                                             (step.Number == 3 && wizard.Finished));
            step.IsNow = wizard != null && step.Number == wizard.Step &&
                         !(step.Number == 3 && wizard.Finished);
        }
    }
    /// <summary>Whether the game list is shown.</summary>
    public bool IsHome => page is HomeViewModel;
    public bool InWizard => page is IWizardPage;

    public object? Modal
    {
        get => modal;
        set { if (Set(ref modal, value)) Raise(nameof(HasModal)); }
    }

    public bool HasModal => modal != null;

    /// <summary>A single message shown bottom right, without something to do about it.</summary>
    public string? Toast
    {
        get => toast;
        private set { if (Set(ref toast, value)) Raise(nameof(HasToast)); }
    }

    public bool HasToast => toast != null;

    /// <summary>Shows a message for a bit, unless a newer one replaced it.</summary>
    public void ShowToast(string text)
    {
        // A at 0 s and B at 2 s: A's clear at 2.8 s finds a newer id and leaves B, which clears at
        // 4.8 s.
        var id = ++toastId;
        Toast = text;
        // The continuation runs on the thread pool, so Toast is cleared through Ui.Post.
        _ = Task.Delay(2800).ContinueWith(_ => Ui.Post(() => { if (toastId == id) Toast = null; }),
            TaskScheduler.Default);
    }

    /// <summary>
    /// Everything a bug report on this page needs to say: what happened, the
    /// launcher's version and kind, the system and the network.
    /// </summary>
    public string Report(string what, IEnumerable<string>? more = null)
    {
        var kind = Program.Layout.Kind switch
        {
            LauncherKind.Installed => "installed",
            LauncherKind.Portable => "portable",
            _ => "not installed",
        };
        var launcher = $"Longshot Launcher {Service.OwnTag} ({kind}), launcher channel {Service.LauncherChannel}, builds from {Service.DefaultChannel}";
        var network = BugReport.Network(Service.Fetcher is CdnFetcher cdn && cdn.Enabled,
            HttpFetcher.ProxyFor(new Uri("https://git.ralvirel.dev")));
        return BugReport.Make(new ReportFacts(launcher, BugReport.System(), network),
            what, more, null, null, null);
    }

    /// <summary>The whole of <see cref="Report"/>, put on the clipboard, which is what a support message needs.</summary>
    public async Task CopyReportAsync(string what, IEnumerable<string>? more = null)
    {
        if (Host is { } host) await host.CopyAsync(Report(what, more));
        ShowToast(Tr.T("Copied for a bug report: what happened, the launcher's version, this PC's system and the launcher's log."));
    }

    /// <summary>
    /// A command that copies a bug report, whose text is read when the command
    /// runs.
    /// </summary>
    public Command CopyReportCommand(Func<string> what, Func<IEnumerable<string>>? more = null) =>
        new(() => _ = CopyReportAsync(what(), more?.Invoke()));

    /// <summary>Whether a window is held over the drop area.</summary>
    public bool Dropping
    {
        get => dropping;
        set => Set(ref dropping, value);
    }

    /// <summary>Whether what page we are on accepts dropped files at all.</summary>
    public bool AcceptsDrop => page is FilesStepViewModel or NfcViewModel { Adding: false };

    /// <summary>Tells the window that whether drops are accepted may have changed.</summary>
    public void RaiseAcceptsDrop() => Raise(nameof(AcceptsDrop));

    /// <summary>
    /// What the drag notice says while a drag is over anything that takes
    /// files: adding NFC dumps on the NFC page, checking a game file elsewhere.
    /// </summary>
    public string DropText => page is NfcViewModel
        ? Tr.T("Drop NFC tag dumps, or folders of them, to add them")
        : Tr.T("Drop your game file to check it");

    /// <summary>A window's dropped files, given to whatever page wants them.</summary>
    public void Drop(IReadOnlyList<string> paths)
    {
        // Dropping is cleared on every drop, even when no page takes the files.
        Dropping = false;
        if (page is FilesStepViewModel files) files.Dropped(paths);
        else if (page is NfcViewModel nfc && paths.Count > 0) nfc.AddDropped(paths);
    }

    public void Navigate(object to)
    {
        // Any open modal is closed before the page changes.
        Modal = null;
        Page = to;
    }

    /// <summary>Back to the list, re-reading it.</summary>
    public void ShowHome()
    {
        Home.Refresh();
        Navigate(Home);
    }

    /// <summary>
    /// The application is shown again: when it stands on the game list with
    /// nothing over it, the list is re-read if a build's folder is gone.
    /// </summary>
    public void HomeAgain()
    {
        // Only the game list with nothing over it is re-read. It is re-read only when some build's
        // folder is gone.
        if (page != Home || Modal != null) return;
        if (Service.Registry.Builds.Any(b => BuildRegistry.Gone(b.Folder))) Home.Refresh();
    }

    /// <summary>The launcher's settings page.</summary>
    public void ShowSettings()
    {
        Navigate(new SettingsViewModel(this));
    }

    /// <summary>The game's saves page.</summary>
    public void ShowSaves() => Navigate(new SavesViewModel(this));

    /// <summary>The NFC tag dumps page.</summary>
    public void ShowNfc() => Navigate(new NfcViewModel(this));

    /// <summary>How far back crash logs are looked for.</summary>
    private static readonly TimeSpan CrashLookBack = TimeSpan.FromDays(7);

    /// <summary>
    /// The wizard's first step, shared by the home page and the settings page,
    /// both of which can start a new version.
    /// </summary>
    public FilesStepViewModel StartWizard(JobKind kind, string channel, string version,
        BuildEntry? replaces = null, bool tools = true)
    {
        // This local shadows the page field. Navigate is what changes the shown page.
        var page = new FilesStepViewModel(new BuildJob(this, kind, channel, version, replaces), tools, true);
        Navigate(page);
        return page;
    }
}
