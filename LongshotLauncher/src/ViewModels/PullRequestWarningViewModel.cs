using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// A pull request to build, the kind of job, and the version it is built in place of, if any.
/// </summary>
public sealed record PullRequestBuild(PullRequest Pr, JobKind Kind, BuildEntry? Replaces);

/// <summary>
/// Asked before a pull request is built: what it is, who made or approved it, and what it replaces.
/// </summary>
public sealed class PullRequestWarningViewModel : ViewModelBase
{
    private readonly MainViewModel main;
    public PullRequestBuild Build { get; }
    private PullRequest Pr => Build.Pr;

    public PullRequestWarningViewModel(MainViewModel main, PullRequestBuild build)
    {
        this.main = main;
        Build = build;
        CancelCommand = new Command(() => main.Modal = null);
        ReadCommand = new Command(() => main.Host?.Open(build.Pr.Page));
        GoCommand = new Command(() =>
        {
            // A trusted pull request starts at once. Any other one gets a second confirmation
            // window first.
            if (build.Pr.Trusted) PullRequestConfirmViewModel.Start(main, build);
            else main.Modal = new PullRequestConfirmViewModel(main, build);
        });
    }

    public string Title => Tr.F("Build pull request #{0}?", Pr.Number);
    public string PrTitle => Pr.Title.Length > 0 ? Pr.Title : Tr.F("Pull request #{0}", Pr.Number);
    public string PrMeta => Pr.Author.Length > 0
        ? Tr.F("by {0} · at {1}", Pr.Author, Pr.Head[..8])
        : Tr.F("at {0}", Pr.Head[..8]);
    public bool Trusted => Pr.Trusted;
    /// <summary>
    /// Whenever the push is not approved, the third text is used. That text names the author as a
    /// BigBean.
    /// </summary>
    public string TrustText => Pr.Approved && Pr.ApprovedBy.Count > 0
        ? Tr.F("A BigBean approved this push for the Test Farm ({0}).", string.Join(", ", Pr.ApprovedBy))
        : Pr.Approved ? Tr.T("A BigBean approved this push for the Test Farm.")
        : Tr.F("{0} is a BigBean, one of the people who review Longshot's changes.", Pr.Author);
    public string? ReplacesText => Build.Replaces is { } version
        ? Tr.F("It is built in place of {0}, in its folder.", version.Version is { } number ? Versions.Shown(number) : version.Name)
        : null;
    public bool HasReplaces => ReplacesText is not null;
    public string GoText => Pr.Trusted ? Tr.T("Build it") : Tr.T("Continue");
    public Command CancelCommand { get; }
    public Command ReadCommand { get; }
    public Command GoCommand { get; }
}
