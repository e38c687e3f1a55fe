namespace LongshotLauncher.Core;

/// <summary>
/// Fetches release downloads, registry reads and release lists through
/// the edge first, and from the origin when the edge fails.
/// </summary>
///
/// <remarks>
/// <para>Only these paths on the origin host go through the edge:</para>
///
/// <list type="bullet">
/// <item><description>download: <c>/:owner/:repo/releases/download/*</c></description></item>
/// <item><description>registry read: <c>/api/packages/*</c></description></item>
/// <item><description>release lists: <c>/api/v1/repos/:owner/:repo/releases</c> and <c>.../releases/tags/:tag</c></description></item>
/// </list>
///
/// <para>
/// No answer, 5xx, 403 and 404 from the edge send the request to the
/// origin. A download that had already written part of its file is
/// rewound first; when the stream cannot be rewound the error is thrown.
/// </para>
/// </remarks>
public sealed class CdnFetcher(IFetcher inner, bool enabled = true): IFetcher
{
    /// <summary>The origin.</summary>
    public const string Origin = "https://git.forge.example";
    /// <summary>The edge.</summary>
    public const string Cdn = "https://git-cdn.forge.example";
    /// <summary>Setting it to 1 sends everything to the origin directly.</summary>
    public const string DisableVariable = "LONGSHOT_LAUNCHER_NO_CDN";
    /// <summary>The query part added to a URL that is to be fetched from the origin.</summary>
    public const string NoRedirect = "cdn=0";

    /// <summary>Whether edge URLs are used at all.</summary>
    public bool Enabled { get; } = enabled;

    /// <summary>True unless the environment turns it off.</summary>
    public static bool EnabledByEnvironment(
        Func<string, string?>? getenv = null) =>
        (getenv ?? Environment.GetEnvironmentVariable)(DisableVariable) != "1";

