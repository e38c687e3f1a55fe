/*
 * Tests Toolchains against an in-memory fetcher: a parts list installed with checksums and a
 * mirror fallback, a checksum failure, builder images unpacked by a given step or by themselves,
 * and a pull request's tools laid over a copy of a nightly. A last test covers how ToolsPrefetch
 * shares fetches. Zip and Tar build archives in memory, and Sha gives the lowercase hex SHA-256
 * that parts lists and FileRefs carry. Each test gets a fresh temp folder, deleted by Dispose.
 * Chains makes a new Toolchains on the same root at every access, so each Find uses a fresh
 * instance.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

public sealed class ToolchainsTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("toolchains-").FullName;
    /// <summary>
    /// One fetcher is shared by every Toolchains that Chains makes.
    /// </summary>
    readonly Served served = new();

    public void Dispose() => Toolchains.DeleteTree(dir);

    /// <summary>Serves fixed bytes by address, in two chunks, as a download would arrive.</summary>
    sealed class Served : IFetcher
    {
        public readonly Dictionary<string, byte[]> Files = new();
        public Task<string> GetTextAsync(string url, string accept, CancellationToken cancel) => throw new InvalidOperationException(url);
        public async Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel)
        {
            // Served by exact url; any url not in Files throws.
            var bytes = Files.TryGetValue(url, out var b) ? b : throw new InvalidOperationException("not served: " + url);
            // Writes in two halves with cumulative progress; for 7 bytes, half is 3, so the calls
            // report 3 and then 7.
            var half = bytes.Length / 2;
            await to.WriteAsync(bytes.AsMemory(0, half), cancel);
            progress(half);
            await to.WriteAsync(bytes.AsMemory(half), cancel);
            progress(bytes.Length);
        }
    }

    static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var ms = new MemoryStream();
        // The archive is disposed before ToArray, so its central directory has been written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    Toolchains Chains => new(Path.Combine(dir, "toolchains"), served);

    [Fact]
    public async Task ToolsListInstallsEveryPartCheckedAndFallsBackToAMirror()
    {
        var builder = Zip(("LongshotBuilder/LongshotBuilder.exe", "exe"), ("LongshotBuilder/tools/nx2/make_game.py", "print()"));
        var python = Zip(("python-3.12/python.exe", "py"), ("python-3.12/Lib/os.py", "os"), ("other/x", "x"));
        var cc = Encoding.UTF8.GetBytes("cc");
        served.Files["https://a/builder.zip"] = builder;
        // The first python url serves bytes whose hash cannot match, so the install must move on
        // to the mirror listed after it.
        served.Files["https://a/python.zip"] = Encoding.UTF8.GetBytes("damaged");
        served.Files["https://mirror/python.zip"] = python;
        served.Files["https://a/cc.exe"] = cc;
        var parts = new List<Part> { new(Sha(builder), builder.Length, ".", null, null, "https://a/builder.zip") };
        // The python row's archive holds a python-3.12 folder plus other/x; the asserts show
        // python-3.12's contents landing under LongshotBuilder/tools/python.
        parts.AddRange(ToolsLock.Parse($"""
            tool python 3.12 windows-x64 {Sha(python)} {python.Length} LongshotBuilder/tools/python python-3.12 https://a/python.zip https://mirror/python.zip
            tool cc 1 windows-x64 {Sha(cc)} {cc.Length} LongshotBuilder/bin/cc.exe - https://a/cc.exe
            """, "windows-x64"));
        var seen = new List<ToolsDownloadProgress>();

        var chain = await Chains.InstallAsync(new PartsList(ListKind.Setup, "v3.1.0", parts, ToolsLock.Run), seen.Add, default);

        Assert.Equal(chain, Chains.Find("v3.1.0"));
        Assert.Equal((ListKind.Setup, ToolsLock.Run), (chain.Kind, chain.Run));
        Assert.Equal("py", File.ReadAllText(chain.Python));
        Assert.Equal("os", File.ReadAllText(Path.Combine(chain.ToolsRoot, "python", "Lib", "os.py")));
        Assert.True(File.Exists(chain.MakeGame));
        Assert.Equal("cc", File.ReadAllText(Path.Combine(chain.Folder, "LongshotBuilder", "bin", "cc.exe")));
        // The last progress report is the whole download, a fraction of 1.
        Assert.Equal(1, seen[^1].Fraction);
        // Only the tag's folder is left under Root, so the install leaves no working folders
        // behind.
        Assert.Equal(new[] { "v3.1.0" }, Directory.GetDirectories(Chains.Root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task APartThatIsNotTheListedFileLeavesNothingInstalled()
    {
        var builder = Zip(("LongshotBuilder/LongshotBuilder.exe", "exe"));
        served.Files["https://a/builder.zip"] = builder;
        // The listed hash is of a single byte, so the served zip fails the check.
        var list = new PartsList(ListKind.Setup, "v3.1.0", [new(Sha([1]), builder.Length, ".", null, null, "https://a/builder.zip")], ToolsLock.Run);

        await Assert.ThrowsAsync<InvalidDataException>(() => Chains.InstallAsync(list, _ => { }, default));

        Assert.Null(Chains.Find("v3.1.0"));
        // Root is empty, so nothing half installed is left behind.
        Assert.Empty(Directory.GetFileSystemEntries(Chains.Root));
    }

    [Fact]
    public async Task ABuilderImageIsUnpackedByTheGivenStep()
    {
        var image = Zip(("usr/python/bin/python3", "py"), ("usr/share/longshot/nx2/make_game.py", "print()"));
        served.Files["https://a/Longshot.AppImage"] = image;
        string? given = null;

        // The step gets the downloaded file's path and the folder to fill, and extracts the zip
        // into it.
        var chain = await Chains.InstallAppImageAsync("nightly-57-0a1b2c3d", new FileRef("https://a/Longshot.AppImage", Sha(image), image.Length),
            (file, into, _) => { given = file; ZipFile.ExtractToDirectory(file, into); return Task.CompletedTask; }, _ => { }, default);

        // The downloaded file is gone once the install finishes.
        Assert.False(File.Exists(given));
        Assert.Equal(ListKind.Linux, Chains.Find("nightly-57-0a1b2c3d")!.Kind);
        Assert.Equal("py", File.ReadAllText(chain.Python));
        Assert.True(File.Exists(chain.MakeGame));
    }

    [Fact]
    public async Task WithoutAStepTheImageUnpacksItself()
    {
        if (OperatingSystem.IsWindows()) return;
        // The image is a shell script that only answers --appimage-extract, by making
        // squashfs-root with a make_game.py in it.
        var image = Encoding.UTF8.GetBytes("#!/bin/sh\n[ \"$1\" = --appimage-extract ] && mkdir -p squashfs-root/usr/share/longshot/nx2 && echo x > squashfs-root/usr/share/longshot/nx2/make_game.py\n");
        served.Files["https://a/Longshot.AppImage"] = image;

        var chain = await Chains.InstallAppImageAsync("v3.1.0", new FileRef("https://a/Longshot.AppImage", Sha(image), image.Length), null, _ => { }, default);

        // echo ends the line with a newline, hence x followed by a newline.
        Assert.Equal("x\n", File.ReadAllText(chain.MakeGame));
    }

    [Fact]
    public void APullRequestsToolsGoOverACopyOfTheNightlysThatOutlivesIt()
    {
        // The nightly is laid out by hand under Root, in the image's usr/share/longshot tree.
        var nightly = Path.Combine(Chains.Root, "nightly-57-0a1b2c3d", "usr", "share", "longshot");
        Directory.CreateDirectory(Path.Combine(nightly, "nx2"));
        File.WriteAllText(Path.Combine(nightly, "nx2", "make_game.py"), "old");
        File.WriteAllText(Path.Combine(nightly, "nx2", "nup.py"), "kept");
        var outside = Directory.CreateDirectory(Path.Combine(dir, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "mine"), "mine");
        // A link out of the nightly's tree; after Prune, the file it points at must still exist,
        // so removal does not follow the link.
        if (!OperatingSystem.IsWindows()) Directory.CreateSymbolicLink(Path.Combine(nightly, "linked"), outside);
        var head = "0123456789abcdef0123456789abcdef01234567";
        var archive = Tar(("longshot/README.md", "readme", false), ("longshot/tools/nx2/make_game.py", "new", true), ("longshot/tools/scripts/new.py", "added", false));

        // Only entries under longshot/tools are kept, with paths relative to it.
        var files = PullRequestSource.Files(archive, head);
        var chain = Chains.InstallPullRequest("pr-7-01234567", Chains.Find("nightly-57-0a1b2c3d")!, files, Platform.Linux, default);
        // Prune keeps only the listed tag, so the nightly is removed while the pull request's copy
        // keeps its files.
        Chains.Prune(["pr-7-01234567"]);

        Assert.Equal(new[] { "nx2/make_game.py", "scripts/new.py" }, files.Select(f => f.Path));
        Assert.Null(Chains.Find("nightly-57-0a1b2c3d"));
        Assert.Equal("new", File.ReadAllText(chain.MakeGame));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(chain.ToolsRoot, "nx2", "nup.py")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(chain.ToolsRoot, "scripts", "new.py")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(outside, "mine")));
        // The executable bit set in the tar entry survives the install.
        if (!OperatingSystem.IsWindows()) Assert.True(File.GetUnixFileMode(chain.MakeGame).HasFlag(UnixFileMode.UserExecute));
        // A tools path that climbs out with .. is refused.
        Assert.Throws<InvalidDataException>(() => PullRequestSource.Files(Tar(("longshot/tools/../../x", "", false)), head));
    }

    [Fact]
    public async Task AnEarlyFetchALaunchTookOverIsNotCancelledByTheNextLaunchsFetch()
    {
        var go = new TaskCompletionSource();
        // Every fetch waits on go, so both requests are still pending when the second one starts.
        var prefetch = new ToolsPrefetch(async (tag, _, cancel) =>
        {
            await go.Task.WaitAsync(cancel);
            return new Toolchain(tag, Path.Combine(dir, tag), ListKind.Linux, null);
        });
        var early = prefetch.Get("v3.1.0", early: true);
        // A later request for the same tag gets the same object as the early one.
        Assert.Same(early, prefetch.Get("v3.1.0"));
        var other = prefetch.Get("nightly-57-0a1b2c3d");
        go.SetResult();
        // Had the other tag's Get cancelled the early fetch, WaitAsync would throw
        // OperationCanceledException when early is awaited.
        Assert.Equal(("v3.1.0", "nightly-57-0a1b2c3d"), ((await early.Task).Tag, (await other.Task).Tag));
    }

    static byte[] Tar(params (string Name, string Text, bool Executable)[] files)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the gzip stream closes; closing tar and then gz flushes
        // everything before ToArray.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Pax))
            foreach (var (name, text, exec) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name)
                {
                    DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)),
                    Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | (exec ? UnixFileMode.UserExecute : 0),
                });
        return ms.ToArray();
    }
}
