/*
 * Runs the build step of the wizard. It optionally renames the replaced build's folder, builds a
 * request and a command for the external build tool, and runs that tool on a worker task. The
 * tool's output lines are posted to the UI thread and fed through BuildProgress into the stage
 * rows and into BuildLog. A one-second DispatcherTimer, and every output line, call Update, which
 * turns stage states and BuildClock estimates into row texts and raises property changes. A run
 * ends in Complete (registers the build and opens the ready page), Fail (puts shader caches and
 * the folder back, then shows the problem page) or Stop (cancels and goes home); disk work stays
 * on worker threads, while log, row and navigation changes go through Ui.Post.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public sealed class BuildStepViewModel : ViewModelBase, IWizardPage
{
    /// <summary>
    /// Maps stage ids to display names marked for translation. Ids missing here fall back to the
    /// stage's own title in rows and in Fail, and to the raw id in log lines.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["download"] = Tr.N("Download tools"),
        ["read"] = Tr.N("Read the game files"),
        ["lift"] = Tr.N("Translate"),
        ["compile"] = Tr.N("Compile"),
        ["finish"] = Tr.N("Finish"),
        ["shaders"] = Tr.N("Prepare shaders"),
    };

    private readonly BuildProgress progress;
    private readonly BuildClock clock;
    /// <summary>
    /// Wall time since Run started the build. Update hands it to the clock unless Replay has set
    /// fixedTime.
    /// </summary>
    private readonly Stopwatch watch = new();
    /// <summary>
    /// Stays null when the constructor is told not to start, so nothing then calls Update on a
    /// timer.
    /// </summary>
    private readonly DispatcherTimer? ticker;
    private readonly BuildLog log = new();
    /// <summary>
    /// Shared by Stop, Terminated, the tool run and the shader cache copy. Once it is requested,
    /// the worker skips Exited and Fail.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();

    /// <summary>
    /// Last standard error line that passed the level test in ErrorLine. It is used as the failure
    /// reason when the progress parser has none.
    /// </summary>
    private string? lastError;
    private LogLevelChoice level = LogLevelChoice.Of(LogLevel.Info);
    private string search = "";
    private bool following = true;
    /// <summary>
    /// Text shown on the first non-download row while shader caches are kept or cleared, and null
    /// otherwise. The cache progress callback also checks it to drop posts that arrive after
    /// copying ended.
    /// </summary>
    private string? seeding;
    /// <summary>
    /// Set only by Replay, so that the clock sees recorded times. A non-null value also keeps
    /// Summary from sending statistics.
    /// </summary>
    private TimeSpan? fixedTime;
    private bool showLog;
    private bool running;
    /// <summary>
    /// These three flags record what was actually built, not what was asked for. They go into the
    /// registry entry in Complete and into SettingsLine.
    /// </summary>
    private bool fsr;
    private bool dlss;
    private bool xess;
    /// <summary>
    /// The folder move made by RenameFolder. PutBack clears it before moving back, so the move is
    /// undone at most once.
    /// </summary>
    private InstanceFolders.Move? renamed;
    /// <summary>
    /// Handle from KeepAwake.Hold, held only while running is true.
    /// </summary>
    private IDisposable? awake;

    /// <summary>
    /// Builds one fragment of the settings log line: empty when the upscaler is off. For example,
    /// DLSS on with no card that passes the run test gives ", DLSS (no card here runs it)".
    /// </summary>
    private string Upscaler(bool on, string name, Func<Gpu, bool> runs)
    {
        return !on ? ""
            : ", " + name + (Upscalers.Unsupported(Job.Service.GpuCards, runs) ? " (no card here runs it)" : "");
    }

    /// <summary>
    /// Sets up progress, rows and the first log lines. With start true it also starts the build at
    /// once, so the page is live as soon as it is constructed.
    /// </summary>
    public BuildStepViewModel(BuildJob job, bool start = true)
    {
        Job = job;
        var settings = job.Service.Settings;
        int threads = SettingsStepViewModel.BuildThreads(settings);
        // The third argument is true only when the picked game files come from an update source.
        // Threads come from the saved settings, and the clock uses the same count for its
        // estimates.
        progress = new BuildProgress(true, true, job.Picked?.Source is BuildSource.Update, threads);
        clock = new BuildClock(threads);
        // Reports the download stage complete, because the tools are already in place when this
        // step opens. Update also always draws that row as done.
        progress.Download(1);

        // Rows are built once, in the order of progress.Stages. Update pairs the two lists by
        // position with Zip, so that order must stay the same.
        Rows = progress.Stages.Select(s => new StageRowViewModel(s.Id, Names.GetValueOrDefault(s.Id, s.Title))).ToList();
        ToggleLogCommand = new Command(() => ShowLog = !ShowLog);
        CancelCommand = new Command(() => Job.Main.Modal = new StopBuildViewModel(this));

        int? memory = settings.MemoryGb;
        int? workers = settings.BuildWorkers;
        log.Add($"Longshot Launcher {job.Service.OwnTag}: {job.Verb.Trim().ToLowerInvariant()} {job.Version} ({job.Channel})");
        // Workers is cast to object so that a null value falls through ?? to the word "automatic".
        // XeSS is left out of this line on Linux.
        log.Add($"settings: memory {(memory is not null ? $"{memory} GB" : "automatic")}, workers {(object?)workers ?? "automatic"}, {Languages.NameOf(settings.Language)}"
            + Upscaler(settings.Dlss, "DLSS", SystemInfo.DlssRuns)
            + Upscaler(settings.Fsr, "FSR 4", SystemInfo.FsrRuns)
            + (settings.Xess && !job.Main.Linux ? ", XeSS" : ""));

        // With start false nothing runs: no timer, no rename and no tool. Only the single Update
        // below fills the rows, which is what Replay relies on.
        if (start)
        {
            // Ticks every second at Background priority so the time-left text moves between output
            // lines. Run starts it only after the command has been built.
            ticker = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Update());
            Run();
        }
        Update();
    }

    public BuildJob? Job { get; }

    public int Step => 3;

    public bool Finished => false;

    public IReadOnlyList<StageRowViewModel> Rows { get; }

    public BuildProgress Progress => progress;

    public BuildLog Log => log;

    public string Title =>
        Job!.Kind switch
        {
            JobKind.Rebuild => Tr.F("Rebuilding Longshot {0}", Job.Shown),
            JobKind.Update => Tr.F(Job.Older ? "Going back to Longshot {0}" : "Updating to Longshot {0}", Job.Shown),
            _ => Tr.F("Building Longshot {0}", Job.Shown),
        };

    public double Overall => clock.Overall;

    /// <summary>
    /// Floors rather than rounds, so 0.999 shows "99%" and only a full 1.0 shows "100%".
    /// </summary>
    public string Percent => ((int)Math.Floor(Overall * 100)) + "%";

    /// <summary>
    /// During the shaders stage the percentage is hidden until the clock can give seconds left.
    /// </summary>
    public bool ShowPercent => progress.Current != "shaders" || clock.SecondsLeft(progress) is not null;

    public string Left
    {
        get
        {
            // Checked in this order: saving the pipeline cache first, then a full time left, then
            // time left before shaders, and last a placeholder.
            if (progress.Current == "shaders" && progress.ShaderTiming is { Saving: true })
                return Tr.T("Saving the pipeline cache");
            if (clock.SecondsLeft(progress) is double seconds)
                return Tr.F("{0} left", Durations.About(seconds));
            return clock.SecondsBeforeShaders(progress) is double soon
                ? Tr.F("{0} left before shaders", Durations.About(soon))
                : Tr.T("Working out the time left");
        }
    }

    public bool ShowLog
    {
        get => showLog;
        set
        {
            // The stage list and the log share one place on the page, so both visibility
            // properties and the button text change together.
            if (Set(ref showLog, value))
                RaiseAll(nameof(ShowStages), nameof(LogButton), nameof(LogText));
        }
    }

    public bool ShowStages => !showLog;

    public string LogButton => showLog ? Tr.T("Hide details") : Tr.T("Show details");

    /// <summary>
    /// At most the last 2000 lines that pass the chosen level and the search text.
    /// </summary>
    public string LogText => string.Join("\n", log.Tail(level.Level, search, 2000));

    /// <summary>Each shown line with its level.</summary>
    public IReadOnlyList<(LogLevel Level, string Text)> LogLines => log.TailWithLevels(level.Level, search, 2000);

    public IReadOnlyList<LogLevelChoice> Levels => LogLevelChoice.All;

    public LogLevelChoice Level
    {
        get => level;
        set
        {
            // A null choice from the view resets the filter to Info instead of being stored.
            if (Set(ref level, value ?? LogLevelChoice.Of(LogLevel.Info)))
                Raise(nameof(LogText));
        }
    }

    public string Search
    {
        get => search;
        set
        {
            // Null becomes an empty search, which LogText passes on as no filter.
            if (Set(ref search, value ?? ""))
                Raise(nameof(LogText));
        }
    }

    public bool Following
    {
        get => following;
        set
        {
            // Turning following back on refreshes the shown log at once. While following is off,
            // Update and ErrorLine stop raising LogText, so the text stays where it was.
            if (Set(ref following, value) && value && showLog)
                Raise(nameof(LogText));
        }
    }

    public Command ToggleLogCommand { get; }
    public Command CancelCommand { get; }

    // ---------------- running the build ----------------

    private void Run()
    {
        // Order matters here: rename, then build the request and command, then the worker task.
        // Every failure after a successful rename calls PutBack before Fail.
        var job = Job!;
        var settings = job.Service.Settings;
        // On failure RenameFolder has already called Fail, so there is nothing left to undo.
        if (!RenameFolder())
            return;
        // Read after the rename, which points game files inside the renamed folder at their new path.
        FoundGameFile picked = job.Picked!;

        // For an Nup source in a non-cold build, this is the folder of an existing build made from
        // the same game files. The tool can reuse its caches; otherwise it is null.
        string? caches = job.Cold || picked.Source is not BuildSource.Nup n ? null
            : job.Service.Registry.SameGameFiles(n.Path, job.InstallDir)?.Folder;

        // Upscalers.Chosen applies the saved upscaler choices on top of this base request, where
        // every optional flag starts off. The Intel compile count is passed as 0 when it does not
        // apply.
        BuildRequest request = Upscalers.Chosen(new BuildRequest(
            picked.Source, job.InstallDir, settings.Language, job.Service.Work,
            settings.BuildWorkers ?? SystemInfo.AutomaticWorkers(),
            settings.MemoryGb, true,
            false, false, false, false,
            caches,
            job.Service.IntelCompilesApply ? settings.IntelCompiles : 0,
            settings.IntelLongerLimits && job.Service.IntelCompilesApply,
            false, false),
            settings, job.Service.Platform);
        // DLSS counts as built only when it was both requested and its license was accepted.
        dlss = request.Dlss && request.DlssLicense;

        MakeGameCommand command;
        try
        {
            command = MakeGameCommand.For(job.Tools!, request, job.Service.Platform, job.Service.Home,
                LauncherService.LauncherPath);
            // FSR and XeSS are judged by the arguments the tools actually produced. A request the
            // tools can't carry out is logged here, not treated as an error.
            fsr = command.Arguments.Contains("--fsr");
            if (request.Fsr && request.FsrLicense && !fsr)
                log.Add("AMD FSR 4: this version's tools carry no AMD FSR API headers, so it is built without FSR 4.");
            xess = command.Arguments.Contains("--fetch-xess-runtime");
            if (request.Xess && request.XessLicense && !xess && !job.Main.Linux)
                log.Add("Intel XeSS: this version's tools can't fetch Intel's library, so the game folder gets none from this build.");
            // Creates the parent of the install folder, so a missing parent fails here with an
            // IOException and not later inside the tool.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(job.InstallDir))!);
            // A non-null result is the reason the command cannot run on this platform. The folder
            // is put back before Fail shows that reason.
            if (MakeGameRun.Blocked(command, job.Service.Platform == Platform.Windows) is { } unrunnable)
            {
                PutBack();
                Fail(unrunnable);
                return;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            PutBack();
            Fail(e.Message);
            return;
        }

        // Marked running and made Current before the task starts, so close protection and SIGTERM
        // handling already see this build.
        SetRunning(true);
        Current = this;
        watch.Start();
        ticker?.Start();

        _ = Task.Run(async () =>
        {
            // Seed runs first even for a cold build; it returns null straight away in that case,
            // so nothing is copied before ClearForCold deletes caches.
            Seeded? seeded = Seed();
            // When ClearForCold fails it has already posted Fail, so the build tool is never
            // started, and the folder gets its name back.
            if (job.Cold && !ClearForCold())
            {
                PutBack();
                return;
            }
            // Read again because RenameFolder may have replaced job.Picked with the file's path
            // inside the renamed folder.
            FoundGameFile current = job.Picked!;
            // The tool's lines arrive on other threads. Each is posted so that progress, the log
            // and the rows change only on the UI thread.
            Action<string> onLine = line => Ui.Post.Invoke(() => Line(line));
            Action<string> onError = line => Ui.Post.Invoke(() => ErrorLine(line));
            try
            {
                int code = await MakeGameRun.Async(command, job.InstallDir,
                    current.Source is BuildSource.Nup ? current.Path : null,
                    current.Source is BuildSource.Nup, job.Service.RunChild, cancel.Token,
                    onLine, onError);
                // After Stop nothing more is shown: Stop has already sent the summary and gone
                // home.
                if (!cancel.IsCancellationRequested)
                    Ui.Post.Invoke(() => Exited(code, seeded));
            }
            catch (OperationCanceledException) { if (seeded is not null) seeded.Undo(); PutBack(); }
            catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                || (e is not OperationCanceledException && cancel.IsCancellationRequested))
            {
                // The undo and the move back touch the disk, so they run here on the worker
                // thread. Only the log line and Fail are posted to the UI, and Fail only while
                // Stop has not gone home.
                int? back = seeded?.Undo();
                PutBack();
                Ui.Post.Invoke(() =>
                {
                    if (back is { } files)
                        log.Add(Seeded.Said(files));
                    if (!cancel.IsCancellationRequested)
                        Fail(Tr.F("The build tools could not start: {0}", e.Message),
                            reported: English("The build tools could not start: {0}", e.Message));
                });
            }
        });
    }

    /// <summary>
    /// Holds where the shader caches were moved or copied from and to, so that a failed build can
    /// return them.
    /// </summary>
    private sealed record Seeded(string From, string To, CachesResult Kept)
    {
        /// <summary>Puts the kept shader caches back where they came from and says how many
        /// files went back.</summary>
        public int Undo() => ShaderCaches.Undo(From, To, Kept);

        /// <summary>The build's log line for putting its caches back.</summary>
        public static string Said(int files) => $"shader caches: {files} put back, the build did not finish";
    }

    /// <summary>For an update, takes the shader caches of the build it replaces into the new
    /// build's folder. Returns what was kept, or null when nothing was.</summary>
    private Seeded? Seed()
    {
        var job = Job!;
        // Only an update that replaces a known build, and has tools, takes caches from that build.
        if (job.Kind != JobKind.Update || job.Replaces is not BuildEntry old || job.Tools is not Toolchain tools)
            return null;
        if (job.Cold)
        {
            Ui.Post.Invoke(() => log.Add("shader caches: none taken, a completely cold build"));
            return null;
        }
        // When the new build lands in the old build's own folder, the caches are already where the
        // build will look.
        if (BuildRegistry.SameFolder(old.Folder, job.InstallDir))
        {
            Ui.Post.Invoke(() => log.Add("shader caches: kept where they are, in the build's own folder"));
            return null;
        }
        // The old build's tools are found by version when it has one. Null lets ShaderCaches judge
        // whether the two translate shaders alike.
        Toolchain? oldTools = old.Version is string version ? job.Service.Tools.Find(version) : null;
        Ui.Post.Invoke(() =>
        {
            seeding = Tr.T("Keeping the prepared shaders");
            Update();
        });
        CachesResult? kept = null;
        string said;
        try
        {
            // Starts at -1 so the first report always posts. Exchange returns the old value, so a
            // repeated percentage is skipped; for example done 37 of all 200 gives 18, and a total
            // of 0 counts as 100.
            int last = -1;
            kept = ShaderCaches.Keep(old.Folder, job.InstallDir, oldTools, tools, null, null, (done, all) =>
            {
                int pct = all > 0 ? done * 100 / all : 100;
                if (pct == Interlocked.Exchange(ref last, pct))
                    return;
                Ui.Post.Invoke(() =>
                {
                    // Drops progress posts that run after the finally block below has already
                    // cleared the text.
                    if (seeding is null)
                        return;
                    seeding = Tr.F("Keeping the prepared shaders: {0}%", pct);
                    Update();
                });
            }, cancel.Token);
            // Bytes shifted right by 20 give whole megabytes, so 52,428,800 bytes shows as 50 MB.
            said = kept.What switch
            {
                CachesKept.Kept => $"shader caches: {(kept.Moved ? "moved" : "copied")} from {old.Version} ({kept.Files} files, {kept.Bytes >> 20} MB)",
                CachesKept.NoCaches => "shader caches: " + old.Version + " has none to keep",
                CachesKept.HasCaches => "shader caches: this build's folder has its own already",
                CachesKept.OtherTranslator => "shader caches: not kept, " + old.Version + " translates or compiles shaders differently (or its tools are gone)",
                CachesKept.Running => "shader caches: not kept, Longshot is running",
                _ => $"shader caches: not kept, no room for a copy ({kept.Bytes >> 20} MB) and the build",
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            said = "shader caches: not kept: " + e.Message;
        }
        finally
        {
            // Clears the row text whether the copy worked or threw, so the first row goes back to
            // its normal state.
            Ui.Post.Invoke(() =>
            {
                seeding = null;
                Update();
            });
        }
        Ui.Post.Invoke(() => log.Add(said));
        // Only caches that were really moved or copied need undoing, so every other outcome
        // returns null.
        return kept is { What: CachesKept.Kept } ? new Seeded(old.Folder, job.InstallDir, kept) : null;
    }

    /// <summary>Before a cold rebuild starts: deletes what earlier builds kept. Returns whether
    /// the build may carry on.</summary>
    private bool ClearForCold()
    {
        var job = Job!;
        Ui.Post.Invoke(() =>
        {
            seeding = Tr.T("Deleting what earlier builds kept");
            Update();
        });
        string? failed = null;
        try
        {
            // A null result means the clear was refused; the message shown asks the user to close
            // Longshot first. An exception means deleting failed part way.
            ColdBuild.Cleared? cleared = ColdBuild.Clear(job.Service.Work, job.InstallDir, null);
            if (cleared is not null)
                Ui.Post.Invoke(() => log.Add($"cold build: deleted {cleared.Work >> 20} MB of build files and stores, {cleared.Caches >> 20} MB of shader caches"));
            else failed = Tr.T("Save and close Longshot first: a completely cold build clears the shader caches.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            failed = Tr.F("A completely cold build could not delete what earlier builds kept: {0}", e.Message);
        }
        Ui.Post.Invoke(() =>
        {
            seeding = null;
            Update();
            // Fail is posted after the row text is cleared, and the worker then returns without
            // starting the tool.
            if (failed is not null) Fail(failed);
        });
        return failed is null;
    }

    /// <summary>
    /// Called on the UI thread for each stdout line, and also by Replay. BuildProgress.Feed
    /// classifies the line and moves the stages on.
    /// </summary>
    public void Line(string line)
    {
        switch (progress.Feed(line))
        {
            case MakeGameLine.Plain p:
                log.Add(p.Text);
                break;
            case MakeGameLine.Stage s:
                // Stage lines are tagged with the stage's display name, or its raw id when Names
                // has none.
                log.Add("[" + Names.GetValueOrDefault(s.Id, s.Id) + "] " + s.Text);
                break;
            case MakeGameLine.Error err:
                log.Add("error: " + err.Text);
                break;
            case MakeGameLine.NotPrepared:
                // Lines the parser was not ready for are kept as they came.
                log.Add(line);
                break;
        }
        Update();
    }

    /// <summary>For standard error: every line goes to the log, and the last one at info level
    /// or above is kept as the build's error.</summary>
    private void ErrorLine(string line)
    {
        // Blank lines never become the error; a later qualifying line replaces an earlier one.
        if (!string.IsNullOrWhiteSpace(line) && LogLevels.Of(line) <= LogLevel.Info)
            lastError = line.Trim();
        log.Add(line);
        if (showLog && following)
            Raise(nameof(LogText));
    }

    /// <summary>
    /// Runs on the UI thread once the tool exits. A build succeeds only when the parser saw it
    /// finish and the exit code is 0.
    /// </summary>
    private void Exited(int code, Seeded? seeded = null)
    {
        SetRunning(false);
        ticker?.Stop();
        Update();
        if (progress.Finished && code == 0)
        {
            Complete();
            return;
        }
        bool terminated = code == 143;   // 143 = 128+SIGTERM
        // Reason shown to the user, localized. The parser's error wins over the last stderr line,
        // which wins over a text built from the exit code.
        string? why = progress.Error ?? lastError
            ?? (terminated ? Tr.T("make_game.py was stopped by a signal (SIGTERM) from outside the launcher.")
                           : Tr.F("make_game.py stopped with exit code {0} without saying why.", code));
        // Same choice as above, but kept in English for the report and the statistics.
        string? reported = progress.Error ?? lastError
            ?? (terminated ? Tr.N("make_game.py was stopped by a signal (SIGTERM) from outside the launcher.")
                           : English("make_game.py stopped with exit code {0} without saying why.", code));
        string outcome = terminated ? "terminated" : "failed";
        // With no caches to undo and no rename to put back, there is no disk work, so the page
        // fails at once.
        if (seeded is null && renamed is null)
        {
            Fail(why, outcome, reported);
            return;
        }
        // Both the copy and the move-back touch the disk: off the UI thread, then into Fail
        // either way.
        _ = Task.Run(() =>
        {
            int? undone = seeded?.Undo();
            PutBack();
            return undone;
        }).ContinueWith(t => Ui.Post.Invoke(() =>
        {
            if (t.IsCompletedSuccessfully && t.Result is { } back)
                log.Add(Seeded.Said(back));
            Fail(why, outcome, reported);
        }), TaskScheduler.Default);
    }

    /// <summary>Renames the replaced build's folder to the new build's folder before the build
    /// starts. Returns whether the build may carry on.</summary>
    private bool RenameFolder()
    {
        var job = Job!;
        // Nothing to rename unless both a source folder and the replaced build are known. The
        // build then carries on in its own folder.
        if (job.RenameFrom is not string from || job.Replaces is not BuildEntry old)
            return true;
        var move = new InstanceFolders.Move(old, from, job.InstallDir);
        try
        {
            InstanceFolders.Rename(job.Service.Registry, move, job.Service.Platform, job.Service.SaveEnv,
                null, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Fail(Tr.F("Its folder could not be renamed to {0}, so the build did not start: {1} Close what has a file open in {2} (a File Explorer window, a text editor), then build again.",
                    job.InstallDir, e.Message, from),
                reported: English("Its folder could not be renamed to {0}, so the build did not start: {1} Close what has a file open in {2} (a File Explorer window, a text editor), then build again.",
                    job.InstallDir, e.Message, from));
            return false;
        }
        // The registry entry is pointed at the new path in memory; PutBack restores it if the move
        // is undone.
        old.Folder = job.InstallDir;
        renamed = move;
        log.Add($"instance folder: {from} renamed to {job.InstallDir}");
        // Game files that lived inside the renamed folder are re-pointed there. A new log line is
        // written only when their path actually changed.
        if (job.Picked is {} picked && picked.Follow(from, job.InstallDir) is {} carried
            && carried != picked)
        {
            job.Picked = carried;
            log.Add("game files: in the renamed folder, read from "
                + (carried.Source is BuildSource.Folders folders ? folders.Romfs : carried.Path));
        }
        job.Service.FolderMoved(from, job.InstallDir);
        return true;
    }

    /// <summary>Gives the folder back its name from before the rename, when anything after the
    /// rename stopped the build. No-op when the rename never happened.</summary>
    private void PutBack()
    {
        if (renamed is not { } move)
            return;
        // Cleared before moving, so a second call, from another failure path, does nothing.
        renamed = null;
        // Allows up to 10 seconds for the move back. This may run on a worker thread, so the log
        // and job changes below are posted.
        bool back = InstanceFolders.MoveBack(Job!.Service.Registry, move, TimeSpan.FromSeconds(10), null);
        if (back)
            move.Build.Folder = move.From;
        Ui.Post.Invoke(() =>
        {
            log.Add(back
                ? $"instance folder: back to {move.From}"
                : $"instance folder: left at {move.To}, it could not go back to {move.From}");
            if (back)
            {
                // Game files are pointed back the other way, from the new path to the old folder.
                Job!.Picked = Job.Picked?.Follow(move.To, move.From);
                Job.Service.FolderMoved(move.To, move.From);
            }
        });
    }

    // ---------------- ticking ----------------

    public void Update()
    {
        // Called on each line and each tick. The clock first takes in the current progress and the
        // time, and every row below reads from it.
        clock.Observe(progress, fixedTime ?? watch.Elapsed);
        foreach (var (stage, row) in progress.Stages.Zip(Rows))
        {
            // The download row always shows done. Its time is the launcher's own measure of the
            // download, shown only when one took place.
            if (stage.Id == "download")
            {
                row.State = "done";
                row.Detail = !Job!.ToolsDownloaded ? Tr.T("Already on this PC")
                    : Job.ToolsEarly ? Tr.T("Downloaded in the background")
                    : Tr.T("Downloaded in step 1");
                row.Time = Job.ToolsDownloaded ? Durations.Clock(Job.ToolsTime) : "";
                row.TimeFaint = "";
                continue;
            }
            var spent = clock.Of(stage.Id);
            switch (stage.State)
            {
                case StageState.Done:
                    row.State = "done";
                    row.Detail = stage.Note ?? Tr.T("Done");
                    row.Time = spent is { } done ? Durations.Clock(done) : "";
                    row.TimeFaint = "";
                    break;
                case StageState.Running:
                    row.State = "run";
                    double fraction = progress.Fraction(stage);
                    row.Detail = stage.Note
                        ?? (stage.Id == "finish" ? Tr.T("Writing the game folder")
                        : stage.Id == "shaders" && fraction == 0 ? ""
                        : $"{(int)(fraction * 100)}%");
                    row.Time = spent is { } took ? Durations.Clock(took) : "";
                    // Running rows show the time spent, then " / " and the rough estimate, when
                    // the clock has one.
                    row.TimeFaint = clock.Estimate(progress, stage) is { } estimate ? " / " + Durations.Roughly(estimate) : "";
                    break;
                case StageState.Skipped:
                    row.State = "skip";
                    row.Detail = stage.Note ?? Tr.T("At the game's first start");
                    row.Time = "";
                    row.TimeFaint = Tr.T("Skipped");
                    break;
                default:
                    // A waiting row turns to fail only when it is the current stage and the parser
                    // reported an error.
                    row.State = progress.Error is not null && progress.Current == stage.Id ? "fail" : "wait";
                    row.Detail = "";
                    row.Time = "";
                    row.TimeFaint = clock.Estimate(progress, stage) is { } expected ? Durations.Roughly(expected) : "";
                    break;
            }
        }
        // While caches are kept or cleared, the first non-download row shows that work, overriding
        // what the stage loop set.
        if (seeding is not null && Rows.FirstOrDefault(r => r.Id != "download") is {} writing)
        {
            writing.State = "run";
            writing.Detail = seeding;
        }
        RaiseAll(nameof(Overall), nameof(Percent), nameof(Left), nameof(ShowPercent));
        if (showLog && following)
            Raise(nameof(LogText));
    }

    /// <summary>
    /// Order: stop running and send the summary first, which also clears Current, then cancel. The
    /// worker sees cancellation and skips Exited and Fail.
    /// </summary>
    public void Stop()
    {
        SetRunning(false);
        ticker?.Stop();
        Summarize("cancelled", "");
        cancel.Cancel();
        Job!.Main.ShowHome();
        Job.Main.ShowToast(Tr.T("Build stopped."));
    }

    /// <summary>
    /// Ends a failed or terminated run. The report text defaults to the shown reason when no
    /// English version is given.
    /// </summary>
    private void Fail(string why, string outcome = "failed", string? reported = null)
    {
        SetRunning(false);
        ticker?.Stop();
        Summarize(outcome, reported ?? why);
        // Names the failure after the current stage, else after the last stage done, else after
        // "the build".
        var stage = progress.Stages.FirstOrDefault(s => s.Id == progress.Current)
            ?? progress.Stages.LastOrDefault(s => s.State == StageState.Done);
        string stageName = stage is not null ? Tr.T(Names.GetValueOrDefault(stage.Id, stage.Title)) : Tr.T("the build");
        int percent = (int)Math.Floor(Overall * 100);
        // Posted, so a failure before the step is shown is not covered by the step's own page.
        Ui.Post.Invoke(() => Job!.Main.Navigate(new ProblemViewModel(this, why, stageName, percent, outcome)));
    }

    /// <summary>
    /// Runs on the UI thread after a clean exit. It registers the build, saves the registry and
    /// opens the ready page.
    /// </summary>
    private void Complete()
    {
        Summarize("completed", "");
        var job = Job!;
        var registry = job.Service.Registry;
        var picked = job.Picked!;
        var settings = job.Service.Settings;
        // Counted before Add, so it is true only when this is the first build in the registry.
        bool first = registry.Builds.Count == 0;
        // An update replaces its old entry only while that entry is still registered. Otherwise
        // the build is added as a new entry.
        var entry = job.Kind == JobKind.Update && job.Replaces is not null && registry.Find(job.Replaces.Id) is not null
            ? registry.Replace(job.Replaces.Id, job.InstallDir, job.Version, job.Channel)
            : registry.Add(job.InstallDir, job.Version, job.Channel, job.Version, first);
        // Folder sources store their romfs and exefs paths; any other source stores its single
        // file path, and the other kind is cleared.
        if (picked.Source is BuildSource.Folders folders)
        {
            entry.Nup = null;
            entry.Romfs = folders.Romfs;
            entry.Exefs = folders.Exefs;
        }
        else
        {
            entry.Nup = picked.Path;
            entry.Romfs = entry.Exefs = null;
        }
        entry.Dlss = dlss;
        entry.Fsr = fsr;
        entry.Xess = xess;
        // A build is a new thing, so the size shown for its row is measured again.
        entry.Unmeasured();
        string? saveError = null;
        // A failed save does not stop completion; its message is passed on to the ready page.
        try { registry.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { saveError = Tr.F("The list of builds could not be saved: {0}", e.Message); }

        // On Linux the user's copy goes in beside the game's files.
        if (fsr && job.Main.Linux && settings.FsrLibraryPath is { } library)
        {
            try { log.Add("AMD FSR 4: your library copied to " + FsrLibrary.Install(library, job.InstallDir)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                log.Add("AMD FSR 4: your library was not copied: " + e.Message);
                // Keeps the first problem only: a save error outranks the library copy error.
                saveError ??= Tr.F("Your FSR 4 library was not copied into the game folder: {0}", e.Message);
            }
        }
        job.Service.PruneTools();
        // The time shown includes the tool download, which happened before this step's clock
        // started.
        job.Main.Navigate(new ReadyViewModel(job.Main, entry, job.Kind, job.From, clock.Elapsed + job.ToolsTime, saveError, job.Older));
    }

    /// <summary>Feeds a previously recorded run back through the same stages, with its recorded
    /// time-stamps.</summary>
    public void Replay(IEnumerable<(string Line, TimeSpan At)> lines)
    {
        // Each line is fed with its recorded time, so the clock and rows behave as in the recorded
        // run. Because fixedTime is set, no statistics are sent.
        foreach (var (line, at) in lines)
        {
            fixedTime = at;
            Line(line);
        }
    }

    public void ReplayExit(int code) => Exited(code);

    // ---------------- close protection ----------------

    public bool Running => running;

    /// <summary>
    /// The ??= keeps a single keep-awake hold when running is set twice. Turning it off releases
    /// the hold and forgets it.
    /// </summary>
    private void SetRunning(bool on)
    {
        running = on;
        if (on)
        {
            awake ??= KeepAwake.Hold("Building Longshot");
        }
        else
        {
            awake?.Dispose();
            awake = null;
        }
    }

    /// <summary>The build log as text, for the share window: what was tried, on what, what it
    /// printed, and how it stopped.</summary>
    public string Report(string why)
    {
        var lines = new List<string>
        {
            $"build: {Job!.Verb.Trim()} {Job.Version} ({Job.Channel})",
            "PC: " + PcLine(),
            "settings: " + SettingsLine(),
            "",
            "build log, its last 200 lines:"
        };
        lines.AddRange(log.Last(200));
        return Job.Main.Report("the build stopped: " + why, lines);
    }

    /// <summary>
    /// The build's failure report. <paramref name="auto"/> leaves the log out.
    /// </summary>
    public BuildReports.Failure Failure(string why, string outcome = "failed", bool auto = false)
    {
        var job = Job!;
        return new BuildReports.Failure(job.Service.OwnTag, job.Version, job.Channel,
            BuildReports.KindOf(job.Kind == JobKind.Update, job.Kind == JobKind.Rebuild, job.Older),
            BugReport.System(), PcLine(), SettingsLine(), why, lastError,
            auto ? new List<string>() : log.Last(200).ToList(), outcome, job.Service.Cpu, Stages(), auto);
    }

    /// <summary>The English text of a message, for reports.</summary>
    private static string English(string english, params object[] args) => string.Format(CultureInfo.InvariantCulture, Tr.N(english), args);

    /// <summary>
    /// Each stage's times for the statistics; <c>download</c> carries the time the launcher
    /// measured itself.
    /// </summary>
    private IReadOnlyDictionary<string, (double Fraction, double Seconds, bool Done)> Stages()
    {
        var stages = progress.Times().ToDictionary(kv => kv.Key, kv => kv.Value);
        if (stages.ContainsKey("download"))
            stages["download"] = (1.0, Math.Round(Job!.ToolsDownloaded ? Job.ToolsTime.TotalSeconds : 0, 1), !Job.ToolsDownloaded);
        return stages;
    }

    // ---------------- terminated by the OS ----------------

    /// <summary>The build that is running, if any.</summary>
    public static BuildStepViewModel? Current { get; private set; }

    /// <summary>
    /// Sends without waiting. A null summary means nothing is to be sent.
    /// </summary>
    private void Summarize(string outcome, string why)
    {
        string? data = Summary(outcome, why);
        if (data is not null)
            _ = BuildReports.SendAsync(BuildReports.Http, data, CancellationToken.None, "https://data-services.example/telemetry/build");
    }

    /// <summary>
    /// Clears Current on every call, even when nothing is sent.
    /// </summary>
    private string? Summary(string outcome, string why)
    {
        if (Current == this) Current = null;
        // No statistics for replays or when the user turned them off. The Claim on summarized
        // decides whether this call may send.
        if (fixedTime is not null || !Job!.Service.Settings.SendPerformanceStatistics
            || !summarized.Claim()) return null;
        return BuildReports.Json(Failure(why, outcome, auto: true));
    }

    private readonly BuildReports.Once summarized = new();

    /// <summary>
    /// SIGTERM: the summary is assembled on the UI thread and sent from here with a hard wait,
    /// so it goes out while the process is still standing.
    /// </summary>
    public void Terminated()
    {
        try
        {
            if (BuildReports.OnWindow(Ui.Post, () =>
            {
                SetRunning(false);
                return Summary("terminated",
                    "The launcher was stopped by a signal (SIGTERM) while it built: the PC shutting down, or a task manager.");
            }, TimeSpan.FromSeconds(1)) is { } data)
                _ = BuildReports.SendAsync(BuildReports.Http!, data, CancellationToken.None, "https://data-services.example/telemetry/build").Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception e) { LauncherLog.Add("build summary: not sent at SIGTERM: " + e.GetType().Name + ": " + e.Message); }
        finally
        {
            try { cancel.Cancel(); }
            catch (Exception e) when (e is AggregateException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Memory and thread counts, then the GPUs joined with "and" when any are known.
    /// </summary>
    private string PcLine() => $"{SystemInfo.MemoryGb()} GB, {SystemInfo.Threads()} threads"
        + (Job!.Service.Gpus.Count > 0 ? ", " + string.Join(" and ", Job.Service.Gpus) + " GPU" : "");

    /// <summary>
    /// Upscalers show what was built: for example FSR asked for but left out by the tools reads
    /// "FSR 4 asked, not built".
    /// </summary>
    private string SettingsLine()
    {
        var s = Job!.Service.Settings;
        return $"memory {(s.MemoryGb is {} gb ? gb + " GB" : "automatic")}, workers {(object?)s.BuildWorkers ?? "automatic"}, "
            + $"DLSS {(dlss ? "on" : "off")}, FSR 4 {(fsr ? "on" : s.Fsr ? "asked, not built" : "off")}, "
            + $"XeSS {(xess ? "on" : s.Xess ? "asked, not fetched" : "off")}"
            + (Job.Cold ? ", cold build" : "");
    }
}
