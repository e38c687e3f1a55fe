using System.Diagnostics;
using System.Reflection;
using System.Text;
using LongshotLauncher.Core;
using LongshotLauncher.Stubs;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Tests;

/// <summary>
/// The release jobs against the stand-in server (stubs/ReleaseServer), started on a free port over a folder made
/// here, reached through LONGSHOT_LAUNCHER_SERVER and trusted through LONGSHOT_LAUNCHER_TRUST the way the launcher
/// reaches and trusts it, each through the view models and the LauncherService the window drives.
/// </summary>
public sealed class ReleaseServerTests : IAsyncLifetime
{
    private readonly string temp = Directory.CreateTempSubdirectory("release-server-").FullName;
    private ReleaseServer server = null!;
    private readonly List<LauncherService> opened = [];

    public async Task InitializeAsync()
    {
        server = await ReleaseServer.StartAsync(Path.Combine(temp, "releases"), 0);
        Environment.SetEnvironmentVariable(LocalServer.Variable, "127.0.0.1:" + server.Port);
        Environment.SetEnvironmentVariable(ReleaseKeys.TrustVariable, server.TrustFile);
    }

    public async Task DisposeAsync()
    {
        // A check starts a download of the tools the player is likely to want next: it ends before the folder goes.
        foreach (var service in opened) await Until(() => !service.Prefetch.Busy);
        Environment.SetEnvironmentVariable(LocalServer.Variable, null);
        Environment.SetEnvironmentVariable(ReleaseKeys.TrustVariable, null);
        await server.DisposeAsync();
        Directory.Delete(temp, recursive: true);
    }

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done() && waited < 30000; waited += 50) await Task.Delay(50);
    }

    private string Release(string repo, string tag, params (string Name, string Text)[] files)
    {
        var dir = Path.Combine(server.Root, "RalviRelDev", repo, "releases", tag);
        Directory.CreateDirectory(dir);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(dir, name), text);
        return dir;
    }

    private void Game(string tag, string notes = "") =>
        Release("Longshot", tag, ($"Longshot-{tag}-x86_64.AppImage", "builder " + tag), (ReleaseServer.Notes, "robot\n---\n" + notes));

    private static string Launcher(string tag) =>
        $"#!/bin/sh\n[ \"$1\" = --self-check ] && echo \"LongshotLauncher {tag}\"\n";

    /// <summary>The window's model on a home of its own, its builds folder inside the test's folder, with a build of
    /// each version given listed as the player has them.</summary>
    private MainViewModel Open(params string[] builds)
    {
        // The window's thread is the headless session's: started first, so these off-thread posts never claim it.
        HeadlessApp.Run(() => { }).Wait();
        var home = Path.Combine(temp, "home-" + opened.Count);
        var service = LauncherService.Open(Platform.Linux, new LauncherHome(Path.Combine(home, "launcher")));
        opened.Add(service);
        service.Settings.BuildsFolder = Path.Combine(home, "Games");
        foreach (var version in builds)
        {
            var folder = Directory.CreateDirectory(Path.Combine(home, "Games", Versions.TrackOf(version), version)).FullName;
            File.WriteAllText(Path.Combine(folder, GameFolder.VersionFile), version);
            service.Ensure(folder);
        }
        return new MainViewModel(service, new StartRequest(StartKind.Window, null, [], null));
    }

    [Fact]
    public async Task TheCheckAtStartShowsBothChannelsOverPagesAndOffersAListedBuildItsUpdate()
    {
        Game("v3.0.0");
        // The update's tools, fetched early after the check, take till they are stopped to unpack.
        Release("Longshot", "v3.1.0", ("Longshot-v3.1.0-x86_64.AppImage", "#!/bin/sh\nsleep 60\n"), (ReleaseServer.Notes, "robot\n---\nFaster builds."));
        // 50 nightlies, so the list takes two pages of 50.
        for (int n = 1; n <= 50; n++) Game($"nightly-{n}-0000abcd");
        var main = Open("v3.0.0", "nightly-49-0000abcd");
        // A nightly build the player moved to the stable channel follows that channel.
        var moved = main.Service.Registry.Builds.Single(b => b.Version == "nightly-49-0000abcd");
        main.Service.Registry.SetChannel(moved.Id, "stable");

        await main.Home.CheckReleasesAsync();

        Assert.Equal(("v3.1.0", "nightly-50-0000abcd"), (main.Service.NewestOf("stable"), main.Service.NewestOf("nightly")));
        Assert.Equal(52, main.Service.Releases.Listed!.Count);
        Assert.Equal(("v3.1.0", false, ""), (main.Home.Builds.Single(b => b.Entry.Id != moved.Id).Update, main.Home.CheckFailed, main.Home.Status));
        Assert.Equal("v3.1.0", main.Home.Builds.Single(b => b.Entry.Id == moved.Id).Update);
        Assert.Equal("v3.1.0", main.Home.NewestDefault);

        // Building another version stops that early fetch.
        _ = new FilesStepViewModel(new BuildJob(main, JobKind.Build, "nightly", "nightly-50-0000abcd", null), search: false);
        await Until(() => !main.Service.Prefetch.Busy);
        Assert.DoesNotContain("v3.1.0", main.Service.Prefetch.Tags);
    }

    [Fact]
    public async Task TheChannelPickerTheNotesBetweenTwoVersionsAndTheSettingsChannelsReadTheCheck()
    {
        Game("v3.0.0");
        Game("v3.0.1", "- Fixes.");
        Game("v3.1.0", "## New\n- *Faster **shader** builds.*");
        Game("nightly-41-0000abcd");
        var main = Open("v3.0.0");
        await main.Home.CheckReleasesAsync();

        // The notes of every version after the player's, newest first, without the robot's part.
        main.Home.ShowNotes(main.Home.Builds.Single());
        var notes = Assert.IsType<ReleaseNotesViewModel>(main.Modal);
        Assert.Equal("Every version since yours (v3.0.0), newest first.", notes.Sub);
        Assert.Equal([["New", "Faster shader builds."], ["Fixes."]], notes.Notes.Select(n => n.Blocks.Select(b => b.Text).ToList()).ToList());

        main.Home.ChannelCommand.Execute(null);
        var picker = Assert.IsType<ChannelPickerViewModel>(main.Modal);
        Assert.Equal(["v3.1.0", Versions.Shown("nightly-41-0000abcd")], picker.Rows.Select(r => r.Version));
        picker.Pick = "nightly";
        Assert.Equal("Continue with " + Versions.Shown("nightly-41-0000abcd"), picker.GoText);

        // New builds follow the channel picked in Settings; changing the launcher's own channel checks again.
        var settings = new SettingsViewModel(main);
        settings.Channel = "nightly";
        Assert.Equal("nightly-41-0000abcd", main.Home.NewestDefault);
        Game("nightly-42-0000abcd");
        settings.LauncherChannel = "nightly";
        await Until(() => settings.CheckCommand.IsIdle);
        Assert.Equal("nightly-42-0000abcd", main.Home.NewestDefault);
    }

    [Fact]
    public async Task ACheckRefusesReleasesNoTrustedKeySignedAndSaysWhenTheServerIsOutOfReach()
    {
        Game("v3.1.0");
        // Only the built-in key: the stand-in's signature is not one of it.
        Environment.SetEnvironmentVariable(ReleaseKeys.TrustVariable, null);
        var untrusted = Open("v3.0.0");
        await untrusted.Home.CheckReleasesAsync();
        Assert.Equal((true, "The release's SHA256SUMS is not signed by a key this launcher trusts."), (untrusted.Home.CheckFailed, untrusted.Home.CheckWhy));
        Assert.Null(untrusted.Service.NewestOf("stable"));

        Environment.SetEnvironmentVariable(ReleaseKeys.TrustVariable, server.TrustFile);
        var away = Open("v3.0.0");
        await server.DisposeAsync();
        await away.Home.CheckReleasesAsync();
        Assert.True(away.Home.CheckFailed);
        Assert.StartsWith("Updates were not checked. git.ralvirel.dev ", away.Home.Status);
        // The home still lists what the player has.
        Assert.Equal("v3.0.0", away.Home.Builds.Single().Entry.Version);
    }

    /// <summary>The file the running launcher was started from, as Program.Layout holds it for the update.</summary>
    private static PropertyInfo LayoutOfProgram =>
        typeof(LauncherService).Assembly.GetType("LongshotLauncher.Program")!.GetProperty("Layout", BindingFlags.Public | BindingFlags.Static)!;

    private static async Task<string> Answer(string file) =>
        await SelfUpdate.SelfCheckAsync(file, "v1.0.0", TimeSpan.FromSeconds(30)) ? "v1.0.0"
        : await SelfUpdate.SelfCheckAsync(file, "v1.1.0", TimeSpan.FromSeconds(30)) ? "v1.1.0" : "none";

    [Fact]
    public async Task TheLauncherUpdatesItselfFromItsReleaseKeepsTheOldCopyAndTheProgramRollsItBack()
    {
        Release("LongshotLauncher", "v1.1.0", ("LongshotLauncher-v1.1.0-x86_64.AppImage", Launcher("v1.1.0")), (ReleaseServer.Notes, "robot\n---\nIt updates itself."));
        var image = Path.Combine(temp, "LongshotLauncher.AppImage");
        File.WriteAllText(image, Launcher("v1.0.0"));
        File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var main = Open();
        var own = await main.Service.LauncherReleases.ChannelAsync("stable");
        // A launcher built as v1.0.0 and started from its AppImage is offered the release.
        var layout = new LauncherLayout(Platform.Linux, image, LauncherKind.Plain);
        Assert.Equal("v1.1.0", SelfUpdate.UpdateTo("v1.0.0", own, Platform.Linux, "stable", layout.UpdateKey));
        main.Service.SetLauncherUpdate(own);

        var was = LayoutOfProgram.GetValue(null);
        var steps = new List<string>();
        double done = 0;
        try
        {
            LayoutOfProgram.SetValue(null, layout);
            await main.Service.UpdateLauncherAsync(p => done = p, default, steps.Add);
        }
        finally { LayoutOfProgram.SetValue(null, was); }

        Assert.Equal((1.0, 3), (done, steps.Count));
        Assert.Equal(("v1.1.0", "v1.0.0"), (await Answer(image), await Answer(SelfUpdate.Backup(image))));
        Assert.False(File.Exists(SelfUpdate.Staged(image)));

        // --rollback, as the player runs it from the AppImage.
        var program = Path.ChangeExtension(typeof(LauncherService).Assembly.Location, OperatingSystem.IsWindows() ? ".exe" : null);
        var start = new ProcessStartInfo(program, "--rollback") { RedirectStandardOutput = true };
        start.Environment["APPIMAGE"] = image;
        using var rollback = Process.Start(start)!;
        Assert.Equal("Longshot: the earlier launcher is back in place. Start it again.", (await rollback.StandardOutput.ReadToEndAsync()).Trim());
        await rollback.WaitForExitAsync();
        Assert.Equal(("v1.0.0", false), (await Answer(image), File.Exists(SelfUpdate.Backup(image))));
    }

    [Fact]
    public async Task TheLauncherUpdateRefusesAFileNotItsReleasesSizeOrHashAndOneThatDoesNotStart()
    {
        var served = Path.Combine(Release("LongshotLauncher", "v1.1.0", ("LongshotLauncher-v1.1.0-x86_64.AppImage", Launcher("v1.1.0"))),
            "LongshotLauncher-v1.1.0-x86_64.AppImage");
        var image = Path.Combine(temp, "LongshotLauncher.AppImage");
        File.WriteAllText(image, Launcher("v1.0.0"));
        File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var main = Open();
        main.Service.SetLauncherUpdate(await main.Service.LauncherReleases.ChannelAsync("stable"));
        async Task<string> Update()
        {
            var was = LayoutOfProgram.GetValue(null);
            try
            {
                LayoutOfProgram.SetValue(null, new LauncherLayout(Platform.Linux, image, LauncherKind.Plain));
                return (await Assert.ThrowsAsync<InvalidDataException>(() => main.Service.UpdateLauncherAsync())).Message;
            }
            finally { LayoutOfProgram.SetValue(null, was); }
        }

        // The file changes on the server after its release was read: same size, then longer.
        File.WriteAllText(served, Launcher("v1.1.9"));
        Assert.Equal("The new launcher is not the file its release names (SHA-256).", await Update());
        File.AppendAllText(served, "#");
        Assert.Equal("The new launcher is larger than its release says.", await Update());

        // A release whose launcher does not answer its --self-check.
        Release("LongshotLauncher", "v1.2.0", ("LongshotLauncher-v1.2.0-x86_64.AppImage", "#!/bin/sh\nexit 1\n"));
        main.Service.SetLauncherUpdate(await main.Service.LauncherReleases.ChannelAsync("stable"));
        Assert.Equal("The new launcher (v1.2.0) did not start on this PC, so it was not put in place.", await Update());

        Assert.Equal([image], Directory.EnumerateFiles(temp));
        Assert.Equal("v1.0.0", await Answer(image));
    }

    [Fact]
    public async Task PullRequestsAreListedFoundByNumberOrAddressWarnedAboutAndTheirSourceRead()
    {
        Game("nightly-41-0000abcd");
        void Pull(int number, string json)
        {
            var pull = Path.Combine(server.Root, "RalviRelDev", "Longshot", "pulls", number.ToString());
            Directory.CreateDirectory(Path.Combine(pull, "Longshot", "tools", "nx2"));
            File.WriteAllText(Path.Combine(pull, "Longshot", "tools", "nx2", "make_game.py"), $"print({number})\n");
            File.WriteAllText(Path.Combine(pull, "pull.json"), json);
        }
        Pull(101, """{"title": "Faster shaders", "author": "bean", "labels": ["platform/linux"], "author_bigbean": true}""");
        Pull(102, """{"title": "New packer", "author": "visitor", "labels": [], "author_bigbean": false}""");
        var main = Open();
        await main.Home.CheckReleasesAsync();

        // The track lists only what a BigBean wrote or approved.
        main.Home.PickTrack = main.Home.Tracks.Single(t => t.Id == "pr");
        await Until(() => main.Home.TrackVersions.Count > 0);
        var trusted = main.Service.PullRequestOf(101)!;
        Assert.Equal([trusted.Tag], main.Home.TrackVersions.Select(v => v.Tag));

        var find = new PullRequestFindViewModel(main) { Text = "#103" };
        main.Modal = find;
        await find.FindCommand.RunAsync();
        Assert.Equal("#103 is not an open pull request of Longshot.", find.Problem);
        find.Text = "https://git.ralvirel.dev/RalviRelDev/Longshot/pulls/102";
        await find.FindCommand.RunAsync();
        var other = main.Service.PullRequestOf(102)!;
        Assert.Equal((null, other.Tag), (main.Modal, main.Home.PickVersion?.Tag));

        // One nobody approved is asked about twice before it is built.
        main.Home.GoCommand.Execute(null);
        var warning = Assert.IsType<PullRequestWarningViewModel>(main.Modal);
        Assert.Equal(("Build pull request #102?", false), (warning.Title, warning.Trusted));
        warning.GoCommand.Execute(null);
        Assert.Equal("visitor is not a BigBean, and no BigBean has approved this push for the Test Farm.",
            Assert.IsType<PullRequestConfirmViewModel>(main.Modal).Sub);

        var archive = await ReleaseManifest.FetchUncheckedAsync(main.Service.Fetcher, PullRequestSource.ArchiveUrl(other.Head), PullRequestSource.MaxArchive, default);
        var source = PullRequestSource.Files(archive, other.Head).Single();
        Assert.Equal(("nx2/make_game.py", "print(102)\n"), (source.Path, Encoding.UTF8.GetString(source.Bytes)));
    }
}
