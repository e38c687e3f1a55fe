/*
 * Tests that run against a temporary tree made for each test, built with small helpers: Dir makes
 * folders, Write makes files, Game lays out a game folder with its version file and optional
 * executable, and Tools makes a toolchain whose translator file holds a given text. The tests
 * cover the settings loader, BuildRegistry folder naming, game-folder detection, and the moving
 * and undoing of shader caches. They also cover cold-build clearing and disk measurement,
 * including hard-linked files on Linux.
 */
using System.Diagnostics;
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

/// <summary>Settings, game folders, build folder names, shader caches and disk sizes, through the code that uses them.</summary>
public sealed class MachineTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "machine-tests-" + Guid.NewGuid().ToString("N"));

    public MachineTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The parts are prefixed with root and created, and the full path is returned, so
    /// Dir("builds", "stable") is root/builds/stable.
    /// </summary>
    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([root, .. parts])).FullName;

    /// <summary>
    /// The default text "x" makes every file written without text exactly one byte.
    /// </summary>
    private static void Write(string path, string text = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>A game folder as the builder leaves it: its version file, and the game once built.</summary>
    private string Game(string version, bool built, params string[] parts)
    {
        string folder = Dir(parts);
        // The version is written with a trailing newline, yet GameFolder.Version returns it
        // without one.
        Write(Path.Combine(folder, GameFolder.VersionFile), version + "\n");
        // The executable is written only for a built game. A folder with just its version file
        // stands for an unfinished build.
        if (built) Write(GameFolder.ExePath(folder, Platform.Linux));
        return folder;
    }

    private static Toolchain Tools(string folder, string? translator)
    {
        var tools = new Toolchain("t", folder, ListKind.Linux, null);
        // The translator file's text decides sameness: two toolchains holding "rx-7" count as the
        // same translator, and "rx-8" as another.
        if (translator is not null) Write(Path.Combine(tools.ToolsRoot, "nx2", ShaderCaches.TranslatorFile), translator);
        return tools;
    }

    [Fact]
    public void ABrokenSettingsFileIsKeptAsideAndTheDefaultsServe()
    {
        string path = Path.Combine(root, "settings.json");
        File.WriteAllText(path, "{ not json");
        // Load does not throw on invalid JSON. It returns defaults, with Problem set and
        // CheckUpdates on, and keeps the bad text at the path plus ".broken".
        var broken = LauncherSettings.Load(path);
        Assert.NotNull(broken.Problem);
        Assert.True(broken.CheckUpdates);
        Assert.Equal("{ not json", File.ReadAllText(path + ".broken"));
    }

    [Fact]
    public void BuildsGoToTrackAndVersionFoldersNumberedWhereTaken()
    {
        string builds = Dir("builds");
        var registry = BuildRegistry.Load(Path.Combine(root, "builds.json"));

        // A new build, and another build already at the name it would get.
        string first = registry.NewFolder(builds, "nightly", "nightly-171-0a1b2c3d", Platform.Linux);
        Assert.Equal(Path.Combine(builds, "nightly", "nightly-171-0a1b2c3d"), first);
        var other = registry.Add(first, "nightly-171-0a1b2c3d", "nightly");
        // Once the first folder is registered, the same request gets " (2)" appended.
        Assert.Equal(first + " (2)", registry.NewFolder(builds, "nightly", "nightly-171-0a1b2c3d", Platform.Linux));

        // An update renames its folder to the new version's (B4), and the result counts as named for it.
        string updated = registry.FolderOf(other, builds, "nightly", "nightly-172-0a1b2c3d", Platform.Linux);
        Assert.Equal(Path.Combine(builds, "nightly", "nightly-172-0a1b2c3d"), updated);
        Assert.True(InstanceFolders.NamedFor(updated, "nightly", "nightly-172-0a1b2c3d"));

        // An old-layout game folder sitting where the track folder goes pushes the track aside.
        Game("v3.0.0", true, "builds", "stable");
        Assert.Equal(Path.Combine(builds, "stable (2)", "v3.1.0"), registry.NewFolder(builds, "stable", "v3.1.0", Platform.Linux));
    }

    [Fact]
    public void OnlyAFolderWithTheGameIsBuiltAndListed()
    {
        string builds = Dir("builds");
        string built = Game("v3.1.0", true, "builds", "stable", "v3.1.0");
        string half = Game("v3.2.0", false, "builds", "stable", "v3.2.0");
        // A folder with no version file, which is not a game.
        Write(Path.Combine(Dir("builds", "stable", "notes"), "readme.txt"));

        // The version file alone makes a game folder, but it counts as built only once the
        // executable exists.
        Assert.True(GameFolder.IsGameFolder(half, Platform.Linux));
        Assert.False(GameFolder.IsBuilt(half, Platform.Linux));
        Assert.Equal("v3.2.0", GameFolder.Version(half));
        // GamesIn lists only the built folder, not the half-built one or the notes folder.
        Assert.Equal([built], OtherLauncher.GamesIn(builds, Platform.Linux));
        // The unfinished one is left over; a folder that is no game is not Longshot's to offer.
        Assert.Equal([half], Leftovers.Find(builds, [built], Platform.Linux).Select(l => l.Folder));
    }

    [Fact]
    public void ShaderCachesAreKeptOnlyWhenTheyFitAndGoBackOnUndo()
    {
        string old = Dir("old"), next = Dir("next"), full = Dir("full");
        Write(Path.Combine(full, ShaderCaches.Folder, "z.bin"));
        // Caches of 5 and 3 bytes, one in a subfolder, give the 2 files and 8 bytes expected when
        // they are kept.
        Write(Path.Combine(old, ShaderCaches.Folder, "a.bin"), "12345");
        Write(Path.Combine(old, ShaderCaches.Folder, "sub", "b.bin"), "678");
        Toolchain oldTools = Tools(Dir("t1"), "rx-7"), same = Tools(Dir("t2"), "rx-7"), other = Tools(Dir("t3"), "rx-8");

        // The arguments run source, destination, source tools, destination tools, and an
        // is-running check. Each case below changes one of them: an empty source, a destination
        // that already has caches, another translator, unknown source tools, and a running game.
        Assert.Equal(CachesKept.NoCaches, ShaderCaches.Keep(next, old, same, oldTools, () => false).What);
        Assert.Equal(CachesKept.HasCaches, ShaderCaches.Keep(old, full, oldTools, same, () => false).What);
        Assert.Equal(CachesKept.OtherTranslator, ShaderCaches.Keep(old, next, oldTools, other, () => false).What);
        Assert.Equal(CachesKept.OtherTranslator, ShaderCaches.Keep(old, next, null, same, () => false).What);
        Assert.Equal(CachesKept.Running, ShaderCaches.Keep(old, next, oldTools, same, () => true).What);

        var kept = ShaderCaches.Keep(old, next, oldTools, same, () => false);
        // Two files and 5 + 3 = 8 bytes are kept.
        Assert.Equal(new CachesResult(CachesKept.Kept, true, 2, 8), kept);
        Assert.True(File.Exists(Path.Combine(next, ShaderCaches.Folder, "sub", "b.bin")));

        // Undo reports the two files it returned, puts the subfolder back in the old folder, and
        // removes the cache folder from the new one.
        Assert.Equal(2, ShaderCaches.Undo(old, next, kept));
        Assert.True(File.Exists(Path.Combine(old, ShaderCaches.Folder, "sub", "b.bin")));
        Assert.False(Directory.Exists(Path.Combine(next, ShaderCaches.Folder)));
    }

    [Fact]
    public void AColdBuildFreesTheWorkGroupsAndCachesButNotWhileTheGameRuns()
    {
        string work = Dir("work"), game = Dir("game");
        // The work groups hold 4 + 2 = 6 bytes, and the game's cache holds 3. These are the two
        // figures in Cleared.
        Write(Path.Combine(work, "lift", "x.o"), "1234");
        Write(Path.Combine(work, "compile", "y.o"), "56");
        // A loose file of 16 bytes is not in WorkBytes' 6, and it survives the clear.
        Write(Path.Combine(work, "mine.txt"), "the player's own");
        Write(Path.Combine(game, ShaderCaches.Folder, "c.bin"), "789");

        // While the game runs, Clear returns null and the work bytes stay at 6.
        Assert.Null(ColdBuild.Clear(work, game, () => true));
        Assert.Equal(6, Disk.WorkBytes(work));

        Assert.Equal(new ColdBuild.Cleared(6, 3), ColdBuild.Clear(work, game, () => false));
        // After the clear, nothing is left in the work groups or in the clearable caches.
        Assert.Equal(0, Disk.WorkBytes(work));
        Assert.Equal(0, ShaderCaches.ClearableBytes(game));
        Assert.True(File.Exists(Path.Combine(work, "mine.txt")));
    }

    [Fact]
    public void FreeSpaceIsReadForAnInstallFolderNotMadeYet()
    {
        // The settings step refuses a build on a drive under 60 GB free: that needs a figure before the folder exists.
        Assert.True(Disk.FreeBytes(Path.Combine(root, "builds", "stable", "v3.1.0")) > 0);
        Assert.Equal(Disk.DriveName(root), Disk.DriveName(Path.Combine(root, "builds", "stable", "v3.1.0")));
    }

    [Fact]
    public void ASharedFileCountsOnceAndFreesNothing()
    {
        // Only on Linux, where ln without -s makes a hard link, so both folders hold the same
        // file.
        if (!OperatingSystem.IsLinux()) return;
        string a = Dir("a"), b = Dir("b");
        Write(Path.Combine(a, "shared.bin"), "1234567890");
        Write(Path.Combine(b, "own.bin"), "12");
        Process.Start("ln", [Path.Combine(a, "shared.bin"), Path.Combine(b, "shared.bin")])!.WaitForExit();

        var sizes = Disk.Measure([a, b]);
        // Folder a counts the shared 10 bytes in both of the first two figures, but frees 0 while
        // b still links the file.
        Assert.Equal(new Disk.FolderSize(10, 10, 0), sizes[0]);
        // Folder b totals 12 bytes, counts only its own 2 beyond what a already counted, and frees
        // those 2.
        Assert.Equal(new Disk.FolderSize(12, 2, 2), sizes[1]);
    }
}
