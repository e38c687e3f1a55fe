/*
 * Drives the wizard's game file page. The constructor starts up to three background jobs: a system
 * requirements check, the builder tools fetch and a scan of known places for game dumps. Each job
 * posts its result to the UI thread before it changes any state here. Files that are found,
 * browsed, picked or dropped all go through Add into one list. Once Job.Tools is set,
 * CheckAllAsync tests unchecked rows one at a time, picking the first that passes and dropping a
 * pick that fails. Next needs finished tools and a picked file that is Ok, and the job's
 * cancellation token stops the fetch, the search and the checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>The game file step's view model. It starts the builder tools download and the search for the game together.</summary>
public sealed class FilesStepViewModel : ViewModelBase, IWizardPage
{
    /// <summary>
    /// One row per distinct game file; it is changed only on the UI thread, and its count feeds
    /// Searching and NothingFound.
    /// </summary>
    public ObservableCollection<GameFileViewModel> Files { get; } = [];

    /// <summary>
    /// Restarted by each StartTools; its elapsed time drives the time-left guess in ToolsNote and
    /// becomes Job.ToolsTime when the tools arrive.
    /// </summary>
    private readonly Stopwatch toolsClock = new();

    /// <remarks>The check runs off the UI thread; the page never waits on it.</remarks>
    private RequirementResult requirements = new(RequirementStatus.Gray, Tr.T("Checking this PC…"),
        Tr.T("Checking OS, memory, storage and Vulkan support."));

    public FilesStepViewModel(BuildJob job, bool tools = true, bool search = true)
    {
        Job = job;
        // Registers this page on the shared job before any background work is started.
        job.Files = this;
        BackCommand = new Command(Back);
        NextCommand = new Command(Next, () => CanNext);
        BrowseCommand = new Command(() => { _ = BrowseAsync(); });
        FoldersCommand = new Command(() => { _ = FoldersAsync(); });
        // Enabled only while toolsFailed is set; RaiseTools refreshes it whenever that flag
        // changes.
        RetryCommand = new Command(StartTools, () => toolsFailed);
        CopyToolsReportCommand = job.Main.CopyReportCommand(() => ToolsNote,
            () => [$"tools: {Job.Version} ({Job.Channel})"]);
        RequirementsCommand = new Command(() => Main.Host?.Open("https://longshot.example/requirements/"));
        // A faulted or cancelled check falls back to a gray result, and all six requirement
        // properties are raised together because they all read the one field.
        _ = Task.Run(() => SystemRequirements.Check(job.InstallDir)).ContinueWith(task => Ui.Post(() =>
        {
            requirements = task.IsCompletedSuccessfully ? task.Result
                : new RequirementResult(RequirementStatus.Gray, Tr.T("This PC could not be checked"), Tr.T("See the system requirements before building."));
            RaiseAll(nameof(RequirementsSummary), nameof(RequirementsDetail), nameof(RequirementsGreen),
                nameof(RequirementsYellow), nameof(RequirementsRed), nameof(RequirementsGray));
        }));
        // With tools or search off, nothing is started for that part, and the page can be driven
        // through ShowToolsAt, ShowToolsDone, ShowToolsFailed and ShowFile instead.
        if (tools)
        {
            StartTools();
        }
        if (search)
        {
            StartSearch();
        }
        else
        {
            // Without a search the page must not stay in the searching state; NothingFound shows
            // until a file is added.
            searching = false;
        }
    }

    private MainViewModel Main => Job.Main;

    private LauncherService Service => Job.Service;

    // --- System requirements ---

    public string RequirementsSummary => requirements.Summary;

    public string RequirementsDetail => requirements.Detail;

    public bool RequirementsGray => requirements.Status == RequirementStatus.Gray;

    public bool RequirementsGreen => requirements.Status == RequirementStatus.Green;

    public bool RequirementsYellow => requirements.Status == RequirementStatus.Yellow;

    public bool RequirementsRed => requirements.Status == RequirementStatus.Red;

    public Command RequirementsCommand { get; }

    public BuildJob Job { get; }

    public int Step => 1;

    public bool Finished => false;

    /// <summary>
    /// For an update, the wording depends on whether Remembered still finds the earlier game file,
    /// and Job.Older selects the text for going to a lower version; Remembered checks the disk on
    /// every read.
    /// </summary>
    public string Sub => Job.Kind == JobKind.Update
        ? (Remembered() != null
            ? Tr.F(Job.Older ? "Going back from {0} to {1}. The file you built it from is picked; pick another if it moved."
                : "Updating {0} to {1}. The file you built it from is picked; pick another if it moved.", Job.ShownFrom, Job.Shown)
            : Tr.F(Job.Older ? "Going back from {0} to {1}. The file you built it from is no longer where it was: pick it again, since the game is built from it again."
                : "Updating {0} to {1}. The file you built it from is no longer where it was: pick it again, since the game is built from it again.", Job.ShownFrom, Job.Shown))
        : Tr.T("Pick your dump of the game. Longshot reads it on this PC; nothing is uploaded.");

    // --- Builder tools ---

    public string ToolsTitle => Tr.F("Builder tools for {0}", Job.Shown);

    private double toolsFraction;

    public double ToolsFraction { get => toolsFraction; private set => Set(ref toolsFraction, value); }

    private bool toolsDone;

    private bool toolsFailed;

    private string? toolsProblem;

    public bool ToolsDone => toolsDone;

    public bool ToolsFailed => toolsFailed;

    /// <summary>
    /// ToolsMeasured and ToolsLooking split this busy state by whether a positive total has been
    /// reported yet.
    /// </summary>
    public bool ToolsBusy => !toolsDone && !toolsFailed;

    /// <value>The bar shows only once the size is known.</value>
    public bool ToolsMeasured => ToolsBusy && toolsTotal > 0;

    public bool ToolsLooking => ToolsBusy && toolsTotal == 0;

    /// <value>Caption under the download: how much has arrived of the total, then a guess at the time left.</value>
    public string ToolsNote
    {
        get
        {
            // Failure wins over done, and done wins over an unknown size.
            if (toolsFailed)
            {
                return Tr.F("The download stopped: {0}", toolsProblem!);
            }
            if (toolsDone)
            {
                return Job.ToolsDownloaded
                    ? Tr.F("Downloaded, {0}. Kept for this version's updates.", Durations.Size(toolsTotal))
                    : Tr.T("Already on this PC. Kept for this version's updates.");
            }
            if (toolsTotal == 0)
            {
                return Tr.T("Looking for this version's tools…");
            }
            // Example: fraction 0.25 of a 419430400-byte total gives 104857600 bytes, shifted
            // right by 20 to 100 whole MiB; the total goes through Durations.Size instead.
            var done = (long)(toolsFraction * toolsTotal);
            var text = Tr.F("{0} of {1}", done >> 20, Durations.Size(toolsTotal));
            var seconds = toolsClock.Elapsed.TotalSeconds;
            // Waiting for 2% and 2 seconds keeps a tiny first fraction from giving a huge guess.
            // Example: 10 s at 0.2 gives 10 / 0.2 × 0.8 = 40 s, shown in seconds; 60 s at 0.25
            // gives 180 s, shown as about 3 min.
            if (toolsFraction > 0.02 && seconds > 2)
            {
                var left = seconds / toolsFraction * (1 - toolsFraction);
                text += left < 90
                    ? Tr.F(", about {0} s left", Math.Max(1, (int)Math.Round(left)))
                    : Tr.F(", about {0} min left", (int)Math.Round(left / 60));
            }
            return text;
        }
    }

    private long toolsTotal;

    /// <summary>Downloads the version's tools on a worker thread.</summary>
    /// <remarks>Stopping the build cancels the download with it.</remarks>
    private void StartTools()
    {
        // Clears the failure and size so a retry starts in the looking state; toolsDone is left as
        // it is.
        toolsFailed = false;
        toolsProblem = null;
        toolsTotal = 0;
        ToolsFraction = 0;
        RaiseTools();
        toolsClock.Restart();
        var token = Job.Cancel.Token;
        // Progress callbacks are posted to the UI thread, so Progress only runs there.
        var fetch = Service.Prefetch.Get(Job.Version, false);
        Job.ToolsEarly = fetch.Early;
        var watch = fetch.Watch(p => Ui.Post(() => Progress(p)));
        // Cancelling the job disposes the progress watch and cancels the fetch only if it has not
        // completed yet.
        token.Register(() =>
        {
            watch.Dispose();
            if (!fetch.Task.IsCompleted)
            {
                fetch.Cancel();
            }
        });
        // The await runs on a worker so the constructor returns at once, and both outcomes are
        // applied through Ui.Post. Because the token is passed, a job cancelled before the task
        // starts never runs it.
        _ = Task.Run(async () =>
        {
            try
            {
                var t = await fetch.Task;
                Ui.Post(() => ToolsReady(t));
            }
            catch (Exception e)
            {
                Ui.Post(() =>
                {
                    toolsFailed = true;
                    toolsProblem = e.Message;
                    RaiseTools();
                });
            }
        }, token);
    }

    private void Progress(ToolsDownloadProgress p)
    {
        // A zero total means the size is not known yet. Any positive total marks the tools as
        // downloaded rather than already present, and ToolsNote uses that after completion.
        if (p.Total > 0)
        {
            toolsTotal = p.Total;
            Job.ToolsDownloaded = true;
        }
        ToolsFraction = p.Fraction;
        RaiseAll(nameof(ToolsNote), nameof(ToolsMeasured), nameof(ToolsLooking));
    }

    private void ToolsReady(Toolchain t)
    {
        Job.Tools = t;
        Job.ToolsTime = toolsClock.Elapsed;
        toolsDone = true;
        ToolsFraction = 1;
        RaiseTools();
        // Tools may arrive after the search, when files are still unchecked, so checks start here
        // as well as after the search.
        _ = CheckAllAsync();
    }

    private void RaiseTools()
    {
        RaiseAll(nameof(ToolsDone), nameof(ToolsFailed), nameof(ToolsBusy), nameof(ToolsMeasured), nameof(ToolsLooking), nameof(ToolsNote));
        // Retry follows toolsFailed, and RaiseNext follows toolsDone, which CanNext reads.
        RetryCommand.Changed();
        RaiseNext();
    }

    /// <summary>Sets the bar from outside, without touching the download behind it.</summary>
    public void ShowToolsAt(double fraction, long total)
    {
        // A fraction of 1 or more marks done, while a lower one clears done again; toolsFailed is
        // not touched.
        toolsTotal = total;
        Job.ToolsDownloaded = true;
        toolsDone = fraction >= 1;
        ToolsFraction = fraction;
        RaiseTools();
    }

    public void ShowToolsDone()
    {
        toolsDone = true;
        ToolsFraction = 1;
        RaiseTools();
    }

    public void ShowToolsFailed(string why)
    {
        toolsFailed = true;
        toolsProblem = why;
        RaiseTools();
    }

    public void ShowFile(FoundGameFile file, GameCheck check)
    {
        // Adds the row without picking it and sets its check directly, so CheckAllAsync skips it.
        Add(file, false, false).Check = check;
    }

    // --- Finding ---

    /// <value>True until the search has come back.</value>
    private bool searching = true;

    /// <summary>
    /// A browsed or dropped file added before the search returns hides the searching state at once.
    /// </summary>
    public bool Searching => searching && Files.Count == 0;

    public bool NothingFound => !searching && Files.Count == 0;

    private void StartSearch()
    {
        var remembered = Remembered();
        var token = Job.Cancel.Token;
        _ = Task.Run(() =>
        {
            var found = GameFiles.Find(GameFiles.Places(Service.Platform));
            Ui.Post(() =>
            {
                // The scan itself is not interrupted; a job cancelled meanwhile just leaves the
                // list unchanged.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                searching = false;
                // The remembered file was read before the scan started. It goes first and is
                // picked, found files are appended, and a found duplicate of it keeps the existing
                // row through Add.
                if (remembered != null)
                {
                    Add(remembered, pick: true, first: true);
                }
                foreach (var f in found)
                {
                    Add(f, false, false);
                }
                RaiseAll(nameof(Searching), nameof(NothingFound));
                if (Job.Tools != null)
                {
                    _ = CheckAllAsync();
                }
            });
        }, token);
    }

    /// <summary>The game file the replaced build or the last build used, if it is still there.</summary>
    private FoundGameFile? Remembered()
    {
        var row = Job.Replaces;
        var s = Service.Settings;
        // The replaced build's Nup wins. Settings' Nup is used only when there is no replaced
        // build, or it has neither Nup nor Romfs; a replaced build with Romfs but no Nup skips to
        // its folders.
        if ((row?.Nup ?? (row?.Romfs == null ? s.Nup : null)) is { } nup && File.Exists(nup))
        {
            return GameFiles.FromPath(nup, "Last used");
        }
        // The folders come from the replaced build when it has Romfs, and otherwise from settings;
        // both romfs and exefs must be present.
        var (romfs, exefs) = row?.Romfs != null ? (row.Romfs, row.Exefs) : (s.Romfs, s.Exefs);
        return romfs != null && exefs != null ? GameFiles.FromFolders(romfs, exefs, "Last used") : null;
    }

    /// <summary>One item per game file. <paramref name="first"/>: put it at the front; anything else goes at the end.
    /// A file already in the list keeps its row.</summary>
    private GameFileViewModel Add(FoundGameFile f, bool pick, bool first)
    {
        // Same folder by BuildRegistry.SameFolder plus equal Exefs means same row; a match keeps
        // its place even when first is true, but can still be picked.
        var existing = Files.FirstOrDefault(x => BuildRegistry.SameFolder(x.File.Path, f.Path) && x.File.Exefs == f.Exefs);
        if (existing == null)
        {
            existing = new GameFileViewModel(this, f);
            if (first)
            {
                Files.Insert(0, existing);
            }
            else
            {
                Files.Add(existing);
            }
        }
        if (pick)
        {
            Picked = existing;
        }
        RaiseAll(nameof(Searching), nameof(NothingFound));
        return existing;
    }

    /// <summary>Checks one game file at a time, in the list's order, on a worker thread.</summary>
    private bool checking;

    /// <summary>
    /// The checking flag keeps to one loop, so calls made while it runs return at once. The loop
    /// rereads the list each pass, so rows added meanwhile are still checked.
    /// </summary>
    private async Task CheckAllAsync()
    {
        if (checking || Job.Tools is not { } tools)
        {
            return;
        }
        checking = true;
        var token = Job.Cancel.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The first row with no check, in list order; rows reset by CheckAgain come back
                // in here.
                var next = Files.FirstOrDefault(f => f.Check == null);
                if (next == null)
                {
                    break;
                }
                var command = MakeGameCommand.ForCheck(tools, next.File.Source, Service.Platform, Service.Home,
                    LauncherService.LauncherPath, Service.Work);
                var check = await Task.Run(() => MakeGameRun.CheckAsync(command, windows: Service.Platform == Platform.Windows, token), token);
                LauncherLog.Add($"game file check, {next.File.Name}: {check.Status}: {check.Text}");
                next.Check = check;
                // A picked file that fails is unpicked first; if nothing is picked afterwards, the
                // first passing file becomes the pick, so an existing passing pick is kept.
                if (picked == next && !next.Ok)
                {
                    Picked = null;
                }
                if (picked == null && next.Ok)
                {
                    Picked = next;
                }
                RaiseNext();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleared on every exit, including cancellation, so a later call can start a new loop.
            checking = false;
        }
    }

    public void CheckAgain(GameFileViewModel file)
    {
        file.Check = null;
        _ = CheckAllAsync();
    }

    // --- Pick list ---

    private GameFileViewModel? picked;

    public GameFileViewModel? Picked
    {
        get => picked;
        set
        {
            var was = picked;
            // Set returns false for an unchanged value, and then neither the rows nor the job are
            // touched.
            if (!Set(ref picked, value))
            {
                return;
            }
            // Both the old and the new row are told, so each can update its picked state.
            was?.PickedChanged();
            value?.PickedChanged();
            // The job holds the plain file, or null when nothing is picked.
            Job.Picked = value?.File;
            RaiseNext();
        }
    }

    private async Task BrowseAsync()
    {
        if (Main.Host is not { } host)
        {
            return;
        }
        var file = await host.PickFileAsync(Tr.T("Your game file (.nup or .nx)"), "*.nup", "*.nx");
        if (file == null)
        {
            return;
        }
        // The browsed file goes to the front and is picked before it is checked; the check loop
        // unpicks it if it fails.
        if (GameFiles.FromPath(file, "Browsed") is { } f)
        {
            Picked = Add(f, true, true);
        }
        else
        {
            Main.ShowToast(Tr.T("That is not a .nup or .nx file."));
        }
        _ = CheckAllAsync();
    }

    public Command BrowseCommand { get; }

    /// <summary>Two picks: the romfs folder, or the folder holding romfs and exefs, first; a second pick for exefs otherwise,
    /// both going back through <see cref="GameFiles.FromFolders"/> as one item.</summary>
    private async Task FoldersAsync()
    {
        if (Main.Host is not { } host)
        {
            return;
        }
        var first = await host.PickFolderAsync(Tr.T("The game's romfs folder, or the folder holding romfs and exefs"));
        if (first == null)
        {
            return;
        }
        // The folder is first tried as a whole; only when that fails is a second pick for exefs
        // asked for, starting at the first folder's parent.
        FoundGameFile? f = GameFiles.FromPath(first, "Picked");
        if (f == null)
        {
            var parent = Path.GetDirectoryName(first);
            var second = await host.PickFolderAsync(Tr.T("The game's exefs folder"), parent);
            if (second == null)
            {
                return;
            }
            f = GameFiles.FromFolders(first, second, "Picked");
        }
        if (f != null)
        {
            // Adding with pick already sets Picked, so the result is not assigned here.
            Add(f, true, true);
        }
        else
        {
            Main.ShowToast(Tr.T("Those are not the game's romfs and exefs folders."));
        }
        _ = CheckAllAsync();
    }

    public Command FoldersCommand { get; }

    /// <summary>One or more .nup or .nx files, or a folder holding romfs and exefs.</summary>
    public void Dropped(IReadOnlyList<string> paths)
    {
        // Each usable path is inserted at the front and picked, so with several new paths the last
        // one ends on top and picked.
        var any = false;
        foreach (var path in paths)
        {
            if (GameFiles.FromPath(path, "Dropped on the window") is { } f)
            {
                Add(f, true, true);
                any = true;
            }
        }
        if (!any)
        {
            Main.ShowToast(Tr.T("Drop a .nup or .nx file, or the folder holding romfs and exefs."));
        }
        _ = CheckAllAsync();
    }

    // --- Footer ---

    public bool CanNext => toolsDone && picked?.Ok == true;

    /// <summary>
    /// Example: tools done with no passing pick gives the second-to-last text; tools pending with a
    /// passing pick falls through to the last one.
    /// </summary>
    public string Hint =>
        CanNext ? Tr.T("Ready for the settings.")
        : !toolsDone && picked?.Ok != true ? Tr.T("Next waits for the tools download and a supported game file.")
        : toolsDone ? Tr.T("Pick a supported game file to go on.")
        : Tr.T("Next waits for the tools download.");

    private void RaiseNext()
    {
        RaiseAll(nameof(CanNext), nameof(Hint));
        // NextCommand reads CanNext, so it has to be refreshed with it.
        NextCommand.Changed();
    }

    public Command BackCommand { get; }

    public Command NextCommand { get; }

    public Command RetryCommand { get; }

    public Command CopyToolsReportCommand { get; }

    private void Back()
    {
        // The shared job is stopped before the home page is shown.
        Job.Stop();
        Main.ShowHome();
    }

    private void Next()
    {
        if (!CanNext)
        {
            return;
        }
        // Reuses Job.Settings when it is set; otherwise a new settings page is made for this job.
        Main.Navigate(Job.Settings ?? new SettingsStepViewModel(Job));
    }
}
