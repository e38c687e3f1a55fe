using Avalonia.Threading;
using LongshotLauncher.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// Asked before the build is abandoned. Keeping it closes the question and
/// the build goes on; stopping it cancels the build, which the cache makes
/// cheap to start again.
/// </summary>
public sealed class StopBuildViewModel : ViewModelBase
{
    private readonly BuildStepViewModel build;

    public StopBuildViewModel(BuildStepViewModel build)
    {
        this.build = build;
        // The build keeps running while the question shows; Keep only closes the question.
        KeepCommand = new Command(() => build.Job.Main.Modal = null);
        StopCommand = new Command(() =>
        {
            // The question is closed before Stop is called.
            build.Job.Main.Modal = null;
            build.Stop();
        });
    }

    public string Sub => Tr.F(
        "The tools and the files read so far are kept, so building {0} again starts faster.",
        build.Job.Shown);

    public Command KeepCommand { get; }

    public Command StopCommand { get; }
}

public sealed class ReadyViewModel : ViewModelBase, IWizardPage
{
    private bool desktop;
    private bool menu;

    public ReadyViewModel(MainViewModel main, BuildEntry entry, JobKind kind,
        string? from, TimeSpan took, string? problem, bool older = false)
    {
        Main = main;
        Entry = entry;
        Kind = kind;
        From = from;
        Older = older;
        Took = took;
        Problem = problem;
        PlayCommand = new Command(() =>
        {
            try
            {
                // A note from starting the build is shown on Home.
                var note = Main.Service.Play(Entry);
                Main.ShowHome();

                // Home is shown first, and then the note is set on it.
                if (note != null)
                    Main.Home.Notice = note;

                Main.ShowToast(Tr.F("Starting Longshot, {0}…", Version));
            }
            catch (System.Exception error) when (
                error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            {
                // Only these three kinds of failure become a toast; any other exception from Play
                // is not caught here.
                Main.ShowToast(Tr.F("{0} could not start: {1}",
                    Version, error.Message));
            }
        });
        // Opens nothing when there is no host window.
        FolderCommand = new Command(() => Main.Host?.Open(Entry.Folder));
        HomeCommand = new Command(Main.ShowHome);

        // Made at this screen: both ticked and written now. Otherwise the
        // ticks show which shortcuts already start this launcher.
        if (Shortcuts.MadeAtReady(Program.Layout))
        {
            // Sets the fields rather than Desktop and Menu, whose setters would each write the
            // shortcuts; this way they are written once, with both ticked.
            desktop = menu = true;
            WriteShortcuts();
        }
        else
        {
            (desktop, menu) = OwnShortcuts();
        }
    }

    public MainViewModel Main { get; }

    public BuildEntry Entry { get; }

    public JobKind Kind { get; }

    public string? From { get; }

    /// <summary>Built from an older version instead: "went back".</summary>
    public bool Older { get; }

    public TimeSpan Took { get; }

    /// <summary>
    /// A warning kept when the build finished with a problem; null when it
    /// went well.
    /// </summary>
    public string? Problem { get; }

    /// <summary>
    /// Both Ready and Problem are step 3; Finished tells them apart.
    /// </summary>
    public int Step => 3;
    public bool Finished => true;

    public string Version => Entry.Version is { } v ? Versions.Shown(v) : Entry.Name;

    public string Heading => Tr.F("{0} is ready", Version);

    /// <summary>
    /// Minutes round to the nearest whole one, to the even one on a tie, and never show below 1: 20
    /// s shows 1 min, 2.5 min shows 2 and 3.5 min shows 4.
    /// </summary>
    public string Sub => Kind == JobKind.Update && From != null
        ? Tr.F(Older ? "Went back from {0} in {1} min, in {2}."
                    : "Updated from {0} in {1} min, in {2}.",
            Versions.Shown(From), Math.Max(1, (int)Math.Round(Took.TotalMinutes)),
            ShownPath.Of(Entry.Folder))
        : Tr.F("Built in {0} min, in {1}.",
            Math.Max(1, (int)Math.Round(Took.TotalMinutes)),
            ShownPath.Of(Entry.Folder));

    /// <summary>Whether the build finished with a problem.</summary>
    public bool HasProblem => Problem != null;

    /// <summary>
    /// Windows calls it a Start menu entry; on Linux that is the
    /// Applications menu.
    /// </summary>
    public string MenuLabel => Main.Linux ? Tr.T("Applications menu entry") : Tr.T("Start menu entry");

    /// <summary>Shown only once there is more than one build to choose from.</summary>
    public bool ShowDefaultTick => Main.Service.Registry.Builds.Count > 1;

    /// <remarks>
    /// Changing a tick writes the shortcuts again.
    /// </remarks>
    public bool Desktop
    {
        get => desktop;
        set
        {
            // Only a changed tick writes the shortcuts, and each write uses both current ticks.
            if (Set(ref desktop, value))
                WriteShortcuts();
        }
    }

    public bool Menu
    {
        get => menu;
        set
        {
            if (Set(ref menu, value))
                WriteShortcuts();
        }
    }

    /// <summary>
    /// Play starts the default build. Unticking hands the choice to another
    /// build, if there is one.
    /// </summary>
    public bool IsDefault
    {
        get => Entry.Default;
        set
        {
            if (value)
            {
                Main.Service.SetDefault(Entry);
                Main.ShowToast(Tr.F("Play now starts {0}.", Version));
            }
            else if (Main.Service.Registry.Builds.FirstOrDefault(b => b.Id != Entry.Id) is { } other)
            {
                Main.Service.SetDefault(other);
                Main.ShowToast(Tr.F("Play now starts {0}.", other.Version ?? other.Name));
            }

            // Raised even when nothing changed: unticking the only build leaves Entry.Default
            // true, and this raise makes the tick show as on again.
            Raise(nameof(IsDefault));
        }
    }

    private (bool Desktop, bool Menu) OwnShortcuts()
    {
        // No window to show them in (the bare backends) — nothing to tick.
        if (Main.Host == null)
            return (false, false);

        try
        {
            return Main.Linux
                ? Shortcuts.LinuxOwn(LauncherService.LauncherPath)
                : WindowsShortcuts.Own(LauncherService.LauncherPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A shortcut that cannot be read counts as absent, so both boxes start unticked.
            return (false, false);
        }
    }

    private void WriteShortcuts()
    {
        // Without a host nothing is written, as in OwnShortcuts.
        if (Main.Host == null)
            return;

        try
        {
            var held = Main.Linux
                ? Shortcuts.WriteLinux(LauncherService.LauncherPath, null, desktop, menu)
                : WindowsShortcuts.Write(LauncherService.LauncherPath, desktop, menu);

            // Shortcuts that start another Longshot Launcher are left as they
            // are; say which.
            if (held.Count > 0)
            {
                Main.ShowToast(Tr.F("{0} starts another Longshot Launcher, so it was left as it is.",
                    string.Join(", ", held.Select(ShownPath.Of))));
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A failed write leaves the ticks as they were set; only this toast tells of it.
            Main.ShowToast(Tr.F("The shortcuts could not be made: {0}", error.Message));
        }
    }

    public Command PlayCommand { get; }

    public Command FolderCommand { get; }

    public Command HomeCommand { get; }
}

public sealed class ProblemViewModel : ViewModelBase, IWizardPage
{
    private readonly BuildStepViewModel build;
    private readonly string outcome;
    private bool showLog;
    private string? sentText;
    private bool showSent;
    private bool sending;
    private BuildReports.Answer? answer;

    public ProblemViewModel(BuildStepViewModel build, string why, string stage, int percent,
        string outcome = "failed")
    {
        this.build = build;
        this.outcome = outcome;
        Why = why;
        Stage = stage;
        Percent = percent;
        ToggleLogCommand = new Command(() => ShowLog = !ShowLog);
        CopyCommand = new Command(() => _ = Copy());
        SendCommand = new Command(() => _ = Send(), () => CanSend);
        ToggleSentCommand = new Command(() => ShowSent = !ShowSent);
        SeeCommand = new Command(() =>
        {
            if (answer?.Link is { } link)
                build.Job.Main.Host?.Open(link);
        });
        BackCommand = new Command(() =>
            build.Job.Main.Navigate(build.Job.Settings ?? new SettingsStepViewModel(build.Job)));
        // Retry starts a new build step on the same job.
        RetryCommand = new Command(() => build.Job.Main.Navigate(new BuildStepViewModel(build.Job, start: true)));

        Problem = Problems.FromBuild(why);
        // Only these three kinds get a button; any other fix the problem lists is not offered, and
        // OfferCommand stays off when none of them matches.
        Offer = Problem.Fixes.FirstOrDefault(f =>
            f.Kind is FixKind.PickOtherFiles or FixKind.ChooseOtherFolder or FixKind.LowerBuildMemory);

        OfferCommand = new Command(TakeOffer, () => Offer != null);
        // CanCold reads Job.Cold, so the button is off once this job has built cold.
        ColdCommand = new Command(TryCold, () => CanCold);
    }

    /// <summary>False when this build already ran cold.</summary>
    public bool CanCold => !build.Job.Cold;

    public Command ColdCommand { get; }

    /// <summary>
    /// Opens Settings with Cold ticked and the advanced panel open.
    /// </summary>
    private void TryCold()
    {
        var job = build.Job;
        // Reuses the job's Settings page when there is one, so choices already made there are
        // kept; Cold and the advanced panel are set on top.
        var settings = job.Settings ?? new SettingsStepViewModel(job);
        settings.Cold = true;
        settings.AdvancedOpen = true;
        job.Main.Navigate(settings);
    }

    public Problem Problem { get; }

    public Fix? Offer { get; }

    public int Step => 3;
    public bool Finished => false;

    public string Why { get; }
    public string Stage { get; }
    public int Percent { get; }

    public bool Known => Problem.Kind != ProblemKind.Unknown;
    public bool Unknown => !Known;

    /// <summary>An unknown problem that mentions memory.</summary>
    public bool Memory => Unknown && Why.Contains("memory", StringComparison.OrdinalIgnoreCase);

    public string Head => Known
        ? Tr.T(Problem.Headline)
        : Tr.T("make_game.py stopped");

    public string Said => Tr.F("Building {0} stopped in {1}, {2}% of the way through. It said: {3}",
        build.Job.Shown, Stage, Percent, Why);

    public string Body => Known ? Tr.T(Problem.Detail) : Said;

    /// <summary>The offered fix's label, translated; empty when there is none.</summary>
    public string OfferLabel => Offer == null ? "" : Tr.T(Offer.Label);

    public bool ShowLog
    {
        get => showLog;
        set
        {
            if (Set(ref showLog, value))
                RaiseAll(nameof(LogButton), nameof(LogTail));
        }
    }

    public string LogButton => Tr.T(showLog ? "Hide details" : "Show details");

    /// <summary>The log's last lines, shown under the button.</summary>
    public string LogTail
    {
        get
        {
            return string.Join("\n", build.Log.Tail(LogLevel.Info, null, 6));
        }
    }

    public Command ToggleLogCommand { get; }

    public Command CopyCommand { get; }

    /// <summary>"Send to the team": posts the report.</summary>
    public Command SendCommand { get; }

    public Command ToggleSentCommand { get; }

    /// <summary>Opens the link the post answered with, once it has.</summary>
    public Command SeeCommand { get; }

    public Command BackCommand { get; }

    public Command RetryCommand { get; }

    /// <summary>
    /// Takes the problem's offered fix: Files, or Settings.
    /// </summary>
    public Command OfferCommand { get; }

    private void TakeOffer()
    {
        var job = build.Job;
        switch (Offer?.Kind)
        {
            case FixKind.PickOtherFiles:
                // Reuses the job's Files page when there is one; a new one is made with the tools
                // and the search on.
                job.Main.Navigate(job.Files ?? new FilesStepViewModel(job, tools: true, search: true));
                break;

            case FixKind.ChooseOtherFolder:
                job.Main.Navigate(job.Settings ?? new SettingsStepViewModel(job));
                break;

            case FixKind.LowerBuildMemory:
                // Settings, with the advanced panel open.
                var settings = job.Settings ?? new SettingsStepViewModel(job);
                settings.AdvancedOpen = true;
                job.Main.Navigate(settings);
                break;
        }
    }

    private async Task Copy()
    {
        if (build.Job.Main.Host is { } host)
            await host.CopyAsync(build.Report(Why));

        build.Job.Main.ShowToast(Tr.T(
            "Copied: the version, this PC's memory and GPU, the settings and the log's last 200 lines."));
    }

    /// <summary>
    /// Exactly what the post will carry, made once.
    /// </summary>
    public string SentText => sentText ??=
        BuildReports.Json(build.Failure(Why, outcome, auto: false));

    public bool ShowSent
    {
        get => showSent;
        set { if (Set(ref showSent, value)) Raise(nameof(SentButton)); }
    }

    public string SentButton => Tr.T(showSent ? "Hide what is sent" : "Show what is sent");

    /// <summary>
    /// Once the post has answered Sent, the button stays off for good; Duplicate, Limited and the
    /// other outcomes leave it on for another try.
    /// </summary>
    public bool CanSend => !sending && answer?.Outcome != BuildReports.Outcome.Sent;

    public string SendLabel => Tr.T(sending ? "Sending…"
        : answer?.Outcome == BuildReports.Outcome.Sent ? "Sent" : "Send to the team");

    /// <summary>What that tap answered, under the button.</summary>
    public string SendSaid => answer?.Outcome switch
    {
        BuildReports.Outcome.Sent => Tr.T("Sent. Thank you: the team sees how often this happens and on which PCs."),
        BuildReports.Outcome.Limited => Tr.T("The server has had many new reports this hour. Try again later."),
        BuildReports.Outcome.Duplicate => Tr.F("The server refused the report: {0}", answer.Detail ?? ""),
        null => Tr.T("Posts the report below publicly on Longshot's build-failures issue at " +
            "git.example, for the team. Nothing is sent until you press it."),
        _ => Tr.F("The report could not be sent: {0}", answer!.Detail ?? ""),
    };

    public bool HasLink => answer?.Link != null;

    private async Task Send()
    {
        // Turned on before the post and raised with SendCommand.Changed, so the button greys out
        // and a second tap cannot post the report twice while the first is on its way.
        sending = true;
        RaiseAll(nameof(CanSend), nameof(SendLabel));
        SendCommand.Changed();

        try
        {
            // Posts SentText, which is made on first read and kept, so the post carries exactly
            // the text shown under "Show what is sent", even if the log grows in between.
            answer = await BuildReports.SendAsync(
                BuildReports.Http, SentText, CancellationToken.None,
                "https://reports.example/telemetry/build");
        }
        finally
        {
            // In finally, so the button comes back even when the post throws; answer then keeps
            // its earlier value, null on a first try, and Send can be tapped again.
            sending = false;

            RaiseAll(nameof(CanSend), nameof(SendLabel), nameof(SendSaid),
                nameof(HasLink));
            SendCommand.Changed();
        }
    }
}

/// <summary>
/// How much of the log shows: each choice shows that level and the more
/// severe ones; Shows gives their colours.
/// </summary>
public sealed record LogLevelChoice(LogLevel Level, string Name)
{
    /// <summary>
    /// Built once per process; the names are not read again after that.
    /// </summary>
    public static IReadOnlyList<LogLevelChoice> All { get; } =
        LogLevels.All.Select(l => new LogLevelChoice(l, LogLevels.Name(l))).ToList();

    public static LogLevelChoice Of(LogLevel level) =>
        All.First(c => c.Level == level);

    public IReadOnlyList<Avalonia.Media.IBrush> Shows =>
        LogLevels.All.Where(l => l <= Level)
            .Select(Controls.LogColors.Of).ToList();

    public override string ToString() => Name;
}

/// <summary>One row in Home's list, already turned into words.</summary>
public sealed class BuildItemViewModel : ViewModelBase
{
    private readonly HomeViewModel home;
    private bool selected;

    public BuildItemViewModel(HomeViewModel home, BuildEntry entry, bool built, string? update,
        IReadOnlyList<SaveSlot> saves, bool deleting = false)
    {
        this.home = home;
        Entry = entry;
        IsBuilt = built;
        Update = update;
        Saves = saves;
        IsDeleting = deleting;

        SelectCommand = new Command(() => home.Select(this));
        // IsDeleting is fixed for the row's life, so these checks never change on one row.
        PlayCommand = new Command(() => home.Play(this),
            () => IsBuilt && !IsDeleting);
        SetDefaultCommand = new Command(() => home.SetDefault(this),
            () => !IsDeleting);
        DeleteCommand = new Command(() => home.AskDelete(this),
            () => !IsDeleting);
        SavesCommand = new Command(() => home.Main.ShowSaves(),
            () => !IsDeleting);
        FolderCommand = new Command(() => home.Main.Host?.Open(Entry.Folder));
    }

    public bool IsDeleting { get; }

    public BuildEntry Entry { get; }

    /// <summary>
    /// The saves this build would play.
    /// </summary>
    public IReadOnlyList<SaveSlot> Saves { get; }

    /// <summary>
    /// The version in its shown form, or the build's name when it has none.
    /// </summary>
    public string Version
    {
        get
        {
            var v = Entry.Version;
            return v == null ? Entry.Name : Versions.Shown(v);
        }
    }

    /// <summary>
    /// The three flags below compare this with "stable", "nightly" and "pr"; a channel with any
    /// other name sets none of them.
    /// </summary>
    public string Channel => UpdatePolicy.ChannelOf(Entry.Channel, Entry.Version);

    public bool IsRelease => Channel == "stable";

    public bool IsNightly => Channel == "nightly";

    public bool IsPullRequest => Channel == "pr";

    public bool IsDefault => Entry.Default;

    public bool IsBuilt { get; }

    public string? Update { get; }
    public bool HasUpdate => Update != null;

    public string Meta
    {
        get
        {
            // The build's time is turned to local time and compared with now; Meta is raised only
            // by RaiseMeta, not as time passes.
            var parts = new List<string> { Tr.F("Built {0}", Durations.Day(Entry.Updated.LocalDateTime, DateTime.Now)) };

            if (!IsBuilt)
                parts.Add(Tr.T("not built"));

            // A pull request's build says so once its pull request is
            // closed — only when the list of pulls is known.
            if (Versions.PullRequestOf(Entry.Version) is (int number, _)
                && home.Main.Service.Pulls != null
                && home.Main.Service.PullRequestOf(number) == null)
            {
                parts.Add(Tr.T("its pull request is closed"));
            }

            // A build with no size recorded leaves the size out.
            if (Entry.Bytes is long bytes)
                parts.Add(Durations.Size(bytes));

            // The separator itself is translated, so it follows the language like the words.
            return string.Join(Tr.T(", "), parts);
        }
    }

    public bool IsSelected
    {
        get => selected;
        set
        {
            if (Set(ref selected, value))
                RaiseAll(nameof(ShowActions), nameof(ShowOtherActions), nameof(ShowDefaultNote));
        }
    }

    public bool ShowActions => selected;

    /// <summary>
    /// Only for a selected build that is not the default already.
    /// </summary>
    public bool ShowOtherActions => selected && !IsDefault;

    /// <summary>
    /// The default's note, for the selected default.
    /// </summary>
    public bool ShowDefaultNote => selected && IsDefault;

    /// <summary>
    /// The default shows no ring.
    /// </summary>
    public bool ShowRing => !IsDefault;

    /// <summary>Meta/icon/glyph hide while the row is being deleted.</summary>
    public bool ShowMeta => !IsDeleting;

    public bool ShowUpdateBadge => HasUpdate && !IsDeleting;

    /// <summary>The line shown while the row is being deleted.</summary>
    public string DeletingText => Tr.F("Deleting {0}…", Version);

    /// <summary>The first row has no separator.</summary>
    public bool IsFirst { get; set; }

    /// <summary>
    /// A hairline above every row but the first, as the thickness the
    /// row's border wears.
    /// </summary>
    public Avalonia.Thickness Separator =>
        IsFirst ? new Avalonia.Thickness() : new Avalonia.Thickness(0, 1, 0, 0);

    /// <summary>
    /// Refreshes the Meta line, whose words depend on the language.
    /// </summary>
    public void RaiseMeta() => Raise(nameof(Meta));

    public Command SelectCommand { get; }

    public Command PlayCommand { get; }

    public Command SetDefaultCommand { get; }

    public Command DeleteCommand { get; }

    public Command SavesCommand { get; }

    public Command FolderCommand { get; }
}

/// <summary>
/// A track to choose from; Name is translated each time it is read.
/// </summary>
public sealed class TrackChoice : ViewModelBase
{
    private readonly string id;

    private readonly string name;

    public TrackChoice(string id, string name)
    {
        this.id = id;
        this.name = name;
    }

    public string Id => id;

    /// <summary>
    /// Translated on every read, so a new language shows the next time the name is read.
    /// </summary>
    public string Name => Tr.T(name);
}

/// <summary>One row in Update's version list, already turned into words.</summary>
public sealed class VersionChoice : ViewModelBase
{
    private readonly string tag;

    private bool installed;
    private bool hasUpdate;
    private string note;
    private string? label;

    public VersionChoice(string tag)
    {
        this.tag = tag;
        note = "";
    }

    /// <summary>
    /// The version's tag, fixed for the row's life.
    /// </summary>
    public string Tag => tag;

    /// <summary>
    /// The label when there is one, else the tag in its shown form.
    /// </summary>
    public string Shown => label ?? Versions.Shown(tag);

    /// <summary>
    /// A label shown instead of the tag, when known.
    /// </summary>
    public string? Label
    {
        get => label;
        // Shown is raised too, since it falls back to the tag only while Label is null.
        set { if (Set(ref label, value)) Raise(nameof(Shown)); }
    }

    public bool Installed
    {
        get => installed;
        set => Set(ref installed, value);
    }

    /// <remarks>"default", "newest" or "", already translated.</remarks>
    public string Note
    {
        get => note;
        set => Set(ref note, value);
    }

    public bool HasUpdate
    {
        get => hasUpdate;
        set => Set(ref hasUpdate, value);
    }

    public void Show(TrackVersion version, bool isDefault, bool hasUpdate)
    {
        Installed = version.Installed;
        // A default version reads "default" even when it is also the newest.
        Note = isDefault ? Tr.T("default") : version.Newest ? Tr.T("newest") : "";
        HasUpdate = hasUpdate;
    }
}
