using System.Globalization;
using System.IO;
using System.Text.Json;

namespace LongshotLauncher.Core;

/// <summary>
/// The open pull requests of the game's repo: what the dialog offers to
/// build from, and which prereleases are still built from one at all.
/// </summary>
public static class PullRequests
{
    /// <summary>
    /// Every address below is built on this one, so the list is read from Beanstalk and not from
    /// the Git server.
    /// </summary>
    public const string Beanstalk = "https://beanstalk.ralvirel.dev";
    public const string ListUrl = Beanstalk + "/api/v1/public/pulls";

    /// <summary>
    /// The labels that say where a pull request is built.
    /// </summary>
    public const string WindowsLabel = "platform/windows";

    public const string LinuxLabel = "platform/linux";
    public const string SteamDeckLabel = "platform/steam-deck";

    /// <summary>
    /// A list longer than this is not read in full: a human never scrolls
    /// 2000 entries.
    /// </summary>
    public const int MaxListed = 2000;

    /// <summary>
    /// Where on the Git server the pull request's page is.
    /// </summary>
    public static string PageOf(int number) =>
        $"{Product.Server}/{Product.Longshot.Repo}/pulls/{number.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The number the user wrote, whether as "4085", "#4085" or the web
    /// address of the pull request. Null if none of the three is in it:
    /// every caller answers with its own words for an entry it cannot read.
    /// </summary>
    public static int? NumberOf(string? text)
    {
        // Null becomes empty. Empty passes the digit check because All is true for no characters,
        // and the length check at the end then turns it into null.
        var s = (text ?? "").Trim();
        // Only one leading '#' is taken off. "##5" then goes down the address path, matches no
        // address and gives null.
        if (s.StartsWith('#')) s = s[1..];
        if (!s.All(char.IsAsciiDigit))
        {
            // Both the scheme and the host are matched ignoring case.
            const string Web = "https://git.ralvirel.dev/";

            // The web address comes with or without its scheme.
            var bare = Web[(Web.IndexOf("://", StringComparison.Ordinal) + 3)..];
            var rest = s.StartsWith(Web, StringComparison.OrdinalIgnoreCase)
                ? s[Web.Length..]
                : s.StartsWith(bare, StringComparison.OrdinalIgnoreCase)
                    ? s[bare.Length..]
                    : null;
            // For the game this is "RalviRelDev/Longshot/pulls/", also matched ignoring case.
            var slug = Product.Longshot.Repo + "/pulls/";
            if (rest is null || !rest.StartsWith(slug, StringComparison.OrdinalIgnoreCase)) return null;

            // Only the digits right after the slug are kept. For ".../pulls/4085/files" s becomes
            // "4085" and the tail is "/files".
            s = new string(rest[slug.Length..].TakeWhile(char.IsAsciiDigit).ToArray());

            // What follows the number may only be the rest of a page's address.
            var tail = rest[(slug.Length + s.Length)..];
            // "4085abc" is refused, while "4085#issuecomment" or "4085?x" still gives 4085.
            if (tail.Length > 0 && tail[0] is not ('#' or '/' or '?')) return null;
        }

        // At most 9 digits, so the parse cannot overflow (999999999 < int.MaxValue). This is the
        // same range Read accepts. NumberStyles.None refuses signs and spaces, and 0 is refused
        // too.
        return s.Length is > 0 and <= 9 &&
               int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0
            ? n
            : null;
    }

