namespace LongshotLauncher.Core;

/// <summary>What a release says it is, if someone wrote that down.</summary>
public sealed record ReleaseNote(string Tag, DateTimeOffset? Published, string Page, IReadOnlyList<MdBlock> Blocks);

/// <summary>
/// Turns the releases between what someone has and what they are offered into the things that tell
/// them what that is. It shows the releases they do not yet have and knows of, bounded: without a
/// bound, somebody two years behind would page through two years of notes on the strength of one
/// answer from the network.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>Most release notes one update will fetch.</summary>
    public const int Most = 8;

    /// <summary>
    /// The releases after <paramref name="have"/> and at or before <paramref name="offered"/>,
    /// newest first and at most <see cref="Most"/> of them.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Between(IEnumerable<ListedRelease> list, string? have, string? offered, Product product)
    {
        // Only published releases whose tags name a version count: a stray tag, left in, would be
        // the newest one that anyone sees notes for.
        var known = (list ?? [])
            .Where(r => r.Draft is false && Versions.IsTagName(r.Tag))
            .GroupBy(r => r.Tag, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var between = new List<ReleaseNote>();
        string? tag = offered;
        // The walk starts at offered and stops at the first tag missing from the listing or after
        // Most notes. An offered tag that is not listed, or is have or older, gives no notes at all.
        while (tag is not null && tag != have && !Versions.Newer(have, tag, product.FirstMajor)
            && known.TryGetValue(tag, out var r) && between.Count < Most)
        {
            between.Add(Note(r, product));
            // Since gives null for a tag that is not a release, so the walk ends after that one
            // note.
            tag = Since(known.Keys, tag, product);

            // Going past what someone already has is the thing that must never happen.
            if (Versions.Newer(tag, have, product.FirstMajor) is false) break;
        }
        return between;
    }

    /// <summary>The release just before <paramref name="tag"/> among those listed, or none.</summary>
    public static string? Since(IEnumerable<string> tags, string tag, Product product)
    {
        // A tag that is not a release has no predecessor here.
        if (Versions.IsRelease(tag, product.FirstMajor) is false) return null;

        string? since = null;
        foreach (var t in tags)
        {
            // The result is the newest listed release older than tag, whatever order the tags come
            // in.
            if (Versions.IsRelease(t, product.FirstMajor)
                && Versions.Newer(tag, t, product.FirstMajor)
                && (since is null || Versions.Newer(t, since, product.FirstMajor)))
                since = t;
        }
        return since;
    }

    static ReleaseNote Note(ListedRelease r, Product product) => new(
        r.Tag,
        r.Published,
        r.Page ?? PageOf(product, r.Tag),
        Markdown.Parse(Text(r.Body), product.Repo));

    /// <summary>The page a release is at if the answer given none.</summary>
    public static string PageOf(Product product, string tag) =>
        $"https://git.ralvirel.dev/{product.Repo}/releases/tag/{Uri.EscapeDataString(tag)}";

    /// <summary>What an answer's <c>body</c> says a release is, with the part for a robot taken off.</summary>
    public static string Text(string? body)
    {
        // A null, empty or blank body gives "", not null.
        if (string.IsNullOrWhiteSpace(body)) return "";

        // A rule on a line of its own ends the robot's part: what follows it is for people. Without
        // one the whole body is.
        string[] lines = body.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');
        // Only the first rule counts. In "bot\n---\nnotes\n---\nmore" the text is
        // "notes\n---\nmore".
        int rule = Array.FindIndex(lines, l => l.Trim() is "---");
        // A body ending in its rule gives "", because the range after the last line is empty.
        return string.Join("\n", (rule >= 0 ? lines[(rule + 1)..] : lines)).Trim();
    }
}
