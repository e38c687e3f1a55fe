using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public sealed class HomeViewModel : ViewModelBase
{
    private string? notice;
    private bool checkAgain;

    // Set when the user asked for the check themselves.
    private bool asked;
    private bool listed;
    private string? checkProblem;

    /// <summary>
    /// The track the version list below is showing. It is not always the default
    /// channel's: a build's own version list appears when you click the build.
    /// Null falls back to the default build's track until a list is asked for.
    /// </summary>
    private string? pickTrack;

    /// <summary>The version the list below has selected.</summary>
    private string? pickTag;

    private bool loadingPulls;

    private readonly HashSet<string> deleting = new();
    private IReadOnlyList<Leftover> leftovers = [];
    private IReadOnlyList<InstanceFolders.Move> renames = [];

    public HomeViewModel(MainViewModel main)
    {
        Main = main;

        CheckCommand = new BusyCommand(CheckAsync);
        UpdateLauncherCommand = new BusyCommand(
            UpdateLauncherAsync,
            () => HasLauncherUpdate,
            e => Notice = Tr.F("The launcher could not update itself: {0}", e.Message));

        // Both busy commands feed BusyChanged, so every command that depends on them re-reads
        // CanExecute.
        CheckCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BusyCommand.IsBusy))
            {
                BusyChanged();
            }
        };
        UpdateLauncherCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BusyCommand.IsBusy))
            {
                BusyChanged();
            }
        };

        // Needs a newest version known on the default channel.
        BuildCommand = new Command(() => StartBuild(Service.DefaultChannel), () => NewestDefault is not null && CanStartBuild);
        ChannelCommand = new Command(() => Main.Modal = new ChannelPickerViewModel(Main, Service.DefaultChannel), () => CanStartBuild);
        DismissProblemCommand = new Command(() => Notice = null);
        CopyNoticeReportCommand = main.CopyReportCommand(() => Notice ?? "");
        CopyCheckReportCommand = main.CopyReportCommand(() => CheckFailed ? Tr.Sentences(CheckFailedText, CheckWhy) : Status);

        PlayDefaultCommand = new Command(
            () =>
            {
                if (Default is { } d)
                {
                    Play(d);
                }
            },
            () => Default is { IsBuilt: true, IsDeleting: false });

        GoCommand = new Command(Go, CanGo);
        RemoveCommand = new Command(
            () =>
            {
                if (HeroItem is { } hero)
                {
                    AskDelete(hero);
                }
            },
            () => HeroItem is { IsDeleting: false });
        UpdateDefaultCommand = new Command(
            () =>
            {
                if (TrackUpdateItem is { } behind)
                {
                    UpdateBuild(behind);
                }
            },
            () => CanStartBuild && TrackUpdateItem is { IsDeleting: false });

        SavesDefaultCommand = new Command(() => Main.ShowSaves());
        NfcCommand = new Command(Main.ShowNfc);
        CancelLauncherUpdateCommand = new Command(() => UpdateLauncherCommand.Cancel());
        NotesDefaultCommand = new Command(() =>
        {
            if (TrackUpdateItem is { } item)
            {
                ShowNotes(item);
            }
        });

        ReadPullRequestCommand = new Command(
            () =>
            {
                // The update the track is behind on comes first, else the picked tag.
                if (Versions.PullRequestOf(TrackUpdateItem?.Update ?? pickTag) is { } pr)
                {
                    Main.Host?.Open(PullRequests.PageOf(pr.Number));
                }
            },
            () => HasPickedPullRequest || TrackUpdateIsPullRequest);
        FindPullRequestCommand = new Command(() => Main.Modal = new PullRequestFindViewModel(Main), () => CanStartBuild);

        LauncherNotesCommand = new Command(ShowLauncherNotes, () => HasLauncherUpdate);
        CheckForUpdatesCommand = new Command(
            () =>
            {
                asked = true;
                _ = CheckReleasesAsync();
            },
            () => CanStartBuild);

        ImportHookshotCommand = new Command(() => Main.Modal = new HookshotImportViewModel(Main));
        NotNowHookshotCommand = new Command(() =>
        {
            Service.Settings.HookshotSavesAsked = true;
            // A failed save is ignored. The flag still holds in memory, so the offer stays gone
            // for this run but can return on the next start.
            try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            HookshotOffer = null;
        });

        ImportNx2naviCommand = new Command(() =>
        {
            // Navigated first so the picker opens over the saves page.
            var saves = new SavesViewModel(Main);
            Main.Navigate(saves);
            Main.Modal = new SavePickViewModel(saves, SaveMode.Import) { Pick = "nx2navi" };
        });
        NotNowNx2naviCommand = new Command(() =>
        {
            Service.Settings.Nx2naviSavesAsked = true;
            try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            Nx2naviOffer = null;
        });

        UseInstalledCommand = new Command(
            UseInstalled,
            () => !UpdateLauncherCommand.IsBusy && !deletingLeftovers && !renaming && deleting.Count == 0);
        NotNowInstalledCommand = new Command(() =>
        {
            Service.Settings.InstalledLauncherAsked = true;
            try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            InstalledOffer = null;
        });
        AddFolderCommand = new Command(
            () => _ = AddFolderAsync(),
            () => !UpdateLauncherCommand.IsBusy && !deletingLeftovers && !renaming && deleting.Count == 0);

        KeepLeftoversCommand = new Command(KeepLeftovers, () => !deletingLeftovers);
        DeleteLeftoversCommand = new Command(() => _ = DeleteLeftoversAsync(), () => !deletingLeftovers);
        KeepNamesCommand = new Command(KeepNames, () => !renaming);
        RenameFoldersCommand = new Command(() => _ = RenameFoldersAsync(), () => !renaming);
    }

    public MainViewModel Main { get; }

    private LauncherService Service => Main.Service;

    public ObservableCollection<BuildItemViewModel> Builds { get; } = new();
    public bool HasBuilds => Builds.Count > 0;
    public bool NoBuilds => Builds.Count == 0;

    /// <summary>The default version's row: the launcher focuses it when the list opens.</summary>
    public BuildItemViewModel? Default =>
        Builds.FirstOrDefault(b => b.IsDefault);

    /// <summary>The newest downloadable build on the default channel, as it is named, or null.</summary>
    public string? NewestDefault => Service.NewestOf(Service.DefaultChannel);

    public string NewestDefaultText => NewestDefault is { } v ? Versions.Shown(v) : "";

    /// <summary>The channel Install starts by default, and the one the button names.</summary>
    public string DefaultChannel => Service.DefaultChannel;

    public bool DefaultIsRelease => DefaultChannel == "stable";
    public bool DefaultIsNightly => DefaultChannel == "nightly";
    public bool KnowsNewest => NewestDefault is not null;

    // An X where the version should be tells you nothing: say what happened, on
    // the card and under the button, and offer the retry in two places.
    public bool CheckFailed => NewestDefault is null && Service.Checked;
    /// <summary>
    /// Until a newest version is known, Checked decides between waiting and failed. Both are false
    /// once one is known.
    /// </summary>
    public bool Checking => NewestDefault is null && !Service.Checked;

    /// <summary>Why the last check failed (git, or the download mirror), or empty.</summary>
    public string CheckWhy => Service.Releases.Unreachable ?? Service.Releases.Problem ?? checkProblem ?? "";

    public bool HasCheckWhy => CheckFailed && CheckWhy.Length > 0;

    /// <summary>Offer the information dump: git answered with the version list and still left this empty.</summary>
    public bool ShowCheckReport => CheckFailed && !ChannelEmpty;

    /// <summary>Git has nothing on the default channel yet (a fresh nightly channel is like this).</summary>
    public bool ChannelEmpty => CheckFailed && listed && CheckWhy.Length == 0;
    public string CheckFailedText =>
        ChannelEmpty
            ? Tr.F("No version is out on the {0} channel yet.", ChannelPickerViewModel.NameOf(DefaultChannel))
            : Tr.T("git.ralvirel.dev did not answer, so the version to build is not known.");

    /// <summary>
    /// The launcher's version picker: the tracks (stable, nightly, pull requests)
    /// and the versions built on the one picked. Picking one decides what the Go
    /// button below it does: play it, update to it, or compile it.
    /// </summary>
    public IReadOnlyList<TrackChoice> Tracks { get; } = ChannelPickerViewModel.All
        .Select(c => new TrackChoice(c.Id, c.Name))
        .Append(new TrackChoice("pr", Tr.N("Pull request")))
        .ToList();

    public ObservableCollection<VersionChoice> TrackVersions { get; } = new();
    public bool HasTrackVersions => TrackVersions.Count > 0;

    public TrackChoice? PickTrack
    {
        get => Tracks.FirstOrDefault(t => t.Id == pickTrack);
        set
        {
            // Null and the current track are ignored, so a view rebinding the selection does not
            // reset the pick.
            if (value is null || value.Id == pickTrack)
            {
                return;
            }

            pickTrack = value.Id;

            // Each track keeps its own choice; opening one falls to its newest.
            pickTag = null;
            ShowPick();

            // The load starts after ShowPick so the track shows at once. Choosing the track starts
            // it every time; LoadPullRequestsAsync guards the overlap.
            if (pickTrack == "pr")
            {
                _ = LoadPullRequestsAsync();
            }
        }
    }

    public VersionChoice? PickVersion
    {
        get => TrackVersions.FirstOrDefault(v => v.Tag == pickTag);
        set
        {
            if (value is null || value.Tag == pickTag)
            {
                return;
            }

            pickTag = value.Tag;

            // Picking a built version selects its row too.
            if (Plan?.Action == PickAction.Play && Plan.Build is { } built)
            {
                foreach (var b in Builds)
                {
                    b.IsSelected = b.Entry.Id == built.Id;
                }
            }

            RaisePick();
        }
    }

    /// <summary>What the picked track and version do with the Go button.</summary>
    public PickPlan? Plan => pickTrack is null || pickTag is null
        ? null
        : VersionPick.Plan(pickTrack, pickTag, Service.Registry.Builds, Builds.FirstOrDefault(b => b.IsSelected)?.Entry);

    /// <summary>The build the Go button acts on: the version the list is showing.</summary>
    public BuildItemViewModel? HeroItem =>
        Plan is { Action: PickAction.Play, Build: { } build }
            ? Builds.FirstOrDefault(x => x.Entry.Id == build.Id)
            : null;

    // One button, labelled and wired by what the picked version needs. Play (and
    // Remove) show only while the version is built.
    public bool GoIsPlay => Plan?.Action == PickAction.Play;
    public bool GoIsBuild => Plan is { Action: not PickAction.Play };
    public bool ShowRemove => HeroItem is not null;
    public string GoText => Plan switch
    {
        { Action: PickAction.Play } => Tr.T("Play"),
        { Action: PickAction.Replace } p when IsPullRequestTrack =>
            Tr.F("Switch to #{0}", Versions.PullRequestOf(p.Version)!.Value.Number),
        { Action: PickAction.Replace } p =>
            Tr.F(p.Older ? "Go back to {0}" : "Update to {0}", Versions.Shown(p.Version)),
        { Action: PickAction.Build } p when IsPullRequestTrack =>
            Tr.F("Build #{0}", Versions.PullRequestOf(p.Version)!.Value.Number),
        { Action: PickAction.Build } p => Tr.F("Build {0}", Versions.Shown(p.Version)),
        _ => Tr.T("Play"),
    };

    public string HeroNote => Plan switch
    {
        null when IsPullRequestTrack => loadingPulls
            ? Tr.T("Asking Beanstalk for the pull requests…")
            : Service.Pulls is null
                ? Tr.T("Beanstalk did not answer, so the pull requests are not known.")
                : Tr.T("No pull request a BigBean wrote or approved is open. Find one by its number."),
        { Action: PickAction.Play } when HeroItem is { } d =>
            Tr.F(d.IsDefault ? "Your default version. {0}." : "Installed. {0}.", BuildLine(d)),
        { Action: PickAction.Replace, Build: { } replaceBuild } p when IsPullRequestTrack =>
            Tr.F(
                "{0} is built from its source on this PC, in place of {1}, in its folder.",
                Versions.Shown(p.Version), replaceBuild.Version is { } version ? Versions.Shown(version) : replaceBuild.Name),
        { Action: PickAction.Replace, Build: { } replaceBuild } p =>
            Tr.F(
                p.Older
                    ? "{0} is built in place of {1}, in its folder. Update brings the newest back whenever you want it."
                    : "{0} is built in place of {1}, in its folder.",
                Versions.Shown(p.Version),
                replaceBuild.Version is { } version ? Versions.Shown(version) : replaceBuild.Name),
        { Action: PickAction.Build } when IsPullRequestTrack =>
            Tr.T("Built from its source on this PC, in about 15 to 30 minutes, with the newest nightly's tools."),
        { Action: PickAction.Build } =>
            Tr.T("Nothing on this track yet: it is built into a folder of its own, in about 15 to 30 minutes."),
        _ => Tr.T("Its versions show once git.ralvirel.dev answers."),
    };

    private static string BuildLine(BuildItemViewModel d)
    {
        var b = d.Entry;
        var parts = new List<string> { Tr.F("Built {0}", Durations.Day(b.Updated.LocalDateTime, DateTime.Now)) };
        if (GameFolder.Language(b.Folder) is { } language)
        {
            parts.Add(Tr.T(Languages.NameOf(language)));
        }

        if (b.Dlss ?? GameFolder.HasDlss(b.Folder))
        {
            parts.Add("NVIDIA DLSS");
        }

        if (b.Fsr == true)
        {
            parts.Add("AMD FSR 4");
        }

        if (b.Xess == true)
        {
            parts.Add("Intel XeSS");
        }

        if (!d.IsBuilt)
        {
            parts.Add(Tr.T("not built: its game is missing"));
        }

        return string.Join(Tr.T(", "), parts);
    }

    /// <summary>
    /// The saves, under the Play button. Saves are shared between versions, so
    /// this is what is at stake whichever one is being played.
    /// </summary>
    public string HeroSaves => Default is { } d
        ? SaveText.Short(d.Saves, DateTime.Now)
        : "";

    /// <summary>The version list's picked track, and its row for the build on it.</summary>
    public bool PickHasUpdate => PickVersion?.HasUpdate ?? false;
    public bool HeroHasUpdate => HeroItem?.HasUpdate ?? false;

    /// <summary>
    /// The build the card's Update button updates: the one the version list is
    /// showing, else the default build when it is behind, else any build the
    /// track is behind on. Null with nothing behind.
    /// </summary>
    private BuildItemViewModel? TrackUpdateItem =>
        HeroItem is { HasUpdate: true } item
            ? item
            : pickTrack is null
                ? null
                : Builds
                    .Where(b => b.HasUpdate && !b.IsDeleting && VersionPick.TrackOf(b.Entry) == pickTrack)
                    .OrderByDescending(b => b.IsDefault)
                    .FirstOrDefault();

    public bool HasTrackUpdate => TrackUpdateItem is not null;

    /// <summary>The newest download its track is behind on: the version, or the pull request.</summary>
    public string TrackUpdate =>
        TrackUpdateItem?.Update is not { } update
            ? ""
            : Versions.PullRequestOf(update) is { } pr
                ? Tr.F("#{0} has a newer push: {1}", pr.Number, pr.Commit)
                : Tr.F("{0} is out", Versions.Shown(update));

    public bool TrackUpdateIsPullRequest => TrackUpdateItem?.IsPullRequest ?? false;

    public bool IsPullRequestTrack => pickTrack == "pr";

    /// <summary>The pull request the track picker is on, open or not, or null.</summary>
    public PullRequest? PickedPullRequest =>
        IsPullRequestTrack
            && Versions.PullRequestOf(pickTag) is { } pick
                ? Service.PullRequestOf(pick.Number)
                : null;

    public bool HasPickedPullRequest => IsPullRequestTrack && Versions.IsPullRequest(pickTag);
    public bool PullRequestTrusted => PickedPullRequest?.Trusted ?? false;
    public bool PullRequestUntrusted => PickedPullRequest is { Trusted: false };

    public string PullRequestTrust => PickedPullRequest is { } pr
        ? pr.Approved
            ? Tr.F("by {0} · approved for the Test Farm", pr.Author)
            : pr.AuthorBigBean
                ? Tr.F("by {0}, a BigBean", pr.Author)
                : Tr.F("by {0} · not approved by a BigBean", pr.Author)
        : HasPickedPullRequest && Service.Pulls is not null
            ? Tr.T("Its pull request is closed.")
            : "";

    public Command ReadPullRequestCommand { get; }
    public Command FindPullRequestCommand { get; }

    private async Task LoadPullRequestsAsync()
    {
        // One load at a time, so a second switch to the track while it runs does nothing.
        // loadingPulls drives HeroNote's waiting line, hence RaisePick before the await.
        if (loadingPulls)
        {
            return;
        }

        loadingPulls = true;
        RaisePick();

        try
        {
            await Service.PullRequestsAsync();
        }
        finally
        {
            // Reset even when the load throws. Refresh reruns ShowPick with whatever pull requests
            // are known by then.
            loadingPulls = false;
            Refresh();
        }
    }

    /// <summary>Opens the version list on one pull request, from the finder.</summary>
    public void PickPullRequest(PullRequest pr)
    {
        pickTrack = "pr";
        // The tag of a build already registered for that number wins over pr.Tag. The picker then
        // lands on the built version, and Plan offers Play or Update.
        pickTag = Service.Registry.Builds.Select(b => b.Version)
            .FirstOrDefault(v => Versions.PullRequestOf(v)?.Number == pr.Number)
            ?? pr.Tag;
        ShowPick();
    }

    /// <summary>
    /// Builds or updates to a pull request: one built already is rebuilt, any
    /// other is shown with its warning first.
    /// </summary>
    private void AskPullRequest(string tag, JobKind kind, BuildEntry? replaces)
    {
        if (Versions.PullRequestOf(tag) is not { } pick)
        {
            return;
        }

        // A pull request already built: build it again is no different to
        // updating to it, and the update page names it.
        if (Service.Registry.Builds.FirstOrDefault(b => b.Version == tag) is { } built)
        {
            Main.StartWizard(JobKind.Rebuild, "pr", tag, built);
            return;
        }

        // Its details feed the warning: a pull request Beanstalk does not list gets a notice instead.
        if (Service.PullRequestOf(pick.Number) is not { } pr)
        {
            Notice = Tr.F("#{0} is not open any more, or Beanstalk did not answer.", pick.Number);
            return;
        }

        Main.Modal = new PullRequestWarningViewModel(Main, new PullRequestBuild(pr, kind, replaces));
    }

    /// <summary>How many builds are made and what they take on disk: the bottom line.</summary>
    public string Footer
    {
        get
        {
            var count = Builds.Count;
            // Counted is preferred over Bytes, but a row counts only while Bytes is set. E.g. rows
            // of 3 GB and unmeasured total 3 GB. A total of 0 drops the size from the line.
            var bytes = Builds.Where(b => b.Entry.Bytes is not null).Sum(b => b.Entry.Counted ?? b.Entry.Bytes!.Value);
            var folder = ShownPath.Of(Service.BuildsFolder);

            return bytes > 0
                ? Tr.P(count, "1 instance uses {1} in {2}.", "{0} instances use {1} in {2}.", Durations.Size(bytes), folder)
                : Tr.P(count, "1 instance in {1}.", "{0} instances in {1}.", folder);
        }
    }

    /// <summary>
    /// The list's problem note: the build that would not delete, the games that
    /// could not be moved. Never introductions: what the list shows is what the
    /// card says.
    /// </summary>
    public string? Notice
    {
        get => notice;
        set
        {
            // Set returns false when the value is unchanged, so the same notice assigned again is
            // neither raised nor logged twice.
            if (!Set(ref notice, value))
            {
                return;
            }

            Raise(nameof(HasNotice));

            if (value is not null)
            {
                LauncherLog.Add("shown on Home: " + value);
            }
        }
    }

    public bool HasNotice => notice is not null;
    public bool ShowLeftPanel => HasBuilds;

    /// <summary>
    /// The updates line. Only a check's failure or a retry goes here: the other
    /// news is silence. A check that found nothing new used to say so, and that
    /// line had no work of its own: a newer launcher and a version update both
    /// arrive through the same check.
    /// </summary>
    public string Status
    {
        get => status;
        set
        {
            if (Set(ref status, value))
            {
                RaiseAll(nameof(ShowStatus), nameof(ShowStatusReport));
            }
        }
    }

    /// <summary>Only a failure gets the report button: silence and success do not.</summary>
    public bool ShowStatusReport => ShowStatus && statusFailed;

    public Command CopyNoticeReportCommand { get; }
    public Command CopyCheckReportCommand { get; }

    private string status = "";
    private bool statusFailed;

    public Command BuildCommand { get; }
    public Command ChannelCommand { get; }
    public Command DismissProblemCommand { get; }

    /// <summary>The retry: watched, so the card says what it is doing and what went wrong.</summary>
    public BusyCommand CheckCommand { get; }
    public Command CheckForUpdatesCommand { get; }

    /// <summary>The card's retry is the check itself, one command shared with the menu item.</summary>
    public BusyCommand RetryCheckCommand => CheckCommand;
    public Command PlayDefaultCommand { get; }
    public Command UpdateDefaultCommand { get; }
    public Command SavesDefaultCommand { get; }
    public Command NfcCommand { get; }

    /// <summary>
    /// The launcher's own update: the watched command. Informing people is not doing
    /// it: the line it writes and the button that starts it must vanish the moment
    /// it starts, or they read as still queued while the work already runs.
    /// </summary>
    public BusyCommand UpdateLauncherCommand { get; }

    /// <summary>The notes button on the Update default line.</summary>
    public Command NotesDefaultCommand { get; }

    /// <summary>The notes button on a launcher update's own line.</summary>
    public Command LauncherNotesCommand { get; }
    public Command CancelLauncherUpdateCommand { get; }

    /// <summary>The status line's activity row: a manual check, not the start-up one.</summary>
    public bool ShowCheckLine => CheckCommand.IsBusy && !Checking;

    /// <summary>
    /// The status line: hidden while a check runs (its activity line holds the
    /// same words) and empty, so a failed check cannot strand stale words.
    /// </summary>
    public bool ShowStatus => !CheckCommand.IsBusy && !string.IsNullOrEmpty(status);

    /// <summary>
    /// A build can start: no check or launcher update is running, and no
    /// leftover deletion or folder move is under way.
    /// </summary>
    public bool CanStartBuild =>
        !CheckCommand.IsBusy
        && !UpdateLauncherCommand.IsBusy
        && !deletingLeftovers
        && !renaming;

    private void BusyChanged()
    {
        BuildCommand.Changed();
        CheckForUpdatesCommand.Changed();
        ChannelCommand.Changed();
        UpdateDefaultCommand.Changed();
        GoCommand.Changed();
        FindPullRequestCommand.Changed();

        AddFolderCommand.Changed();
        UseInstalledCommand.Changed();

        RaiseAll(nameof(CanStartBuild), nameof(ShowCheckLine), nameof(ShowStatus), nameof(ShowStatusReport));
    }

    // Hookshot's saves, offered once: someone switching alongside it should not
    // have to hunt their game folder down for twenty progress files.
    public Command ImportHookshotCommand { get; }
    public Command NotNowHookshotCommand { get; }

    // nx2navi's saves, offered once, like Hookshot's above.
    public Command ImportNx2naviCommand { get; }
    public Command NotNowNx2naviCommand { get; }

    private string? nx2naviOffer;

    /// <summary>The nx2navi offer's line, or null.</summary>
    public string? Nx2naviOffer
    {
        get => nx2naviOffer;
        set
        {
            if (Set(ref nx2naviOffer, value))
            {
                Raise(nameof(HasNx2naviOffer));
            }
        }
    }

    public bool HasNx2naviOffer => nx2naviOffer is not null;

    private void OfferNx2navi()
    {
        // Cleared first, so a repeated Open hides an offer that no longer applies.
        Nx2naviOffer = null;

        if (Service.Settings.Nx2naviSavesAsked)
        {
            return;
        }

        try
        {
            var set = Saves.Emulator(Service.SaveEnv).FirstOrDefault(s => s.Owner == "nx2navi" && s.Found);
            if (set is null)
            {
                return;
            }

            // Only profiles holding at least one save count.
            var live = set.Profiles.Select(p => Saves.Describe(p.Path)).Where(s => s.Count > 0).ToList();
            if (live.Count > 0)
            {
                var folder = ShownPath.Of(set.Folder);
                Nx2naviOffer = live.Count > 1
                    ? Tr.P(live.Count,
                        "Found saves in 1 profile in {1}. Copy them into Longshot? The originals stay where they are.",
                        "Found saves in {0} profiles in {1}. Copy them into Longshot? The originals stay where they are.",
                        folder)
                    : Tr.F(
                        "Found {0} in {1}. Copy them into Longshot? The originals stay where they are.",
                        SaveText.Long(live[0], DateTime.Now),
                        folder);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SaveFailure)
        {
            // Scanning is best-effort; the saves page will show what it can.
        }
    }

    // The launcher found installed on this PC: offered once, like the other imports.
    public Command UseInstalledCommand { get; }
    public Command NotNowInstalledCommand { get; }

    /// <summary>Lists a folder of the builds' own, and saves copied in with them.</summary>
    public Command AddFolderCommand { get; }

    private OtherLauncher? installed;
    private string? installedOffer;

    /// <summary>The installed-launcher offer's line, or null.</summary>
    public string? InstalledOffer
    {
        get => installedOffer;
        set
        {
            if (Set(ref installedOffer, value))
            {
                Raise(nameof(HasInstalledOffer));
            }
        }
    }

    public bool HasInstalledOffer => installedOffer is not null;

    private void OfferInstalled()
    {
        InstalledOffer = null;

        if (Service.Settings.InstalledLauncherAsked || Service.InstalledLauncher() is not { } other)
        {
            return;
        }

        installed = other;

        // What a click there would take across: the builds always, the saves when
        // they fit. Nothing to move means there is nothing to offer.
        var profiles = other.SavesFitIn(Service.SaveEnv) ? other.Profiles : [];
        var builds = other.Builds.Count > 0 ? Tr.P(other.Builds.Count, "1 build", "{0} builds") : null;
        var saves = profiles.Count > 0 ? SaveText.Long(Saves.Describe(profiles[0].Path), DateTime.Now) : null;

        if (builds is null && saves is null)
        {
            return;
        }

        InstalledOffer = builds is not null && saves is not null
            ? Tr.F("The launcher installed on this PC has {0} and saves ({1}). Use them here? Its builds stay where they are; its saves are copied.",
                builds, saves)
            : builds is not null
                ? Tr.F("The launcher installed on this PC has {0}. Use them here? They stay where they are.", builds)
                : Tr.F("The launcher installed on this PC has saves ({0}). Copy them here?", saves!);
    }

    private void UseInstalled()
    {
        if (installed is not { } other)
        {
            return;
        }

        // busy is carried out of the lambda, and stays true when TakeIn throws. While the other
        // launcher is busy, or its builds could not be taken in, the offer and its flag stay as
        // they are, so it can be tried again.
        var busy = true;
        Taken(() =>
        {
            var o = Service.TakeIn(other);
            busy = o.Busy;
            return o;
        });

        if (busy)
        {
            return;
        }

        Service.Settings.InstalledLauncherAsked = true;
        try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        InstalledOffer = null;
    }

    private async Task AddFolderAsync()
    {
        if (Main.Host is not { } host)
        {
            return;
        }

        var picked = await host.PickFolderAsync(
            Tr.T("A Longshot game folder, a folder of them, or a portable launcher's LongshotLauncher-data"), Service.BuildsFolder);

        if (picked is null)
        {
            return;
        }

        // Taken is false only when nothing was added, copied or left behind.
        if (!Taken(() => Service.AddFolder(picked)))
        {
            // Finds tells a folder that is already listed apart from one with no game in it.
            Notice = Service.Finds(picked)
                ? Tr.F("Everything in {0} is listed already.", picked)
                : Tr.F(
                    "No Longshot game to play in {0}. Pick a game folder (it holds the game Longshot built), a folder of them, or a portable launcher's LongshotLauncher-data.",
                    picked);
        }
    }

    /// <summary>Shows what one of the bulk adds found: same for both of them.</summary>
    private bool Taken(Func<OtherTaken> take)
    {
        OtherTaken taken;
        try
        {
            taken = take();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Notice = Tr.F("The builds could not be listed: {0}", e.Message);
            // True so the caller does not replace this notice with its own.
            return true;
        }

        if (taken.Added.Count > 0)
        {
            Main.ShowToast(taken.SavesCopied
                ? Tr.P(taken.Added.Count, "1 build listed, and its saves copied.", "{0} builds listed, and their saves copied.")
                : Tr.P(taken.Added.Count, "1 build listed.", "{0} builds listed."));
        }
        else if (taken.SavesCopied)
        {
            Main.ShowToast(Tr.T("Saves copied."));
        }

        if (taken.SavesLeft is not null)
        {
            Notice = taken.SavesLeft;
        }

        Refresh();
        // True when anything changed or a note is due.
        return taken.Added.Count > 0 || taken.SavesCopied || taken.SavesLeft is not null;
    }

    // Old versions an update left behind: nothing is in them the launcher needs
    // (saves live in the shared folder), so the offer is to delete them at once.
    public bool HasLeftoverOffer => leftovers.Count > 0;

    public Command KeepLeftoversCommand { get; }
    public Command DeleteLeftoversCommand { get; }

    public bool HasRenameOffer => renames.Count > 0;

    public Command KeepNamesCommand { get; }
    public Command RenameFoldersCommand { get; }

    /// <summary>
    /// A short summary of the folder move on offer; the details are in RenameOffer.
    /// </summary>
    public string RenameSummary => renames.Count == 0 ? "" : Tr.P(
        renames.Count,
        "Your instance uses the old folder layout. Move puts it in {1}; saves and settings go with it.",
        "{0} instances use the old folder layout. Move puts them in {1}; saves and settings go with them.",
        Path.Combine("<track>", "<version>"));

    public string RenameOffer => renames.Count == 0 ? "" : Tr.Sentences(
        Tr.P(renames.Count,
            "Your instance in {1} is in the old folder layout. New instances go in their track's folder, named after their version, and are renamed when they update.",
            "{0} of your instances are in the old folder layout: {1}. New instances go in their track's folder, named after their version, and are renamed when they update.",
            string.Join(Tr.T(", "), renames.Select(m => m.FromName))),
        Tr.F("Move puts them there ({0}). Saves, settings, shader caches and mods go with them, and the launcher's shortcuts keep working. A shortcut or Steam entry you made to the game's own program needs making again.",
            string.Join(Tr.T(", "), renames.Select(m => m.ToName))));

    private void OfferRenames()
    {
        IReadOnlyList<InstanceFolders.Move> found;
        try
        {
            found = InstanceFolders.Plan(Service.Registry, Service.BuildsFolder, Service.Platform, Service.Settings.KeptFolderNames);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            found = [];
        }

        ShowRenames(found);
    }

    public void ShowRenames(IReadOnlyList<InstanceFolders.Move> found)
    {
        renames = found;
        RaiseAll(nameof(HasRenameOffer), nameof(RenameSummary), nameof(RenameOffer));
    }

    private void KeepNames()
    {
        foreach (var m in renames)
        {
            // SameFolder keeps a second entry for one folder out of the list. KeepLeftovers does
            // the same for KeptFolders.
            if (!Service.Settings.KeptFolderNames.Any(k => BuildRegistry.SameFolder(k, m.From)))
            {
                Service.Settings.KeptFolderNames.Add(m.From);
            }
        }

        try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        ShowRenames([]);
    }

    private async Task RenameFoldersAsync()
    {
        if (renames.Count == 0 || renaming)
        {
            return;
        }

        // Files cannot be moved while the game runs: a lock is not worth the trouble of sorting.
        if (Saves.Running(Service.Platform).Contains(Saves.Longshot.Display))
        {
            Notice = Tr.T("Close Longshot first: its folders are not moved while a game runs.");
            return;
        }

        // Snapshot of the offer, which is cleared at the end whatever happens.
        var doing = renames;
        renaming = true;
        KeepNamesCommand.Changed();
        RenameFoldersCommand.Changed();
        // BusyChanged runs after the flag is set, so CanStartBuild, AddFolder and UseInstalled go
        // off during the move.
        BusyChanged();

        var failed = new List<string>();
        foreach (var m in doing)
        {
            try
            {
                // Each move runs off the UI thread. The service records it only after it
                // succeeded, and a failure does not stop the rest.
                await Task.Run(() => InstanceFolders.Rename(Service.Registry, m, Service.Platform, Service.SaveEnv));
                Service.FolderMoved(m.From, m.To);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed.Add(Tr.F("{0} could not be moved: {1}", m.From, e.Message));
            }
        }

        renaming = false;
        KeepNamesCommand.Changed();
        RenameFoldersCommand.Changed();

        // Unlocks AddFolder and UseInstalled, which the move held off.
        BusyChanged();
        // The offer is cleared even when some moves failed; the notice lists those.
        ShowRenames([]);

        if (failed.Count > 0)
        {
            Notice = string.Join("\n", failed);
        }
        else
        {
            Main.ShowToast(Tr.P(doing.Count, "Moved the folder.", "Moved the {0} folders."));
        }

        Refresh();
    }

    private string? hookshotOffer;

    /// <summary>The Hookshot offer's line, or null.</summary>
    public string? HookshotOffer
    {
        get => hookshotOffer;
        set
        {
            if (Set(ref hookshotOffer, value))
            {
                Raise(nameof(HasHookshotOffer));
            }
        }
    }

    public bool HasHookshotOffer => hookshotOffer is not null;

    private void OfferHookshot()
    {
        if (Service.Settings.HookshotSavesAsked)
        {
            return;
        }

        try
        {
            var found = HookshotSaves.Find(Service.SaveEnv)
                .Where(s => s.Valid)
                .ToList();

            if (found.Count > 0)
            {
                HookshotOffer = Tr.F(
                    "Found {0} in Hookshot. Copy them into Longshot? Hookshot keeps its own.",
                    SaveText.Long(found[0].Slots, DateTime.Now));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SaveFailure)
        {
            // Scanning is best-effort; the slot editor will show what it can.
        }
    }

    /// <summary>Whether another launcher is on offer. The upgrade itself runs on its notes' button.</summary>
    public bool HasLauncherUpdate => Service.LauncherUpdate is not null;

    /// <summary>Up, down, or sideways against the running launcher's version.</summary>
    private int LauncherUpdateOrder =>
        Service.LauncherUpdate is { } u ? SelfUpdate.Compare(u.Version, Service.OwnTag) : 0;

    /// <summary>
    /// Above zero means newer than the running launcher. Zero or below means the same version or an
    /// older one on the launcher's channel.
    /// </summary>
    public string LauncherUpdateHeading => LauncherUpdateOrder > 0
        ? Tr.T("A new launcher is out")
        : Tr.F("Another launcher on the {0} channel", ChannelPickerViewModel.NameOf(Service.LauncherChannel));

    public string LauncherUpdateButton => LauncherUpdateOrder > 0
        ? Tr.T("Update the launcher")
        : Tr.T("Switch to it");

    public string LauncherUpdateText => Service.LauncherUpdate is { } u
        ? LauncherUpdateOrder switch
        {
            > 0 => Tr.F("Longshot Launcher {0} is out (you have {1}).", Versions.Shown(u.Version), Versions.Shown(Service.OwnTag)),
            < 0 => Tr.F("Longshot Launcher {0} is available on {1}. It is older than yours ({2}).", Versions.Shown(u.Version), ChannelPickerViewModel.NameOf(Service.LauncherChannel), Versions.Shown(Service.OwnTag)),
            _ => Tr.F("Longshot Launcher {0} is available on {1} (you have {2}).", Versions.Shown(u.Version), ChannelPickerViewModel.NameOf(Service.LauncherChannel), Versions.Shown(Service.OwnTag)),
        }
        : "";

    public void Open(StartRequest start)
    {
        var problems = new List<string>();
        if (Service.Registry.Problem is { } registryProblem)
        {
            problems.Add(Tr.F("The list of builds could not be read (kept as builds.json.broken): {0}", registryProblem));
        }

        if (Service.Settings.Problem is { } settingsProblem)
        {
            problems.Add(Tr.F("The launcher's settings could not be read (kept as settings.json.broken): {0}", settingsProblem));
        }

        if (start.Problem is not null)
        {
            problems.Add(start.Problem);
        }

        // Double-clicked into a folder that never got its record: it is the build.
        if (start.Folder is not null && start.Kind == StartKind.Launch)
        {
            Service.Ensure(start.Folder);
        }

        // Assigned even with no problems: null clears a notice left from before.
        Notice = problems.Count > 0 ? string.Join("\n", problems) : null;

        // The builds found again in their folders. Their Version is taken as non-null in both
        // toasts.
        var recovered = Service.Relist();
        if (recovered.Count == 1)
        {
            Main.ShowToast(Tr.F("{0} was found in its own folder and is listed again.", Versions.Shown(recovered[0].Version!)));
        }
        else if (recovered.Count > 1)
        {
            Main.ShowToast(Tr.P(recovered.Count,
                "{0} versions were found in their own folders and are listed again: {1}.",
                "{0} versions were found in their own folders and are listed again: {1}.",
                string.Join(", ", recovered.Select(b => Versions.Shown(b.Version!)))));
        }

        // Every offer is worked out before the one Refresh that shows the list.
        OfferHookshot();
        OfferNx2navi();
        OfferInstalled();
        OfferLeftovers();
        OfferRenames();
        Refresh();
    }

    public void Refresh()
    {
        // Row objects are replaced below, so the selection is carried over by id, not by object.
        var selected = Builds.FirstOrDefault(b => b.IsSelected)?.Entry.Id;
        // ForgetGone is given the ids being deleted. The toast counts rows dropped because their
        // builds vanished.
        if (Service.ForgetGone(deleting) is { Count: > 0 } gone)
        {
            Main.ShowToast(Tr.P(gone.Count,
                "1 version was deleted outside the launcher, so it is no longer listed.",
                "{0} versions were deleted outside the launcher, so they are no longer listed."));
        }

        Builds.Clear();
        var slots = Service.SaveSlots();

        foreach (var b in Service.Registry.Builds)
        {
            var vm = new BuildItemViewModel(this, b, Service.IsBuilt(b), Service.UpdateFor(b), slots, deleting.Contains(b.Id));
            vm.IsSelected = b.Id == selected;
            // True only for the first row added.
            vm.IsFirst = Builds.Count == 0;
            Builds.Add(vm);
        }

        // Runs after the rows are rebuilt, because it reads Default and the rows' HasUpdate.
        ShowPick();

        RaiseAll(
            nameof(HasBuilds), nameof(NoBuilds), nameof(Default), nameof(ShowLeftPanel), nameof(HeroSaves), nameof(Footer),
            nameof(NewestDefault), nameof(NewestDefaultText), nameof(DefaultChannel),
            nameof(DefaultIsRelease), nameof(DefaultIsNightly), nameof(KnowsNewest),
            nameof(CheckFailed), nameof(CheckWhy), nameof(HasCheckWhy), nameof(ShowCheckReport), nameof(ChannelEmpty), nameof(CheckFailedText), nameof(Checking), nameof(ShowCheckLine),
            nameof(HasLauncherUpdate), nameof(LauncherUpdateText), nameof(LauncherUpdateHeading), nameof(LauncherUpdateButton));
        BuildCommand.Changed();
        PlayDefaultCommand.Changed();
        UpdateDefaultCommand.Changed();
        UpdateLauncherCommand.Changed();
        LauncherNotesCommand.Changed();

        Service.Measure(() =>
        {
            foreach (var b in Builds)
            {
                b.RaiseMeta();
            }

            Raise(nameof(Footer));
        });
    }

    /// <summary>
    /// Asked from the card. The status line at start-up stays silent unless
    /// something changed; this one always answers.
    /// </summary>
    public async Task CheckReleasesAsync()
    {
        // Two checks running at once would race on the releases and on the card.
        if (CheckCommand.IsBusy)
        {
            // A request that arrives during a check only raises a flag. The running call loops
            // once more when it ends, so any number of requests during one check collapse into a
            // single rerun. This caller returns at once and does not wait for that rerun.
            checkAgain = true;
            return;
        }

        do
        {
            checkAgain = false;
            await CheckCommand.RunAsync();
        }
        while (checkAgain);
    }

    /// <summary>
    /// The body of CheckCommand. Its IsBusy spans the whole method, and BusyChanged, ShowStatus and
    /// ShowCheckLine follow it.
    /// </summary>
    private async Task CheckAsync(BusyCommand busy, CancellationToken cancel)
    {
        busy.Report(Tr.T("Checking for updates…"));

        // A retry must look like one: without this the first check's verdict
        // sits there unchanged and the click looks like it did nothing.
        var wasAsked = asked;
        asked = false;
        // With no newest version known, Checked false turns CheckFailed off and Checking on. The
        // card then shows the check in progress instead of the old failure, and Refresh pushes
        // that before the await.
        Service.Checked = false;
        listed = false;
        checkProblem = null;
        Refresh();

        var any = false;
        statusFailed = false;
        try
        {
            // listed records that the version list answered. ChannelEmpty relies on it to tell
            // "nothing on this channel yet" apart from "no answer".
            any = listed = await Service.CheckReleasesAsync(default);
            // statusFailed is set before Status because Status's setter raises ShowStatusReport,
            // which must read the new value.
            statusFailed = !any;
            Status = any
                ? ""
                : Service.Releases.Unreachable is { } why
                    ? Tr.F("Updates were not checked. {0}", why)
                    : Service.Releases.Problem is { } parse
                        ? Tr.F("Updates were not checked: {0}", parse)
                        : Tr.T("Could not reach git.ralvirel.dev: updates were not checked.");
        }
        catch (Exception e)
        {
            // Without Checked set here, a thrown check would leave Checking true and the card
            // waiting forever.
            Service.Checked = true;
            checkProblem = e.Message;
            statusFailed = true;
            Status = Tr.F("Could not check for updates: {0}", e.Message);
        }

        LauncherLog.Add(any
            ? "update check: answered"
            : "update check failed: " + (Service.Releases.Unreachable ?? Service.Releases.Problem ?? checkProblem ?? "no version listed"));

        Refresh();

        // Only the user's own request outranks silence: someone who asked to be
        // told hears that nothing needs them.
        Raise(nameof(ShowStatusReport));
        // This runs after Refresh, so the rows carry any update this check found. "Up to date"
        // needs no launcher update and no row behind. The time is 24-hour HH:mm in the invariant
        // culture, e.g. 14:05.
        if (wasAsked && any)
        {
            if (!HasLauncherUpdate && !Builds.Any(b => b.HasUpdate))
            {
                Status = Tr.F("Everything is up to date, the launcher too. Checked at {0}.", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>Shows a failed check on the card with the reason given.</summary>
    public void ShowCheckFailed(string why)
    {
        // Marks the check done and failed. With no newest version the card shows CheckFailed with
        // this reason. Status is left untouched.
        Service.Checked = true;
        checkProblem = why;
        statusFailed = true;
        Refresh();
    }

    /// <summary>Selects a row and the version list's track, or turns the selection off again.</summary>
    public void Select(BuildItemViewModel b)
    {
        // Read before every row is cleared, so clicking the selected row turns it off. A row with
        // no version changes only the selection, not the list's track.
        var turnOn = !b.IsSelected;
        foreach (var other in Builds)
        {
            other.IsSelected = false;
        }

        b.IsSelected = turnOn;

        if (turnOn && b.Entry.Version is { } version)
        {
            pickTrack = VersionPick.TrackOf(b.Entry);
            pickTag = version;
            ShowPick();
        }
        else
        {
            RaisePick();
        }
    }

    /// <summary>Starts the build; a game that cannot start says so on the card.</summary>
    public void Play(BuildItemViewModel b)
    {
        try
        {
            var note = Service.Play(b.Entry);
            if (note is not null)
            {
                Notice = note;
                Refresh();
            }

            // The toast shows even when Play returned a notice.
            Main.ShowToast(Tr.F("Starting Longshot, {0}…", b.Version));
        }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException)
        {
            Notice = Tr.F("{0} could not start: {1}", b.Version, e.Message);
        }
    }

    /// <summary>Makes one build the Play now's build, the one behind the Go button.</summary>
    public void SetDefault(BuildItemViewModel b)
    {
        Service.SetDefault(b.Entry);

        // Play now and update now are the same build again: the list shows it.
        pickTrack = VersionPick.TrackOf(b.Entry);
        pickTag = b.Entry.Version;

        Refresh();
        Main.ShowToast(Tr.F("Play now starts {0}.", b.Version));
    }

    /// <summary>Opens the delete confirmation for a build.</summary>
    public void AskDelete(BuildItemViewModel b) =>
        Main.Modal = new DeleteViewModel(Main, b);

    /// <summary>Marks a build as being removed, or no longer, and refreshes the list.</summary>
    public void Deleting(BuildEntry b, bool on)
    {
        // HashSet Add and Remove return false for a duplicate or absent id, so a repeated call
        // refreshes nothing.
        if (on ? deleting.Add(b.Id) : deleting.Remove(b.Id))
        {
            // AddFolder and UseInstalled wait while a removal runs.
            AddFolderCommand.Changed();
            UseInstalledCommand.Changed();
            Refresh();
        }
    }

    public void ShowNotes(BuildItemViewModel b)
    {
        if (b.Update is not { } tag)
        {
            return;
        }

        ReleaseNotesViewModel.Show(Main, Product.Longshot, b.Entry.Version, tag, Service.NotesFor(b.Entry.Version, tag),
            Tr.T("Update"), CanStartBuild && !b.IsDeleting ? () => UpdateBuild(b) : null);
    }

    private void ShowLauncherNotes()
    {
        if (Service.LauncherUpdate is not { } update)
        {
            return;
        }

        ReleaseNotesViewModel.Show(Main, Product.Launcher, Service.OwnTag, update.Version, Service.LauncherNotes(),
            LauncherUpdateButton,
            UpdateLauncherCommand.CanExecute(null) ? () => UpdateLauncherCommand.Execute(null) : null);
    }

    private long?   leftoverFrees;
    private bool    deletingLeftovers;
    private bool    renaming;

    private void OfferLeftovers()
    {
        IReadOnlyList<Leftover> found;
        try
        {
            found = Service.FindLeftovers();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            found = [];
        }

        ShowLeftovers(found);
        if (leftovers.Count == 0)
        {
            return;
        }

        // Sizing the folders is slow: measure once, in the background, and update the offer's line.
        var measuring = leftovers;
        Task.Run(() =>
        {
            long? frees = null;
            try
            {
                frees = LauncherService.LeftoverFrees(measuring);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            // The result comes back through Ui.Post, so the fields and the raise happen on the UI
            // thread.
            Ui.Post(() =>
            {
                // ShowLeftovers and KeepLeftovers swap the list for a new object. A size measured
                // for an older list is dropped rather than shown under the new one.
                if (!ReferenceEquals(measuring, leftovers))
                {
                    return; // another start or a slot change replaced it
                }

                leftoverFrees = frees;
                Raise(nameof(LeftoverOffer));
            });
        });
    }

    /// <summary>Shows the folders an update left behind: the start-up scan's answer.</summary>
    public void ShowLeftovers(IReadOnlyList<Leftover> found, long? frees = null)
    {
        leftovers = found;
        // frees defaults to null, so a new list never shows an older list's size.
        leftoverFrees = frees;
        RaiseAll(nameof(HasLeftoverOffer), nameof(LeftoverOffer));
    }

    /// <summary>The leftover offer's line, with the space deleting them frees once it is measured.</summary>
    public string LeftoverOffer
    {
        get
        {
            if (leftovers.Count == 0)
            {
                return "";
            }

            var found = string.Join(Tr.T(", "), leftovers.Select(l => l.Shown));
            var folder = ShownPath.Of(Service.BuildsFolder);

            return Tr.Sentences(
                Tr.P(leftovers.Count,
                    "An update left the old version {1} in {2}, with no row in your versions. Nothing of yours is in it: your saves are in the shared folder.",
                    "Updates left {0} old versions in {2}, with no row in your versions: {1}. Nothing of yours is in them: your saves are in the shared folder.",
                    found, folder),
                leftoverFrees is { } bytes && bytes > 0 ? Tr.F("Delete frees {0}.", Durations.Size(bytes)) : "");
        }
    }

    private void KeepLeftovers()
    {
        foreach (var l in leftovers)
        {
            if (!Service.Settings.KeptFolders.Any(k => BuildRegistry.SameFolder(k, l.Folder)))
            {
                Service.Settings.KeptFolders.Add(l.Folder);
            }
        }

        try { Service.SaveSettings(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        leftovers = [];
        RaiseAll(nameof(HasLeftoverOffer), nameof(LeftoverOffer));
    }

    private async Task DeleteLeftoversAsync()
    {
        if (leftovers.Count == 0 || deletingLeftovers)
        {
            return;
        }

        // A game holds its own save file open: deleting under it fails on Windows and, for
        // the build that is running, on Linux too.
        if (Saves.Running(Service.Platform).Contains(Saves.Longshot.Display))
        {
            Notice = Tr.T("Close Longshot first: the old versions are not deleted while a game runs.");
            return;
        }

        // Snapshots of the list and its measured size. The final toast reports what was asked for
        // although the fields are cleared before it.
        var doing = leftovers;
        var frees = leftoverFrees;

        deletingLeftovers = true;
        KeepLeftoversCommand.Changed();
        DeleteLeftoversCommand.Changed();
        BusyChanged();

        Main.ShowToast(Tr.P(doing.Count, "Deleting the old version…", "Deleting the {0} old versions…"));

        var failed = new List<string>();
        var saved = new List<string>();
        foreach (var l in doing)
        {
            try
            {
                // Returns the backup's path when a save was kept, else null.
                if (await Task.Run(() => Service.DeleteLeftover(l)) is { } backup)
                {
                    // The folder holds a save file of its own: it was backed up
                    // rather than lost.
                    saved.Add(Tr.F("The save in {0} is backed up in {1}.", Path.Combine(l.Folder, "user", "save"), backup));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A save copy the disk refused is kept with the folder, so the
                // note carries where it was left.
                if (e is FolderNotDeleted { Backup: { } left })
                {
                    saved.Add(Tr.F("The save in {0} is backed up in {1}.", Path.Combine(l.Folder, "user", "save"), left));
                }

                failed.Add(Tr.F("{0} could not be deleted: {1}", l.Folder, e.Message));
            }
        }

        deletingLeftovers = false;
        KeepLeftoversCommand.Changed();
        DeleteLeftoversCommand.Changed();

        BusyChanged();

        leftovers = [];
        RaiseAll(nameof(HasLeftoverOffer), nameof(LeftoverOffer));

        if (failed.Count > 0 || saved.Count > 0)
        {
            // Backups come first, then failures. The notice appears when either exists.
            Notice = string.Join("\n", saved.Concat(failed));
        }

        // The toast needs every folder gone. Backed-up saves do not stop it.
        if (failed.Count == 0)
        {
            Main.ShowToast(frees is { } bytes && bytes > 0
                ? Tr.P(doing.Count, "Deleted the old version, {1} freed.", "Deleted the {0} old versions, {1} freed.", Durations.Size(bytes))
                : Tr.P(doing.Count, "Deleted the old version.", "Deleted the {0} old versions."));
        }

        Refresh();
    }

    private async Task UpdateLauncherAsync(BusyCommand busy, CancellationToken cancel)
    {
        busy.Report(Tr.T("Downloading the new launcher…"), 0, true);

        // The progress callback runs off the UI thread, so each report is posted back. p runs from
        // 0 to 1. Below 1 it shows as a percentage, e.g. 0.456 reads 46%; at 1 the line turns to
        // checking the download.
        await Task.Run(() => Service.UpdateLauncherAsync(p => Ui.Post(() =>
            busy.Report(p >= 1 ? Tr.T("Checking the download…") : Tr.F("Downloading the new launcher… {0}%", (int)Math.Round(p * 100)), p, p < 1)), cancel,
            step => Ui.Post(() => busy.Report(step, null, false))));

        // Reached only when the update returns. A throw skips it and goes to the handler given at
        // construction, which writes the notice.
        Main.Host?.Close();
    }

    /// <summary>The versions the picker offers, and what the Go button would do to them.</summary>
    private void ShowPick()
    {
        // With no track picked yet, the list opens on the default build's track, else on the
        // default channel.
        if (pickTrack is null)
        {
            pickTrack = Default?.Entry is { } d ? VersionPick.TrackOf(d) : Service.DefaultChannel;
            pickTag = Default?.Entry.Version;
        }

        var versions = Service.VersionsOn(pickTrack);
        // A pick that is not on this track falls back to the default build's version, then any
        // installed one, then the first listed. An empty track leaves it null, and Plan null with
        // it.
        if (pickTag is null || versions.All(v => v.Tag != pickTag))
        {
            pickTag = (versions.FirstOrDefault(v => v.Build?.Default == true)
                ?? versions.FirstOrDefault(v => v.Installed)
                ?? versions.FirstOrDefault())?.Tag;
        }

        var selected = Default?.Entry.Id;

        // Keyed like the list so a focus inside a row survives the rebuild.
        for (var i = TrackVersions.Count - 1; i >= 0; i--)
        {
            if (versions.All(v => v.Tag != TrackVersions[i].Tag))
            {
                TrackVersions.RemoveAt(i);
            }
        }

        // After the removals every remaining choice is in versions, and positions before i are
        // settled. A found choice therefore sits at i or later, and Move brings it to i. E.g. [b,
        // a] with versions [a, b]: a is found at 1 and moves to 0.
        for (var i = 0; i < versions.Count; i++)
        {
            var (choice, at) = TrackVersions.Select((c, n) => (c, n)).FirstOrDefault(x => x.c.Tag == versions[i].Tag);

            if (choice is null)
            {
                choice = new VersionChoice(versions[i].Tag);
                TrackVersions.Insert(i, choice);
            }
            else if (at != i)
            {
                TrackVersions.Move(at, i);
            }

            var build = versions[i].Build;
            // selected holds the default build's id, so the second argument marks the default
            // build's version. The third marks a built version whose row has an update.
            choice.Show(versions[i], selected is not null && build?.Id == selected, build is not null && Builds.Any(x => x.Entry.Id == build.Id && x.HasUpdate));

            // A version of a pull request carries its name in the picker, so option names every one.
            if (Versions.PullRequestOf(versions[i].Tag) is { } pull && Service.PullRequestOf(pull.Number) is { } pr)
            {
                // An empty title gives a null label. The note is filled only where Show left it
                // empty.
                choice.Label = pr.Title.Length > 0 ? $"#{pr.Number} · {pr.Title}" : null;
                if (choice.Note.Length == 0)
                {
                    choice.Note = pr.Approved ? Tr.T("approved") : pr.AuthorBigBean ? Tr.T("BigBean") : Tr.T("not approved");
                }
            }
        }

        Raise(nameof(HasTrackVersions));
        RaisePick();
    }

    private void RaisePick()
    {
        RaiseAll(
            nameof(PickTrack), nameof(PickVersion), nameof(GoText), nameof(GoIsPlay), nameof(GoIsBuild), nameof(ShowRemove), nameof(HeroNote),
            nameof(HeroHasUpdate), nameof(PickHasUpdate), nameof(HasTrackUpdate), nameof(TrackUpdate), nameof(IsPullRequestTrack),
            nameof(PickedPullRequest), nameof(HasPickedPullRequest), nameof(PullRequestTrust),
            nameof(PullRequestTrusted), nameof(PullRequestUntrusted), nameof(TrackUpdateIsPullRequest));
        ReadPullRequestCommand.Changed();
        GoCommand.Changed();
        RemoveCommand.Changed();
        UpdateDefaultCommand.Changed();
    }

    public Command GoCommand { get; }
    public Command RemoveCommand { get; }

    /// <summary>
    /// Update also waits for the replaced build's removal to finish. A null plan leaves Go off.
    /// </summary>
    private bool CanGo() => Plan switch
    {
        { Action: PickAction.Play } => HeroItem is { IsBuilt: true } d && !d.IsDeleting,
        { Action: PickAction.Replace, Build: { } b } => CanStartBuild && !deleting.Contains(b.Id),
        { Action: PickAction.Build } => CanStartBuild,
        _ => false,
    };

    private void Go()
    {
        switch (Plan)
        {
            case { Action: PickAction.Play } when HeroItem is { } hero:
                Play(hero);
                break;
            case { Action: PickAction.Replace, Build: { } replaced } p when IsPullRequestTrack:
                AskPullRequest(p.Version, JobKind.Update, replaced);
                break;
            case { Action: PickAction.Replace, Build: { } b } p:
                // pickTrack is non-null whenever Plan is, so the ! holds in every branch here.
                Main.StartWizard(JobKind.Update, pickTrack!, p.Version, b);
                break;
            case { Action: PickAction.Build } p when IsPullRequestTrack:
                AskPullRequest(p.Version, JobKind.Build, null);
                break;
            case { Action: PickAction.Build } p:
                // A Build plan can name a version a registered build already has. It then becomes
                // an update of that build, not a second instance.
                var built = Service.Registry.Builds.FirstOrDefault(x => x.Version == p.Version);
                Main.StartWizard(built is null ? JobKind.Install : JobKind.Update, pickTrack!, p.Version, built);
                break;
        }
    }

    /// <summary>The track's own update, on a channel track or a pull request.</summary>
    public void UpdateBuild(BuildItemViewModel b)
    {
        if (b.Update is not { } update)
        {
            return;
        }

        // Pull request updates always pass through AskPullRequest, and so through its warning or
        // its rebuild path.
        if (Versions.IsPullRequest(update))
        {
            AskPullRequest(update, JobKind.Update, b.Entry);
        }
        else
        {
            Main.StartWizard(JobKind.Update, b.Channel, update, b.Entry);
        }
    }

    public void StartBuild(string channel)
    {
        if (Service.NewestOf(channel) is not { } version)
        {
            return;
        }

        // Updating to the version a build is already compiled at adds no instance.
        var built = Service.Registry.Builds.FirstOrDefault(b => b.Version == version);
        Main.StartWizard(built is null ? JobKind.Install : JobKind.Update, channel, version, built);
    }
}
