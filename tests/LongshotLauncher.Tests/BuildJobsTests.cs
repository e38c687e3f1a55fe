using System.Diagnostics;
using System.Text.Json;
using Avalonia.Headless;
using LongshotLauncher.Core;
using LongshotLauncher.Stubs;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Tests;

/// <summary>
/// The build and play jobs as the window runs them, on the stand-in builder and game: a BuildJob through the files,
/// settings and build steps' view models to Ready or the problem page, an update that renames its folder, play from
/// Ready and from --play, a play's performance report sent at the next, and a crash offered at the next start. Each
/// on a launcher home of its own with the stand-in tools already installed in it, in the stand-ins' collection, since
/// their games may not run beside each other.
/// </summary>
[Collection("stand-ins")]
public sealed class BuildJobsTests(StandIns s) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh, uniquely named folder;
    /// Dispose removes it with everything the test wrote.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("build-jobs-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Runs the job on the UI thread of the headless session shared by this test assembly, started
    /// on first use, so view models and commands are touched where the window would touch them.
    /// </summary>
    private static Task<T> OnWindow<T>(Func<Task<T>> job) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(BuildJobsTests).Assembly).Dispatch(job, CancellationToken.None);

    /// <summary>
    /// Checks done, then sleeps 50 ms, for up to 30000 ms in all (600 waits). On timeout it returns
    /// quietly, and the assertion after it is what fails.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done() && waited < 30000; waited += 50) await Task.Delay(50);
    }

    /// <summary>
    /// Copies files only, creating each file's folder as it goes, so empty folders are not copied.
    /// File.Copy does not overwrite, so copying onto files that already exist throws.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>The data folder the game is given as its user folder.</summary>
    private string Data => Path.Combine(root, "data");

    /// <summary>A launcher on its own home, the tools of v3.1.0 installed, builds under Games, the game's data in Data.</summary>
    private LauncherService Service()
    {
        // Every call opens the same home under root, so a second Service() in one test reads the
        // registry and settings the first one saved.
        var service = LauncherService.Open(Platform.Linux, new LauncherHome(Path.Combine(root, "launcher")));
        // The check lets Service() be called again in the same test; without it, CopyTree would
        // throw on the files the first call copied.
        if (!Directory.Exists(Path.Combine(service.Home.Toolchains, "v3.1.0"))) CopyTree(s.Chain.Folder, Path.Combine(service.Home.Toolchains, "v3.1.0"));
        // With this, an install of stable v3.1.0 lands in root/Games/stable/v3.1.0, the folder the
        // tests assert on.
        service.Settings.BuildsFolder = Path.Combine(root, "Games");
        // HOME is mapped to root and XDG_DATA_HOME to Data, and every other name is read from the
        // real environment, so the game's saves land under Data/longshot.
        service.SaveEnv = new SaveEnvironment(Platform.Linux, n => n switch { "HOME" => root, "XDG_DATA_HOME" => Data, _ => Environment.GetEnvironmentVariable(n) });
        return service;
    }

    /// <summary>
    /// A plain window start, with no --play and no extra arguments.
    /// </summary>
    private static MainViewModel Window(LauncherService service) => new(service, new StartRequest(StartKind.Window, null, [], null));

    /// <summary>Step 1 with the dumps dropped on it, once the tools are there and every file is checked.</summary>
    private static async Task<FilesStepViewModel> Files(BuildJob job, params string[] dropped)
    {
        // The step is navigated to before the drop, and the wait lasts until the tools are ready
        // and every dropped file has a check result, so callers can read Picked, Ok and CanNext
        // straight away.
        var files = new FilesStepViewModel(job, tools: true, search: false);
        job.Main.Navigate(files);
        files.Dropped(dropped);
        await Until(() => files.ToolsDone && files.Files.All(f => f.Check is not null));
        return files;
    }

    /// <summary>From the settings' Start to the page the build ends on.</summary>
    private static async Task<object> Build(MainViewModel main, SettingsStepViewModel settings)
    {
        // Start switches the page to the build step at once; the wait then lasts until the build
        // ends. On timeout the build step is returned, and the caller's IsType fails.
        settings.StartCommand.Execute(null);
        Assert.IsType<BuildStepViewModel>(main.Page);
        await Until(() => main.Page is ReadyViewModel or ProblemViewModel);
        return main.Page;
    }

    [Fact]
    public async Task ADroppedDumpIsCheckedThenBuiltWithTheSettingsChosenAndPlayedFromReady()
    {
        // On Windows the test returns before doing anything, so it passes without running.
        if (OperatingSystem.IsWindows()) return;
        await OnWindow(async () =>
        {
            var main = Window(Service());
            var job = new BuildJob(main, JobKind.Install, "stable", "v3.1.0", null);
            var old = Path.Combine(s.Dir, "old.nx");
            var files = await Files(job, old, Path.Combine(s.Dir, "game.nup"));

            // The other version is refused with the code's own words; the good one is picked.
            var refused = files.Files.Single(f => f.File.Path == old);
            // The refused dump is not Ok and is shown dimmed, and its tip parses back into the
            // WrongGameVersion problem.
            Assert.Equal((false, true), (refused.Ok, refused.Dim));
            Assert.Equal(ProblemKind.WrongGameVersion, Problems.FromBuild(refused.Tip!)!.Kind);
            Assert.Equal(("game.nup", true), (files.Picked!.File.Name, files.CanNext));
            files.NextCommand.Execute(null);

            var settings = Assert.IsType<SettingsStepViewModel>(main.Page);
            settings.Language = settings.LanguageChoices.Single(l => l.Code == "de");
            settings.Workers = settings.WorkerChoices.Single(w => w.Value == 1);
            settings.Dlss = true;
            // DLSS waits on its licence.
            Assert.False(settings.Dlss);
            Assert.IsType<LicenceViewModel>(main.Modal).AcceptCommand.Execute(null);
            Assert.True(settings.Dlss);
            // A drive with less than 60 GB free refuses the build until it has room.
            settings.Free = 59L << 30;
            Assert.False(settings.StartCommand.CanExecute(null));
            settings.Free = 100L << 30;

            var ready = Assert.IsType<ReadyViewModel>(await Build(main, settings));
            var folder = Path.Combine(root, "Games", "stable", "v3.1.0");
            var entry = main.Service.Registry.Builds.Single();
            // The only entry is the new build, made the default, carrying the DLSS choice from the
            // settings.
            Assert.Equal((folder, "v3.1.0", true, true), (entry.Folder, entry.Version, entry.Dlss, entry.Default));
            Assert.Equal((true, "de"), (GameFolder.IsBuilt(folder, Platform.Linux), GameFolder.Language(folder)));
            // The tools' start line in the last 500 log lines carries the chosen settings as
            // arguments: Workers 1 as --jobs 1, German as --language de, and DLSS as --dlss.
            Assert.Contains(LauncherLog.Tail(500), l => l.Contains("build tools: started") && l.Contains(folder) && l.Contains("--jobs 1 --language de --dlss"));

            // Playing returns to home straight away; the save file that then appears under Data
            // shows the game ran with that folder as its user folder.
            ready.PlayCommand.Execute(null);
            Assert.True(main.IsHome);
            var log = Path.Combine(folder, "play_log.jsonl");
            await Until(() => File.Exists(Path.Combine(Data, "longshot", "save", Saves.LongshotId, "slot_00", "caption.sav")));
            // The game ends before the next test asks whether it runs.
            await Until(() => Saves.Running(Platform.Linux).Count == 0);
            var played = JsonDocument.Parse(File.ReadLines(log).Single()).RootElement;
            Assert.Equal(["--user", Path.Combine(Data, "longshot")], played.GetProperty("args").EnumerateArray().Select(a => a.GetString()));
            Assert.Equal(("1", folder), (played.GetProperty("env").GetProperty("LONGSHOT_NO_UPDATE_CHECK").GetString(), played.GetProperty("cwd").GetString()));
            return true;
        });
    }

    [Fact]
    public async Task ABuildStoppedEndsItsToolsAndABuilderErrorOpensTheProblemPageWhoseColdRetryBuilds()
    {
        if (OperatingSystem.IsWindows()) return;
        await OnWindow(async () =>
        {
            var main = Window(Service());
            var nup = Path.Combine(root, "game.nup");
            File.Copy(Path.Combine(s.Dir, "game.nup"), nup);
            // Each call makes a new BuildJob and goes through the files step again, so every build
            // in this test starts from fresh settings.
            async Task<SettingsStepViewModel> Settings()
            {
                (await Files(new BuildJob(main, JobKind.Install, "stable", "v3.1.0", null), nup)).NextCommand.Execute(null);
                return Assert.IsType<SettingsStepViewModel>(main.Page);
            }

            // Stop asks first, and Keep building keeps it; Stop the build ends the tools and goes home with nothing listed.
            (await Settings()).StartCommand.Execute(null);
            var step = Assert.IsType<BuildStepViewModel>(main.Page);
            step.CancelCommand.Execute(null);
            Assert.IsType<StopBuildViewModel>(main.Modal).KeepCommand.Execute(null);
            Assert.Equal((step, true), (main.Page, step.Running));
            step.CancelCommand.Execute(null);
            Assert.IsType<StopBuildViewModel>(main.Modal).StopCommand.Execute(null);
            Assert.Equal((true, false, "Build stopped."), (main.IsHome, step.Running, main.Toast));
            var folder = Path.Combine(root, "Games", "stable", "v3.1.0");
            // SkipWhile skips the log up to this folder's start line, so the stopped line found
            // belongs to this run and not to an earlier build.
            await Until(() => LauncherLog.Tail(500).SkipWhile(l => !(l.Contains("build tools: started") && l.Contains(folder))).Any(l => l.Contains("build tools: stopped")));
            Assert.Equal((false, 0), (GameFolder.IsBuilt(folder, Platform.Linux), main.Service.Registry.Builds.Count));

            // The dump gone since its check: the builder's error, as it said it, with a cold build offered.
            var settings = await Settings();
            // The dump is moved after its check passed, so only the builder notices it is gone;
            // the problem page reports the builder's own error text.
            File.Move(nup, nup + ".away");
            var problem = Assert.IsType<ProblemViewModel>(await Build(main, settings));
            Assert.Equal(("make_game.py stopped", true), (problem.Head, problem.CanCold));
            Assert.Contains("No such file or directory", problem.Why);

            File.Move(nup + ".away", nup);
            // Cold returns to the same settings view model with Cold set, which is why the earlier
            // settings object can be started again.
            problem.ColdCommand.Execute(null);
            Assert.True(Assert.IsType<SettingsStepViewModel>(main.Page).Cold);
            settings.StartCommand.Execute(null);
            var cold = Assert.IsType<BuildStepViewModel>(main.Page);
            await Until(() => main.Page is ReadyViewModel or ProblemViewModel);
            Assert.IsType<ReadyViewModel>(main.Page);
            Assert.Contains(cold.Log.Last(100), l => l.StartsWith("cold build: deleted", StringComparison.Ordinal));
            return true;
        });
    }

    [Fact]
    public async Task AnUpdateRenamesItsFolderToTheNewVersionAndReplacesItsRow()
    {
        if (OperatingSystem.IsWindows()) return;
        await OnWindow(async () =>
        {
            var service = Service();
            var before = Path.Combine(root, "Games", "stable", "v3.0.0");
            CopyTree(s.Game, before);
            File.WriteAllText(Path.Combine(before, GameFolder.VersionFile), "v3.0.0\n");
            File.WriteAllText(Path.Combine(before, "my-mod.txt"), "mine");
            var listed = service.Ensure(before);
            var main = Window(service);

            // Picking the older version of a newer build goes back rather than updating.
            Assert.Equal("Go back to v3.0.0", new BuildJob(main, JobKind.Update, "stable", "v3.0.0", new BuildEntry { Folder = before, Version = "v3.1.0" }).StartText);

            var after = Path.Combine(root, "Games", "stable", "v3.1.0");
            // The game files kept in the build's folder move with it.
            var nup = Path.Combine(before, "game.nup");
            File.Copy(Path.Combine(s.Dir, "game.nup"), nup);
            // With the game running the folder can't be renamed: the update stops there and says why.
            (await Files(new BuildJob(main, JobKind.Update, "stable", "v3.1.0", listed), nup)).NextCommand.Execute(null);
            // While GameRunning's handle is held the game counts as running, and the update stops
            // on the problem page before touching the folder.
            using (StandIns.GameRunning(root))
                Assert.Contains("Longshot is running", Assert.IsType<ProblemViewModel>(await Build(main, Assert.IsType<SettingsStepViewModel>(main.Page))).Why);
            // Stopped, the update gives the folder its name back and the row its folder.
            (await Files(new BuildJob(main, JobKind.Update, "stable", "v3.1.0", listed), nup)).NextCommand.Execute(null);
            Assert.IsType<SettingsStepViewModel>(main.Page).StartCommand.Execute(null);
            Assert.IsType<BuildStepViewModel>(main.Page).CancelCommand.Execute(null);
            Assert.IsType<StopBuildViewModel>(main.Modal).StopCommand.Execute(null);
            // Stopping an update puts the folder back under its old name. The wait is for that to
            // happen; the row still points at the old folder.
            await Until(() => Directory.Exists(before));
            Assert.Equal((false, before), (Directory.Exists(after), main.Service.Registry.Builds.Single().Folder));

            var job = new BuildJob(main, JobKind.Update, "stable", "v3.1.0", listed);
            // The update renames from the listed folder to the folder named for the new version.
            Assert.Equal((before, after), (job.RenameFrom, job.InstallDir));
            (await Files(job, nup)).NextCommand.Execute(null);
            var ready = Assert.IsType<ReadyViewModel>(await Build(main, Assert.IsType<SettingsStepViewModel>(main.Page)));

            Assert.False(Directory.Exists(before));
            Assert.Equal(("v3.1.0", "mine"), (GameFolder.Version(after), File.ReadAllText(Path.Combine(after, "my-mod.txt"))));
            // The row keeps its Id and gets the new folder and version. The dump kept in the old
            // folder now has its path under the new one.
            Assert.Equal((listed.Id, after, "v3.1.0", Path.Combine(after, "game.nup")), main.Service.Registry.Builds.Select(b => (b.Id, b.Folder, b.Version!, b.Nup)).Single());
            Assert.StartsWith("Updated from v3.0.0", ready.Sub);
            return true;
        });
    }

    [Fact]
    public void TheBuildersLinesMoveTheStagesTheirNotesAndTimesAndAnErrorStopsTheStageItCameIn()
    {
        var clock = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Now reads the local clock, and Feed advances it only after the lines are fed, so each
        // Feed's seconds count toward the stage those lines left running.
        var progress = new BuildProgress(false, true) { Now = () => clock };
        void Feed(int seconds, params string[] lines)
        {
            foreach (var line in lines) progress.Feed(line);
            clock = clock.AddSeconds(seconds);
        }

        Feed(0, "@@stage read Read your game files", "title 131072: program 0400486024DEC000, romfs 6 files, 1.0 GB");
        // 476.8372 MiB of a 1 GB read is half of the written part of the stage.
        Feed(10, "   476.8372 MiB written (3 files completed)");
        Assert.Equal(0.475, progress.Fraction(progress.Stages[0]), 3);
        Feed(4, "@@stage lift Translate the game to PC code", "the game was translated with these tools before");
        Feed(30, "@@stage compile Compile", "@@plan 2 6", "@@file boot.c 1.5 new", "@@file world.c 0 kept", "@@eta 12.5");
        // Of the two files planned, boot.c was built new and world.c kept, which gives the note "1
        // of 2 changed files"; @@eta is taken as given.
        Assert.Equal(("1 of 2 changed files", 12.5), (progress.Stages[2].Note, progress.Eta));
        Feed(2, "@@stage finish Put the game together");
        Feed(5, "@@times 10000 4000 30000", "@@stage shaders Prepare the shaders");
        Feed(5, "@@error the build ran out of memory");

        // The seconds in Times match the clock steps between stage lines: read 10, lift 4, compile
        // 30, finish 2, and shaders 5 until the error. Shaders' fraction stays 0 because the error
        // came before it made progress.
        Assert.Equal(new Dictionary<string, (double, double, bool)>
        {
            ["read"] = (1, 10, false), ["lift"] = (1, 4, true), ["compile"] = (1, 30, true),
            ["finish"] = (1, 2, false), ["shaders"] = (0, 5, false),
        }, progress.Times());
        // The error is kept, the current stage stays shaders, that stage goes back to Waiting, and
        // the build is not Finished.
        Assert.Equal(("the build ran out of memory", "shaders", StageState.Waiting, false),
            (progress.Error, progress.Current, progress.Stages[4].State, progress.Finished));
    }

    [Fact]
    public void PlayWithoutAWindowStartsTheDefaultOrTheFolderGivenAndRefusesWhereNothingIsBuilt()
    {
        if (OperatingSystem.IsWindows()) return;
        var game = Path.Combine(root, "Games", "stable", "v3.1.0");
        CopyTree(s.Game, game);
        // What the other tests' plays left in the stand-ins' build.
        File.Delete(Path.Combine(game, "play_log.jsonl"));
        var service = Service();
        // The copy is listed and made the default, so a bare --play has something to start.
        service.SetDefault(service.Ensure(game));

        (int Code, string Said) Play(params string[] args)
        {
            // The launcher runs as its own process under dotnet, with the same HOME, data folder
            // and launcher home as the service, so it reads the registry set up here.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in (string[])[Path.Combine(AppContext.BaseDirectory, "LongshotLauncher.dll"), "--play", .. args]) start.ArgumentList.Add(a);
            start.Environment["HOME"] = root;
            start.Environment["XDG_DATA_HOME"] = Data;
            start.Environment["LONGSHOT_LAUNCHER_HOME"] = service.Home.Root;
            using var launcher = Process.Start(start)!;
            launcher.StandardOutput.ReadToEnd();
            var said = launcher.StandardError.ReadToEnd();
            launcher.WaitForExit();
            return (launcher.ExitCode, said);
        }

        Assert.Equal(0, Play().Code);
        Assert.Equal(0, Play(game).Code);
        // The Games folder holds no build of its own, so the launcher exits with code 1 and says
        // so on standard error.
        var refused = Play(Path.Combine(root, "Games"));
        Assert.Equal((1, true), (refused.Code, refused.Said.Contains("no built game to start")));
        // The second argument of each logged play is the user folder. Two lines means both
        // successful plays started the game and the refused one did not.
        var played = File.ReadLines(Path.Combine(game, "play_log.jsonl")).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("args")[1].GetString());
        Assert.Equal([Path.Combine(Data, "longshot"), Path.Combine(Data, "longshot")], played);
        while (Saves.Running(Platform.Linux).Count > 0) Thread.Sleep(50);
    }

    [Fact]
    public async Task WithStatisticsOnAPlaysReportIsSentBeforeTheNextPlayAndKeptInPerfSent()
    {
        if (OperatingSystem.IsWindows()) return;
        var game = Path.Combine(root, "game");
        CopyTree(s.Game, game);
        // Port 0 lets the server take any free port. The environment variable points
        // perf_report.py at it, and it is cleared in finally because it is process-wide.
        await using var server = await ReleaseServer.StartAsync(Path.Combine(root, "server"), 0);
        Environment.SetEnvironmentVariable("STUB_PERF_SERVER", $"127.0.0.1:{server.Port}");
        try
        {
            // This first call has no report to send yet; the play that follows leaves exactly one
            // report in the pending folder.
            PerfReports.BeforePlay(game, true, true, s.Tools);
            using (var played = Process.Start(GamePlay.StartInfo(game, Platform.Linux, null, Path.Combine(Data, "longshot")))!)
                await played.WaitForExitAsync();
            var report = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(game, PerfReports.PendingName))));

            PerfReports.BeforePlay(game, true, true, s.Tools);
            var sent = Path.Combine(game, PerfReports.SentName);
            await Until(() => Directory.Exists(sent) && Directory.GetFiles(sent).Length > 0);
            Assert.Equal(report, File.ReadAllText(Assert.Single(Directory.GetFiles(sent))));
            // The server files reports under the Host header the request named, numbering them
            // from 0001, so the first report sent is 0001.json.
            Assert.Equal(report, File.ReadAllText(Path.Combine(server.ReportsFolder, "data-services.example", "perf", "0001.json")));
            // Once sent, the report is moved out of pending and kept in the sent folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(game, PerfReports.PendingName)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_PERF_SERVER", null);
        }
    }

    [Fact]
    public async Task AGameThatCrashedSinceTheLastStartOpensTheProblemPageOnce()
    {
        if (OperatingSystem.IsWindows()) return;
        await OnWindow(async () =>
        {
            var game = Path.Combine(root, "Games", "stable", "v3.1.0");
            CopyTree(s.Game, game);
            var first = Service();
            first.Ensure(game);
            // The first start only notes when crash checks began.
            Assert.True(Window(first).IsHome);

            var start = GamePlay.StartInfo(game, Platform.Linux, null, Path.Combine(Data, "longshot"));
            start.Environment["STUB_GAME_CRASH"] = "1";
            using (var crashed = Process.Start(start)!) await crashed.WaitForExitAsync();

            var page = Assert.IsType<ProblemPageViewModel>(Window(Service()).Page);
            Assert.Equal((ProblemKind.GameCrashed, true), (page.Problem.Kind, page.Crashed));
            // A third start opens on home, so the crash is offered only once.
            Assert.True(Window(Service()).IsHome);
            return true;
        });
    }
}