    /// <summary>The edge URL for this one, null when it has none.</summary>
    public static string? CdnOf(string url)
    {
        // Only https on the default port to the origin host, compared ignoring case and with no
        // user info, gets an edge URL.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps ||
            !u.IsDefaultPort ||
            !string.Equals(u.Host, "git.forge.example", StringComparison.OrdinalIgnoreCase) ||
            u.UserInfo.Length > 0)
            return null;
        var p = u.AbsolutePath;
        var parts = p.Split('/');
        // "/o/r/releases/download/v1/a.zip" splits into "", "o", "r", "releases", "download", ...,
        // so parts[1] and parts[2] are owner and repo.
        var download = parts is { Length: >= 5 }
            && parts[1].Length > 0 && parts[2].Length > 0 && parts[3] == "releases"
            && parts[4] == "download";
        if (!download && !p.StartsWith("/api/packages/", StringComparison.Ordinal))
            return null;
        // PathAndQuery keeps the query but not the fragment.
        return Cdn + u.PathAndQuery;
    }

    /// <summary>
    /// The URL with cdn=0 added, for URLs that have an edge URL; others unchanged.
    /// </summary>
    public static string Direct(string url)
    {
        if (CdnOf(url) == null) return url;
        var u = new Uri(url);
        // Already carrying cdn=0 leaves the URL unchanged, so calling this twice adds nothing.
        if (u.Query.TrimStart('?').Split('&').Contains(NoRedirect)) return url;
        // cdn=0 goes before any fragment. "...a.zip?x=1#f" becomes "...a.zip?x=1&cdn=0#f", and
        // "...a.zip" becomes "...a.zip?cdn=0".
        var cut = url.IndexOf('#');
        var (head, tail) = cut < 0 ? (url, "") : (url[..cut], url[cut..]);
        return head + (u.Query.Length > 1 ? "&" : head.EndsWith('?') ? "" : "?")
                    + NoRedirect + tail;
    }

    /// <summary>
    /// The edge URL of a release list or of a release by tag, null for
    /// anything else. The query is kept as it is.
    /// </summary>
    public static string? ListCdnOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps ||
            !u.IsDefaultPort ||
            !string.Equals(u.Host, "git.forge.example", StringComparison.OrdinalIgnoreCase) ||
            u.UserInfo.Length > 0)
            return null;
        var parts = u.AbsolutePath.Split('/');
        // The segment count must match exactly. A trailing slash adds an empty segment, so
        // ".../releases/" gets no edge URL.
        var list = parts switch
        {
            ["", "api", "v1", "repos", { Length: > 0 }, { Length: > 0 }, "releases"] => true,
            ["", "api", "v1", "repos", { Length: > 0 }, { Length: > 0 }, "releases",
             "tags", { Length: > 0 }] => true,
            _ => false,
        };
        return list ? Cdn + u.PathAndQuery : null;
    }

    /// <summary>
    /// The addresses to try, in order. With the edge off it is the given
    /// addresses in their origin spelling, leaving out edge URLs whose
    /// origin URL is also given.
    /// </summary>
    public IReadOnlyList<string> Expand(IReadOnlyList<string> urls)
    {
        // An edge URL whose origin twin is also given is dropped. Everything else goes through
        // Direct, which leaves edge URLs unchanged.
        if (!Enabled)
            return urls.Where(u => !u.StartsWith(Cdn + "/", StringComparison.Ordinal)
                                   || !urls.Contains(Origin + u[Cdn.Length..]))
                .Select(Direct).ToList();
        var tries = new List<string>();
        foreach (var u in urls)
        {
            var edge = CdnOf(u);
            // The edge URL comes just before its origin URL. It is skipped when the caller already
            // lists it, so the caller's place for it is kept.
            if (edge != null && !tries.Contains(edge) && !urls.Contains(edge)) tries.Add(edge);
            if (!tries.Contains(Direct(u))) tries.Add(Direct(u));
        }
        return tries;
    }

    /// <summary>The fetcher underneath this one, for peeling seams off again.</summary>
    public IFetcher Inner => inner;

    /// <summary>
    /// Edge failures that send the request to the origin:
    /// no answer, 5xx, 403 or 404.
    /// </summary>
    public static bool FallsBack(FetchException e)
        => e.Status is null or >= 500 or 403 or 404;

    static void Fell(FetchException e)
        => LauncherLog.Add(
            $"git-cdn.forge.example failed ({(e.Status is { } s ? $"HTTP {s}" : "no answer")}): trying git.forge.example");

    public async Task<string> GetTextAsync(string url, string? accept, CancellationToken cancel)
    {
        // Only statuses FallsBack accepts reach the origin. Others, such as 400 or 429, are thrown
        // as they are.
        if (Enabled && ListCdnOf(url) is { } edge)
            try { return await inner.GetTextAsync(edge, accept, cancel).ConfigureAwait(false); }
            catch (FetchException e) when (FallsBack(e))
            {
                Fell(e);
            }
        // List requests go to the origin as given, without cdn=0.
        return await inner.GetTextAsync(url, accept, cancel).ConfigureAwait(false);
    }

    public async Task DownloadAsync(string url, Stream to, Action<long>? progress, CancellationToken cancel)
    {
        if (!Enabled || CdnOf(url) is not { } edge)
        {
            await inner.DownloadAsync(Direct(url), to, progress, cancel).ConfigureAwait(false);
            return;
        }
        // Remembered so that bytes the edge wrote can be cut off before the origin writes.
        var start = to.CanSeek ? to.Position : 0L;
        var wrote = 0L;
        try
        {
            await inner.DownloadAsync(edge, to, have =>
            {
                // Tracks writes on streams whose position cannot be read.
                wrote = have;
                progress?.Invoke(have);
            }, cancel).ConfigureAwait(false);
            return;
        }
        catch (FetchException e) when (FallsBack(e))
        {
            Fell(e);
            // Suppose the edge wrote 4 MB from start 0, then failed with 503. The stream is cut
            // back to 0 and the origin starts over.
            if (wrote > 0 || to.CanSeek && to.Position != start)
            {
                // A stream that cannot seek cannot be undone, so the edge error is thrown instead
                // of adding origin bytes after partial data.
                if (!to.CanSeek) throw;
                to.SetLength(start);
                to.Position = start;
            }
        }
        // Progress starts again from the origin's counts.
        await inner.DownloadAsync(Direct(url), to, progress, cancel).ConfigureAwait(false);
    }
}
