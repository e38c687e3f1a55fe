// The Windows-only jobs (install, uninstall, the install offer's Run portable, the refresh at start, the NFC scan,
// the hold on sleep, the driver's none path), run here on the stand-ins for the Windows host in stubs/WindowsHost.
using System.ComponentModel;
using System.Reflection;
using LongshotLauncher.Core;
using LongshotLauncher.Stubs;

namespace LongshotLauncher.Tests;

/// <summary>Tests that change what the whole process shares (the start-up's state, APPIMAGE, the log, KeepAwake) run alone.</summary>
[CollectionDefinition(nameof(ProcessState), DisableParallelization = true)]
public sealed class ProcessState;

/// <summary>
/// DisableParallelization on this collection keeps its tests from running alongside any other
/// collection.
/// </summary>
[Collection(nameof(ProcessState))]
public sealed class WindowsJobsTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("windows-jobs-").FullName;
    /// <summary>
    /// Registry and shortcuts live in memory and are new for each test.
    /// </summary>
    private readonly MemoryRegistry registry = new();
    private readonly MemoryShortcuts shortcuts = new();

    public void Dispose() => Directory.Delete(temp, recursive: true);

    /// <summary>The install's places for a user whose folders are under the test's own.</summary>
    private InstallPlaces Places() => InstallPlaces.Of(name => name switch
    {
        "LOCALAPPDATA" => Path.Combine(temp, "local"),
        "APPDATA" => Path.Combine(temp, "roaming"),
        "HOME" => Path.Combine(temp, "home"),
        _ => null,
    });

    /// <summary>A launcher's file with the given text, in a folder of the test's.</summary>
    private string Launcher(string folder, string name, string text)
    {
        var file = Path.Combine(temp, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The file's text is the version it claims, so the asserts can tell which copy ended up
        // installed.
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>
    /// Throws through the cast if the uninstall entry is missing.
    /// </summary>
    private string Shown() => (string)registry.Read(Installer.UninstallKey)!["DisplayVersion"];

    [Fact]
    public void InstallCopiesTheLauncherListsItAndNeverGoesDownAVersion()
    {
        var at = Places();
        Directory.CreateDirectory(at.Folder);
        // A backup left beside the program; the next assert shows the install removes it.
        File.WriteAllText(SelfUpdate.Backup(at.Program), "what an earlier update left");

        Assert.Equal(at.Program, Installer.Install(Launcher("Downloads", "LongshotLauncher.exe", "v1.4.0"), "v1.4.0", at, registry, shortcuts));
        Assert.Equal([at.Program], Directory.GetFiles(at.Folder));
        Assert.Equal("v1.4.0", File.ReadAllText(at.Program));
        var entry = registry.Read(Installer.UninstallKey)!;
        // DisplayVersion drops the leading v, so v1.4.0 becomes 1.4.0; UninstallString quotes the
        // program path and adds --uninstall.
        Assert.Equal(("1.4.0", at.Folder, $"\"{at.Program}\" --uninstall"), (entry["DisplayVersion"], entry["InstallLocation"], entry["UninstallString"]));
        Assert.Equal(new MemoryShortcut(at.Program, null, at.Program, "Install Longshot's builder, build the game from your own copy, and play", "RalviRel.LongshotLauncher"),
            shortcuts.Links[at.StartMenuLink]);

        // An older copy started (or asked to install) finds the newer one installed: it starts that one and installs nothing.
        Assert.True(Installer.InstalledIsNewer("v1.3.0", at, registry));
        Installer.Install(Launcher("Old", "LongshotLauncher.exe", "v1.3.0"), "v1.3.0", at, registry, shortcuts);
        // The older install leaves both the program's text and the listed version at v1.4.0.
        Assert.Equal(("v1.4.0", "1.4.0"), (File.ReadAllText(at.Program), Shown()));
        // The same version is not newer, and an entry whose program is gone never stops an install.
        Assert.False(Installer.InstalledIsNewer("v1.4.0", at, registry));
        File.Delete(at.Program);
        // The entry is still there, but its program is gone, so no version counts as newer.
        Assert.False(Installer.InstalledIsNewer("v1.3.0", at, registry));
    }

    [Fact]
    public void AnInstalledCopysStartKeepsItsEntryCurrentAndRemakesItsShortcutForANewVersion()
    {
        var at = Places();
        Installer.Install(Launcher("Downloads", "LongshotLauncher.exe", "v1.4.0"), "v1.4.0", at, registry, shortcuts);
        // The program grows to 8198 bytes (6 of text plus 8192), which the refresh records as an
        // EstimatedSize of 8.
        File.AppendAllText(at.Program, new string('x', 8192));

        // As Program's start does it: only a registered install is refreshed.
        Assert.True(Installer.IsRegistered(registry));
        // The same version returns false and makes no new shortcut (the count stays at the
        // install's one), but the size is still updated.
        Assert.False(Installer.Refresh(at, "v1.4.0", registry, shortcuts));
        Assert.Equal((1, 8), (shortcuts.Made, registry.Read(Installer.UninstallKey)!["EstimatedSize"]));

        Assert.True(Installer.Refresh(at, "nightly-42-0123abcd", registry, shortcuts));
        // A new tag remakes the shortcut, and DisplayVersion shows nightly-42-0123abcd as Nightly
        // 42 · 0123abcd.
        Assert.Equal((2, "Nightly 42 · 0123abcd"), (shortcuts.Made, Shown()));
        // The installed version is read back as the raw tag.
        Assert.Equal("nightly-42-0123abcd", Installer.InstalledVersion(at, registry));
    }

    [Fact]
    public void UninstallTakesTheLauncherOffAndKeepsTheBuildsInsideItsData()
    {
        var at = Places();
        Installer.Install(Launcher("Downloads", "LongshotLauncher.exe", "v1.4.0"), "v1.4.0", at, registry, shortcuts);
        var home = new LauncherHome(at.Home);
        var build = Path.Combine(home.PortableBuilds, "stable", "v3.1.0");
        Directory.CreateDirectory(build);
        var builds = BuildRegistry.Load(home.Builds);
        builds.Add(build, "v3.1.0", "stable");
        // A build moved to another drive, linked back into its place.
        var linked = Path.Combine(home.PortableBuilds, "nightly", "nightly-41-0000abcd");
        Directory.CreateDirectory(Path.GetDirectoryName(linked)!);
        // The build's place in the home is a symbolic link to a folder outside it.
        Directory.CreateSymbolicLink(linked, Directory.CreateDirectory(Path.Combine(temp, "other drive", "nightly-41-0000abcd")).FullName);
        builds.Add(linked, "nightly-41-0000abcd", "nightly");
        builds.Save();
        // A toolchains folder exists so that deleting the data has something to remove.
        Directory.CreateDirectory(home.Toolchains);

        // Started by its entry's UninstallString, with the data ticked: the running program goes once its window closes.
        var removed = Installer.Uninstall(at, registry, shortcuts, deleteData: true, SetupWindows.Keep(at), running: at.Program);
        // Running equals the program, so its deletion is left pending and the file is still there.
        Assert.Equal((at.Program, true), (removed.Pending, File.Exists(at.Program)));
        Assert.Equal((false, 0), (Installer.IsRegistered(registry), shortcuts.Links.Count));
        // Both builds are reported as kept, sorted ordinally for the comparison.
        Assert.Equal([linked, build], removed.Kept.Order(StringComparer.Ordinal));
        // Everything in the home except builds was removed.
        Assert.Equal([Path.Combine(home.Root, "builds")], Directory.GetFileSystemEntries(home.Root));

        // From another copy, unticked: the program goes now with its folder, and the data stays whole.
        Installer.Install(Launcher("Downloads", "LongshotLauncher.exe", "v1.4.0"), "v1.4.0", at, registry, shortcuts);
        // Run from a different file, the program and its folder go at once, nothing is pending,
        // and the build's folder stays.
        removed = Installer.Uninstall(at, registry, shortcuts, deleteData: false, SetupWindows.Keep(at), running: Path.Combine(temp, "Downloads", "LongshotLauncher.exe"));
        Assert.Equal((null, false, true), (removed.Pending, Directory.Exists(at.Folder), Directory.Exists(build)));
    }

    /// <summary>
    /// Sets a static property of Program by reflection; GetProperty returns null, and the call
    /// throws, if the name does not exist.
    /// </summary>
    private static void SetStart(string name, object value) => typeof(Program).GetProperty(name)!.SetValue(null, value);

    [Fact]
    public void RunPortableMovesTheHomeBesideTheLaunchersFileAndLocksItThere()
    {
        // Keeps the start-up state and both variables so the finally block can restore them.
        var (layout, home, image, over) = (Program.Layout, Program.Home, Environment.GetEnvironmentVariable("APPIMAGE"), Environment.GetEnvironmentVariable(LauncherHome.Variable));
        var file = Launcher("Apps", "Longshot_Launcher-x86_64.AppImage", "the launcher");
        var data = Path.Combine(temp, "Apps", LauncherLayout.DataFolder);
        var old = Path.Combine(temp, "old home");
        try
        {
            // As Main starts it: from its own file, on the home it had, locked.
            Environment.SetEnvironmentVariable("APPIMAGE", file);
            // The home override is cleared so it cannot decide where the home is.
            Environment.SetEnvironmentVariable(LauncherHome.Variable, null);
            SetStart(nameof(Program.Layout), LauncherLayout.Current(Platform.Linux));
            SetStart(nameof(Program.Home), new LauncherHome(old));
            // The private TakeLock is called by reflection and must succeed, as at a real start.
            Assert.True((bool)typeof(Program).GetMethod("TakeLock", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!);

            // After the move, the home is the data folder beside the file, a marker sits beside
            // the file, the log writes under the new home, the new home's lock is held and the old
            // home's lock has been released.
            Assert.True(Program.BecomePortable());
            Assert.Equal((LauncherKind.Portable, data, true), (Program.Layout.Kind, Program.Home.Root, Program.Home.Portable));
            Assert.True(File.Exists(Path.Combine(temp, "Apps", LauncherLayout.PortableMarker)));
            Assert.Equal(Path.Combine(data, "logs", "launcher.log"), LauncherLog.FilePath);
            Assert.Null(InstanceLock.TryAcquire(data, Platform.Linux));
            // The old home's lock can be taken, and it is given up again when freed is disposed.
            using (var freed = InstanceLock.TryAcquire(old, Platform.Linux)) Assert.NotNull(freed);

            // Another launcher already on that data is brought forward instead, and this one holds no lock.
            Program.ReleaseLock();
            using var other = InstanceLock.TryAcquire(data, Platform.Linux);
            Assert.False(Program.BecomePortable());
            // With another holder on the data folder, BecomePortable returns false and leaves a
            // poke file there.
            Assert.True(File.Exists(Path.Combine(data, InstanceLock.PokeName)));
        }
        finally
        {
            // Runs even on failure, so no other test sees this test's lock, log file, variables or
            // start-up state.
            Program.ReleaseLock();
            LauncherLog.CloseFile();
            Environment.SetEnvironmentVariable("APPIMAGE", image);
            Environment.SetEnvironmentVariable(LauncherHome.Variable, over);
            SetStart(nameof(Program.Layout), layout);
            SetStart(nameof(Program.Home), home);
        }
    }

    /// <summary>An NTAG215 dump with a figure on it.</summary>
    private static byte[] Figure()
    {
        // The rest of the tag stays zero.
        var tag = new byte[NfcTags.TagBytes];
        new byte[] { 0x04, 0xA1, 0xB2, 0x00, 0xC3, 0xD4, 0xE5, 0xF6 }.CopyTo(tag, 0);
        new byte[] { 0xF1, 0x10, 0xFF, 0xEE }.CopyTo(tag, 12);
        tag[91] = 2;
        return tag;
    }

    [Fact]
    public void NfcScanReadsTheTagWithoutThePasswordItRefusedAndFilesIt()
    {
        // The controller rejects the password step; the scan must still read the tag.
        var controller = new NfcController { Tag = Figure(), RefusesPassword = true };
        var steps = new List<NfcScanStep>();
        // wait does nothing, so the scan runs without pauses.
        var scan = NfcReader.Scan(controller.Exchange, step: steps.Add, wait: _ => { });

        Assert.Equal(NfcScanOutcome.Read, scan.Outcome);
        Assert.Equal(controller.Tag, scan.Tag);
        Assert.Equal([NfcScanStep.Looking, NfcScanStep.Reading], steps);
        // The tag is read in exactly two read commands, and the last command sent stops the
        // reader.
        Assert.Equal((2, NfcReader.SubStop), (controller.Received.Count(c => c == NfcReader.SubRead), controller.Received[^1]));
        var saved = NfcReader.Save(temp, scan.Tag!);
        Assert.Equal((NfcTagOutcome.Added, "Scanned 04A1B2C3D4E5F6.bin"), (saved.Outcome, saved.FileName));
        // Saving the same tag again finds the existing file and reports Same.
        Assert.Equal(NfcTagOutcome.Same, NfcReader.Save(temp, scan.Tag!).Outcome);
    }

    [Fact]
    public void NfcScanWithoutATagWithAnUnreadableOneOrCancelledSaysSoAndStopsTheReader()
    {
        var empty = new NfcController();
        Assert.Equal(NfcScanOutcome.NoTag, NfcReader.Scan(empty.Exchange, wait: _ => { }).Outcome);

        var unreadable = new NfcController { Tag = Figure(), RefusesAll = true };
        var failed = NfcReader.Scan(unreadable.Exchange, wait: _ => { });
        Assert.Equal((NfcScanOutcome.Failed, "the controller could not read the tag (error 0x48). Hold it still on the logo"), (failed.Outcome, failed.Problem));

        using var stop = new CancellationTokenSource();
        var left = new NfcController { Tag = Figure() };
        // Cancelling from the step callback as soon as reading starts ends the scan as Cancelled.
        Assert.Equal(NfcScanOutcome.Cancelled, NfcReader.Scan(left.Exchange, stop.Token, step => { if (step == NfcScanStep.Reading) stop.Cancel(); }, _ => { }).Outcome);
        // Whatever the outcome, each controller's last command was the stop.
        Assert.All(new[] { empty, unreadable, left }, c => Assert.Equal(NfcReader.SubStop, c.Received[^1]));
    }

    private sealed class Held(Action release) : IDisposable
    {
        public void Dispose() => release();
    }

    [Fact]
    public void KeepAwakeHoldsOnceForOverlappingBuildsAndLetsGoAfterTheLast()
    {
        var backend = KeepAwake.Backend;
        var (started, stopped) = (0, 0);
        try
        {
            // Counts how many times the backend is held and released.
            KeepAwake.Backend = _ => { started++; return new Held(() => stopped++); };
            var first = KeepAwake.Hold("Building Longshot");
            var second = KeepAwake.Hold("Building Longshot");
            first.Dispose();
            // Disposing the same hold twice counts once: nothing is released yet and one hold
            // remains.
            first.Dispose();
            Assert.Equal((1, 0, 1), (started, stopped, KeepAwake.Holds));
            second.Dispose();
            // Two overlapping holds start the backend once; it is released only when the last one
            // goes.
            Assert.Equal((1, 1, 0), (started, stopped, KeepAwake.Holds));

            // A machine that cannot be held (no kernel32, no systemd-inhibit) still builds, and gives its hold back.
            KeepAwake.Backend = _ => throw new Win32Exception(2);
            KeepAwake.Hold("Building Longshot").Dispose();
            Assert.Equal(0, KeepAwake.Holds);
        }
        finally
        {
            KeepAwake.Backend = backend;
        }
    }

#pragma warning disable CA1416 // the Windows-only classes, asked where their DLLs are not, as on a Windows machine without them
    [Fact]
    public void WithoutTheNVIDIADriverOrDirectXPlayAndTheSettingsStepFindNone()
    {
        // On this machine both return no result instead of throwing.
        Assert.Null(NvApiProfiles.Open());
        Assert.Empty(WindowsGpus.Read());
    }
#pragma warning restore CA1416
}
