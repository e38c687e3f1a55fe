namespace LongshotLauncher;

using System.Diagnostics;
using System.Runtime.Versioning;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

/// <summary>
/// The launcher's state for one home: its list of builds, its settings, the catalogue's answers and
/// the cached pull requests. It also starts builds, measures them and prunes toolchains. Members
/// run on the UI thread, except the background measurement, which posts its results back, and the
/// prefetch's idle handler.
/// </summary>
public sealed class LauncherService
{
    public Platform Platform { get; }
    public LauncherHome Home { get; }
    public BuildRegistry Registry { get; private set; }

    /// <summary>The build of this launcher itself.</summary>
    public string OwnTag { get; } = SelfUpdate.OwnTag();

    public LauncherSettings Settings { get; private set; }
    /// <summary>
    /// Channel to newest tag. A channel that gives no answer keeps the tag it had, so an offline
    /// check does not erase what an earlier one found.
    /// </summary>
    private readonly Dictionary<string, string> newest = new();
    public IReadOnlyDictionary<string, string> Newest => newest;

    /// <summary>
    /// Only one background measurement runs at a time.
    /// </summary>
    private bool measuring;
    /// <summary>
    /// Set when the list changed since the last measurement, so the next Measure runs even when
    /// every build already has its sizes.
    /// </summary>
    private bool remeasure;
    /// <summary>
    /// 1 while a prune waits for the prefetch to go idle. It is changed only through Interlocked,
    /// because the idle handler and PruneTools can race.
    /// </summary>
    private int pruneLater;

    public IFetcher Fetcher { get; }
    public Releases Releases { get; }
    /// <summary>The launcher's own repository, for checking whether a newer launcher exists. Its own object, not an alias of <see cref="Releases"/>: the two talk about different products.</summary>
    public Releases LauncherReleases { get; }
    public Toolchains Tools { get; }
    public ToolsPrefetch Prefetch { get; }

    /// <summary>The launcher itself, offered as an update. Null when this build is the newest or when it was not started from its own file.</summary>
    public ReleaseInfo? LauncherUpdate { get; private set; }

    /// <summary>This build's launcher channel: the channel its own build is on (<see cref="SelfUpdate.ChannelOf"/>), narrowed by the player's own pick.</summary>
    public string LauncherChannel => SelfUpdate.ChannelOf(OwnTag, Settings.LauncherChannel);

    /// <summary>The channel a build takes from the player: the one its ordinary update follows.</summary>
    public string DefaultChannel => Settings.BuildChannel(OwnTag);

    /// <summary>On a given home, whose folder it creates if missing.</summary>
    public static LauncherService Open(Platform platform, LauncherHome at)
    {
        var home = at ?? LauncherHome.Resolve(platform);
        Directory.CreateDirectory(home.Root);
        return new LauncherService(platform, home);
    }

