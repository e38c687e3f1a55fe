using System;
using System.Collections.Generic;
using System.Linq;

namespace LongshotLauncher.Core;

/// <summary>
/// What one track offers, for deciding what "get the newest" should do.
/// </summary>
public static class VersionPick
{
    /// <summary>
    /// The track a build was made on, under the names the picker offers.
    /// </summary>
    public static string TrackOf(BuildEntry build)
    {
        return UpdatePolicy.ChannelOf(build.Channel, build.Version);
    }

    /// <summary>
    /// The builds on a track.
    /// </summary>
    public static IReadOnlyList<BuildEntry> On(string track, IEnumerable<BuildEntry> builds)
    {
        // Ordinal string equality, so a build counts only when its track matches this name
        // exactly, case included.
        return builds.Where(b => TrackOf(b) == track).ToList();
    }

    /// <summary>
    /// The versions a track offers, newest first. For a channel these are the listed releases on it (the
    /// first one is the current one), followed by any installed build on the track under a tag the listing
    /// does not hold.
    /// </summary>
    public static IReadOnlyList<TrackVersion> Of(
        string track, IEnumerable<BuildEntry> builds, IEnumerable<ListedRelease>? listed, Product product)
    {
        var mine = On(track, builds);
        // Only a channel takes listed releases. The pull-request track, or a null listing, starts
        // from installed builds alone.
        IReadOnlyList<ListedRelease> releases = listed is not null && Versions.IsChannel(track)
            ? ReleaseManifest.OnChannel(listed, track, product)
            : Array.Empty<ListedRelease>();
        // The current flag goes to the first release in listing order, before the sort below, so
        // it need not end up first.
        var all = releases.Select((r, i) => new TrackVersion(r.Tag, r.Published, i == 0, BuildOf(r.Tag, mine))).ToList();
        // Builds with no version are left out, and two builds that share a tag give one entry.
        foreach (var tag in mine.Select(b => b.Version).OfType<string>().Distinct(StringComparer.Ordinal))
            if (all.All(r => r.Tag != tag)) all.Add(new TrackVersion(tag, null, false, BuildOf(tag, mine)));
        // Tags that Newer cannot order, such as a nightly against a release, compare equal, and
        // the stable sort keeps them in their order above.
        var byTag = Comparer<string>.Create((a, b) =>
            Versions.Newer(a, b, product.FirstMajor) ? 1 : Versions.Newer(b, a, product.FirstMajor) ? -1 : 0);
        return all.OrderByDescending(r => r.Tag, byTag).ToList();
    }

    /// <summary>
    /// What the pull-request track can be: the installed pull request builds, then each request that is
    /// trusted or was found, has no problem on this platform, and has no installed build yet.
    /// </summary>
    public static IReadOnlyList<TrackVersion> OfPullRequests(
        IEnumerable<BuildEntry> builds, IReadOnlyList<PullRequest> pulls, Platform platform,
        IReadOnlySet<int>? found = null)
    {
        var mine = On(Versions.PullRequest, builds);
        var result = new List<TrackVersion>();
        foreach (var tag in mine.Select(b => b.Version).OfType<string>().Distinct(StringComparer.Ordinal))
            result.Add(new TrackVersion(tag, null, false, BuildOf(tag, mine)));
        // These are the numbers that already have an installed build. Add fails on these and on
        // repeats, so each request shows at most once.
        var named = mine.Select(b => Versions.PullRequestOf(b.Version)?.Number).OfType<int>().ToHashSet();
        foreach (var request in pulls ?? Array.Empty<PullRequest>())
            if ((request.Trusted || found is not null && found.Contains(request.Number))
                && PullRequests.Problem(request, platform) is null
                && named.Add(request.Number))
                result.Add(new TrackVersion(request.Tag, null, false, null));
        return result;
    }

    /// <summary>
    /// What picking a version on a track does, given what is already installed:
    /// <list type="bullet">
    /// <item>A build of that version is installed - <see cref="PickAction.Play"/>.</item>
    /// <item>Another build on the track is installed (the chosen one, or else the first) -
    /// <see cref="PickAction.Replace"/>, noting whether that build is newer than the version.</item>
    /// <item>Nothing on the track is installed - <see cref="PickAction.Build"/>.</item>
    /// </list>
    /// </summary>
    public static PickPlan Plan(string track, string? version, IEnumerable<BuildEntry> builds,
        BuildEntry? chosen = null)
    {
        var mine = On(track, builds);
        // Plain string equality, so a null version matches an installed build that has no version.
        var exact = BuildOf(version, mine);
        if (exact is not null)
            return new PickPlan(PickAction.Play, version, exact, false);
        // A chosen build from another track is ignored here.
        var choice = chosen is not null && mine.Any(b => b.Id == chosen.Id) ? chosen : First(mine);
        if (choice is not null)
            return new PickPlan(PickAction.Replace, version, choice, Versions.Newer(choice.Version, version));
        return new PickPlan(PickAction.Build, version, null, false);
    }

    private static BuildEntry? BuildOf(string? version, IEnumerable<BuildEntry> mine)
    {
        return First(mine.Where(b => b.Version == version));
    }

    private static BuildEntry? First(IEnumerable<BuildEntry> builds)
    {
        // Default builds come first, then the most recently updated; the result is null for an
        // empty list.
        return builds.OrderByDescending(b => b.Default).ThenByDescending(b => b.Updated).FirstOrDefault();
    }
}
