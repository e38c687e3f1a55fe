/*
 * Tests of the save copies in Core. Each test builds profiles under its own temp root, points a
 * SaveEnvironment at that root through a lookup of environment variables, runs a Saves,
 * HookshotSaves or SaveBackups call, and checks the files and backups it leaves. The copies are
 * given a function listing running games: NoneRunning lets them go, and a list naming Longshot
 * makes them refuse.
 */
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

// The copies ask the system which games run, so they take turns with the tests that start the stand-in game.
[Collection("stand-ins")]
public sealed class SavesTests : IDisposable
{
    /// <summary>
    /// The folder is not created here, and Dispose deletes it recursively. Each test therefore
    /// writes a profile into it first.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "longshot-saves-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// Profile stamps files at this local noon plus a day offset. In the gather test, the "newer"
    /// slot_01 at day 3 is therefore later than the "older" one at day 1.
    /// </summary>
    private static readonly DateTime Day = new(2026, 5, 4, 12, 0, 0, DateTimeKind.Local);
    private static readonly Func<IReadOnlyList<string>> NoneRunning = () => [];

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// HOME, XDG_DATA_HOME, APPDATA and LOCALAPPDATA map to folders under root, and any other
    /// variable maps to null. The same tests can then run as Linux or Windows without reaching
    /// outside root.
    /// </summary>
    private SaveEnvironment Env(Platform platform) => new(platform, n => n switch
    {
        "HOME" => Path.Combine(root, "home"),
        "XDG_DATA_HOME" => Path.Combine(root, "data"),
        "APPDATA" => Path.Combine(root, "appdata"),
        "LOCALAPPDATA" => Path.Combine(root, "local"),
        _ => null,
    });

    /// <summary>A profile with an account.sav and the slots given, each a progress.sav of that text saved that day.</summary>
    private static string Profile(string dir, params (string Slot, string Text, int Day)[] slots)
    {
        Directory.CreateDirectory(dir);
        var account = Path.Combine(dir, "account.sav");
        File.WriteAllText(account, "account " + dir);
        // account.sav takes the latest slot's day. Max throws on an empty list, so every caller
        // passes at least one slot.
        File.SetLastWriteTime(account, Day.AddDays(slots.Max(s => s.Day)));
        foreach (var (slot, text, day) in slots)
        {
            var progress = Path.Combine(dir, slot, "progress.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(progress)!);
            File.WriteAllText(progress, text);
            File.SetLastWriteTime(progress, Day.AddDays(day));
        }
        return dir;
    }

    private static string Progress(string profile, string slot) => File.ReadAllText(Path.Combine(profile, slot, "progress.sav"));

    [Fact]
    public void ARestoreThatKeepsTheSettingsLeavesTheOptionsAsTheyAreNow()
    {
        var env = Env(Platform.Linux);
        var target = Saves.ImportTarget(env);
        Profile(target, ("slot_00", "mine", 0));
        Profile(Path.Combine(root, "data", "hookshot", "save", "abc123"), ("slot_01", "theirs", 1));
        // The import replaces the target's slots from the one Hookshot profile and leaves a single
        // backup, the one restored below.
        HookshotSaves.Import(Assert.Single(HookshotSaves.Find(env)), target, env.BackupRoot, overwrite: true, NoneRunning);

        // These options are written after the backup, so keepSettings: true must leave them while
        // "mine" comes back in slot_00.
        File.WriteAllText(Path.Combine(target, "option.sav"), "newer options");
        SaveBackups.Restore(Assert.Single(SaveBackups.List(env)), env, keepSettings: true, running: NoneRunning);
        Assert.Equal("mine", Progress(target, "slot_00"));
        Assert.Equal("newer options", File.ReadAllText(Path.Combine(target, "option.sav")));
    }

    [Fact]
    public void CopiesAreRefusedWhileAnEmulatorHasASaveWaiting()
    {
        var env = Env(Platform.Linux);
        Profile(Saves.ImportTarget(env), ("slot_00", "mine", 0));
        // With false, Longshot's saves go out to NX2navi, which creates the emulator profile read
        // back below.
        Saves.ImportExport(false, Saves.Nx2navi, null, env, null);
        var profile = Assert.Single(Assert.Single(Saves.Emulator(env)).Profiles).Path;

        // A save NX2navi has not moved into place yet would be what it loads: neither way is copied.
        var waiting = Path.Combine(Path.GetDirectoryName(profile)! + "-tx", "x.sav");
        Directory.CreateDirectory(Path.GetDirectoryName(waiting)!);
        File.WriteAllText(waiting, "pending");
        Assert.Equal(SaveRefusal.Waiting, Assert.Throws<SaveFailure>(
            () => Saves.ImportExport(true, Saves.Nx2navi, null, env, null)).Reason);
    }

    [Fact]
    public void GatheringKeepsTheSharedSlotsAndBringsTheVersionsOnesBeside()
    {
        var env = Env(Platform.Windows);
        var id = Saves.LongshotId;
        var shared = Profile(Path.Combine(env.SaveFolder, id), ("slot_00", "same", 2), ("slot_01", "shared", 2));
        var older = Path.Combine(root, "builds", "1.0", "user");
        var newer = Path.Combine(root, "builds", "1.1", "user");
        Profile(Path.Combine(older, "save", id), ("slot_01", "older", 1), ("slot_05", "only here", 1));
        Profile(Path.Combine(newer, "save", id), ("slot_00", "same", 2), ("slot_01", "newer", 3));

        // A running list naming Longshot makes the gather throw Running, and the older build's
        // save folder stays where it was.
        Assert.Equal(SaveRefusal.Running, Assert.Throws<SaveFailure>(
            () => Saves.GatherAlone(env, [older, newer], () => ["Longshot"])).Reason);
        Assert.True(Directory.Exists(Path.Combine(older, "save")));

        // Expected rows: shared slot_00 matches the newer copy and stays. Newer slot_01 moves to
        // slot_02, since shared already holds slot_01. Older slot_01 is left out as older, with no
        // new slot. slot_05 keeps its name.
        var gathered = Saves.GatherAlone(env, [older, newer], NoneRunning, () => Day)!;
        Assert.Equal((newer, true), (gathered.From, gathered.WasShared));
        Assert.Equal(
            [("slot_00", (string?)"slot_00", true, false), ("slot_01", "slot_02", false, false),
             ("slot_01", null, true, true), ("slot_05", "slot_05", false, false)],
            gathered.Slots.Select(s => (s.Slot, s.Now, s.Shared || s.Left, s.Older)));
        // Nothing the shared set held is replaced: the newer copy of slot_01 took the first free slot.
        Assert.Equal(["same", "shared", "newer", "only here"],
            Saves.SlotNames(shared).Select(s => Progress(shared, s)));
        // After gathering, the older build's folder no longer holds a save.
        Assert.Null(Saves.SaveIn(Path.GetDirectoryName(older)!));

        // Everything as it was is in the backup, each part under its own name, and nothing is left to gather.
        Assert.Equal(["1.0", "1.1", "shared"],
            SaveBackups.List(env).Where(b => b.Kind == BackupKind.Gather).Select(b => b.Part).Order());
        // A second gather over the same folders finds nothing and returns null.
        Assert.Null(Saves.GatherAlone(env, [older, newer], NoneRunning));
    }
}