    private LauncherService(Platform platform, LauncherHome home)
    {
        Platform = platform;
        Home = home;
        Registry = BuildRegistry.Load(home.Builds);
        // A home that cannot be written still opens: a failed write of the followed list is
        // ignored.
        if (home.Portable && Registry.FollowHome())
        {
            // The list was carried to a new place: record it now.
            try { Registry.Save(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Settings = LauncherSettings.Load(home.Settings);
        var cdn = CdnFetcher.EnabledByEnvironment();
        // Downloads get 60 seconds. The catalogue below gets 20, so a check made offline gives up
        // sooner. Both use the same CDN choice.
        Fetcher = new CdnFetcher(new HttpFetcher(TimeSpan.FromSeconds(60)), cdn);
        Tools = new Toolchains(home.Toolchains, Fetcher);
        var index = new CdnFetcher(new HttpFetcher(TimeSpan.FromSeconds(20)), cdn);
        var pinned = ReleaseKeys.Current();
        // The two catalogues share one fetcher and the same pinned keys, and differ only in the
        // product they read.
        Releases = new Releases(index, platform, pinned, null, Product.Longshot);
        LauncherReleases = new Releases(index, platform, pinned, null, Product.Launcher);
        // Resolving a pull request through FindPullRequestAsync lets a prefetch reuse the list
        // cached for the run.
        Prefetch = new ToolsPrefetch((tag, progress, cancel) => ToolsSource.EnsureAsync(Tools, Releases, tag, progress, cancel, null, FindPullRequestAsync));
        // A prune put off while a prefetch ran is done once it is idle, on the UI thread.
        Prefetch.Idle += () => Ui.Post(() => { if (Interlocked.Exchange(ref pruneLater, 0) == 1) PruneTools(); });
        // Under a portable home, the save backups and the user folder are the home's own.
        // Otherwise both are set to null.
        SaveEnv = SaveEnvironment.Current() with
        {
            Platform = platform,
            BackupFolder = home.Portable ? home.PortableSaveBackups : null,
            UserFolder = home.Portable ? home.PortableUser : null,
        };
        // Windows reads its adapters itself, one Gpu per adapter. Elsewhere one Gpu per
        // vendor.
        GpuCards = OperatingSystem.IsWindows()
            ? WindowsGpus.Read()
            : SystemInfo.GpuVendors(platform).Select(v => new Gpu(v)).ToList();
    }

    /// <summary>
    /// On the current platform and the launcher's own home.
    /// </summary>
    public static LauncherService Open() => Open(Platforms.Current, Program.Home);

    /// <summary>The display adapters found on this PC.</summary>
    public IReadOnlyList<Gpu> GpuCards { get; set; }

    /// <summary>
    /// The display adapters' vendors, each once.
    /// </summary>
    public IReadOnlyList<string> Gpus =>
        GpuCards.Select(g => g.Vendor).Distinct().ToList();

    private string? cpu;

    /// <summary>
    /// The processor's name, read once. Empty where it cannot be read.
    /// </summary>
    public string Cpu => cpu ??= (OperatingSystem.IsWindows() ? WindowsCpu.Read() : SystemInfo.CpuName()) ?? "";

    /// <summary>
    /// Whether the Intel compile settings mean anything on this PC's display adapters.
    /// </summary>
    public bool IntelCompilesApply => SystemInfo.IntelCompilesApply(Platform, GpuCards);

    /// <summary>Whether the catalogue has been asked.</summary>
    public bool Checked { get; set; }

    /// <summary>
    /// The saves environment the link maker and the copy use (<see cref="SaveEnvironment.Current"/>).
    /// </summary>
    public SaveEnvironment SaveEnv { get; set; }

    /// <summary>The file this launcher was started from, if it has one.</summary>
    public static string? LauncherPath => SelfUpdate.StartPath();

    public void SaveSettings()
    {
        Settings.Save(Home.Settings);
    }

    /// <summary>
    /// A folder was moved from <paramref name="from"/> to <paramref name="to"/>: the settings follow it.
    /// </summary>
    public void FolderMoved(string from, string to)
    {
        // Nothing is saved when no setting pointed into the moved folder. A failed save is logged,
        // not thrown: the move itself is already done.
        if (!Settings.Follow(from, to)) return;
        try { SaveSettings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LauncherLog.Add("settings: not saved after " + from + " moved: " + ex.Message); }
    }

    /// <summary>
    /// The folder the builds are downloaded into: the setting if there is one, else the default (<see cref="LauncherSettings.BuildsFolderOrDefault"/>). Under <see cref="LauncherHome.Portable"/> with no setting, <see cref="LauncherHome.PortableBuilds"/> instead.
    /// </summary>
    public string BuildsFolder
    {
        get
        {
            // An empty setting is no setting.
            if (!string.IsNullOrWhiteSpace(Settings.BuildsFolder) || !Home.Portable)
                return Settings.BuildsFolderOrDefault();
            return Home.PortableBuilds;
        }
    }

    /// <summary>The work folder: the setting if there is one, else <see cref="LauncherHome.Work"/>.</summary>
    public string Work => string.IsNullOrWhiteSpace(Settings.Work) ? Home.Work : Settings.Work;

    /// <summary>
    /// An installed launcher whose builds this portable copy could take over. Null unless this copy is portable and lists no builds yet, or when there is nothing to take.
    /// </summary>
    public OtherLauncher? InstalledLauncher()
    {
        // Takeover is offered only to a portable copy with an empty list, so taken builds never
        // mix with ones already listed.
        if (!Home.Portable || Registry.Builds.Count > 0) return null;
        try
        {
            var other = OtherLauncher.InstalledOne(Platform, Environment.GetEnvironmentVariable, Home.Root);
            return other is { HasAnything: true } ? other : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>See <see cref="OtherLauncher.TakeInto"/>.</summary>
    public OtherTaken TakeIn(OtherLauncher other)
    {
        // The running check is passed as a delegate, so it is asked when TakeInto needs it rather
        // than up front.
        var taken = other.TakeInto(Registry, SaveEnv, () => Saves.Running(Platform));
        foreach (var build in taken.Added) LauncherLog.Add($"build {build.Version} in {build.Folder} listed from the launcher in {other.Home}");
        // An empty take leaves the list file and the sizes untouched.
        if (taken.Added.Count > 0) { remeasure = true; Registry.Save(); }
        return taken;
    }

    /// <summary>
    /// The player pointed at a folder of builds. If it is another launcher, it is taken whole; otherwise the game folders in it are listed, one row each.
    /// </summary>
    public OtherTaken AddFolder(string picked)
    {
        // A folder recognised as another launcher is taken whole and is not also scanned for
        // games.
        var other = OtherLauncher.At(picked, Platform, Environment.GetEnvironmentVariable);
        if (other is not null) return TakeIn(other);
        var added = new List<BuildEntry>();
        foreach (var path in OtherLauncher.GamesIn(picked, Platform))
        {
            // Already listed folders are skipped, so picking the same folder twice adds nothing.
            if (Registry.FindByFolder(path) is not null) continue;
            var version = GameFolder.Version(path);
            var build = Registry.Add(path, version, OtherLauncher.ChannelNamed(path, version));
            LauncherLog.Add($"build {build.Version} in {build.Folder} added by the player");
            added.Add(build);
        }
        if (added.Count > 0) { remeasure = true; Registry.Save(); }
        return new OtherTaken(added, false, null);
    }

    /// <summary>Whether the folder offers anything, so an empty one can be said to be empty before the question.</summary>
    public bool Finds(string picked)
    {
        var other = OtherLauncher.At(picked, Platform, Environment.GetEnvironmentVariable);
        return (other is { HasAnything: true }) || OtherLauncher.GamesIn(picked, Platform).Count > 0;
    }

    /// <summary>The build listed for a folder, listing it first if it is not there yet.</summary>
    public BuildEntry Ensure(string folder)
    {
        // The path is normalised first, so the lookup and a new row use the same form.
        var path = Path.GetFullPath(folder);
        var existing = Registry.FindByFolder(path);
        if (existing is not null) return existing;
        var version = GameFolder.Version(path);
        // Here the channel comes from the version's track alone, not from the folder's name as in
        // AddFolder.
        var build = Registry.Add(path, version, Versions.TrackOf(version));
        Registry.Save();
        return build;
    }

    /// <summary>Whether a build here has its file.</summary>
    public bool IsBuilt(BuildEntry b) => GameFolder.IsBuilt(b.Folder, Platform);

    /// <summary>
    /// Reads the catalogue: what each channel is on now, and whether the launcher itself has a newer build. Returns whether any channel was answered at all: false means offline.
    /// </summary>
    public async Task<bool> CheckReleasesAsync(CancellationToken cancel = default)
    {
        var any = false;
        foreach (var (channel, info) in await Releases.ChannelsAsync(Versions.Channels, cancel))
        {
            if (info is null) continue;
            newest[channel] = info.Version;
            any = true;
        }
        // Cleared before asking, so an offline check or an up-to-date answer leaves no stale
        // offer.
        LauncherUpdate = null;
        // Only a launcher with a file of its own can replace itself.
        if (Program.Layout.File is not null
            && await LauncherReleases.ChannelAsync(LauncherChannel, cancel) is { } own
            && SelfUpdate.UpdateTo(OwnTag, own, Platform, LauncherChannel, Program.Layout.UpdateKey) is not null)
        {
            LauncherUpdate = own;
        }
        // The pull requests are a separate call.
        if (Registry.Builds.Any(b => Versions.IsPullRequest(b.Version))) await PullRequestsAsync(fresh: true, cancel);
        Checked = true;
        // A prefetch starts only when at least one channel answered.
        if (any) PrefetchLikely();
        return any;
    }

    /// <summary>
    /// Fetches, in the background, the toolchain the player is likely to need next.
    /// </summary>
    public void PrefetchLikely()
    {
        if (!ToolsPrefetch.EnabledBy(Environment.GetEnvironmentVariable)) return;
        // Pull request builds get no update target here, so their next toolchain is not
        // prefetched.
        var likely = ToolsPrefetch.Likely(Registry.Builds, NewestOf(DefaultChannel),
            b => Versions.IsPullRequest(b.Version) ? null : UpdateFor(b), Tools.IsInstalled, Settings.DownloadUpdatesEarly);
        if (likely is not null) Prefetch.Get(likely, early: true);
    }

    /// <summary>
    /// Downloads <see cref="LauncherUpdate"/>, checks that it starts, puts it in place and starts it. Throws on anything the caller's page words.
    /// </summary>
    public async Task UpdateLauncherAsync(Action<double>? progress = null, CancellationToken cancel = default, Action<string>? step = null)
    {
        // Each precondition throws before anything is downloaded.
        var release = LauncherUpdate ?? throw new InvalidOperationException("There is no launcher update.");
        var layout = Program.Layout;
        var current = layout.File ?? throw new InvalidOperationException("This launcher was not started from its own file, so it cannot replace itself.");
        if (!release.Launcher.TryGetValue(layout.UpdateKey, out var file))
            throw new InvalidDataException(Versions.Shown(release.Version) + " has no launcher of this kind (" + layout.UpdateKey + ").");
        // Only the windows-x64-portable kind names a file to take from the download. Every other
        // kind passes null.
        var payload = layout.UpdateKey == "windows-x64-portable" ? "LongshotLauncher.exe" : null;
        LauncherLog.Add($"launcher update: {OwnTag} -> {release.Version} ({layout.UpdateKey}), downloading {LauncherLog.Link(file.Url)}");
        string staged;
        try
        {
            staged = await SelfUpdate.DownloadAsync(Fetcher, file, current, progress, cancel, payload);
        }
        catch (Exception ex)
        {
            LauncherLog.Add("launcher update: download stopped: " + ex.GetType().Name + ": " + ex.Message);
            // Logged here and rethrown. The caller's page words the failure.
            throw;
        }
        try
        {
            LauncherLog.Add("launcher update: downloaded and checked (SHA-256) as " + staged + "; starting it with --self-check");
            step?.Invoke(Tr.T("Checking that the new launcher starts…"));
            // A staged launcher that does not answer the self-check within 60 seconds is never
            // swapped in.
            if (!await SelfUpdate.SelfCheckAsync(staged, release.Version, TimeSpan.FromSeconds(60)))
            {
                LauncherLog.Add("launcher update: the new launcher did not answer --self-check; not put in place");
                throw new InvalidDataException(Tr.F("The new launcher ({0}) did not start on this PC, so it was not put in place.", release.Version));
            }
            step?.Invoke(Tr.T("Putting the new launcher in place…"));
            SelfUpdate.Swap(current, staged, Platform);
        }
        finally
        {
            // The staged file is deleted whether the check fails, the swap throws or both succeed,
            // so no download is left behind.
            File.Delete(staged);
        }
        step?.Invoke(Tr.T("Starting the new launcher…"));
        LauncherLog.Add("launcher update: starting the new launcher; this one closes");
        // The lock is released before the start, so the new launcher can take it. This method does
        // not end the process; its caller closes this one.
        Program.ReleaseLock();
        // It starts from the same path that was swapped into. Disposing the Process releases only
        // the handle; the new launcher keeps running.
        using var started = Process.Start(new ProcessStartInfo(current) { UseShellExecute = false });
    }

    /// <summary>
    /// The newest release the launcher offers a build (<see cref="UpdatePolicy.UpdateTo"/>): for a pull request's build, its pull request's own build when it has no problem on this platform.
    /// </summary>
    public string? UpdateFor(BuildEntry b)
    {
        // Other builds are measured against the channels' newest. A pull request's build is
        // offered its pull request's tag only when that pull request is in this run's list and has
        // no problem on this platform. Otherwise null is passed.
        if (Versions.PullRequestOf(b.Version) is not { } pr) return UpdatePolicy.UpdateTo(b, newest);
        var p = PullRequestOf(pr.Number);
        return UpdatePolicy.UpdateTo(b.Version, "pr", p is not null && PullRequests.Problem(p, Platform) is null ? p.Tag : null);
    }

    private IReadOnlyList<PullRequest>? pulls;
    /// <summary>The open pull requests, if they have been asked for this run; <see cref="PullRequestsAsync"/> is the ask.</summary>
    public IReadOnlyList<PullRequest>? Pulls => pulls;
    public PullRequest? PullRequestOf(int number) => pulls?.FirstOrDefault(p => p.Number == number);

    private DateTime pullsAt;

    // Once a minute at the most, unless asked fresh.
    private static readonly TimeSpan PullsFresh = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The open pull requests, asked again when the last answer is older than a minute or <paramref name="fresh"/> is set. The last answer stays when the list cannot be read.
    /// </summary>
    public async Task<IReadOnlyList<PullRequest>?> PullRequestsAsync(bool fresh = false, CancellationToken cancel = default)
    {
        // Answered 40 seconds ago: the cache is returned. Answered 65 seconds ago: the list is
        // asked again. The stamp moves only on success, so after a failure every call asks again.
        if (pulls is not null && !fresh && DateTime.UtcNow - pullsAt < PullsFresh) return pulls;
        var list = await PullRequests.ListAsync(Releases.Fetcher, cancel);
        if (list is not null)
        {
            pulls = list;
            pullsAt = DateTime.UtcNow;
            LauncherLog.Add($"pull requests: {list.Count} open, from Beanstalk");
        }
        else LauncherLog.Add("pull requests: Beanstalk did not answer");
        // On failure this is the previous list, which may be null.
        return pulls;
    }

    /// <summary>A pull request by number, from the list asked for this run. Null when nothing answered.</summary>
    private async Task<PullRequest?> FindPullRequestAsync(int number, CancellationToken cancel)
        => (await PullRequestsAsync(cancel: cancel).ConfigureAwait(false))?.FirstOrDefault(p => p.Number == number);

    /// <summary>
    /// A list set here counts as fresh for a minute. Setting null makes the next PullRequestsAsync
    /// ask whatever the stamp says.
    /// </summary>
    public void SetPullRequests(IReadOnlyList<PullRequest>? list) { pulls = list; pullsAt = DateTime.UtcNow; }

    /// <summary>What the row choice offers on a track (<see cref="VersionPick.Of"/>, <see cref="VersionPick.OfPullRequests"/>).</summary>
    public IReadOnlyList<TrackVersion> VersionsOn(string track) => track == "pr"
        ? VersionPick.OfPullRequests(Registry.Builds, pulls, Platform, foundPulls)
        : VersionPick.Of(track, Registry.Builds, Releases.Listed, Product.Longshot);

    /// <summary>A pull request found for this run only.</summary>
    public void AddFound(int number) => foundPulls.Add(number);

    /// <summary>
    /// Kept for this run only and never saved.
    /// </summary>
    private readonly HashSet<int> foundPulls = new();

    /// <summary>The release notes between <paramref name="have"/> and <paramref name="offered"/> (<see cref="ReleaseNotes.Between"/>).</summary>
    public IReadOnlyList<ReleaseNote> NotesFor(string have, string offered) => ReleaseNotes.Between(Releases.Listed, have, offered, Product.Longshot);

    /// <summary>The same notes for the launcher's own update, from its own repository.</summary>
    public IReadOnlyList<ReleaseNote> LauncherNotes() => LauncherUpdate is { } u ? ReleaseNotes.Between(LauncherReleases.Listed, OwnTag, u.Version, Product.Launcher) : Array.Empty<ReleaseNote>();

    /// <summary>
    /// Null for a channel that has not answered this run.
    /// </summary>
    public string? NewestOf(string channel) => newest.TryGetValue(channel, out var v) ? v : null;

    public void SetNewest(string channel, string tag) => newest[channel] = tag;
    public void SetLauncherUpdate(ReleaseInfo? release) => LauncherUpdate = release;

    /// <summary>
    /// Starts a build; returns what there is to say about the start, or null.
    /// </summary>
    public string? Play(BuildEntry b) => PlayFolder(b.Folder);

    /// <summary>Starts the game in a folder; returns what there is to say about the start, or null.</summary>
    public string? PlayFolder(string folder)
    {
        // Order: gather and link every folder, link this one, create its user folder, carry
        // settings, carry driver settings, prepare reports, start. A failed gather becomes a
        // message and does not stop the start.
        var said = GatherSaid(GatherSaves());
        // Linked explicitly, because a folder passed here may be neither listed nor in the builds
        // folder, and so may not be in BuildFolders.
        if (Platform == Platform.Windows) Saves.LinkSaves(SaveEnv, [folder]);
        // The copy's user folder is created if there is nothing there yet, so its first write cannot fail.
        var user = GamePlay.UserFolder(SaveEnv, folder);
        if (user is not null) { try { Directory.CreateDirectory(user); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { } }
        // The player's game settings from his other copies, where this one has none yet.
        var carried = CarrySettings(folder);
        // The messages are joined with single spaces.
        if (carried is not null) said = said is null ? carried : said + " " + carried;
        if (OperatingSystem.IsWindows())
            foreach (var note in CarryDriverSettings(folder)) said = said is null ? note : said + " " + note;
        PerfReports.BeforePlay(folder, Settings.SendPerformanceStatistics, Settings.KeepSentPerformanceStatistics, Tools);
        CrashReports.BeforePlay(folder, Settings.SendCrashReportsAutomatically);
        // The Intel settings go only where they apply; otherwise Unknown and false. Disposing
        // releases the handle only; the game keeps running.
        using var process = Process.Start(GamePlay.StartInfo(folder, Platform, null, user,
            IntelCompilesApply ? Settings.IntelCompiles : GamePlay.IntelCompilesAuto, Settings.IntelLongerLimits && IntelCompilesApply));
        return said;
    }

    /// <summary>
    /// Runs one of the build's tools for <see cref="MakeGameRun.Async"/>, its output handed on line by line. Stop and
    /// SIGTERM end it through <paramref name="cancel"/>, which kills it with its own children. The launcher log keeps
    /// what ran and how it ended, for a report.
    /// </summary>
    public async Task<int> RunChild(ProcessStartInfo start, Action<string> stdout, Action<string> stderr, CancellationToken cancel)
    {
        LauncherLog.Add("build tools: started " + start.FileName + " " + string.Join(" ", start.ArgumentList));
        try
        {
            int code = await MakeGameRun.RunAsync(start, stdout, stderr, cancel).ConfigureAwait(false);
            LauncherLog.Add($"build tools: exited with code {code}");
            return code;
        }
        catch (OperationCanceledException)
        {
            LauncherLog.Add("build tools: stopped");
            throw;
        }
    }

    /// <summary>
    /// What gathering the saves brought together, or why it failed, or null when there is nothing to say.
    /// </summary>
    public static string? GatherSaid((SaveGathered? Said, string? Failure) g) =>
        g.Said is { } said ? SaveText.Gathered(said) : g.Failure is { } why ? Tr.F("Your saves were not brought together: {0}", why) : null;

    /// <summary>
    /// Brings the player's saves from his other copies together and links them, before a copy is started.
    /// </summary>
    public (SaveGathered? Said, string? Failure) GatherSaves()
    {
        // Only Windows gathers. Elsewhere nothing is said and nothing fails.
        if (Platform == Platform.Windows)
        {
            try
            {
                var folders = BuildFolders();
                var gathered = Saves.GatherAlone(SaveEnv, Saves.OldUserFolders(SaveEnv, folders));
                Saves.LinkSaves(SaveEnv, folders);
                return (gathered, null);
            }
            catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
            {
                LauncherLog.Add("saves gather: not done: " + ex.GetType().Name + ": " + ex.Message);
                return (null, ex.Message);
            }
        }
        return (null, null);
    }

    /// <summary>The folders saves are gathered out of and linked into: the builds the launcher lists, and the games in its builds folder.</summary>
    private IReadOnlyList<string> BuildFolders()
    {
        IEnumerable<string> found;
        try
        {
            found = InstanceFolders.Folders(BuildsFolder, Platform)
                .Where(d => GameFolder.IsGameFolder(d, Platform))
                .ToList();
        }
        // A builds folder that cannot be read gives no builds, not a broken start.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { found = []; }
        var listed = Registry.Builds.Select(b => b.Folder).ToList();
        // Listed folders come first and found ones after. Duplicates are not removed here.
        var folders = listed.Concat(found).ToList();
        // Outside Portable, the default builds folder is included too.
        return Home.Portable
            ? folders
            : folders.Append(LauncherSettings.DefaultBuildsFolder(SaveEnv.Getenv)).ToList();
    }

    // The player's game settings from his other builds, carried into this copy's folder where it has none.
    public string? CarrySettings(string folder)
    {
        // Fill returns non-null only when something was carried.
        try { return SettingsCarry.Fill(folder, SaveEnv.LongshotUser, BuildFolders()) is not null ? Tr.T("Your game settings from your other versions now apply to this one too.") : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    /// <summary>The options file for this copy: its user folder's own once there is one there, else its own folder's.</summary>
    public string OptionsFileOf(string folder)
    {
        // Whether this copy has a user folder decides if the shared user folder's file is looked
        // at. If that file does not exist, the copy's own folder's file is used.
        if (GamePlay.UserFolder(SaveEnv, folder) is not null)
        {
            var moved = Path.Combine(SaveEnv.LongshotUser, "longshot_options.ini");
            if (File.Exists(moved)) return moved;
        }
        return Path.Combine(folder, "longshot_options.ini");
    }

    /// <summary>
    /// The driver settings of the player's three most recently updated other copies, applied to <paramref name="folder"/>'s program: Windows' own graphics choice, and NVIDIA's profile when NvAPI answers. Returns what was carried.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public IReadOnlyList<string> CarryDriverSettings(string folder)
    {
        var said = new List<string>();
        var program = GameFolder.ExePath(folder, Platform);
        // These are the three most recently updated others. This folder is excluded by full path,
        // compared case-insensitively as on Windows.
        var others = Registry.Builds.OrderByDescending(b => b.Updated).Select(b => b.Folder)
            .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
            .Select(f => GameFolder.ExePath(f, Platform))
            .Take(3)
            .ToList();
        // With no other build, no driver setting is touched.
        if (others.Count == 0) return said;

        // The two parts are tried separately, so a failed Windows part does not stop the NVIDIA
        // one.
        try
        {
            if (DriverSettings.GpuPreference(new UserRegistry(), program, others) is not null)
                said.Add(Tr.T("Windows' graphics choice for your other versions now applies to this one too."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        try
        {
            if (NvApiProfiles.Open() is { } nvidia)
            {
                if (DriverSettings.Nvidia(nvidia, program, others) is { } profile)
                    said.Add(Tr.F("Your NVIDIA settings for your other versions (the {0} profile) now apply to this one too.", profile));
            }
        }
        // NvAPI is unavailable or reported an error: the Windows part stands.
        catch (NvidiaProblem) { }
        return said;
    }

    /// <summary>Make it the one the launcher uses by default.</summary>
    public void SetDefault(BuildEntry b) { Registry.SetDefault(b.Id); Registry.Save(); }

    /// <summary>Folders in the builds folder that belong to no listed build.</summary>
    public IReadOnlyList<Leftover> FindLeftovers() =>
        Leftovers.Find(BuildsFolder, Registry.Builds.Select(b => b.Folder), Platform, Settings.KeptFolders, new[] { Home.Root }, SaveEnv);

    /// <summary>
    /// Lists again what the list lost: a build whose folder has no game but whose update does, and builds that are in no row of the list. Returns the rows added.
    /// </summary>
    public IReadOnlyList<BuildEntry> Relist()
    {
        // A list that loaded with a problem is never rewritten here.
        if (Registry.Problem is not null) return Array.Empty<BuildEntry>();
        var keep = new[] { Home.Root };
        var replaced = new List<BuildEntry>();
        // This iterates over a snapshot, because Replace changes the list during the loop.
        foreach (var build in Registry.Builds.ToList())
        {
            var update = Leftovers.LostUpdate(BuildsFolder, build, Registry.Builds.Select(x => x.Folder), Platform, keep);
            if (update is null) continue;
            LauncherLog.Add($"{build.Version} in {build.Folder} has no game; its update's {update.Version} in {update.Folder} is listed in its place");
            // The replacement keeps the old row's channel.
            replaced.Add(Registry.Replace(build.Id, update.Folder, update.Version, build.Channel));
        }
        IReadOnlyList<BuildEntry> relisted = Array.Empty<BuildEntry>();
        // The relist runs once, marked by RelistedLostBuilds. If the settings loaded with a
        // problem, the flag cannot be relied on: the relist runs every time and the flag is not
        // saved.
        if (Leftovers.ShouldRelist(Registry, Settings.RelistedLostBuilds && Settings.Problem is null))
        {
            relisted = Leftovers.Relist(Registry, BuildsFolder, Platform, keep, Settings.KeptFolders);
            if (!Settings.RelistedLostBuilds && Settings.Problem is null)
            {
                Settings.RelistedLostBuilds = true;
                try { SaveSettings(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        foreach (var build in relisted) LauncherLog.Add($"build {build.Version} in {build.Folder} was in no row of the list: listed again");
        // When nothing changed there is no save, no remeasure and no prune, and the result is
        // empty.
        if (replaced.Count + relisted.Count == 0) return replaced;
        remeasure = true;
        try { Registry.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The listed versions changed, so toolchains may no longer be needed.
        PruneTools();
        return replaced.Concat(relisted).ToList();
    }

    /// <summary>The bytes deleting these leftovers would free.</summary>
    public static long LeftoverFrees(IReadOnlyList<Leftover> leftovers) =>
        Disk.Measure(leftovers.Select(l => l.Folder).ToList()).Sum(s => s.Frees);

    public string? DeleteLeftover(Leftover leftover) =>
        BuildRegistry.DeleteFolder(leftover.Folder, Platform, Registry.Builds.Select(b => b.Folder).Append(Home.Root).ToList(), null, SaveEnv, null);

    /// <summary>The folders a deletion of <paramref name="b"/> must leave alone: the other builds' and the launcher's own.</summary>
    public IReadOnlyList<string> KeepOf(BuildEntry b) =>
        Registry.Builds.Where(x => x.Id != b.Id).Select(x => x.Folder).Append(Home.Root).ToList();

    public DeletedGame DeleteGame(BuildEntry b, IReadOnlyList<string> running) =>
        BuildRegistry.DeleteGame(SaveEnv, b.Folder, Platform, KeepOf(b), () => running, null, null);

    /// <summary>Takes a build off the list, deleting its folder too when <paramref name="deleteFiles"/> is set.</summary>
    public void Remove(BuildEntry b, bool deleteFiles)
    {
        if (deleteFiles) BuildRegistry.DeleteFolder(b.Folder, Platform, KeepOf(b), null, SaveEnv, null);
        Registry.Remove(b.Id);
        LauncherLog.Add($"build {b.Version ?? "(no version)"} removed from the list{(deleteFiles ? "" : ", its folder left on the disk")}: {b.Folder}");
        remeasure = true;
        // Unlike ForgetGone and Relist, a failed save here throws to the caller.
        Registry.Save();
        PruneTools();
    }

    /// <summary>Forgets the builds whose folders are gone, but those in <paramref name="keep"/>. Returns the rows forgotten.</summary>
    public IReadOnlyList<BuildEntry> ForgetGone(IReadOnlyCollection<string> keep)
    {
        var gone = Registry.ForgetGone(keep);
        if (gone.Count == 0) return gone;
        remeasure = true;
        try { Registry.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        PruneTools();
        return gone;
    }

    /// <summary>Removes the toolchains no listed build and no prefetch needs. Put off while a prefetch runs.</summary>
    public void PruneTools()
    {
        if (Prefetch.Busy)
        {
            // Set the flag, then look again. If the prefetch went idle between the two looks, its
            // idle handler may already have run without seeing the flag, so the prune happens now
            // and the flag is cleared.
            Interlocked.Exchange(ref pruneLater, 1);
            if (Prefetch.Busy) return;
            Interlocked.Exchange(ref pruneLater, 0);
        }
        // The toolchains kept are those of the listed versions and those the prefetch holds. Rows
        // without a version keep nothing.
        try { Tools.Prune(Registry.Builds.Select(x => x.Version).OfType<string>().Concat(Prefetch.Tags)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Measures the listed builds' folders in the background and calls <paramref name="done"/> on the UI thread once the sizes are recorded.
    /// </summary>
    public void Measure(Action done)
    {
        if (measuring) return;
        var todo = Registry.Builds
            .Where(b => Directory.Exists(b.Folder))
            .Select(b => (Build: b, b.Folder, b.Updated))
            .ToList();
        // It skips when nothing changed and every existing folder already has all three sizes.
        if (!remeasure && todo.All(t => t.Build.Bytes.HasValue && t.Build.Counted.HasValue && t.Build.Frees.HasValue)) return;
        if (todo.Count == 0) { remeasure = false; return; }
        measuring = true;
        // Cleared before the run, so a change made during it sets the flag again and triggers the
        // rerun below.
        remeasure = false;
        Task.Run(() =>
        {
            IReadOnlyList<Disk.FolderSize> sizes;
            try { sizes = Disk.Measure(todo.Select(t => t.Folder).ToList()); }
            catch (Exception) { sizes = Array.Empty<Disk.FolderSize>(); }
            Ui.Post(() =>
            {
                measuring = false;
                for (var i = 0; i < sizes.Count; i++)
                {
                    var (build, folder, updated) = todo[i];
                    // A build moved, updated or removed meanwhile keeps what it has.
                    if (build.Folder != folder || build.Updated != updated || !Registry.Builds.Contains(build)) continue;
                    build.Bytes = sizes[i].Bytes;
                    build.Counted = sizes[i].Counted;
                    build.Frees = sizes[i].Frees;
                }
                try { Registry.Save(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                done();
                // It reruns only after a complete measurement, and only when the list changed
                // meanwhile or an existing build still lacks Frees, such as one added during the
                // run.
                if (sizes.Count == todo.Count
                    && (remeasure || Registry.Builds.Any(b => !b.Frees.HasValue && Directory.Exists(b.Folder))))
                    Measure(done);
            });
        });
    }

    /// <summary>
    /// The saves folder shown to the player, if there is one (<see cref="Saves.ShownProfile"/>).
    /// </summary>
    public string? SaveFolder() => Saves.ShownProfile(SaveEnv);

    /// <summary>
    /// The save slots in the saves folder (<see cref="Saves.Describe"/>), none when there is no folder.
    /// </summary>
    public IReadOnlyList<SaveSlot> SaveSlots()
    {
        var root = SaveFolder();
        return root is null ? Array.Empty<SaveSlot>() : Saves.Describe(root);
    }

    /// <summary>When set, answers in place of what <see cref="SaveEditor"/> would find.</summary>
    public Func<(SaveEditing? Editing, SaveEditorWhy Why)>? SaveEditorOverride { get; set; }

    /// <summary>The save editor for the default build and the saves folder, or null and why there is none.</summary>
    public (SaveEditing? Editing, SaveEditorWhy Why) SaveEditor()
    {
        // An override answers before the saves folder is looked up.
        if (SaveEditorOverride is { } replaced) return replaced();
        var root = SaveFolder();
        if (root is null) return (null, SaveEditorWhy.NoSave);
        // The reason is returned even when a tool is found.
        var (tool, why) = SaveEditing.Find(Registry.Default, Tools);
        if (tool is null) return (null, why);
        return (new SaveEditing(tool, SaveEnv, root), why);
    }
}
