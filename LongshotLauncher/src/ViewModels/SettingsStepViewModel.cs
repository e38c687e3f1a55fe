/*
 * Backs the settings page of the build wizard, shown once the game is chosen. It reads and writes
 * the LauncherSettings object shared with the job's service, and saves after most changes. Every
 * change raises notifications for each display property derived from it. Turning on an upscaler
 * whose licence has not been accepted opens a licence modal, and the modal's accept callback is
 * what commits the setting. Free space on the install drive is measured on construction and after
 * the builds folder changes, and too little space blocks StartCommand. Start copies the picked
 * source into the settings, saves, and moves on to the build step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// Where things go, the upscalers, the memory. One page, shown once the game is chosen.
/// </summary>
public sealed class SettingsStepViewModel : ViewModelBase, IWizardPage
{
    /// <summary>The free space a build needs: 60 GB.</summary>
    private const long Needed = 60L << 30;

    /// <summary>
    /// The settings object held by the job's service; properties here read and write it directly
    /// rather than keeping copies.
    /// </summary>
    private readonly LauncherSettings s;
    private FilesStepViewModel? files;
    /// <summary>
    /// Free bytes on the install drive, or null when Disk.FreeBytes gives none; null leaves Short
    /// false.
    /// </summary>
    private long? free;

    public SettingsStepViewModel(BuildJob job)
    {
        Job = job;
        // Gives the job a reference to this page before any of the page's state is built.
        job.Settings = this;
        s = job.Service.Settings;

        // Taken once here; the choice lists and the automatic-mode descriptions all use these
        // snapshots.
        int memory = SystemInfo.MemoryGb();
        int threads = SystemInfo.Threads();
        MemoryGb = memory;
        Threads = threads;

        // Automatic (null) comes first, then steps of 4 GB up to installed memory rounded up to a
        // multiple of 4. For example, 30 GB gives (30+3)/4 = 8 entries, 4 to 32 GB. Math.Max keeps
        // at least the 4 GB entry when memory reads 0.
        MemoryChoices = new[] { new Choice(null, Tr.T("Automatic")) }
            .Concat(Enumerable.Range(1, Math.Max(1, (memory + 3) / 4)).Select(i => new Choice(i * 4, Tr.F("{0} GB", i * 4))))
            .ToList();

        // Automatic, then 1 up to the thread count, with at least one numbered entry.
        WorkerChoices = new[] { new Choice(null, Tr.T("Automatic")) }
            .Concat(Enumerable.Range(1, Math.Max(1, threads)).Select(i => new Choice(i, Tr.F("{0} at once", i))))
            .ToList();

        LanguageChoices = Languages.All.Select(l => new LanguageChoice(l.Code, Tr.T(l.Name))).ToList();

        BackCommand = new Command(() =>
        {
            // Returns to the job's existing files page when it has one, so that page's state is
            // kept; otherwise it builds a fresh one.
            Job.Main.Navigate(Job.Files ?? new FilesStepViewModel(Job, true, true));
        });
        // Enabled only while not Short; the Free setter calls StartCommand.Changed so the button
        // follows each measurement.
        StartCommand = new Command(Start, () => !Short);
        // The task is discarded, so the pickers run without the command waiting on them.
        ChangeBuildsCommand = new Command(() => _ = ChangeBuildsAsync());
        ChangeWorkCommand = new Command(() => _ = ChangeWorkAsync());
        AdvancedCommand = new Command(() => AdvancedOpen = !AdvancedOpen);
        ChooseFsrLibraryCommand = new Command(() => _ = ChooseFsrLibraryAsync());

        // Must come after StartCommand is assigned, because the Free setter calls
        // StartCommand.Changed and would hit null before that.
        Measure();
    }

    public BuildJob Job { get; }
    private MainViewModel Main => Job.Main;

    public int Step => 2;
    public bool Finished => false;
    public bool Linux => Main.Linux;
    public bool Windows => !Main.Linux;
    public int MemoryGb { get; }
    public int Threads { get; }

    /// <summary>Saved when it changes, so the answers survive a crashed launcher.</summary>
    private void Save()
    {
        // Only IO and access errors are swallowed; the in-memory setting stays changed even when
        // writing it fails.
        try { Job.Service.SaveSettings(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // --- Your saves ----------------------------------------------------

    /// <summary>Only offered when there are other builds to share saves with, and not for a rebuild.</summary>
    public bool ShowSharedSaves => Job.Kind != JobKind.Rebuild && Job.Service.Registry.Builds.Count > 0;

    /// <summary>
    /// Slot times are described relative to the current clock, so the text changes with the moment
    /// it is read.
    /// </summary>
    public string SharedDesc => Tr.F("Every version uses the same saves: {0}.",
        SaveText.Long(Job.Service.SaveSlots(), DateTime.Now));

    // --- Upscalers -----------------------------------------------------

    /// <summary>Whether any detected GPU runs DLSS.</summary>
    public bool DlssYourGpu => Job.Service.GpuCards.Any(SystemInfo.DlssRuns);
    public bool FsrYourGpu => Job.Service.GpuCards.Any(SystemInfo.FsrRuns);
    /// <summary>Whether the detected GPUs rule DLSS out.</summary>
    public bool DlssUnsupported => Upscalers.Unsupported(Job.Service.GpuCards, SystemInfo.DlssRuns);
    /// <summary>The same, for FSR 4.</summary>
    public bool FsrUnsupported => Upscalers.Unsupported(Job.Service.GpuCards, SystemInfo.FsrRuns);

    public bool Dlss
    {
        get => s.Dlss;
        set
        {
            // Setting the current value again does nothing, so no save or notification happens.
            if (value == Dlss) return;
            // Turning one on shows its licence first.
            if (value && !s.DlssLicense)
            {
                // Nothing is stored yet. The accept callback records the licence and the setting,
                // then saves. The other callback only raises, so the toggle reads back its old
                // value.
                Main.Modal = new LicenceViewModel(Main, LicenceOf.Nvidia, Linux, () =>
                {
                    s.DlssLicense = true;
                    s.Dlss = true;
                    Save();
                    RaiseUpscalers();
                }, RaiseUpscalers);
                // Raised at once so a bound toggle that already flipped re-reads false while the
                // modal is open.
                Raise(nameof(Dlss));
                return;
            }
            s.Dlss = value;
            Save();
            RaiseUpscalers();
        }
    }

    /// <summary>
    /// Accepting on one platform does not count on the other: Linux uses its notice flag and
    /// Windows the licence flag.
    /// </summary>
    private bool FsrKnown => Linux ? s.FsrLinuxNotice : s.FsrLicense;

    /// <summary>
    /// Always on Windows; on Linux only when the toolchain can build it, or when there is no toolchain yet to ask.
    /// </summary>
    public bool FsrBuildable => Windows || Job.Tools is not { } t || MakeGameCommand.FsrBuilds(t, Platform.Linux);

    public bool Fsr
    {
        // The stored flag alone is not enough. On Linux, with a toolchain that can't build FSR,
        // this reads false even when s.Fsr is true.
        get => s.Fsr && FsrKnown && FsrBuildable;
        set
        {
            // Turning FSR on is ignored while it can't be built.
            if (value == Fsr || value && !FsrEnabled) return;
            if (value && !FsrKnown)
            {
                Main.Modal = new LicenceViewModel(Main, LicenceOf.Amd, Linux, () =>
                {
                    // Records only the current platform's acknowledgement, matching FsrKnown.
                    if (Linux) s.FsrLinuxNotice = true;
                    else s.FsrLicense = true;
                    s.Fsr = true;
                    Save();
                    RaiseUpscalers();
                }, RaiseUpscalers);
                Raise(nameof(Fsr));
                return;
            }
            s.Fsr = value;
            Save();
            RaiseUpscalers();
        }
    }

    /// <summary>
    /// The same test as FsrBuildable, under the name the enable binding uses.
    /// </summary>
    public bool FsrEnabled => FsrBuildable;

    public bool DlssAccepted => Dlss;

    public bool ShowDlssLine => !DlssAccepted || DlssUnsupported;

    /// <summary>
    /// The unsupported check comes first, so the no-RTX note shows even with DLSS on, since
    /// ShowDlssLine is also true then.
    /// </summary>
    public string DlssLine =>
        DlssUnsupported ? Tr.T("This PC has no GeForce RTX card.")
        : Dlss ? ""
        : s.DlssLicense ? Tr.T("Licence accepted earlier.")
        : Tr.T("Shows NVIDIA's licence first.");

    /// <summary>
    /// Never true on Linux, so there the FSR line stays visible to carry the library and
    /// buildability notes.
    /// </summary>
    public bool FsrAccepted => Fsr && Windows;

    public bool ShowFsrLine => !FsrAccepted || FsrUnsupported;

    /// <summary>
    /// On Linux the line talks only about buildability and never mentions a licence, since the
    /// Linux path uses a notice instead.
    /// </summary>
    public string FsrLine =>
        FsrUnsupported ? Tr.T("This PC has no Radeon RX 6000 or newer.")
        : Linux
            ? FsrBuildable
                ? Tr.T("Uses your Vulkan FSR 4 library.")
                : Tr.T("This version can't build it on Linux yet.")
        : Fsr ? ""
        : s.FsrLicense ? Tr.T("Licence accepted earlier.")
        : Tr.T("Shows AMD's licence first.");

    /// <summary>Whether any detected GPU is an Intel one XeSS is meant for.</summary>
    public bool XessYourGpu => Job.Service.GpuCards.Any(SystemInfo.XessIntel);

    /// <summary>
    /// Whether the toolchain can build XeSS; assumed so while there is no toolchain yet.
    /// </summary>
    public bool XessBuildable => Job.Tools is not { } t || MakeGameCommand.XessBuilds(t);

    public bool Xess
    {
        // All four must hold; on Linux this is always false whatever is stored.
        get => Windows && s.Xess && s.XessLicense && XessBuildable;
        set
        {
            // Turning it on is ignored unless XessEnabled, which means Windows and buildable.
            if (value == Xess || value && !XessEnabled) return;
            if (value && !s.XessLicense)
            {
                Main.Modal = new LicenceViewModel(Main, LicenceOf.Intel, Linux, () =>
                {
                    s.XessLicense = true;
                    s.Xess = true;
                    Save();
                    RaiseUpscalers();
                }, RaiseUpscalers);
                Raise(nameof(Xess));
                return;
            }
            s.Xess = value;
            Save();
            RaiseUpscalers();
        }
    }

    /// <summary>Windows only, and only when it can be built.</summary>
    public bool XessEnabled => Windows && XessBuildable;

    public bool XessAccepted => Xess;

    public bool ShowXessLine => !XessAccepted;

    /// <summary>
    /// Buildability is checked first, so a toolchain that can't fetch XeSS hides the licence
    /// wording.
    /// </summary>
    public string XessLine =>
        !XessBuildable ? Tr.T("This version can't fetch it yet.")
        : Xess ? ""
        : s.XessLicense ? Tr.T("Licence accepted earlier.")
        : Tr.T("Shows Intel's licence first.");

    /// <summary>Linux only, where the Vulkan FSR 4 library is the user's own to supply.</summary>
    public bool ShowFsrLibrary => Linux && Fsr;

    /// <summary>
    /// True once a path has been stored, with no check here that the file still exists.
    /// </summary>
    public bool FsrLibraryChosen => s.FsrLibraryPath is not null;

    /// <summary>
    /// Shortened for display; FsrLibraryFull keeps the whole path.
    /// </summary>
    public string FsrLibraryText => s.FsrLibraryPath is { } p ? ShownPath.Of(p) : Tr.T("None chosen");

    public string FsrLibraryFull => s.FsrLibraryPath ?? "";

    public string FsrLibraryDesc => s.FsrLibraryPath is null
        ? Tr.T("Choose your amd_fidelityfx_upscaler_vk.so, or put it beside the game yourself.")
        : Tr.T("Copied into the game folder with each build.");

    public Command ChooseFsrLibraryCommand { get; }

    private async Task ChooseFsrLibraryAsync()
    {
        // Without a host there is no picker, and nothing changes.
        if (Main.Host is not { } host) return;
        var path = await host.PickFileAsync(Tr.T("Your Vulkan FSR 4 library"), new[] { "*.so", "*.so.*" });
        if (path is null) return;
        // Check returns a message for a rejected file and null otherwise; a rejected file leaves
        // the stored path as it was.
        if (FsrLibrary.Check(path) is { } rejected)
        {
            Main.ShowToast(rejected);
            return;
        }
        // Stored as an absolute path so it does not depend on the working directory.
        s.FsrLibraryPath = Path.GetFullPath(path);
        Save();
        RaiseAll(nameof(FsrLibraryChosen), nameof(FsrLibraryText), nameof(FsrLibraryFull), nameof(FsrLibraryDesc));
    }

    /// <summary>Only where the Intel compile setting applies.</summary>
    public bool ShowIntelCompiles => Job.Service.IntelCompilesApply;

    public IReadOnlyList<Choice> IntelCompileChoices { get; } = new[]
    {
        new Choice(0, Tr.T("Auto")),
        new Choice(1, Tr.T("Side by side")),
        new Choice(2, Tr.T("One at a time")),
    };

    /// <summary>Stored as <see cref="LauncherSettings.IntelCompiles"/>.</summary>
    public Choice IntelCompiles
    {
        // An unknown stored value shows as Auto, but s.IntelCompiles keeps that value until a real
        // choice is made. The description's default arm reads it the same way.
        get => IntelCompileChoices.FirstOrDefault(c => c.Value == s.IntelCompiles) ?? IntelCompileChoices[0];
        set
        {
            // A null choice or null value is ignored, as is re-picking the stored value.
            if (value?.Value is not { } v || v == s.IntelCompiles) return;
            s.IntelCompiles = v;
            Save();
            RaiseAll(nameof(IntelCompiles), nameof(IntelCompilesDesc));
        }
    }

    /// <summary>
    /// Keyed on the stored number, so any value other than 1 or 2 gets the Auto text.
    /// </summary>
    public string IntelCompilesDesc => s.IntelCompiles switch
    {
        1 => Tr.T("Faster shader builds, but Intel's driver can crash or freeze the PC. For the build and the game, over its own setting."),
        2 => Tr.T("Slower, but safe for Intel's driver. For the build and the game, over its own setting."),
        _ => Tr.T("Recommended: the game's own choice, side by side on the Arc B-series and one at a time on other Intel graphics. Changeable in the game."),
    };

    public IReadOnlyList<Choice> IntelLimitChoices { get; } = new[]
    {
        new Choice(0, Tr.T("Normal")),
        new Choice(1, Tr.T("Longer")),
    };

    /// <summary>
    /// How long the build is allowed to go without progress before it gives up.
    /// </summary>
    public Choice IntelLimits
    {
        // Index 1 is Longer, index 0 is Normal.
        get => IntelLimitChoices[s.IntelLongerLimits ? 1 : 0];
        set
        {
            // Reads as (value.Value == 1) == s.IntelLongerLimits. For example, with longer limits
            // stored and "Longer" picked, true == true returns early.
            if (value is null || value.Value == 1 == s.IntelLongerLimits) return;
            s.IntelLongerLimits = value.Value == 1;
            Save();
            RaiseAll(nameof(IntelLimits), nameof(IntelLimitsDesc));
        }
    }

    public string IntelLimitsDesc => s.IntelLongerLimits
        ? Tr.T("Waits up to 30 minutes on a slow driver, 3 for the last pipelines. A real hang stops later.")
        : Tr.T("Gives up after 5 minutes with no progress. Longer if the build says the GPU driver stopped responding.");

    /// <summary>
    /// The names are plain strings, so renaming one of these properties silently stops its refresh
    /// here.
    /// </summary>
    private void RaiseUpscalers() => RaiseAll("Dlss", "Fsr", "ShowFsrLibrary", "DlssAccepted", "ShowDlssLine", "DlssLine", "FsrAccepted", "ShowFsrLine", "FsrLine", "FsrBuildable", "FsrEnabled", "Xess", "XessAccepted", "ShowXessLine", "XessLine", "XessBuildable", "XessEnabled", nameof(Estimate));

    // --- Where things go ----------------------------------------------

    public string InstallDir => ShownPath.Of(Job.InstallDir);
    public string InstallDirFull => Job.InstallDir;

    /// <summary>
    /// Shortened for display; the Full variant carries the real path.
    /// </summary>
    public string BuildsFolder => ShownPath.Of(Job.Service.BuildsFolder);
    public string BuildsFolderFull => Job.Service.BuildsFolder;

    /// <summary>Where the build will go, and what a rename of its folder changes.</summary>
    public string Destination => Job.RenameFrom is { } from
        ? Tr.Sentences(
            Tr.F("{0} becomes {1} when the build starts, so its folder names its version.", InBuilds(from), InBuilds(Job.InstallDir)),
            Tr.T("Saves, settings, shader caches and mods go with it. A shortcut or Steam entry you made to its old path needs making again."))
        : Tr.F("Builds into {0}", InBuilds(Job.InstallDir));

    /// <summary>Where a folder sits by its name, when it is one of your builds; the same shortening as the page's other paths.</summary>
    private string InBuilds(string folder) => BuildRegistry.Holds(Job.Service.BuildsFolder, folder) && !BuildRegistry.SameFolder(Job.Service.BuildsFolder, folder)
        ? Path.GetRelativePath(Job.Service.BuildsFolder, folder)
        : ShownPath.Of(folder);

    /// <summary>
    /// The picker opens at the current builds folder.
    /// </summary>
    private async Task ChangeBuildsAsync()
    {
        if (Main.Host is not { } host) return;
        var folder = await host.PickFolderAsync(Tr.T("Where builds go"), Job.Service.BuildsFolder);
        if (folder is null) return;
        // An absolute path is stored, as with the other folders.
        Job.Service.Settings.BuildsFolder = Path.GetFullPath(folder);
        // Unlike Save, a failure here is reported in a toast, and the folder change still applies
        // for this session.
        try { Job.Service.SaveSettings(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Main.ShowToast(Tr.F("The settings could not be saved: {0}", e.Message)); }
        // Runs before the raises and Measure below, which all read Job.InstallDir.
        Job.Place();
        RaiseAll(nameof(BuildsFolder), nameof(BuildsFolderFull), nameof(InstallDir), nameof(InstallDirFull), nameof(Destination));
        // The new folder may be on another drive, so the free space is measured again.
        Measure();
    }

    public long? Free
    {
        get => free;
        set
        {
            // Raises and refreshes the command even when the value is unchanged, so re-measuring
            // always updates the meter.
            free = value;
            RaiseAll(nameof(Free), nameof(Short), nameof(MeterText), nameof(MeterFraction), nameof(Estimate), nameof(SpaceWarning), nameof(ShowEstimate));
            StartCommand.Changed();
        }
    }

    public string Drive => Disk.DriveName(Job.InstallDir);

    /// <summary>
    /// The drive is found from the install directory, not from the builds folder itself.
    /// </summary>
    private void Measure() => Free = Disk.FreeBytes(Job.InstallDir);

    /// <summary>Whether the drive has less free space than a build needs.</summary>
    public bool Short => Free is { } f && f < Needed;

    /// <summary>
    /// Only shown when Short, through ShowEstimate's inverse in the view.
    /// </summary>
    public string SpaceWarning => Tr.F("{0} is too full for the build. Change the builds folder.", Drive);

    /// <summary>
    /// Needed over free, capped at 1. For example, 120 GB free gives 0.5 and 30 GB free gives 1.
    /// Null or zero free gives 0.
    /// </summary>
    public double MeterFraction => Free is > 0 and { } f ? Math.Min(1, (double)Needed / f) : 0;

    /// <summary>
    /// Shifting by 30 gives whole GiB and truncates, so 59.9 GiB free shows as 59 beside the needed
    /// 60.
    /// </summary>
    public string MeterText => Free is { } f
        ? Tr.F(Short ? "Needs {0} GB, only {1} GB free on {2}" : "Needs {0} GB, {1} GB free on {2}", Needed >> 30, f >> 30, Drive)
        : Tr.F("Needs {0} GB", Needed >> 30);

    public IReadOnlyList<LanguageChoice> LanguageChoices { get; }

    public LanguageChoice Language
    {
        // The stored code is normalized before comparing; a code with no match shows the first
        // language.
        get => LanguageChoices.FirstOrDefault(l => l.Code == Languages.Normalize(s.Language)) ?? LanguageChoices[0];
        set
        {
            // A null pick is ignored; any other pick is stored and saved even if it is unchanged.
            if (value is null) return;
            s.Language = value.Code;
            Save();
            Raise(nameof(Language));
        }
    }

    public bool AdvancedOpen
    {
        get => Job.AdvancedOpen;
        // Kept on the job, not in the settings, so it is never saved to disk.
        set { Job.AdvancedOpen = value; RaiseAll(nameof(AdvancedOpen), nameof(AdvancedDesc)); }
    }

    public IReadOnlyList<Choice> MemoryChoices { get; }
    public IReadOnlyList<Choice> WorkerChoices { get; }

    public Choice Memory
    {
        // Automatic stores null. A stored size not in the list, such as 64 GB after memory shrank,
        // shows as Automatic but stays stored.
        get => MemoryChoices.FirstOrDefault(c => c.Value == s.MemoryGb) ?? MemoryChoices[0];
        set
        {
            if (value is null) return;
            // The choice's value goes straight in, so Automatic writes null.
            s.MemoryGb = value.Value;
            Save();
            RaiseAll(nameof(Memory), nameof(MemoryDesc), nameof(AdvancedDesc));
        }
    }

    public Choice Workers
    {
        // Same fallback as Memory: a stored count above the current thread count shows as
        // Automatic.
        get => WorkerChoices.FirstOrDefault(c => c.Value == s.BuildWorkers) ?? WorkerChoices[0];
        set
        {
            if (value is null) return;
            s.BuildWorkers = value.Value;
            Save();
            // Estimate is raised too, because the forecast depends on the worker count.
            RaiseAll(nameof(Workers), nameof(WorkersDesc), nameof(AdvancedDesc), nameof(Estimate));
        }
    }

    public string MemoryDesc => s.MemoryGb is { } m
        ? Tr.T("The compilers may use this much, even if other programs need it.")
        : Tr.F("Whatever is free of {0} GB, leaving room for your other programs.", MemoryGb);

    /// <summary>
    /// The automatic text shows the count SystemInfo computes now, next to the thread snapshot
    /// taken on construction.
    /// </summary>
    public string WorkersDesc => s.BuildWorkers is { } n
        ? Tr.T("Compilers running at once. Each needs about 2 GB.")
        : Tr.F("{0} of {1} at once, as the memory allows.", SystemInfo.AutomaticWorkers(), Threads);

    public string Work => ShownPath.Of(Job.Service.Work);
    public string WorkFull => Job.Service.Work;

    /// <summary>
    /// Expanded, it explains the section; collapsed, it summarizes memory, workers and the work
    /// drive, unless a cold build replaces the summary.
    /// </summary>
    public string AdvancedDesc => AdvancedOpen
        ? Tr.T("For a PC that slows down or runs out of memory while building.")
        : Job.Cold
            ? Tr.T("A completely cold build: nothing kept from earlier builds")
            : Tr.F("Memory {0}, {1}, build files on {2}",
                s.MemoryGb is { } m ? Tr.F("{0} GB", m) : Tr.F("automatic of {0} GB", MemoryGb),
                s.BuildWorkers is { } w ? Tr.P(w, "1 worker", "{0} workers") : Tr.F("{0} of {1} workers (automatic)", SystemInfo.AutomaticWorkers(), Threads),
                Disk.DriveName(WorkFull));

    /// <summary>
    /// A completely cold build: the build files and caches are cleared first.
    /// </summary>
    public bool Cold
    {
        get => Job.Cold;
        // Held on the job like AdvancedOpen, so it is not saved to disk; the summary is raised
        // because it names cold builds.
        set { Job.Cold = value; RaiseAll(nameof(Cold), nameof(ColdDesc), nameof(AdvancedDesc)); }
    }

    public string ColdDesc => Tr.Sentences(
        Tr.T("For a build that keeps failing, or a game that misbehaves after one."),
        Tr.T("First deletes the build files, both stores and this version's shader caches, so nothing kept from an earlier build is used."),
        Tr.T("It takes as long as a first build, and switching to your other versions builds slower afterwards. Your saves and settings stay."));

    private async Task ChangeWorkAsync()
    {
        if (Main.Host is not { } host) return;
        // The picker opens at the current work folder.
        var folder = await host.PickFolderAsync(Tr.T("Where the build files go"), WorkFull);
        if (folder is null) return;
        // Stored as an absolute path and saved through Save, so a write failure stays silent here.
        s.Work = Path.GetFullPath(folder);
        Save();
        RaiseAll(nameof(Work), nameof(WorkFull), nameof(AdvancedDesc));
    }

    /// <summary>
    /// The estimate is hidden while the space warning shows.
    /// </summary>
    public bool ShowEstimate => !Short;

    /// <summary>
    /// The forecast uses the same thread count the build would use, from BuildThreads.
    /// </summary>
    public string Estimate => Tr.F("{0} on this PC, shaders included",
        Durations.About(BuildForecast.Total(true, true, BuildThreads(s))));

    /// <summary>How many compilers a build runs at once: the chosen number, capped by the threads, or the automatic one.</summary>
    public static int BuildThreads(LauncherSettings settings)
    {
        // A chosen count is capped by the threads, so 32 chosen on 16 threads gives 16. Zero or a
        // negative count falls back to automatic.
        if (settings.BuildWorkers is { } w && w > 0) return Math.Min(w, SystemInfo.Threads());
        return SystemInfo.AutomaticWorkers();
    }

    public string StartText => Job.StartText;

    /// <summary>
    /// Only an update that isn't to an older version counts.
    /// </summary>
    public bool IsUpdate => Job.Kind == JobKind.Update && !Job.Older;

    public Command BackCommand { get; }
    public Command StartCommand { get; }
    public Command ChangeBuildsCommand { get; }
    public Command ChangeWorkCommand { get; }
    public Command AdvancedCommand { get; }

    private void Start()
    {
        // Checked again here, not only through the command's CanExecute. Without a pick or a
        // toolchain, Start returns silently.
        if (Short || Job.Picked is not { } pick || Job.Tools is not { } tools) return;

        // A build replaces the game in its folder, so it cannot run alongside it.
        if (GameFolder.IsBuilt(Job.InstallDir, Main.Platform)
            && Saves.Running(Main.Platform).Contains(Saves.Longshot.Display))
        {
            // Blocks only when the folder already holds a built game and Longshot is among the
            // running programs.
            Main.ShowToast(Tr.T("Save and close Longshot first: this replaces the game in its folder."));
            return;
        }

        // A cold build clears the shader caches, which the game holds open like everything else it has written.
        if (Job.Cold && Saves.Running(Main.Platform).Contains(Saves.Longshot.Display))
        {
            // Checked even for an empty folder, since the caches are cleared either way.
            Main.ShowToast(Tr.T("Save and close Longshot first: a completely cold build clears the shader caches."));
            return;
        }

        // Only one kind of source stays in the settings: folder picks clear Nup, and file picks
        // clear both folders.
        if (pick.Folders && pick.Source is BuildSource.Folders f)
        {
            s.Nup = null;
            s.Romfs = f.Romfs;
            s.Exefs = f.Exefs;
        }
        else
        {
            s.Nup = pick.Path;
            s.Exefs = s.Romfs = null;
        }
        // Saved before navigating, so the build page starts from settings already on disk.
        Save();
        Main.Navigate(new BuildStepViewModel(Job, true));
    }
}
