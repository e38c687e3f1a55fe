using System.Text.Json;

namespace LongshotLauncher.Core;

// One open build pull request, read from GitHub. Number is the PR's number as
// GitHub shows it (the "#10" beside a PR's title), which is the PR page's
// address too, so the two always agree. Everything else the per-PR picker
// needs is what to show and whether to trust it.
public sealed record PullRequest(
    int Number, string Title, string Author, string Head, bool Draft,
    IReadOnlyList<string> Labels, bool AuthorBigBean, bool Approved,
    IReadOnlyList<string> ApprovedBy)
{
    // The version stamp this PR builds carry.
    public string Tag => Versions.PullRequestTag(Number, Head);

    // An author with write access, or an approving review. Either came from
    // people who could merge the change.
    public bool Trusted => AuthorBigBean || Approved;

    // The pull request's page on the web, which is its own address.
    public string Page => PullRequests.PageOf(Number);

    // Whether this is a build of this computer's kind, from its platform
    // labels. A PR with neither label builds on both, so the rule mentions
    // only the two that matter.
    public bool For(Platform platform)
    {
        // A label matches whatever its case.
        bool Has(string label) => Labels.Contains(label, StringComparer.OrdinalIgnoreCase);
        bool windows = Has("platform/windows");
        // A Steam Deck label counts as Linux.
        bool linux = Has("platform/linux") || Has("platform/steam-deck");
        // A Windows label alone means Windows only, and a Linux or Steam Deck label alone means
        // Linux only. Both labels or neither means both. Any platform other than Windows follows
        // the Linux rule.
        return platform == Platform.Windows ? windows || !linux : linux || !windows;
    }
}
