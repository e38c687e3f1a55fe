using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

public static class Versions
{
    /// <summary>
    /// The two update channels: the releases, and the nightly builds of the current code.
    /// </summary>
    public static readonly IReadOnlyList<string> Channels = new[] { Stable, Nightly };

    /// <summary>
    /// These are constants, so Channels above can use them whatever the declaration order.
    /// </summary>
    public const string Stable = "stable";
    public const string Nightly = "nightly";
    public const string PullRequest = "pr";
    /// <summary>
    /// Release tags with a lower major are not releases unless a caller passes another floor, so
    /// v2.9.9 is not one by default.
    /// </summary>
    public const int FirstMajor = 3;
    public const int LauncherFirstMajor = 1;

    /// <summary>
    /// Whether a channel is one of the update channels.
    /// </summary>
    public static bool IsChannel(string? channel)
    {
        // Case-sensitive, so "Stable" is not a channel.
        return channel is Stable or Nightly;
    }

    /// <summary>Whether a track is one the version picker offers - the <see cref="Channels"/> plus the pull requests.</summary>
    public static bool IsTrack(string? track)
    {
        return IsChannel(track) || track == PullRequest;
    }

    /// <summary>
    /// Which track a version resolves to: a nightly build to <see cref="Nightly"/>; one built from a pull
    /// request to <see cref="PullRequest"/>; anything else, null included, to <see cref="Stable"/>.
    /// </summary>
    public static string TrackOf(string? version)
    {
        // The nightly and pull-request patterns cannot both match, so the order of these checks
        // does not change the result.
        return NightlyKey(version) is not null ? Nightly
            : PullRequestOf(version) is not null ? PullRequest
            : Stable;
    }

    /// <summary>Whether a tag follows the v&lt;major&gt;.&lt;minor&gt;.&lt;patch&gt; shape, from the given major on.</summary>
    public static bool IsRelease(string? tag, int firstMajor = FirstMajor)
    {
        return ReleaseKey(tag, firstMajor) is not null;
    }

    /// <summary>Whether a name is a nightly or a release version.</summary>
    public static bool IsVersion(string? name)
    {
        // Takes release tags of any major, and does not count pull-request names.
        return name is not null && (NightlyName.IsMatch(name) || ReleaseName.IsMatch(name));
    }

    /// <summary>
    /// Whether a string is a safe tag name: letters, digits and <c>._+-</c> only, and not <c>.</c> or <c>..</c>.
    /// </summary>
    public static bool IsTagName(string? tag)
    {
        // Both pass the pattern, and as path segments they would name the current or the parent
        // folder.
        return tag is not null && TagName.IsMatch(tag) && tag is not "." and not "..";
    }