    /// <summary>
    /// A pull request's draft flag, whether Beanstalk's or its title's
    /// (Git's convention: "WIP:" or "[WIP]").
    /// </summary>
    public static bool IsDraft(string? title, bool draft = false)
    {
        // Leading spaces do not hide a "WIP:" prefix.
        var t = (title ?? "").TrimStart();
        return draft || t.StartsWith("WIP:", StringComparison.OrdinalIgnoreCase) ||
               t.StartsWith("[WIP]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Why a pull request named for building cannot be built: a draft (its
    /// author has not asked for it built yet), it has no build for this
    /// platform. Said in words the dialog shows; null means it can be built.
    /// </summary>
    public static string? Problem(PullRequest pr, Platform platform) =>
        pr.Draft
            ? Tr.F("#{0} is a draft: it can be built once its author marks it ready.", pr.Number)
            : pr.For(platform)
                ? null
                : platform != Platform.Windows
                    ? Tr.F("#{0} is for Windows only.", pr.Number)
                    : Tr.F("#{0} is for Linux only.", pr.Number);

    /// <summary>
    /// Beanstalk's open pull requests. Null when Beanstalk cannot be read
    /// or its list cannot be parsed.
    /// </summary>
    public static async Task<IReadOnlyList<PullRequest>?> ListAsync(
        IFetcher fetcher, CancellationToken cancel = default)
    {
        // Tried twice: a transient failure gets one retry.
        for (var attempt = 0; ; attempt++)
        {
            // A transient failure on the first attempt falls through to the empty catch, waits,
            // and tries again. A failure on the second attempt, or any failure that is not
            // transient, gives null. Cancellation is not caught and propagates.
            try
            {
                return Parse(await fetcher.GetTextAsync(ListUrl, "application/json", cancel).ConfigureAwait(false));
            }
            catch (FetchException f) when (!f.Transient || attempt == 1)
            {
                return null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (FetchException)
            {
            }

            // Cancelling during the wait throws instead of returning null.
            await Task.Delay(TimeSpan.FromSeconds(2), cancel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Beanstalk's JSON array of pull requests, read strictly: a field that
    /// does not fit the job is ignored, and an entry that does not read at
    /// all is skipped (one bad number does not cost the good ones next to
    /// it). Title and author are what the server said, bounded: they come
    /// from the open internet.
    /// </summary>
    public static IReadOnlyList<PullRequest> Parse(string json)
    {
        try
        {
            // The root must be an object holding a "pulls" array. Anything else throws
            // InvalidDataException, which ListAsync turns into null.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("pulls", out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Beanstalk's list of pull requests has no pulls.");
            var all = new List<PullRequest>();
            var seen = new HashSet<int>();
            foreach (var p in arr.EnumerateArray())
            {
                var pr = Read(p);
                // The first entry with a given number wins and later duplicates are dropped.
                // Entries past MaxListed are still read but not kept.
                if (pr is not null && seen.Add(pr.Number) && all.Count < MaxListed) all.Add(pr);
            }

            return all;
        }
        catch (JsonException j)
        {
            // JsonException is rewrapped so callers catch a single exception type.
            throw new InvalidDataException("Beanstalk's list of pull requests cannot be read: " + j.Message, j);
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Only a JSON true counts. "true" as a string, or 1, reads as false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>An array's strings, bounded: labels and names from the open internet.</summary>
    private static IReadOnlyList<string> Strings(JsonElement e, string name, int most)
    {
        // A missing array gives an empty list. Empty strings and strings over 100 characters are
        // skipped, not cut.
        var list = new List<string>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var arr) &&
            arr.ValueKind == JsonValueKind.Array)
            foreach (var x in arr.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && x.GetString() is { Length: > 0 and <= 100 } s &&
                    list.Count < most)
                    list.Add(s);
        return list;
    }

    private static PullRequest? Read(JsonElement p)
    {
        // The number must be a JSON integer from 1 to 999999999, the same range NumberOf accepts.
        if (p.ValueKind != JsonValueKind.Object ||
            !p.TryGetProperty("number", out var num) || num.ValueKind != JsonValueKind.Number ||
            !num.TryGetInt32(out var n) || n <= 0 || n > 999999999)
            return null;
        var head = (Str(p, "head") ?? "").ToLowerInvariant();
        // The head must be exactly 40 hex characters. Upper case is accepted and stored in lower
        // case.
        if (head.Length != 40 || !head.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) return null;
        var title = (Str(p, "title") ?? "").Trim();
        // The title is trimmed and cut before IsDraft sees it.
        if (title.Length > 300) title = title[..300];
        var author = Str(p, "author") ?? "";
        // An overlong author is dropped entirely rather than cut.
        if (author.Length > 100) author = "";
        return new PullRequest(n, title, author, head, IsDraft(title, Flag(p, "draft")),
            Strings(p, "labels", 50), Flag(p, "author_bigbean"), Flag(p, "approved"),
            Strings(p, "approved_by", 10));
    }
}
