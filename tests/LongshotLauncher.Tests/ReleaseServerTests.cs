using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using LongshotLauncher.Core;
using LongshotLauncher.Stubs;

namespace LongshotLauncher.Tests;

/// <summary>
/// The release jobs against the stand-in server (stubs/ReleaseServer), started on a free port over a folder made
/// here, reached through LONGSHOT_LAUNCHER_SERVER the way the launcher reaches it.
/// </summary>
public sealed class ReleaseServerTests : IAsyncLifetime
{
    private readonly string temp = Directory.CreateTempSubdirectory("release-server-").FullName;
    private ReleaseServer server = null!;
    private readonly HttpFetcher fetcher = new(TimeSpan.FromSeconds(10));
    private static readonly Func<TimeSpan, CancellationToken, Task> NoWait = (_, _) => Task.CompletedTask;

    public async Task InitializeAsync()
    {
        server = await ReleaseServer.StartAsync(Path.Combine(temp, "releases"), 0);
        Environment.SetEnvironmentVariable(LocalServer.Variable, "127.0.0.1:" + server.Port);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(LocalServer.Variable, null);
        await server.DisposeAsync();
        Directory.Delete(temp, recursive: true);
    }

    private IReadOnlyList<ReleaseKey> Trusted() =>
        ReleaseKeys.Current(name => name == ReleaseKeys.TrustVariable ? server.TrustFile : null);

