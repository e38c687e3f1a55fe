/*
 * Two tests of how the launcher starts. The first drives the real App headless: it opens every
 * page and modal in one MainWindow and checks that each has its view and that no binding warning
 * is logged. The second checks StartRequest parsing, then runs the built executable as a child
 * process for --self-check, --rollback and a second start on a locked home. HeadlessApp configures
 * the shared session, and its Run dispatches a body onto that session's UI thread. Each test
 * instance works in its own temp folder, which Dispose deletes, and environment changes are put
 * back in finally blocks.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

// Every headless test shares the one session this starts, with one App and one UI thread for the whole run: the
// real App, so App.axaml's resources, styles and ViewLocator are the ones in play, drawn by Skia with the launcher's
// own fonts.
[assembly: AvaloniaTestApplication(typeof(LongshotLauncher.Tests.HeadlessApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace LongshotLauncher.Tests;

public static class HeadlessApp
{
    /// <summary>
    /// UseHeadlessDrawing is false, so Skia really renders, and App.Fonts supplies the font set.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With(App.Fonts());

    /// <summary>Runs on the session's UI thread.</summary>
    public static Task Run(Action body) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessApp).Assembly).Dispatch(body, CancellationToken.None);
}

/// <summary>
/// How the launcher starts: its window with a view for every page and modal, and its command-line modes from the
/// built launcher. One class, so the two never change the process's environment at the same time.
/// </summary>
public sealed class StartTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("start-").FullName;
    /// <summary>The built launcher: the test's copy of it, beside the test.</summary>
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LongshotLauncher.exe" : "LongshotLauncher");

    public void Dispose() => Directory.Delete(temp, recursive: true);

    /// <summary>Avalonia's binding warnings and errors, as they are logged.</summary>
    private sealed class BindingErrors : ILogSink
    {
        /// <summary>
        /// Each entry is added under a lock on the list itself.
        /// </summary>
        public readonly List<string> Seen = [];
        /// <summary>
        /// Only Binding-area entries at Warning level or above count.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            var i = 0;
            // Fills each {Name} placeholder, in order, with the next value; surplus placeholders
            // stay as written. For example, "Error in {Property}" with ["Text"] gives "Error in
            // Text".
            var text = System.Text.RegularExpressions.Regex.Replace(messageTemplate, @"\{\w+\}", m => i < propertyValues.Length ? $"{propertyValues[i++]}" : m.Value);
            // Each entry is prefixed with the source's type name, or with nothing when source is
            // null.
            if (IsEnabled(level, area)) lock (Seen) Seen.Add($"{source?.GetType().Name}: {text}");
        }
    }

    /// <summary>A folder as the builder leaves it: its version file, then the game program.</summary>
    private string Game()
    {
        var folder = Directory.CreateDirectory(Path.Combine(temp, "game")).FullName;
        // The version text is read back by the launcher when it lists the folder; the program file
        // only has to exist, so it is empty.
        File.WriteAllText(Path.Combine(folder, GameFolder.VersionFile), "v3.1.0\n");
        File.WriteAllText(GameFolder.ExePath(folder, Platforms.Current), "");
        return folder;
    }

    [Fact]
    public async Task TheWindowListsTheLaunchedFolderAndEveryPageAndModalShowsItsViewWithoutABindingError()
    {
        var game = Game();
        var variables = new Dictionary<string, string?>
        {
            [LauncherHome.Variable] = Path.Combine(temp, "home"), ["XDG_DATA_HOME"] = Path.Combine(temp, "data"),
            ["XDG_CACHE_HOME"] = Path.Combine(temp, "cache"), ["LONGSHOT_NFC_DIR"] = Path.Combine(temp, "nfc"),
        };
        // Keeps each variable's old value (null when it was unset) so the finally block can
        // restore it.
        var before = variables.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        foreach (var (k, v) in variables) Environment.SetEnvironmentVariable(k, v);
        var errors = new BindingErrors();
        try
        {
            // The whole body runs on the UI thread; an assertion thrown there surfaces through
            // this await.
            await HeadlessApp.Run(() =>
            {
                // Set before any view is built, so bindings made while the window first shows are
                // caught too.
                Logger.Sink = errors;
                // As the program opens it, started as `--launch <game>`.
                var service = LauncherService.Open(Platforms.Current, LauncherHome.Resolve(Platforms.Current));
                var main = new MainViewModel(service, StartRequest.Parse(["--launch", game]));
                var window = new MainWindow { DataContext = main };
                window.Show();
                var shown = new List<string>();
                // A modal is put on main.Modal; a page is navigated to unless it is already
                // current. Running the queued jobs and a layout pass makes the view exist before
                // the check. The expected view name comes from the view model's type name, e.g.
                // SettingsViewModel gives SettingsView.
                void Show(object vm, bool modal = false)
                {
                    if (modal) main.Modal = vm;
                    else if (main.Page != vm) main.Navigate(vm);
                    Dispatcher.UIThread.RunJobs();
                    window.UpdateLayout();
                    var view = vm.GetType().Name.Replace("ViewModel", "View");
                    Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == view);
                    shown.Add(view);
                }

                Show(main.Home);
                // Started with --launch on that folder, Home lists exactly one build, and it is
                // that folder.
                Assert.Equal(game, Assert.Single(main.Home.Builds).Entry.Folder);
                // Kept for the delete modal opened near the end.
                var row = main.Home.Builds[0];
                main.SettingsCommand.Execute(null);
                var settings = (SettingsViewModel)main.Page;
                Show(settings);
                Show(new FreeSpaceViewModel(settings), modal: true);
                main.ShowSaves();
                var saves = (SavesViewModel)main.Page;
                Show(saves);
                // The command opens a modal; it is shown without naming its type.
                saves.ImportCommand.Execute(null);
                Show(main.Modal!, modal: true);
                saves.HookshotCommand.Execute(null);
                var hookshot = (HookshotImportViewModel)main.Modal!;
                Show(hookshot, modal: true);
                hookshot.SettingsCommand.Execute(null);
                Show(main.Modal!, modal: true);
                var confirm = new SavesConfirmViewModel(saves, new SaveOp { Mode = SaveMode.Export, Folder = Directory.CreateDirectory(Path.Combine(temp, "out")).FullName });
                Show(confirm);
                Show(new SavesResultViewModel(confirm, SaveResult.Failed, null, "The folder could not be written."));
                Show(new BackupsViewModel(saves));
                // With no builder tools here the editor cannot run, so it shows why.
                var tool = new SaveEditorTool(Path.Combine(temp, "no-python"), SaveEditing.ScriptName, temp, game);
                var editor = new SaveEditorViewModel(saves, new SaveEditing(tool, service.SaveEnv, Path.Combine(temp, "data", "save")), "slot_00");
                Show(editor);
                Show(new SaveEditAskViewModel(editor, SaveAsk.Copy), modal: true);
                Show(new SaveEditConfirmViewModel(editor, SaveEditPlan.Give("slot_00", ["bow"], "a bow"), null), modal: true);
                main.ShowNfc();
                var nfc = (NfcViewModel)main.Page;
                Show(nfc);
                Show(new NfcDeleteViewModel(nfc, [new NfcTagFile(Path.Combine(temp, "nfc", "tag.bin"), "tag.bin", null, null, null, null)]), modal: true);

                // Back to Home first, since the channel command belongs to Home.
                main.ShowHome();
                main.Home.ChannelCommand.Execute(null);
                Show(main.Modal!, modal: true);
                Show(new PullRequestFindViewModel(main), modal: true);
                var pr = new PullRequestBuild(new PullRequest(12, "Faster shaders", "someone", "0123456789abcdef", false, [], false, false, []), JobKind.Build, null);
                Show(new PullRequestWarningViewModel(main, pr), modal: true);
                Show(new PullRequestConfirmViewModel(main, pr), modal: true);
                // Show puts its view model on main.Modal, which the next line shows.
                ReleaseNotesViewModel.Show(main, Product.Longshot, "v3.0.0", "v3.1.0",
                    [new ReleaseNote("v3.1.0", DateTimeOffset.Now, "https://example/v3.1.0", Markdown.Parse("## Fixed\n- The **water** temple"))], "Update", () => { });
                Show(main.Modal!, modal: true);
                row.DeleteCommand.Execute(null);
                Show(main.Modal!, modal: true);

                var job = new BuildJob(main, JobKind.Build, "stable", "v3.1.0", null);
                Show(new FilesStepViewModel(job, tools: false, search: false));
                Show(new SettingsStepViewModel(job));
                Show(new LicenceViewModel(main, LicenceOf.Nvidia, main.Linux, () => { }, () => { }), modal: true);
                // start: false builds the step without starting a build; Cancel then opens a
                // confirmation modal.
                var build = new BuildStepViewModel(job, start: false);
                Show(build);
                build.CancelCommand.Execute(null);
                Show(main.Modal!, modal: true);
                Show(new ProblemViewModel(build, "make_game.py stopped: out of memory", "Compile", 40));
                Show(new ReadyViewModel(main, row.Entry, JobKind.Build, null, TimeSpan.FromMinutes(14), null));
                Show(new ProblemPageViewModel(main, Problems.FromBuild(Problems.BlockedFolderWords)!, main.ShowHome, crashed: true));

                // Every view the launcher has was shown, and the pages' background work has had its turn.
                var views = typeof(App).Assembly.GetTypes().Where(t => t.Namespace == "LongshotLauncher.Views" && t.Name.EndsWith("View")).Select(t => t.Name);
                Assert.Empty(views.Except(shown));
                // Sleep blocks the UI thread for 500 ms; RunJobs then runs whatever was posted in
                // the meantime before the window closes.
                Thread.Sleep(500);
                Dispatcher.UIThread.RunJobs();
                window.Close();
            });
        }
        finally
        {
            // Runs even when the UI body threw, so the next test starts with no sink, the old
            // variables and no open log file.
            Logger.Sink = null;
            foreach (var (k, v) in before) Environment.SetEnvironmentVariable(k, v);
            LauncherLog.CloseFile();
        }
        // Checked only after everything is restored, so a failure here leaves no state behind.
        Assert.Empty(errors.Seen);
    }

    /// <summary>Runs the built launcher on the temp home, with HOME and XDG_* there too; its exit code and stderr.</summary>
    private async Task<(int Code, string Error)> Launcher(Dictionary<string, string>? more, params string[] args)
    {
        // Both streams are redirected and read concurrently below, so neither pipe can fill and
        // stall the child.
        var start = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment[LauncherHome.Variable] = Path.Combine(temp, "home");
        // Each of these is set to a folder under temp named after the variable.
        foreach (var name in new[] { "HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME" }) start.Environment[name] = Path.Combine(temp, name);
        // Removes inherited values that would change how the child starts; the more dictionary is
        // applied after, so it can set APPIMAGE again.
        start.Environment.Remove("APPIMAGE");
        start.Environment.Remove(SelfUpdate.StartVariable);
        foreach (var (k, v) in more ?? []) start.Environment[k] = v;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Throws TimeoutException if the child has not exited within 60 s.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // Standard output is drained and then dropped; only stderr is returned.
        await output;
        return (process.ExitCode, await error);
    }

    [Fact]
    public async Task TheCommandLineModesWorkFromTheBuiltLauncher()
    {
        Assert.Equal((StartKind.Launch, "game", null), Parsed("--launch", "game"));
        Assert.Equal((StartKind.Play, null, null), Parsed("--play"));
        Assert.Equal((StartKind.Window, null, "--launch needs a game folder."), Parsed("--launch", "--play-later"));
        Assert.Equal("--launch and --play go one at a time.", StartRequest.Parse(["--launch", "game", "--play"]).Problem);
        static (StartKind, string?, string?) Parsed(params string[] args) =>
            StartRequest.Parse(args) is var r ? (r.Kind, r.Folder, r.Problem) : default;

        // --self-check: the line a self-update asks a downloaded copy for.
        Assert.True(await SelfUpdate.SelfCheckAsync(Exe, SelfUpdate.OwnTag(typeof(App).Assembly), TimeSpan.FromSeconds(60)));
        // A copy that hangs fails the check and is ended with it.
        var hangs = Path.Combine(temp, "hangs");
        // The script writes its PID to hangs.pid and then execs sleep, so that PID is the sleeping
        // process itself.
        File.WriteAllText(hangs, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 60\n");
        File.SetUnixFileMode(hangs, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.False(await SelfUpdate.SelfCheckAsync(hangs, "v1.0.0", TimeSpan.FromSeconds(2)));
        // /proc/<pid> exists only while the process lives; it is polled every 50 ms for up to 5 s.
        var hung = "/proc/" + File.ReadAllText(hangs + ".pid").Trim();
        for (var waited = 0; waited < 5000 && Directory.Exists(hung); waited += 50) await Task.Delay(50);
        Assert.False(Directory.Exists(hung));

        // --rollback refuses with nothing kept.
        var appImage = new Dictionary<string, string> { ["APPIMAGE"] = Path.Combine(temp, "LongshotLauncher.AppImage") };
        // APPIMAGE names a file under temp that is never created, and nothing was kept beside it.
        var (code, error) = await Launcher(appImage, "--rollback");
        Assert.Equal((1, true), (code, error.Contains("no earlier launcher was kept")));

        // A second start on a home already open pokes the open one to come forward, and leaves.
        var home = Path.Combine(temp, "home");
        // This process holds the home's lock, so the child's start cannot take it and has to poke
        // through the watch instead.
        using var held = InstanceLock.TryAcquire(home, Platforms.Current);
        var poked = new TaskCompletionSource();
        using (InstanceLock.Watch(home, () => poked.TrySetResult()))
        {
            (code, error) = await Launcher(null);
            await poked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        // Checked after the watch is disposed: the child must exit with 0 and say on stderr that a
        // launcher is already open.
        Assert.Equal((0, true), (code, error.Contains("already open")));
    }
}
