/*
 * Backs the Settings screen: each property reads the settings object the service holds, and each
 * setter writes to it, saves, and raises change notices so bound views refresh. Channel rows and
 * launcher channel rows read their picked state back through this owner, so a change of either
 * channel re-raises every row. The working files' size and the clearable shader-cache size are
 * measured on a background task and applied on the UI thread, but only if the working folder is
 * still the one measured. Freeing space runs through a BusyCommand and ends by measuring again,
 * and the menu commands refresh their texts after each attempt.
 */
using Avalonia.Platform;
using System.IO;
using LongshotLauncher.Controls;
using LongshotLauncher.Core;
using static LongshotLauncher.Core.Tr;

namespace LongshotLauncher.ViewModels;

/// <summary>The Settings screen: where builds and working files go, how they update, where they are.</summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The service's own settings object: setters change it in place and Save then writes the
    /// service's settings out.
    /// </summary>
    private readonly LauncherSettings s;
    /// <summary>
    /// Null until a measure lands. A null compares false with "&gt; 0", so FreeSpaceCommand stays
    /// disabled until a positive size is known.
    /// </summary>
    private long? workBytes;
    private long? cacheBytes;
    /// <summary>
    /// True from the start of MeasureWork until a result for the current working folder is applied;
    /// a stale result leaves it alone.
    /// </summary>
    private bool measuring;
    /// <summary>
    /// Set by Free just before FreeingCommand runs, and read by FreeSpaceAsync to decide whether
    /// shader caches are cleared too.
    /// </summary>
    private bool clearCaches;

    public SettingsViewModel(MainViewModel main)
    {
        Main = main;
        s = main.Service.Settings;
        // Each row's version is read from the service once, here, when this screen model is made.
        Channels = [.. ChannelPickerViewModel.All.Select(c => new ChannelOption(this, c.Id, c.Name, c.About, main.Service.NewestOf(c.Id)))];
        LauncherChannels = [.. ChannelPickerViewModel.All.Select(c => new LauncherChannelOption(this, c.Id, c.Name))];

        DoneCommand = new Command(Done);
        // The task is discarded, so the command returns as soon as the folder picker opens.
        ChangeBuildsCommand = new Command(() => _ = ChangeBuildsAsync());
        OpenBuildsCommand = new Command(() => Main.Host?.Open(Main.Service.BuildsFolder),
            () => Directory.Exists(Main.Service.BuildsFolder));
        ChangeWorkCommand = new Command(() => _ = ChangeWorkAsync());
        // Clearing the stored choice leaves Work to whatever the service gives without one; the
        // folder may change, so it is measured again.
        DefaultWorkCommand = new Command(() => { s.Work = null; Save(); RaiseAll(nameof(Work)); MeasureWork(); });
        FreeingCommand = new BusyCommand(FreeSpaceAsync, failed:
            e => Main.ShowToast(F("The build files could not all be deleted: {0}", e.Message)));
        // Opens the confirmation first. It is enabled only with something to free, no measure in
        // flight and no freeing running; MeasureWork and FreeSpaceAsync call Changed so this is
        // re-checked.
        FreeSpaceCommand = new Command(() => Main.Modal = new FreeSpaceViewModel(this),
            () => (workBytes > 0 || cacheBytes > 0) && !measuring && !FreeingCommand.IsBusy);
        ReleaseNotesCommand = new Command(() => Main.Host?.Open("https://git.longshot.example/Longshot/releases"));
        // Only enabled when the launcher runs from a file that can be put in a menu.
        AddToMenuCommand = new Command(AddToMenu, () => Program.Layout.File is not null);
        RemoveFromMenuCommand = new Command(RemoveFromMenu);
        // The first entry, with a null code, stands for the system language, and Language falls
        // back to it.
        Languages = [new UiLanguageChoice(null, T("System language")),
            .. Tr.All.Select(l => new UiLanguageChoice(l.Code, l.Name))];

        // The first measure starts as soon as the screen model exists.
        MeasureWork();
    }

    /// <summary>What the launcher's menus are written in.</summary>
    public IReadOnlyList<UiLanguageChoice> Languages { get; }

    public UiLanguageChoice Language
    {
        // A stored code that is no longer listed shows as the first entry, the system language.
        get => Languages.FirstOrDefault(l => l.Code == s.UiLanguage) ?? Languages[0];
        set
        {
            // A null from the binding, or the language already stored, changes nothing.
            if (value is null || value.Code == s.UiLanguage) return;
            s.UiLanguage = value.Code;
            Save();
            // Switches the menus' language at once, with the system language name handed to
            // UiLanguageOr for when no code is stored.
            Tr.Use(s.UiLanguageOr(SystemLanguage.Name()));
        }
    }

    /// <summary>Where the launcher updates from, and where it sits if it is not the AppImage.</summary>
    public string LauncherHint => Sentences(
        T("The channel the launcher updates itself from. Its releases are its own, apart from Longshot's."),
        Program.Layout.Kind switch
        {
            LauncherKind.Installed => F("Installed for you in {0}; uninstall it from Apps & features.", ShownPath.Of(Path.GetDirectoryName(Program.Layout.File))),
            LauncherKind.Portable => F("Portable: everything it keeps is in {0}.", ShownPath.Of(Main.Service.Home.Root)),
            _ => "",
        });

    /// <summary>Only the AppImage can be put in a menu, and only Linux has one: the elsewhere boxes say nothing here.</summary>
    public bool ShowMenu => Main.Linux;

    /// <summary>The app a menu entry starts, if the launcher is in one.</summary>
    private string? MenuTarget => Shortcuts.LauncherInMenu();

    public bool InMenu => MenuTarget is not null;

    /// <summary>
    /// Three cases: an entry that starts another file offers to point it here, one that starts this
    /// file offers to write it again, and no entry offers to add one.
    /// </summary>
    public string AddToMenuText => MenuTarget is { } m
        ? m != Program.Layout.File
            ? T("Point the menu entry here")
            : T("Write the menu entry again")
        : T("Add to applications menu");

    /// <summary>
    /// Checked first: without a launcher file nothing can be added, whatever the menu holds.
    /// </summary>
    public string MenuHint => Program.Layout.File is null
        ? T("Only the AppImage can be added to the menu.")
        : MenuTarget is { } m
            ? m != Program.Layout.File
                ? F("The menu entry starts {0}, not this AppImage.", ShownPath.Of(m))
                : T("Longshot Launcher is in the applications menu. Moved the AppImage? Add it again from its new place.")
            : T("Adds Longshot Launcher to your desktop's applications menu, starting this AppImage where it is now.");

    public Command AddToMenuCommand { get; }
    public Command RemoveFromMenuCommand { get; }

    private void AddToMenu()
    {
        // The command's can-execute already needs the file; this guard also gives the pattern
        // variable.
        if (Program.Layout.File is not { } file) return;
        try
        {
            // The icon comes from the app's embedded assets and is copied into memory, because
            // Shortcuts takes the image as bytes.
            using var art = AssetLoader.Open(new Uri("avares://LongshotLauncher/Assets/longshot.png"));
            using var png = new MemoryStream();
            art.CopyTo(png);
            Shortcuts.AddLauncherToMenu(file, png.ToArray());
            Main.ShowToast(T("Longshot Launcher is in the applications menu."));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; any other exception leaves the command.
            Main.ShowToast(F("The menu entry could not be written: {0}", e.Message));
        }
        // Raised after success or failure alike, so the texts show whatever Shortcuts now reports.
        RaiseAll(nameof(InMenu), nameof(AddToMenuText), nameof(MenuHint));
    }

    private void RemoveFromMenu()
    {
        try
        {
            // Same handling as AddToMenu: IO and access errors become a toast, and the texts
            // refresh afterwards.
            Shortcuts.RemoveLauncherFromMenu();
            Main.ShowToast(T("Longshot Launcher is out of the applications menu."));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Main.ShowToast(F("The menu entry could not be removed: {0}", e.Message));
        }
        RaiseAll(nameof(InMenu), nameof(AddToMenuText), nameof(MenuHint));
    }

    public MainViewModel Main { get; }

    /// <summary>The tracks a new build can be made of.</summary>
    public IReadOnlyList<ChannelOption> Channels { get; }

    /// <summary>The channels the launcher itself can update from.</summary>
    public IReadOnlyList<LauncherChannelOption> LauncherChannels { get; }

    public string LauncherChannel
    {
        get => Main.Service.LauncherChannel;
        set
        {
            // The same channel, or a value Versions does not accept as a channel, is ignored.
            if (value == Main.Service.LauncherChannel || !Versions.IsChannel(value)) return;
            s.LauncherChannel = value;
            Save();
            // Both row lists and the hint are re-raised, since every row works out IsPicked from
            // the owner.
            foreach (var row in LauncherChannels) row.Changed();
            foreach (var c in Channels) c.Changed();
            Raise(nameof(ChannelHint));
            // Starts a release check for the new channel without awaiting it.
            Main.Home.CheckReleasesAsync();
        }
    }

    private void Save()
    {
        try
        {
            // A failed write shows a toast instead of throwing, so every setter keeps its new
            // value in memory even when saving fails.
            Main.Service.SaveSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Main.ShowToast(F("The settings could not be saved: {0}", e.Message));
        }
    }

    /// <summary>The track a new build is made of. A build itself keeps its own track.</summary>
    public string Channel
    {
        get => Main.Service.DefaultChannel;
        set
        {
            // Same guards as LauncherChannel: no change, or not a channel, does nothing.
            if (value == s.DefaultChannel || !Versions.IsChannel(value)) return;
            s.DefaultChannel = value;
            Save();
            foreach (var c in Channels) c.Changed();
            Raise(nameof(ChannelHint));
        }
    }

    public string ChannelHint => Sentences(ChannelPickerViewModel.AboutOf(Main.Service, Channel,
            ChannelPickerViewModel.All.FirstOrDefault(c => c.Id == Channel).About ?? ""),
        T("Builds you have keep their own channel."));

    /// <summary>Where the builds go.</summary>
    public string BuildsFolder
    {
        get => ShownPath.Of(Main.Service.BuildsFolder);
        set
        {
            // Blank input clears the choice; other input is trimmed and read back through
            // ShownPath.Typed, the counterpart of the ShownPath.Of the getter uses.
            s.BuildsFolder = string.IsNullOrWhiteSpace(value) ? null : ShownPath.Typed(value.Trim());
            Save();
            Raise(nameof(BuildsFolder));
            // The tip and the open command depend on whether the new folder exists yet.
            RaiseAll(nameof(OpenBuildsTip));
            OpenBuildsCommand.Changed();
        }
    }

    /// <summary>Where the working files go. This is a drive choice, not an instance location.</summary>
    public string Work
    {
        get => ShownPath.Of(Main.Service.Work);
        set
        {
            s.Work = string.IsNullOrWhiteSpace(value) ? null : ShownPath.Typed(value.Trim());
            Save();
            Raise(nameof(Work));
            // A new working folder gets its own measure; an older measure still running is then
            // ignored when it lands.
            MeasureWork();
        }
    }

    /// <summary>The status line under the working folder's location. The launcher measures this itself.</summary>
    public string WorkNote
    {
        get
        {
            // Deleting takes precedence over measuring. Then a workBytes of 0 or null shows
            // "Nothing kept yet."
            if (FreeingCommand.IsBusy) return T("Deleting the build files…");
            return measuring ? T("Measuring the build files…")
                : workBytes is > 0 and var b ? F("{0} kept to make updates quicker.", Durations.Size(b))
                : T("Nothing kept yet.");
        }
    }

    /// <summary>
    /// The example path is only shown, joined with the platform's separator.
    /// </summary>
    public string BuildsHint => F("Your instances live here, one folder per track and version ({0}). An update or a go-back renames its folder to its new version.",
            Path.Combine("nightly", "nightly-171-…"));

    public string WorkHint => Sentences(
        T("Working files Longshot makes while building, reused by every build. Not the game: they can be on another drive."),
        T("Builds keep their compiled code and translations here, so an update, a rebuild or going back to a version you built before is quicker."),
        cacheBytes is > 0 and var cb ? F("Your versions' shader caches take another {0} in their own folders.", Durations.Size(cb)) : "",
        T("Free up space lists what it deletes first."));

    /// <summary>
    /// The Home screen's command, so both screens share one busy state.
    /// </summary>
    public BusyCommand CheckCommand => Main.Home.CheckCommand;

    public bool CheckUpdates
    {
        get => s.CheckUpdates;
        // Each toggle saves at once; Done saves again.
        set { s.CheckUpdates = value; Save(); Raise(nameof(CheckUpdates)); }
    }

    public bool DownloadUpdatesEarly
    {
        get => s.DownloadUpdatesEarly;
        set { s.DownloadUpdatesEarly = value; Save(); Raise(nameof(DownloadUpdatesEarly)); }
    }

    // Telemetry.

    public bool SendPerformanceStatistics
    {
        get => s.SendPerformanceStatistics;
        set { s.SendPerformanceStatistics = value; Save(); Raise(nameof(SendPerformanceStatistics)); }
    }

    public bool KeepSentPerformanceStatistics
    {
        get => s.KeepSentPerformanceStatistics;
        set { s.KeepSentPerformanceStatistics = value; Save(); Raise(nameof(KeepSentPerformanceStatistics)); }
    }

    public bool SendCrashReportsAutomatically
    {
        get => s.SendCrashReportsAutomatically;
        set { s.SendCrashReportsAutomatically = value; Save(); Raise(nameof(SendCrashReportsAutomatically)); }
    }

    /// <summary>Our own version, so it can be named in a bug report.</summary>
    public string Version => "Longshot Launcher " + Versions.Shown(Main.Service.OwnTag);

    public Command DoneCommand { get; }
    public Command ChangeBuildsCommand { get; }
    public Command OpenBuildsCommand { get; }

    public string OpenBuildsTip => Directory.Exists(Main.Service.BuildsFolder) ? T("Open builds folder")
        : T("Not made yet: the first build makes it");

    public Command ChangeWorkCommand { get; }
    public Command DefaultWorkCommand { get; }
    public Command FreeSpaceCommand { get; }
    public BusyCommand FreeingCommand { get; }
    public Command ReleaseNotesCommand { get; }

    /// <summary>The game folders the builds sit in: where the shader caches live.</summary>
    internal IReadOnlyList<string> GameFolders() =>
        [.. Main.Service.Registry.Builds.Select(b => b.Folder).Where(f => GameFolder.IsGameFolder(f, Main.Platform))];

    private void MeasureWork()
    {
        // Read on the UI thread before the task starts, so the background work only uses these
        // copies.
        var folder = Main.Service.Work;
        var games = GameFolders();
        measuring = true;
        Raise(nameof(WorkNote));
        FreeSpaceCommand.Changed();
        _ = Task.Run(() =>
        {
            var bytes = Disk.WorkBytes(folder);
            var caches = games.Sum(g => ShaderCaches.ClearableBytes(g));
            // Results go back to the UI thread before any field or notice is touched.
            Ui.Post.Invoke(() =>
            {
                // A measure of a folder no longer the working folder is stale: the newer one decides.
                if (folder != Main.Service.Work) return;
                workBytes = bytes;
                cacheBytes = caches;
                measuring = false;
                RaiseAll(nameof(WorkNote), nameof(WorkHint));
                FreeSpaceCommand.Changed();
            });
        });
    }

    /// <summary>Freeing the space, behind its confirmation.</summary>
    internal void Free(bool caches)
    {
        // Kept in a field because FreeingCommand is run with a null parameter.
        clearCaches = caches;
        FreeingCommand.Execute(null);
    }

    private async Task FreeSpaceAsync(BusyCommand busy, System.Threading.CancellationToken cancel)
    {
        var folder = Main.Service.Work;
        // An empty list when caches stay, so the loop below clears nothing.
        var games = clearCaches ? GameFolders() : [];
        // The reported size is the last measure, not a count made while deleting; an unmeasured
        // folder counts as 0.
        var freed = workBytes ?? 0;
        // Makes WorkNote and the Free space button read the busy state again.
        Raise(nameof(WorkNote));
        FreeSpaceCommand.Changed();
        try
        {
            var running = false;
            var cachesFreed = await Task.Run(() =>
            {
                Disk.FreeWork(folder);
                long total = 0;
                foreach (var g in games)
                    if (ShaderCaches.Clear(g) is { } b) total += b; else running = true;
                return total;
            });
            // Running wins even if some caches were cleared. Otherwise with, say, 2,000 bytes of
            // build files and 500 of caches, the toast names the sum, 2,500.
            Main.ShowToast(running
                ? F("Freed {0} of build files. Longshot is running, so the shader caches stay.", Durations.Size(freed))
                : cachesFreed > 0
                    ? F("Freed {0}: the build files and the shader caches. The next build makes the build files again, and each version prepares its shaders again when it starts.", Durations.Size(freed + cachesFreed))
                    : F("Freed {0} of build files. The next update makes them again.", Durations.Size(freed)));
        }
        finally
        {
            // In finally, so the sizes are measured again even when deleting throws.
            MeasureWork();
        }
    }

    private async Task ChangeBuildsAsync()
    {
        if (Main.Host is not { } host) return;
        // The picker opens at the current builds folder; a cancelled pick returns null and changes
        // nothing.
        var picked = await host.PickFolderAsync(T("Where builds go"), Main.Service.BuildsFolder);
        // Made absolute before the setter trims it and stores it.
        if (picked is not null) BuildsFolder = Path.GetFullPath(picked);
    }

    private async Task ChangeWorkAsync()
    {
        if (Main.Host is not { } host) return;
        var picked = await host.PickFolderAsync(T("Where the build files go"), Main.Service.Work);
        if (picked is not null) Work = Path.GetFullPath(picked);
    }

    private void Done()
    {
        Save();
        // Saves once more before leaving, so the shown state is on disk even if a setter's save
        // failed.
        Main.ShowHome();
    }

    /// <summary>One item the language choice lists.</summary>
    public sealed record UiLanguageChoice(string? Code, string Name)
    {
        /// <summary>
        /// Anything that shows the choice as text shows its name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>One release track to list: what it is and which version of it the build server has right now.</summary>
    public sealed class ChannelOption : ViewModelBase
    {
        private readonly SettingsViewModel owner;
        private readonly string id;
        private readonly string name;
        private readonly string about;
        private readonly string? version;

        public ChannelOption(SettingsViewModel owner, string id, string name, string about, string? version)
        {
            this.owner = owner;
            this.id = id;
            this.name = name;
            this.about = about;
            this.version = version;
        }

        public string Id => id;
        /// <summary>
        /// Translated on every read, so rows follow a language change when re-read.
        /// </summary>
        public string Name => T(name);
        public string About => T(about);

        /// <summary>Each track's own column: the version the build server has for it right now, read in the background.</summary>
        public string Version => version is not null ? Versions.Shown(version) : T("Not checked yet");

        /// <summary>
        /// Only setting true does anything: clearing one radio row never clears the owner's
        /// channel.
        /// </summary>
        public bool IsPicked { get => owner.Channel == id; set { if (value) owner.Channel = id; } }
        /// <summary>
        /// Called by the owner after either channel changes.
        /// </summary>
        public void Changed() => Raise(nameof(IsPicked));
    }

    /// <summary>One channel the launcher can update from.</summary>
    public sealed class LauncherChannelOption : ViewModelBase
    {
        private readonly SettingsViewModel owner;
        private readonly string id;
        private readonly string name;

        public LauncherChannelOption(SettingsViewModel owner, string id, string name)
        {
            this.owner = owner;
            this.id = id;
            this.name = name;
        }

        public string Id => id;
        public string Name => T(name);

        /// <summary>
        /// Same pattern as ChannelOption, against the launcher's own channel.
        /// </summary>
        public bool IsPicked { get => owner.LauncherChannel == id; set { if (value) owner.LauncherChannel = id; } }
        public void Changed() => Raise(nameof(IsPicked));
    }
}