    /// <summary>The number and the eight-digit commit a pull request build's version names, or null for anything else.</summary>
    public static (int Number, string Commit)? PullRequestOf(string? version)
    {
        if (version is null) return null;
        var match = PullRequestName.Match(version);
        if (!match.Success) return null;
        // Safe to parse: the pattern allows at most nine digits and no leading zero, which fits an
        // int.
        return (int.Parse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture), match.Groups[2].Value);
    }

    /// <summary>Whether a version names a pull request's build.</summary>
    public static bool IsPullRequest(string? version)
    {
        return PullRequestOf(version) is not null;
    }

    /// <summary>The tag a pull request's build is published under - <c>pr-&lt;number&gt;-&lt;commit 8&gt;</c>.</summary>
    public static string PullRequestTag(int number, string commit)
    {
        // Upper-case hex is accepted and lowered to fit the pull-request pattern, so 42 with
        // "ABCDEF0123" gives pr-42-abcdef01.
        if (number <= 0 || commit.Length < 8 || !commit.All(char.IsAsciiHexDigit))
            throw new ArgumentException("Not a pull request's commit: " + commit, nameof(commit));
        return $"pr-{number.ToString(CultureInfo.InvariantCulture)}-{commit[..8].ToLowerInvariant()}";
    }

    /// <summary>
    /// The version in a form a person reads. Empty for null.
    /// </summary>
    public static string Shown(string? version)
    {
        if (version is null) return "";
        // "nightly-57-0a1b2c3d-dirty" shows as "Nightly 57 · 0a1b2c3d-dirty".
        var nightly = NightlyName.Match(version);
        if (nightly.Success)
            return $"Nightly {nightly.Groups[1].Value} · {nightly.Groups[2].Value}{nightly.Groups[3].Value}";
        var pull = PullRequestOf(version);
        if (pull is not null)
            return $"PR #{pull.Value.Number.ToString(CultureInfo.InvariantCulture)} · {pull.Value.Commit}";
        return version;  // A release tag reads as itself.
    }

    /// <summary>
    /// A nightly version's number and whether it was dirty, for ordering; null for a version that is not one.
    /// </summary>
    private static long[]? NightlyKey(string? v)
    {
        if (v is null) return null;
        var match = NightlyName.Match(v);
        if (!match.Success) return null;
        // The key is [number, 1 if dirty], so a dirty build sorts just after a clean one with the
        // same number.
        return new[] { long.Parse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture), match.Groups[3].Success ? 1L : 0L };
    }

    /// <summary>The three numbers of a release tag, ordered; null for anything that is not one.</summary>
    private static long[]? ReleaseKey(string? v, int firstMajor)
    {
        if (v is null) return null;
        var match = ReleaseName.Match(v);
        if (!match.Success) return null;
        // TryParse is used because \d+ has no length limit. An overflowing number, or a non-ASCII
        // digit that \d lets through, gives null.
        var key = new long[3];
        for (var i = 0; i < 3; i++)
            if (!long.TryParse(match.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out key[i]))
                return null;
        return key[0] < firstMajor ? null : key;
    }

    /// <summary>
    /// Whether one version names a newer build than another. Two nightlies order by their number and then
    /// by being dirty; two releases order by their numbers. A nightly and a release, or anything that is
    /// not a version, are never newer than each other.
    /// </summary>
    public static bool Newer(string? a, string? b, int firstMajor = FirstMajor)
    {
        var na = NightlyKey(a);
        var nb = NightlyKey(b);
        // A release key is taken only when neither side is a nightly, so a nightly against a
        // release leaves one key null.
        long[]? ka = na ?? (nb is null ? ReleaseKey(a, firstMajor) : null);
        long[]? kb = nb ?? (na is null ? ReleaseKey(b, firstMajor) : null);
        if (ka is null || kb is null) return false;
        // Both keys have the same length here, two for nightlies and three for releases. The first
        // differing number decides, so v3.2.0 beats v3.1.9.
        for (var i = 0; i < ka.Length; i++)
            if (ka[i] != kb[i]) return ka[i] > kb[i];
        return false;
    }

    /// <summary>
    /// Positive if <paramref name="a"/> is newer; negative if <paramref name="b"/> is; zero otherwise.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        // Uses the default major floor. Incomparable versions give zero, so this is not a full
        // order when kinds mix.
        return Newer(a, b) ? 1 : Newer(b, a) ? -1 : 0;
    }

    private static readonly Regex NightlyName =
        new(@"^nightly-([0-9]{1,9})-([0-9a-f]{8})(-dirty)?$", RegexOptions.CultureInvariant);

    private static readonly Regex PullRequestName =
        new(@"^pr-([1-9][0-9]{0,8})-([0-9a-f]{8})$", RegexOptions.CultureInvariant);

    private static readonly Regex ReleaseName =
        new(@"^v(\d+)\.(\d+)\.(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// One to 128 characters long.
    /// </summary>
    private static readonly Regex TagName = new(@"^[0-9A-Za-z._+-]{1,128}$", RegexOptions.CultureInvariant);
}
