using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;
using LongshotLauncher.Views;

namespace LongshotLauncher.Tests;

/// <summary>
/// One build of the stand-ins for every class that runs its game or its save editor.
/// </summary>
[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;

/// <summary>
/// The save editor's jobs as its page runs them through SaveEditing, on a slot the stand-in game saved: each edit
/// built as the page builds it, previewed, applied behind a backup, and read back by the next report. Then what
/// it refuses, and how the editor's answers are read.
/// </summary>
[Collection("stand-ins")]
public sealed class SaveEditorTests(StandIns s)
{
    /// <summary>A save the game wrote in a data folder of its own, and the editor on it.</summary>
    (SaveEditing Editing, SaveEnvironment Env) Played(string name, Func<IReadOnlyList<string>>? running = null)
    {
        // XDG_DATA_HOME is pointed at a folder named after the test, so each test's game writes
        // its own save there, while every other variable still comes from the process. Backups go
        // to a sibling folder, which keeps SaveBackups.List counts per test.
        var env = new SaveEnvironment(Platform.Linux, n => n == "XDG_DATA_HOME" ? Path.Combine(s.Dir, name) : Environment.GetEnvironmentVariable(n))
            { BackupFolder = Path.Combine(s.Dir, name + "-backups") };
        // The game must run to its end before the editor is built, because Saves.ShownProfile and
        // the tool read the save folder the game has just written.
        using (var game = Process.Start(GamePlay.StartInfo(s.Game, Platform.Linux, null, env.LongshotRoot))!) game.WaitForExit();
        var (tool, _) = SaveEditing.Find(new BuildEntry { Folder = s.Game }, s.Tools);
        // With no running list given, the editor sees no game running, so its writes are allowed.
        return (new SaveEditing(tool!, env, Saves.ShownProfile(env)!, running: running ?? (() => [])), env);
    }

    static async Task<SaveEditorSlot> Read(SaveEditing editing, string slot = "slot_00") =>
        (await editing.ReportAsync(slot)).Slots.Single();

    [Fact]
    public async Task ARowsSetAndAnAreasTakeAwayArePreviewedThenWrittenAndReadBack()
    {
        // Returns early on Windows, so the test passes there without running.
        if (OperatingSystem.IsWindows()) return;
        var (editing, env) = Played("set");
        var songs = (await Read(editing)).Categories.Single(c => c.Id == "songs");
        var missing = songs.Missing[0];
        var set = SaveEditPlan.Set("slot_00", missing.Id, missing.Label);
        var progress = Path.Combine(editing.Save, "slot_00", "progress.sav");
        var before = File.ReadAllText(progress);

        // A preview reports a change (Changed is true) but leaves progress.sav byte for byte as it
        // was.
        var preview = await editing.PreviewAsync(set);
        Assert.Equal((true, before), (preview.Changed, File.ReadAllText(progress)));
        await editing.ApplyAsync(set);
        var had = (await Read(editing)).Categories.Single(c => c.Id == "songs");
        // After the set, the song counts as had, and its area reads as complete.
        Assert.Equal((1, true), (had.Have, had.Areas.Single(a => a.Area == missing.Area).Complete));

        await editing.ApplyAsync(SaveEditPlan.Clear("slot_00", "songs/" + missing.Area, ""));
        Assert.Equal(0, (await Read(editing)).Categories.Single(c => c.Id == "songs").Have);
        // There are two backups, one for each apply; the preview made none.
        Assert.Equal(2, SaveBackups.List(env).Count);

        // On the page's check screen: a write that fails after the backup says where that backup is.
        await HeadlessApp.Run(() => { });
        var service = LauncherService.Open(Platform.Linux, new LauncherHome(Path.Combine(s.Dir, "set-home")));
        service.SaveEnv = env;
        var main = new MainViewModel(service, new StartRequest(StartKind.Window, null, [], null));
        // ShowSaves puts a SavesViewModel on Page, which the cast below relies on.
        main.ShowSaves();
        var confirm = new SaveEditConfirmViewModel(new SaveEditorViewModel((SavesViewModel)main.Page, editing, "slot_00"), set, null);
        // Building the confirm model starts a preview; this waits up to 30 seconds for it to
        // finish.
        for (var waited = 0; confirm.Previewing && waited < 30000; waited += 50) await Task.Delay(50);
        // A folder at progress.sav.new takes the name next to the save, so the apply fails after
        // its backup has been made.
        Directory.CreateDirectory(progress + ".new");
        // The window must be built and shown on the headless UI thread, so the whole check runs
        // through Dispatch.
        var shown = await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SaveEditorTests).Assembly).Dispatch(async () =>
        {
            var window = new Window { Content = new SaveEditConfirmView { DataContext = confirm } };
            window.Show();
            confirm.ApplyCommand.Execute(null);
            for (var waited = 0; confirm.Problem is null && waited < 30000; waited += 50) await Task.Delay(50);
            // Layout is refreshed so that IsEffectivelyVisible reflects the state after the
            // failure.
            window.UpdateLayout();
            var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(b => b.IsEffectivelyVisible).Select(b => b.Text).ToList();
            window.Close();
            return texts;
        }, CancellationToken.None);
        Assert.Contains(confirm.BackupMadeText, shown);
        Assert.Contains(ShownPath.Of(confirm.BackupMade!), confirm.BackupMadeText);
        // The failed apply still made the third backup, which is the one BackupMadeText names.
        Assert.Equal(3, SaveBackups.List(env).Count);
    }

    [Fact]
    public async Task AStartPlaceOfBothAgesTakesTheAgeChosen()
    {
        if (OperatingSystem.IsWindows()) return;
        var (editing, _) = Played("start");
        // Picks the first place that can load and has no fixed age, so the age passed to Start
        // decides it.
        var place = (await editing.PlacesAsync()).First(p => p.CanLoad && p.Age is null);

        var done = await editing.ApplyAsync(SaveEditPlan.Start("slot_00", place.Spec, "adult", place.Name));
        var slot = await Read(editing);
        Assert.Equal(("adult", place.Name), (slot.Age, slot.Place));
        Assert.NotNull(done.Backup);
    }

    [Fact]
    public async Task ACopyMakesANewSlotAndReplacesOneOnlyWhenTold()
    {
        if (OperatingSystem.IsWindows()) return;
        var (editing, _) = Played("copy");
        // This copy needs no overwrite flag because slot_01 does not exist yet.
        await editing.ApplyAsync(SaveEditPlan.Copy("slot_00", "slot_01", false, ""));
        // The bow goes into slot_00 only after the copy, so the two slots now differ.
        await editing.ApplyAsync(SaveEditPlan.Give("slot_00", ["bow"], ""));

        // With slot_01 present and overwrite false, even a preview refuses with the code
        // would_overwrite.
        var held = await Assert.ThrowsAsync<SaveFailure>(() => editing.PreviewAsync(SaveEditPlan.Copy("slot_00", "slot_01", false, "")));
        Assert.Equal("would_overwrite", held.Code);
        await editing.ApplyAsync(SaveEditPlan.Copy("slot_00", "slot_01", true, ""));
        var slots = (await editing.ReportAsync(null)).Slots;
        Assert.Equal(["slot_00", "slot_01"], slots.Select(x => x.Slot));
        // Neither slot lists the bow as missing, which shows the overwriting copy carried it into
        // slot_01.
        Assert.All(slots, x => Assert.DoesNotContain(x.Categories.Single(c => c.Id == "items").Missing, m => m.Id == "bow"));
    }

    [Fact]
    public async Task NothingIsWrittenWhileAGameRunsNorToASlotOrSaveThatWentAway()
    {
        if (OperatingSystem.IsWindows()) return;
        // The running callback returns this list, so clearing it below changes what the editor
        // sees between calls.
        List<string> games = ["Longshot"];
        var (editing, env) = Played("refused", () => games);
        var give = SaveEditPlan.Give("slot_00", ["bow"], "");

        var running = await Assert.ThrowsAsync<SaveFailure>(() => editing.ApplyAsync(give));
        Assert.Equal((SaveRefusal.Running, "Longshot"), (running.Reason, running.Who.Single()));
        // The refusal comes before any backup is made.
        Assert.Empty(SaveBackups.List(env));

        games.Clear();
        await editing.ApplyAsync(SaveEditPlan.Copy("slot_00", "slot_01", false, ""));
        // The slot is removed behind the editor's back after it was copied.
        Directory.Delete(Path.Combine(editing.Save, "slot_01"), true);
        Assert.Equal("no_slot", (await Assert.ThrowsAsync<SaveFailure>(() => editing.ReportAsync("slot_01"))).Code);
        Assert.Equal("no_slot", (await Assert.ThrowsAsync<SaveFailure>(() => editing.PreviewAsync(SaveEditPlan.Give("slot_01", ["bow"], "")))).Code);
        // With the whole save folder gone, slot_00 reports the same no_slot code.
        Directory.Delete(editing.Save, true);
        Assert.Equal("no_slot", (await Assert.ThrowsAsync<SaveFailure>(() => editing.ReportAsync("slot_00"))).Code);
    }

    [Fact]
    public void TheEditorIsOfferedOnlyWithABuildItsGameFilesItsToolsAndTheScriptWithItsSaveModule()
    {
        if (OperatingSystem.IsWindows()) return;
        var build = new BuildEntry { Folder = s.Game };
        // The optional file predicate replaces the existence check, so a single required file can
        // be hidden.
        SaveEditorWhy Why(BuildEntry? b, Func<string, bool>? file = null) => SaveEditing.Find(b!, s.Tools, file).Why;

        Assert.Equal(SaveEditorWhy.NoBuild, Why(null));
        // A build whose folder does not exist counts the same as no build at all.
        Assert.Equal(SaveEditorWhy.NoBuild, Why(new BuildEntry { Folder = Path.Combine(s.Dir, "gone") }));
        Assert.Equal(SaveEditorWhy.NoGameFiles, Why(new BuildEntry { Folder = s.Dir }));
        // Hiding only the toolchain's Python gives NoTools, while hiding only oot_savefile.py
        // gives NoEditor.
        Assert.Equal(SaveEditorWhy.NoTools, Why(build, f => f != s.Chain.Python && File.Exists(f)));
        Assert.Equal(SaveEditorWhy.NoEditor, Why(build, f => Path.GetFileName(f) != "oot_savefile.py" && File.Exists(f)));
        Assert.Equal(SaveEditorWhy.Ready, Why(build));
    }

    [Fact]
    public async Task TheEditorsAnswerCountsOnlyAsTheAnswerToWhatWasAsked()
    {
        // There are no environment variables and no real process: the runner lambda returns a
        // fixed exit code, output and error text for the give plan.
        var env = new SaveEnvironment(Platform.Linux, _ => null);
        var give = SaveEditPlan.Give("slot_00", ["bow"], "");
        Task<SaveFailure> Refused(int exit, string output, string error = "") => Assert.ThrowsAsync<SaveFailure>(() =>
            new SaveEditing(new SaveEditorTool("python3", "editor.py", "tools", "game"), env, "save",
                (_, _) => Task.FromResult(new SaveEditorRun(exit, output, error)), () => []).ApplyAsync(give));
        // Builds a reply to the give command with ok false and the error object given.
        string Error(string error) => $$"""{"schema": 1, "command": "give", "ok": false, "error": {{error}}}""";

        var running = await Refused(1, Error("""{"code": "running", "message": "", "games": ["NX2navi"]}"""));
        Assert.Equal((SaveRefusal.Running, "NX2navi"), (running.Reason, running.Who.Single()));
        // For write_failed, the failure keeps the backup path and wraps the editor's message in
        // parentheses after a fixed sentence.
        var failed = await Refused(1, Error("""{"code": "write_failed", "message": "disk full", "backup": "b"}"""));
        Assert.Equal(("b", "The edit could not be written, and the files were put back as they were. (disk full)"), (failed.Backup, failed.Message));
        // An unknown code uses the editor's own message unchanged.
        Assert.Equal("a new refusal", (await Refused(1, Error("""{"code": "new", "message": "a new refusal"}"""))).Message);

        // The reply says ok but answers "set", not the "give" that was asked, so it is not
        // accepted.
        Assert.Equal("The save editor's answer is not in a form this launcher reads.",
            (await Refused(0, """{"schema": 1, "command": "set", "ok": true}""")).Message);
        // With no output, the trimmed standard error becomes the message.
        Assert.Equal("Traceback", (await Refused(1, "", "Traceback\r\n")).Message);
        // A nonzero exit overrides an ok reply, and the standard error text is used instead.
        Assert.Equal("KeyError: 'x'", (await Refused(1, """{"schema": 1, "command": "give", "ok": true}""", "KeyError: 'x'\n")).Message);
        // A schema number above 1 gives a message that mentions a newer editor.
        Assert.Contains("newer", (await Refused(0, """{"schema": 2, "command": "give", "ok": true}""")).Message);
    }
}
