using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;
using LongshotLauncher.Views;

namespace LongshotLauncher.Tests;

/// <summary>
/// The jobs on the player's own files as the window runs them: moving saves through the picker, the dry-run page and
/// the result page; deleting a build and the leftover old versions; freeing space; the imports from Hookshot and from
/// another launcher; the NFC tag files; and the settings page. Each on a launcher home and a data folder of its own,
/// the pickers answered by a stand-in window. In the stand-ins' collection: a game running beside these (the stand-in
/// game, or the one these start) stops every copy and delete.
/// </summary>
[Collection("stand-ins")]
public sealed class SaveJobsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("save-jobs-").FullName;
    private readonly Host host = new();

    public void Dispose() => Directory.Delete(root, true);

    private string Data => Path.Combine(root, "data");
    private string Builds => Path.Combine(root, "Games");
    private string Live => Path.Combine(Data, "longshot", "save", Saves.LongshotId);

    /// <summary>The window, as far as the view models ask it: pickers answer what the test queued.</summary>
    private sealed class Host : IWindowHost
    {
        public readonly Queue<string> Picks = new();
        public readonly List<string> Opened = [];
        public string? Copied;
        public void Minimize() { }
        public void Close() { }
        public void Open(string pathOrUrl) => Opened.Add(pathOrUrl);
        public Task CopyAsync(string text) { Copied = text; return Task.CompletedTask; }
        public Task<string?> PickFolderAsync(string title, string? start = null) => Task.FromResult<string?>(Picks.Dequeue());
        public Task<string?> PickFileAsync(string title, params string[] patterns) => Task.FromResult<string?>(Picks.Dequeue());
        public Task<IReadOnlyList<string>> PickFilesAsync(string title, string filter, params string[] patterns) =>
            Task.FromResult<IReadOnlyList<string>>([Picks.Dequeue()]);
        public Task<string?> PickSaveFileAsync(string title, string name, string[] patterns) => Task.FromResult<string?>(Picks.Dequeue());
    }

    /// <summary>The window's model on this test's home, its saves in this test's data folder, the builds given listed.</summary>
    private MainViewModel Open(params string[] listed)
    {
        var service = LauncherService.Open(Platform.Linux, new LauncherHome(Path.Combine(root, "launcher")));
        service.SaveEnv = new SaveEnvironment(Platform.Linux, n => n switch
        {
            "HOME" => Path.Combine(root, "home"),
            "XDG_DATA_HOME" => Data,
            _ => null,
        });
        service.Settings.BuildsFolder = Builds;
        foreach (var folder in listed) service.Ensure(folder);
        return new MainViewModel(service, new StartRequest(StartKind.Window, null, [], null)) { Host = host };
    }

    private static Task<T> OnWindow<T>(Func<Task<T>> job) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SaveJobsTests).Assembly).Dispatch(job, CancellationToken.None);

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done() && waited < 30000; waited += 50) await Task.Delay(50);
    }

    /// <summary>A profile with an account and the slots given, each with a progress.sav naming it.</summary>
    private static string Save(string profile, params string[] slots)
    {
        foreach (var slot in slots)
        {
            Directory.CreateDirectory(Path.Combine(profile, slot));
            File.WriteAllText(Path.Combine(profile, slot, "progress.sav"), slot + " in " + profile);
        }
        File.WriteAllText(Path.Combine(profile, "account.sav"), "account");
        return profile;
    }

    /// <summary>A built game folder of that version, as the builder leaves one.</summary>
    private static string Game(string folder, string version, Platform platform = Platform.Linux)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, GameFolder.VersionFile), version);
        File.WriteAllText(GameFolder.ExePath(folder, platform), "game");
        return folder;
    }

    private static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    /// <summary>Import or Export on the saves page, the card picked, and the picker's answer: the dry-run page.</summary>
    private SavesConfirmViewModel Pick(MainViewModel main, Command open, string card, string? picked = null)
    {
        open.Execute(null);
        var picker = Assert.IsType<SavePickViewModel>(main.Modal);
        picker.Pick = card;
        if (picked is not null) host.Picks.Enqueue(picked);
        picker.GoCommand.Execute(null);
        return Assert.IsType<SavesConfirmViewModel>(main.Page);
    }

    private static SavesResultViewModel Run(MainViewModel main, SavesConfirmViewModel confirm)
    {
        confirm.RunCommand.Execute(null);
        return Assert.IsType<SavesResultViewModel>(main.Page);
    }

    [Fact]
    public void SavesGoToAZipComeBackFromItBehindABackupAndThatBackupIsRestored()
    {
        Save(Live, "slot_00");
        var zip = Path.Combine(root, "saves.zip");
        var main = Open();
        main.ShowSaves();
        var saves = Assert.IsType<SavesViewModel>(main.Page);

        var export = Pick(main, saves.ExportCommand, "zip", zip);
        Assert.Equal("Nothing in your saves is changed.", export.BackupLine);
        Assert.Equal(SaveResult.Done, Run(main, export).Kind);
        Assert.Equal(["slot_00"], SaveArchive.Read(zip).Slots.Select(s => s.Name));

        // Played on since: the dry run names the backup it would make and makes none; the import makes it first.
        Save(Live, "slot_01");
        var import = Pick(main, saves.ImportCommand, "zip", zip);
        Assert.True(import.WholeImport);
        Assert.False(Directory.Exists(import.Backup));
        var imported = Run(main, import);
        Assert.Equal((SaveResult.Done, import.Backup), (imported.Kind, imported.Backup));
        Assert.Equal(["slot_00"], Saves.SlotNames(Live));
        imported.BackCommand.Execute(null);

        // That backup brings slot_01 back, behind a backup of its own.
        saves.BackupsCommand.Execute(null);
        Assert.Single(Assert.IsType<BackupsViewModel>(main.Page).Rows).RestoreCommand.Execute(null);
        Assert.Equal(SaveResult.Done, Run(main, Assert.IsType<SavesConfirmViewModel>(main.Page)).Kind);
        Assert.Equal(["slot_00", "slot_01"], Saves.SlotNames(Live));
        Assert.Contains(SaveBackups.List(main.Service.SaveEnv), b => b.Kind == BackupKind.Restore && b.Slots.Count == 1);
    }

    [Fact]
    public void AnEmulatorAndAFolderTakeTheSavesEitherWayAndNothingIsCopiedWhileTheGameRuns()
    {
        Save(Live, "slot_00");
        File.WriteAllText(Path.Combine(Live, "option.sav"), "mine");
        var main = Open();
        main.ShowSaves();
        var saves = Assert.IsType<SavesViewModel>(main.Page);

        // NX2navi has no save yet: the export makes Longshot's profile in its save folder, with nothing to back up.
        var export = Pick(main, saves.ExportCommand, "nx2navi");
        Assert.Null(export.Backup);
        Run(main, export);
        var emulator = Assert.Single(Assert.Single(Saves.Emulator(main.Service.SaveEnv)).Profiles).Path;
        Assert.Equal(["slot_00"], Saves.SlotNames(emulator));

        // A portable emulator's user folder: its slots replace Longshot's after a backup, the options kept as asked.
        var folder = Save(Path.Combine(root, "portable", "user", "save", "0123456789abcdef"), "slot_04");
        File.WriteAllText(Path.Combine(folder, "option.sav"), "theirs");
        var import = Pick(main, saves.ImportCommand, "folder", Path.Combine(root, "portable"));
        import.KeepSettings = true;
        Assert.Equal(["slot_04"], import.From.Slots.Select(s => s.Name));
        var imported = Run(main, import);
        Assert.Equal(["slot_04"], Saves.SlotNames(Live));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Live, "option.sav")));
        Assert.Equal(["slot_00"], Saves.SlotNames(Path.Combine(imported.Backup!, Saves.LongshotId)));

        using (StandIns.GameRunning(root))
        {
            var refused = Run(main, Pick(main, saves.ExportCommand, "nx2navi"));
            Assert.Equal((SaveResult.Running, Saves.Longshot.Display), (refused.Kind, Assert.Single(refused.Who)));
        }
        Assert.Equal(["slot_00"], Saves.SlotNames(emulator));
    }

    [Fact]
    public async Task ADeletedBuildsOwnSaveIsBackedUpFirstAndLeftoverVersionsAreKeptOrDeleted()
    {
        var kept = Game(Path.Combine(Builds, "stable", "v3.0.0"), "v3.0.0");
        var build = Game(Path.Combine(Builds, "stable", "v3.1.0"), "v3.1.0");
        Save(Path.Combine(build, "user", "save", Saves.LongshotId), "slot_00");
        Assert.True(Open(build).Home.HasLeftoverOffer);
        Open().Home.KeepLeftoversCommand.Execute(null);

        // A kept folder is not offered again; an old version left since is, and goes.
        var left = Game(Path.Combine(Builds, "stable", "v3.0.1"), "v3.0.1");
        var main = Open();
        Assert.Contains("v3.0.1", main.Home.LeftoverOffer);
        main.Home.DeleteLeftoversCommand.Execute(null);
        await Until(() => !Directory.Exists(left));
        Assert.True(Directory.Exists(kept));

        var item = main.Home.Builds.Single(b => b.Entry.Folder == build);
        using (StandIns.GameRunning(root))
        {
            item.DeleteCommand.Execute(null);
            Assert.IsType<DeleteViewModel>(main.Modal).DeleteCommand.Execute(null);
        }
        Assert.StartsWith("Close Longshot first", main.Home.Notice);
        item.DeleteCommand.Execute(null);
        Assert.IsType<DeleteViewModel>(main.Modal).DeleteCommand.Execute(null);
        await Until(() => main.Service.Registry.FindByFolder(build) is null);
        Assert.False(Directory.Exists(build));
        var backup = Assert.Single(SaveBackups.List(main.Service.SaveEnv));
        Assert.Equal((BackupKind.Delete, "v3.1.0", "slot_00"), (backup.Kind, backup.Part, Assert.Single(backup.Slots).Name));

        // The default deleted, Play starts the build its dialog named: the first other one, a nightly here.
        var first = Game(Path.Combine(Builds, "stable", "v3.1.1"), "v3.1.1");
        var nightly = Game(Path.Combine(Builds, "nightly", "nightly-41-0000abcd"), "nightly-41-0000abcd");
        main = Open(first, nightly, kept);
        main.Home.Builds.Single(b => b.Entry.Folder == first).DeleteCommand.Execute(null);
        var ask = Assert.IsType<DeleteViewModel>(main.Modal);
        Assert.Contains(Versions.Shown("nightly-41-0000abcd"), ask.DefaultText);
        ask.DeleteCommand.Execute(null);
        // The delete runs on: the build leaves the list, then the new default is written.
        await Until(() => main.Service.Registry.Default?.Folder == nightly);
        Assert.Null(main.Service.Registry.FindByFolder(first));
        Assert.Equal(nightly, main.Service.Registry.Default?.Folder);
    }

    [Fact]
    public async Task FreeingSpaceShowsTheBuildFilesSizesThenDeletesThemAndTheShaderCachesTicked()
    {
        var game = Game(Path.Combine(Builds, "stable", "v3.1.0"), "v3.1.0");
        Write(Path.Combine(game, ShaderCaches.Folder, "cache.bin"), 2 << 20);
        var work = Path.Combine(root, "launcher", "work");
        Write(Path.Combine(work, "read", "dump", "romfs.bin"), 3 << 20);
        Write(Path.Combine(work, "compile", "code.o"), 1 << 20);
        Write(Path.Combine(work, "mine", "notes.txt"), 10);
        await OnWindow(async () =>
        {
            var main = Open(game);
            var settings = new SettingsViewModel(main);
            await Until(() => settings.FreeSpaceCommand.CanExecute(null));
            settings.FreeSpaceCommand.Execute(null);
            var free = Assert.IsType<FreeSpaceViewModel>(main.Modal);
            await Until(() => !free.Measuring);
            Assert.Equal([("Read game files", "3 MB"), ("Compile store", "1 MB")], free.Parts.Select(p => (p.Name, p.Size)));
            Assert.Equal("Also clear the shader caches of your version (2 MB)", free.CacheText);

            free.ClearCaches = true;
            free.DeleteCommand.Execute(null);
            await Until(() => settings.FreeingCommand.IsIdle && !Directory.Exists(Path.Combine(game, ShaderCaches.Folder)));
            Assert.Equal(["mine"], Directory.GetDirectories(work).Select(Path.GetFileName));
            return true;
        });
    }

    [Fact]
    public async Task HookshotsSavesReplaceLongshotsBehindABackupAndItsSettingsGoIntoAVersion()
    {
        var game = Game(Path.Combine(Builds, "stable", "v3.1.0"), "v3.1.0");
        Save(Live, "slot_00");
        var hookshot = Path.Combine(Data, "hookshot");
        Save(Path.Combine(hookshot, "save", "fedcba9876543210"), "slot_02");
        Save(Path.Combine(root, "elsewhere", "save", "0123456789abcdef"), "slot_03");
        File.WriteAllText(Path.Combine(hookshot, "hookshot_options.ini"), "options_version=4\nvolume=80\nbogus=1\n");
        File.WriteAllText(Path.Combine(hookshot, GameFolder.LanguageFile), "fr\n");
        // The window's thread is the headless session's: started first, so the model's posts never claim it.
        await HeadlessApp.Run(() => { });
        var main = Open(game);

        main.Home.ImportHookshotCommand.Execute(null);
        var saves = Assert.IsType<HookshotImportViewModel>(main.Modal);
        // A folder chosen once the usual place's saves are on screen: the screen lists that folder's.
        var shown = await OnWindow(() =>
        {
            var view = new HookshotImportView { DataContext = saves };
            var window = new Window { Content = view };
            window.Show();
            window.UpdateLayout();
            host.Picks.Enqueue(Path.Combine(root, "elsewhere"));
            saves.PickFolderCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            var paths = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("path")).Select(t => t.Text).ToList();
            view.DataContext = null;
            window.Close();
            return Task.FromResult(paths);
        });
        Assert.Equal([Assert.Single(saves.Sources).Where], shown);
        Assert.Single(saves.Sources).ImportCommand.Execute(null);
        Assert.True(saves.Asking);
        saves.ReplaceCommand.Execute(null);
        Assert.Equal(["slot_03"], Saves.SlotNames(Live));
        Assert.Equal(["slot_00"], Assert.Single(SaveBackups.List(main.Service.SaveEnv), b => b.Kind == BackupKind.Hookshot).Slots.Select(s => s.Name));
        Assert.False(main.Home.HasHookshotOffer);

        // Its options Longshot takes, and its language; what Longshot does not know is named and left out.
        var settings = new HookshotSettingsViewModel(main) { Target = main.Service.Registry.Builds.Single() };
        Assert.EndsWith("will be skipped: bogus.", settings.SkippedText);
        settings.ImportCommand.Execute(null);
        Assert.Equal("options_version=4\nvolume=80\n", File.ReadAllText(Path.Combine(game, "longshot_options.ini")));
        Assert.Equal("fr\n", File.ReadAllText(Path.Combine(game, GameFolder.LanguageFile)));
    }

    [Fact]
    public void AnotherLaunchersDataFolderBringsItsBuildsAndSavesAndAGameFolderIsListed()
    {
        // A portable copy on Windows, where a launcher's data folder keeps its saves in user/save.
        var service = LauncherService.Open(Platform.Windows, new LauncherHome(Path.Combine(root, "mine")) { Portable = true });
        var other = Directory.CreateDirectory(Path.Combine(root, "other", LauncherLayout.DataFolder)).FullName;
        var registry = BuildRegistry.Load(Path.Combine(other, "builds.json"));
        registry.Add(Game(Path.Combine(root, "games", "v3.0.5"), "v3.0.5", Platform.Windows), "v3.0.5", "stable");
        registry.Save();
        Game(Path.Combine(other, "builds", "nightly", "nightly-3-0badcafe"), "nightly-3-0badcafe", Platform.Windows);
        Save(Path.Combine(other, "user", "save", Saves.LongshotId), "slot_02");

        var taken = service.AddFolder(Path.Combine(root, "other"));
        Assert.Equal((2, true), (taken.Added.Count, taken.SavesCopied));
        Assert.Equal(["slot_02"], Saves.SlotNames(Path.Combine(root, "mine", "user", "save", Saves.LongshotId)));
        Assert.Empty(service.AddFolder(Path.Combine(root, "other")).Added);

        var loose = Game(Path.Combine(root, "loose"), "v3.0.7", Platform.Windows);
        Assert.Equal("v3.0.7", Assert.Single(service.AddFolder(loose).Added).Version);
        Assert.False(service.Finds(Directory.CreateDirectory(Path.Combine(root, "empty")).FullName));
        Assert.Equal(3, BuildRegistry.Load(service.Home.Builds).Builds.Count);
    }

    /// <summary>An NTAG215 dump with a figure on it, the figure's number in its model.</summary>
    private static string Tag(string path, byte figure)
    {
        var tag = new byte[NfcTags.TagBytes];
        new byte[] { 0xF1, 0x10, 0xFF, 0xEE }.CopyTo(tag, 12);
        (tag[84], tag[91]) = (figure, 2);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, tag);
        return path;
    }

    [Fact]
    public async Task TagFilesComeInWhenTheyAreDumpsOnceEachAndGoOnlyOnceConfirmed()
    {
        var drop = Path.Combine(root, "drop");
        var link = Tag(Path.Combine(drop, "link.bin"), 1);
        var main = Open();
        main.ShowNfc();
        var nfc = Assert.IsType<NfcViewModel>(main.Page);
        Assert.Equal((false, "Windows only: it needs the controller over USB"), (nfc.CanScan, nfc.ScanHint));
        nfc.AddDropped([link]);
        await Until(() => !nfc.Adding);

        // The same file again is there already, another tag of its name comes in numbered, a wrong size stays out.
        Tag(Path.Combine(drop, "again", "link.bin"), 2);
        File.WriteAllBytes(Path.Combine(drop, "short.bin"), new byte[100]);
        nfc.AddDropped([drop]);
        await Until(() => !nfc.Adding);
        Assert.Equal(
            ["link.bin: added as link (2).bin (another tag has its name)", "link.bin: already there",
             "short.bin: skipped, not an NFC tag dump (it is 100 bytes, and a .bin dump is 532, 540 or 572)"],
            nfc.Report);
        Assert.Equal(["link", "link (2)"], nfc.Rows.Select(r => r.Name));

        nfc.Rows[1].IsPicked = true;
        nfc.DeleteCommand.Execute(null);
        Assert.IsType<NfcDeleteViewModel>(main.Modal).KeepCommand.Execute(null);
        Assert.Equal(2, nfc.Rows.Count);
        nfc.DeleteCommand.Execute(null);
        Assert.IsType<NfcDeleteViewModel>(main.Modal).DeleteCommand.Execute(null);
        Assert.Equal(["link.bin"], Directory.GetFiles(nfc.Folder).Select(Path.GetFileName));
        nfc.OpenCommand.Execute(null);
        Assert.Equal(Path.Combine(Data, "longshot", "nfc"), Assert.Single(host.Opened));
    }

    [Fact]
    public async Task TheSettingsAreKeptALicenceIsAskedOnceAndACopiedReportLeavesTheHomeOut()
    {
        var main = Open();
        var settings = new SettingsViewModel(main);
        // On the window's thread, as the page sets it: the language's change re-reads the texts of every window.
        // A count takes the form its language's rule picks: Polish has one for 2 to 4 and another for 5.
        Assert.Equal("Importieren, 2 profile, 5 profili", await OnWindow(() =>
        {
            settings.Language = settings.Languages.Single(l => l.Code == "de");
            var said = Tr.T("Import");
            Tr.Use("pl");
            said += $", {Tr.P(2, "1 profile", "{0} profiles")}, {Tr.P(5, "1 profile", "{0} profiles")}";
            Tr.Use("en-US");
            return Task.FromResult(said);
        }));
        host.Picks.Enqueue(Path.Combine(root, "elsewhere"));
        settings.ChangeBuildsCommand.Execute(null);
        var saved = LauncherSettings.Load(main.Service.Home.Settings);
        Assert.Equal(("de", Path.Combine(root, "elsewhere")), (saved.UiLanguage, saved.BuildsFolder));

        var step = new SettingsStepViewModel(new BuildJob(main, JobKind.Build, "stable", "v3.1.0", null));
        step.Dlss = true;
        Assert.IsType<LicenceViewModel>(main.Modal).AcceptCommand.Execute(null);
        step.Dlss = false;
        new SettingsStepViewModel(new BuildJob(main, JobKind.Build, "stable", "v3.1.0", null)).Dlss = true;
        Assert.Null(main.Modal);
        Assert.True(LauncherSettings.Load(main.Service.Home.Settings).DlssLicense);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        await main.CopyReportAsync("nothing in " + Path.Combine(home, "Games", "Longshot"));
        Assert.Contains("what happened: nothing in ~" + Path.DirectorySeparatorChar + "Games", host.Copied);
        Assert.DoesNotContain(home + Path.DirectorySeparatorChar, host.Copied);
    }
}
