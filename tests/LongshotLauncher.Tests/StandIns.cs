/*
 * Builds a packed builder image, two dumps and a finished game build in a temp folder, and exposes
 * them to tests through public fields. InitializeAsync runs the stub scripts with sh and python3.
 * It installs the image through Toolchains, using a fetcher that copies the local file. It checks
 * both dumps with that chain, then builds game.nup into Game and records the exit code and fed
 * progress. The fields stay null! until InitializeAsync has finished, and on Windows it returns
 * before setting any of them. DisposeAsync deletes the whole folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

/// <summary>
/// The stand-ins in stubs/ as the launcher meets them: the packed builder image installed by Toolchains, a dump
/// checked and built by its make_game.py, the game started on the build, and the save editor on the save it wrote.
/// One install and build serve every test that takes it; on Windows they are skipped.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    /// <summary>
    /// Every file the fixture makes lives under this folder, so DisposeAsync's one DeleteTree
    /// removes all of it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("standins-").FullName;
    public Toolchains Tools = null!;
    public Toolchain Chain = null!;
    public GameCheck Good = null!, Old = null!;
    /// <summary>
    /// Filled by the build's line callback, each Feed made under a lock on this object.
    /// </summary>
    public BuildProgress Progress = new(false, true);
    public int Code;
    /// <summary>
    /// The build's output folder, named after the same tag the chain is installed under.
    /// </summary>
    public string Game => Path.Combine(Dir, "games", "v3.1.0");

    /// <summary>
    /// Ignores the url and serves the one file at path; a text request throws with the url, so any
    /// unexpected call fails the set-up.
    /// </summary>
    sealed class Served(string path) : IFetcher
    {
        public Task<string> GetTextAsync(string url, string accept, CancellationToken cancel) => throw new InvalidOperationException(url);
        public async Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel)
        {
            await using var from = File.OpenRead(path);
            await from.CopyToAsync(to, cancel);
            // Progress is reported once, with the full length, after the copy is done.
            progress(from.Length);
        }
    }

    /// <summary>
    /// Each argument is added on its own to ArgumentList, so none is split or quoted by a shell. It
    /// waits with no time limit and fails through Assert on any non-zero exit code.
    /// </summary>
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
        // On Windows nothing is made and every field keeps its null! value.
        if (OperatingSystem.IsWindows()) return;
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "builder"))) stubs = Path.GetDirectoryName(stubs)!;
        stubs = Path.Combine(stubs, "stubs");
        var image = Path.Combine(Dir, "builder.AppImage");
        Run("sh", Path.Combine(stubs, "builder", "pack.sh"), image);
        // Two dumps from the same script, differing only in the --version passed; Good and Old
        // below are the checks of these two, in this order.
        foreach (var (dump, version) in new[] { ("game.nup", "131072"), ("old.nx", "65536") })
            Run("python3", Path.Combine(stubs, "dump", "make_dump.py"), Path.Combine(Dir, dump), "--version", version);

        Tools = new Toolchains(Path.Combine(Dir, "toolchains"), new Served(image));
        // Hash and length come from the packed file itself, so the FileRef matches exactly what
        // Served delivers and the install's check passes.
        var bytes = await File.ReadAllBytesAsync(image);
        // No unpack step is given, so the image unpacks itself.
        Chain = await Tools.InstallAppImageAsync("v3.1.0", new FileRef("https://releases/builder.AppImage",
            Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length), null, _ => { }, default);
        var home = new LauncherHome(Path.Combine(Dir, "home"));
        var work = Path.Combine(Dir, "work");
        // Each dump is checked with the same chain, home and work folder, both as BuildSource.Nup,
        // including the .nx file.
        Task<GameCheck> Check(string dump) => MakeGameRun.CheckAsync(
            MakeGameCommand.ForCheck(Chain, new BuildSource.Nup(Path.Combine(Dir, dump)), Platform.Linux, home, null, work), false);
        (Good, Old) = (await Check("game.nup"), await Check("old.nx"));

        // Builds from game.nup into Game, reusing the work folder the checks used.
        var request = new BuildRequest(new BuildSource.Nup(Path.Combine(Dir, "game.nup")), Game, "de", work, 2, null, true,
            false, false, false, false, null, 0, false, false, false);
        // Code keeps make_game.py's exit code; each output line goes to Progress, and the last
        // callback's values are dropped.
        Code = await MakeGameRun.Async(MakeGameCommand.For(Chain, request, Platform.Linux, home, null), Game,
            Path.Combine(Dir, "game.nup"), true, MakeGameRun.RunAsync, default,
            line => { lock (Progress) Progress.Feed(line); }, _ => { });
    }

    /// <summary>A process the launcher takes for the game: a sleep named longshot in <paramref name="root"/>, ended with the returned handle.</summary>
    public static IDisposable GameRunning(string root)
    {
        var game = Path.Combine(root, "longshot");
        // Overwrites, so a second call on the same root replaces the copy.
        File.Copy("/bin/sleep", game, true);
        var process = Process.Start(game, "60");
        // Polls every 20 ms for up to 10 s until Saves.Running lists the game's display name; if
        // it never does, the handle is returned anyway.
        for (var waited = 0; waited < 10000 && !Saves.Running(Platform.Linux).Contains(Saves.Longshot.Display); waited += 20)
            Thread.Sleep(20);
        return new Ended(process);
    }

    private sealed class Ended(Process process) : IDisposable
    {
        public void Dispose()
        {
            // Killed, then waited on, so the process is gone before Dispose returns.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    public Task DisposeAsync()
    {
        Toolchains.DeleteTree(Dir);
        return Task.CompletedTask;
    }
}
