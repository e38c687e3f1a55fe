using System.Text.Json;
using System.Text.Json.Serialization;

namespace LongshotLauncher.Core;

/// <summary>One slot_NN folder of a profile, and when its progress was last saved: null while it holds no
/// progress.sav.</summary>
public sealed record SaveSlot(string Name, DateTime? Saved);

/// <summary>One profile folder: an account's saves, named by the account's hash.</summary>
public sealed record SaveProfile(string Id, string Path);

/// <summary>A program whose saves are copied to or from: its folders are templates, filled by
/// <see cref="SaveEnvironment.FoldersOf"/>, and its processes are the names that tell it is running.</summary>
public sealed record SaveProgram(string Name, string Display, IReadOnlyDictionary<Platform, string[]> Folders,
    IReadOnlyList<string> Exes, IReadOnlyList<string> Processes);

/// <summary>What a save copy did, or in a dry run would do: the slots it brought and the backup of what it replaced,
/// when there was anything.</summary>
public sealed record SaveCopy(string From, string To, string? Backup, IReadOnlyList<string> Slots,
    IReadOnlyList<string> Skipped, bool KeepSettings, bool DryRun);

/// <summary>The versions' own saves brought together into the shared set: the user folder played last, the backup of
/// everything as it was, whether a shared set held saves already, and what became of each slot.</summary>
public sealed record SaveGathered(string From, string Backup, bool WasShared, IReadOnlyList<GatheredSlot> Slots);

/// <summary>Where one program keeps its saves on this PC, if anywhere, and the profiles found there.</summary>
public sealed record SaveSet(string Owner, string Display, string? Folder, bool Found, IReadOnlyList<SaveProfile> Profiles);

/// <summary>A slot of a profile that carries the same save, what it is called now, and how it got there.</summary>
public sealed record GatheredSlot(string Profile, string Slot, string From, bool Shared,
    string? MovedTo = null, bool Left = false, bool Older = false)
{
    /// <summary>What this profile calls the slot now.</summary>
    public string? Now => Left ? null : MovedTo ?? Slot;
}

/// <summary>A save couldn't happen, and the reason is a person deciding what to do about it. <c>Who</c> is the programs
/// involved.</summary>
public sealed class SaveFailure : Exception
{
    public SaveFailure(string message, SaveRefusal reason = SaveRefusal.Other,
        IReadOnlyList<string>? who = null, string? backup = null, string? code = null) : base(message)
    {
        Code = code;
        Backup = backup;
        Reason = reason;
        // A null list becomes empty, so Who is never null.
        Who = who ?? [];
    }

    public string? Code { get; }

    /// <summary>The backup that was made before this, where there was one.</summary>
    public string? Backup { get; }

    /// <summary>
    /// Other when the caller gives no reason.
    /// </summary>
    public SaveRefusal Reason { get; }

    public IReadOnlyList<string> Who { get; }
}

/// <summary>The paths a game's save folder can be next to, and what platform they are on. As variables rather than
/// constants so that the save code can be tested against a filesystem it owns.</summary>
public sealed record SaveEnvironment(Platform Platform, Func<string, string?> Getenv)
{
    /// <summary>The folder the emulators keep their data in, per the <a href="https://specifications.freedesktop.org/basedir-spec/latest/">XDG basedir spec</a>.</summary>
    public string Data => Getenv("XDG_DATA_HOME") is { Length: > 0 } d ? d : Path.Combine(Home, ".local", "share");

    /// <summary>
    /// Reads the live process environment; tests pass their own Getenv instead.
    /// </summary>
    public static SaveEnvironment Current() => new(Platforms.Current, Environment.GetEnvironmentVariable);

    /// <summary>The emulator's data root: under the data folder on Linux, the user folder or the roaming app data
    /// folder on Windows.</summary>
    public string LongshotRoot => Path.GetFullPath(Platform switch
    {
        Platform.Windows => UserFolder ?? Path.Combine(AppData, "Longshot"),
        _ => Path.Combine(Data, "longshot"),
    });

    /// <summary>The <c>user</c> folder inside the data root, which a Linux install may have.</summary>
    public string LinuxUserFiles => Path.Combine(LongshotRoot, "user");

    /// <summary>The root saves sit under: the <c>user</c> folder where one exists off Windows, else the data root.</summary>
    public string LongshotUser =>
        Platform != Platform.Windows && Directory.Exists(LinuxUserFiles) ? LinuxUserFiles : LongshotRoot;

    /// <summary>
    /// This is worked out again on every read, so a user folder created later is picked up. With
    /// Data /home/a/.local/share and a user folder present, this gives
    /// /home/a/.local/share/longshot/user/save.
    /// </summary>
    public string SaveFolder => Path.Combine(LongshotUser, "save");

    /// <summary>Where Longshot backs up a game's save now.</summary>
    public string BackupRoot => BackupFolder
        ?? (Platform != Platform.Windows
            ? Path.Combine(Data, "longshot", "save-backups")
            : Path.Combine(LocalAppData, "Longshot", "save-backups"));

    /// <summary>
    /// Empty when a backup folder is set. Otherwise Linux lists two older roots and Windows one, in
    /// the order they are searched.
    /// </summary>
    public IReadOnlyList<string> OldBackupRoots => BackupFolder != null
        ? [] : Platform != Platform.Windows
            ? [Path.Combine(Data, "longshot", "save-backup"), OldLinuxBackups]
        : [Path.Combine(LocalAppData, "Longshot", "oot-save-backups")];

    /// <summary>Where older backups were kept on Linux.</summary>
    public string OldLinuxBackups => Path.Combine(Data, "oot-save-backups");

    /// <summary>
    /// The current root comes first, so ShownBackupRoot picks it whenever it exists and only falls
    /// back to an older root when it doesn't.
    /// </summary>
    public IReadOnlyList<string> BackupRoots => [BackupRoot, .. OldBackupRoots];

    /// <summary>The first backup root that exists, else the current one.</summary>
    public string ShownBackupRoot => BackupRoots.FirstOrDefault(Directory.Exists) ?? BackupRoot;

    /// <summary>The paths this program reads saves from, with its variables filled.</summary>
    public IReadOnlyList<string> FoldersOf(SaveProgram program) =>
        program.Folders.TryGetValue(Platform, out var templates)
            ? [.. templates.Select(t => Path.GetFullPath(t
                .Replace("{data}", Data)
                .Replace("{home}", Home)
                .Replace("{appdata}", AppData)
                .Replace("{localappdata}", LocalAppData)
                .Replace('/', Path.DirectorySeparatorChar)))]
            : [];

    /// <summary>
    /// HOME is checked before USERPROFILE on every platform. An empty value counts as unset, and
    /// the OS user profile folder is the last resort.
    /// </summary>
    private string Home => Getenv("HOME") is { Length: > 0 } h ? h
        : Getenv("USERPROFILE") is { Length: > 0 } w ? w
        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// An empty APPDATA counts as unset. With Home C:\Users\a, the fallback is
    /// C:\Users\a\AppData\Roaming.
    /// </summary>
    private string AppData => Getenv("APPDATA") is { Length: > 0 } a ? a : Path.Combine(Home, "AppData", "Roaming");
    private string LocalAppData => Getenv("LOCALAPPDATA") is { Length: > 0 } l ? l : Path.Combine(Home, "AppData", "Local");

    /// <summary>Where backups go, when set; the older roots are then not looked at.</summary>
    public string? BackupFolder { get; init; } = null;

    /// <summary>The emulator's data root on Windows, when set.</summary>
    public string? UserFolder { get; init; } = null;
}
