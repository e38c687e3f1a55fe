using System.Diagnostics;
using System.Security.Cryptography;
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

/// <summary>
/// The stand-ins in stubs/ as the launcher meets them: the packed builder image installed by Toolchains, a dump
/// checked and built by its make_game.py, the game started on the build, and the save editor on the save it wrote.
/// One install and build serve every test here; without python3 (or on Windows) they are skipped.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    public readonly string Dir = Directory.CreateTempSubdirectory("standins-").FullName;
    public bool Ready { get; private set; }
    public Toolchains Tools = null!;
    public Toolchain Chain = null!;
    public GameCheck Good = null!, Old = null!;
    public BuildProgress Progress = new(false, true);
    public int Code;
    public string Game => Path.Combine(Dir, "games", "v3.1.0");

    sealed class Served(string path) : IFetcher
    {
        public Task<string> GetTextAsync(string url, string accept, CancellationToken cancel) => throw new InvalidOperationException(url);
        public async Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel)
        {
            await using var from = File.OpenRead(path);
            await from.CopyToAsync(to, cancel);
            progress(from.Length);
        }
    }

    static void Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file);
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    public async Task InitializeAsync()
    {
        var python = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(p => File.Exists(Path.Combine(p, "python3")));
        var stubs = AppContext.BaseDirectory;
        while (stubs is not null && !Directory.Exists(Path.Combine(stubs, "stubs", "builder"))) stubs = Path.GetDirectoryName(stubs);
        if (!python || stubs is null || OperatingSystem.IsWindows()) return;
        stubs = Path.Combine(stubs, "stubs");
        var image = Path.Combine(Dir, "builder.AppImage");
        Run("sh", Path.Combine(stubs, "builder", "pack.sh"), image);
        foreach (var (dump, version) in new[] { ("game.nup", "131072"), ("old.nx", "65536") })
            Run("python3", Path.Combine(stubs, "dump", "make_dump.py"), Path.Combine(Dir, dump), "--version", version);

        Tools = new Toolchains(Path.Combine(Dir, "toolchains"), new Served(image));
        var bytes = await File.ReadAllBytesAsync(image);
        Chain = await Tools.InstallAppImageAsync("v3.1.0", new FileRef("https://releases/builder.AppImage",
            Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length), null, _ => { }, default);
        var home = new LauncherHome(Path.Combine(Dir, "home"));
        var work = Path.Combine(Dir, "work");
        Task<GameCheck> Check(string dump) => MakeGameRun.CheckAsync(
            MakeGameCommand.ForCheck(Chain, new BuildSource.Nup(Path.Combine(Dir, dump)), Platform.Linux, home, null, work), false);
        (Good, Old) = (await Check("game.nup"), await Check("old.nx"));

        var request = new BuildRequest(new BuildSource.Nup(Path.Combine(Dir, "game.nup")), Game, "de", work, 2, null, true,
            false, false, false, false, null, 0, false, false, false);
        Code = await MakeGameRun.Async(MakeGameCommand.For(Chain, request, Platform.Linux, home, null), Game,
            Path.Combine(Dir, "game.nup"), true, MakeGameRun.RunAsync, default,
            line => { lock (Progress) Progress.Feed(line); }, _ => { });
        Ready = true;
    }

    public Task DisposeAsync()
    {
        Toolchains.DeleteTree(Dir);
        return Task.CompletedTask;
    }
}

[Collection("stand-ins")]
public sealed class StandInsTests(StandIns s)
{
    [Fact]
    public void ThePackedBuilderInstallsChecksTheDumpsAndBuildsAGameFolder()
    {
        if (!s.Ready) return;
        Assert.Equal((GameCheckStatus.Supported, GameCheckStatus.OtherVersion), (s.Good.Status, s.Old.Status));
        Assert.Equal(ProblemKind.WrongGameVersion, Problems.FromBuild(s.Old.Text)!.Kind);

        Assert.Equal((0, true, s.Game), (s.Code, s.Progress.Finished, s.Progress.Folder));
        Assert.Equal([1, 1, 1, 1, 1], s.Progress.Stages.Select(st => s.Progress.Fraction(st)));
        Assert.Equal((true, "v3.1.0", "de"), (GameFolder.IsBuilt(s.Game, Platform.Linux), GameFolder.Version(s.Game), GameFolder.Language(s.Game)));
        Assert.Equal(BuildRegistry.UnpackStamp(Path.Combine(s.Dir, "game.nup")), File.ReadAllText(Path.Combine(s.Game, ".longshot_romfs")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(s.Game, ShaderCaches.Folder)));
    }

    [Fact]
    public async Task TheGameSavesAndTheEditorGivesBehindABackup()
    {
        if (!s.Ready) return;
        var env = new SaveEnvironment(Platform.Linux, n => n == "XDG_DATA_HOME" ? Path.Combine(s.Dir, "data") : Environment.GetEnvironmentVariable(n))
            { BackupFolder = Path.Combine(s.Dir, "backups") };
        using (var game = Process.Start(GamePlay.StartInfo(s.Game, Platform.Linux, null, env.LongshotRoot))!) game.WaitForExit();
        var (tool, why) = SaveEditing.Find(new BuildEntry { Folder = s.Game }, s.Tools);
        var editing = new SaveEditing(tool!, env, Saves.ShownProfile(env)!, running: () => []);

        var before = (await editing.ReportAsync("slot_00")).Slots.Single();
        Assert.Contains(before.Categories.Single(c => c.Id == "items").Missing, m => m.Id == "bow");
        var preview = await editing.PreviewAsync(SaveEditPlan.Give("slot_00", ["bow"], "a bow"));
        var done = await editing.ApplyAsync(SaveEditPlan.Give("slot_00", ["bow"], "a bow"));
        var after = (await editing.ReportAsync("slot_00")).Slots.Single();

        Assert.Equal((SaveEditorWhy.Ready, true, (string?)null), (why, preview is { Dry: true, Changed: true }, preview.Backup));
        Assert.DoesNotContain(after.Categories.Single(c => c.Id == "items").Missing, m => m.Id == "bow");
        Assert.Equal((before.MissingTotal - 1, after.MissingTotal), (after.MissingTotal, done.ReadBack!.MissingTotal));
        Assert.Equal((BackupKind.Edit, done.Backup), SaveBackups.List(env).Select(b => (b.Kind, (string?)b.Folder)).Single());
    }
}
