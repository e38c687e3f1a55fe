namespace LongshotLauncher.Core;

using System.Collections.Generic;

/// <summary>Which track a player is on, and which build their track recommends next.</summary>
public static class UpdatePolicy
{
    /// <summary>
    /// The channel a build follows: its recorded channel when that is one, otherwise the
    /// track its version names.
    /// </summary>
    public static string ChannelOf(string channel, string version) =>
        Versions.IsChannel(channel) ? channel : Versions.TrackOf(version)!;

    /// <summary>
    /// The build this player's track recommends next, or null when they are current.
    /// </summary>
    public static string? UpdateTo(string version, string channel, string? newest) =>
        newest is null || version is null || newest == version ? null
        : Versions.PullRequestOf(version) is var merge and not null
            // A merge build only moves to another build of the same pull request.
            ? Versions.PullRequestOf(newest) is var m && m?.Number == merge.Value.Number ? newest : null
        : Versions.IsPullRequest(newest) ? null
        : !Versions.IsRelease(version) && Versions.TrackOf(version) != "nightly" ? newest
        // A build moved to another channel than its version's track takes that channel's newest.
        : Versions.TrackOf(version) != channel ? newest
        : Versions.Newer(newest, version) ? newest : null;

    /// <summary>The same decision, for a caller holding whole build records.</summary>
    public static string? UpdateTo(BuildEntry build, IReadOnlyDictionary<string, string> newestByChannel) =>
        newestByChannel.TryGetValue(ChannelOf(build.Channel, build.Version), out var newest) ? UpdateTo(build.Version, ChannelOf(build.Channel, build.Version), newest) : null;
}