    private string Release(string repo, string tag, params (string Name, string Text)[] files)
    {
        var dir = Path.Combine(server.Root, "RalviRelDev", repo, "releases", tag);
        Directory.CreateDirectory(dir);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(dir, name), text);
        return dir;
    }

    private static string Launcher(string tag) =>
        $"#!/bin/sh\n[ \"$1\" = --self-check ] && echo \"LongshotLauncher {tag}\"\n";

    [Fact]
    public async Task Update_check_reads_both_channels_over_pages_and_downloads_the_builder()
    {
        var builder = Path.Combine(Release("Longshot", "v3.1.0", ("Longshot-v3.1.0-x86_64.AppImage", "builder 3.1"),
            (ReleaseServer.Notes, "robot\n---\nFaster builds.")), "Longshot-v3.1.0-x86_64.AppImage");
        Release("Longshot", "v3.0.0", ("Longshot-v3.0.0-x86_64.AppImage", "builder 3.0"));
        // 50 more nightlies, so the list takes two pages of 50.
        for (int n = 1; n <= 50; n++) Release("Longshot", $"nightly-{n}-0000abcd", ($"Longshot-nightly-{n}-0000abcd-x86_64.AppImage", "n"));
        var releases = new Releases(fetcher, Platform.Linux, Trusted(), NoWait);

        var newest = await releases.ChannelsAsync(Versions.Channels);

        Assert.Equal(("v3.1.0", "nightly-50-0000abcd"), (newest["stable"]!.Version, newest["nightly"]!.Version));
        Assert.Equal(52, releases.Listed!.Count);
        Assert.Equal(["v3.1.0"], ReleaseNotes.Between(releases.Listed, "v3.0.0", "v3.1.0", Product.Longshot).Select(n => n.Tag));
        Assert.Equal("robot\n---\nFaster builds.", releases.Listed.Single(r => r.Tag == "v3.1.0").Body);
        var file = await releases.BuilderAsync("v3.1.0");
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(builder))), file.Sha256);
        Assert.Equal("builder 3.1", Encoding.UTF8.GetString(await ReleaseManifest.FetchAsync(fetcher, file, 1 << 20, default)));
    }

    [Fact]
    public async Task Releases_not_signed_by_a_trusted_key_or_out_of_reach_are_refused()
    {
        Release("Longshot", "v3.1.0", ("Longshot-v3.1.0-x86_64.AppImage", "builder"));
        // Only the built-in key: the stand-in's signature is not one of it.
        var untrusted = new Releases(fetcher, Platform.Linux, ReleaseKeys.Current(_ => null), NoWait);
        Assert.Null(await untrusted.ChannelAsync("stable"));
        Assert.Equal("The release's SHA256SUMS is not signed by a key this launcher trusts.", untrusted.Problem);

        await server.DisposeAsync();
        var away = new Releases(fetcher, Platform.Linux, Trusted(), NoWait);
        Assert.All((await away.ChannelsAsync(Versions.Channels)).Values, Assert.Null);
        Assert.Contains("git.ralvirel.dev", away.Unreachable);
    }

    [Fact]
    public async Task Self_update_downloads_checks_swaps_and_rolls_back_and_refuses_a_changed_file()
    {
        var served = Path.Combine(Release("LongshotLauncher", "v1.1.0", ("LongshotLauncher-v1.1.0-x86_64.AppImage", Launcher("v1.1.0"))),
            "LongshotLauncher-v1.1.0-x86_64.AppImage");
        var image = Path.Combine(temp, "LongshotLauncher.AppImage");
        File.WriteAllText(image, Launcher("v1.0.0"));
        File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var current = SelfUpdate.CurrentFile(Platform.Linux, name => name == "APPIMAGE" ? image : null)!;
        var own = await new Releases(fetcher, Platform.Linux, Trusted(), NoWait, Product.Launcher).ChannelAsync("stable");

        Assert.Equal("v1.1.0", SelfUpdate.UpdateTo("v1.0.0", own, Platform.Linux, "stable"));
        var file = own!.Launcher["linux-x64"];
        var staged = await SelfUpdate.DownloadAsync(fetcher, file, current);
        Assert.True(await SelfUpdate.SelfCheckAsync(staged, "v1.1.0", TimeSpan.FromSeconds(30)));
        SelfUpdate.Swap(current, staged, Platform.Linux);
        Assert.True(await SelfUpdate.SelfCheckAsync(current, "v1.1.0", TimeSpan.FromSeconds(30)));
        Assert.True(SelfUpdate.Rollback(current, Platform.Linux));
        Assert.True(await SelfUpdate.SelfCheckAsync(current, "v1.0.0", TimeSpan.FromSeconds(30)));

        // The file changes on the server after its release was read: same size, then longer.
        File.WriteAllText(served, Launcher("v1.1.9"));
        Assert.Equal("The new launcher is not the file its release names (SHA-256).",
            (await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdate.DownloadAsync(fetcher, file, current))).Message);
        File.AppendAllText(served, "#");
        Assert.Equal("The new launcher is larger than its release says.",
            (await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdate.DownloadAsync(fetcher, file, current))).Message);
        Assert.False(File.Exists(SelfUpdate.Staged(current)));
    }

    [Fact]
    public async Task Pull_requests_are_listed_found_by_number_and_their_source_read()
    {
        var pull = Path.Combine(server.Root, "RalviRelDev", "Longshot", "pulls", "101");
        Directory.CreateDirectory(Path.Combine(pull, "Longshot", "tools", "nx2"));
        File.WriteAllText(Path.Combine(pull, "Longshot", "tools", "nx2", "make_game.py"), "print('pr')\n");
        File.WriteAllText(Path.Combine(pull, "pull.json"), """{"title": "Faster shaders", "author": "bean", "labels": ["platform/linux"], "author_bigbean": true}""");

        var list = await PullRequests.ListAsync(fetcher);
        var pr = list!.Single(p => p.Number == PullRequests.NumberOf("https://git.ralvirel.dev/RalviRelDev/Longshot/pulls/101"));

        Assert.Equal(("Faster shaders", true, (string?)null), (pr.Title, pr.Trusted, PullRequests.Problem(pr, Platform.Linux)));
        var archive = await ReleaseManifest.FetchUncheckedAsync(fetcher, PullRequestSource.ArchiveUrl(pr.Head), PullRequestSource.MaxArchive, default);
        var source = PullRequestSource.Files(archive, pr.Head).Single();
        Assert.Equal(("nx2/make_game.py", "print('pr')\n"), (source.Path, Encoding.UTF8.GetString(source.Bytes)));
    }

    [Fact]
    public async Task Build_reports_are_kept_by_the_host_they_were_posted_to()
    {
        using var http = new HttpClient(new LocalServer(new SocketsHttpHandler()));
        using var answer = await http.PostAsync("https://reports.example/telemetry/build", new StringContent("""{"outcome": "failed"}"""));

        Assert.True(answer.IsSuccessStatusCode);
        Assert.Equal("""{"outcome": "failed"}""", File.ReadAllText(Path.Combine(server.ReportsFolder, "reports.example", "0001.json")));
    }
}
