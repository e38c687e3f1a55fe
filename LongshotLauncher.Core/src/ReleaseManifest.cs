/*
 * Turns GitHub release JSON into checked release data and fetches the named files. ParseList and
 * ParseOne read raw JSON through Listed into ListedRelease values, dropping non-https assets and
 * capping the notes. OnChannel filters those by channel, removes repeated tags and sorts them
 * newest first. Build then pairs asset names with a name-to-hash map to make a ReleaseInfo, and
 * FetchAsync downloads one FileRef under a size cap and checks its length and SHA-256.
 */
namespace LongshotLauncher.Core;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The three maps are keyed by platform key; a launcher release fills only Launcher, any other
/// product leaves Launcher empty and holds at most tools.lock in Tools under "windows-x64".
/// </summary>
public sealed record ReleaseInfo(
    string Product,
    string Version,
    string Commit,
    DateTimeOffset? Published,
    string Notes,
    IReadOnlyDictionary<string, FileRef> Launcher,
    IReadOnlyDictionary<string, FileRef> Tools,
    IReadOnlyDictionary<string, FileRef> Builder);

/// <summary>A release as the GitHub API reports it, before any of it is checked.</summary>
public sealed record ListedRelease(
    string Tag, bool Draft, bool Prerelease, DateTimeOffset? Published,
    string Page, string Commit, IReadOnlyList<(string Name, string Url, long Size)> Assets,
    string Body = null);

public static class ReleaseManifest
{
    /// <summary>
    /// 2^34 bytes; Build throws for any matched asset listed above this.
    /// </summary>
    public const long MaxFile = 17_179_869_184L; // 16 GiB.
    public const string Sums = "SHA256SUMS";
    public const string Sig = "SHA256SUMS.sig";
    public const string ToolsLock = "tools.lock";
    /// <summary>
    /// Counted in UTF-16 chars; Listed cuts a longer body to this length.
    /// </summary>
    public const int MaxBody = 64 * 1024;

    /// <summary>
    /// Every platform other than Windows maps to "linux-x64".
    /// </summary>
    public static string PlatformKey(Platform platform) =>
        platform == Platform.Windows ? "windows-x64" : "linux-x64";

    /// <summary>
    /// Build looks up these keys in this order for launcher releases; WindowsPortable is a const,
    /// so it can be used before its declaration.
    /// </summary>
    public static readonly IReadOnlyList<string> LauncherKeys = new[] { "windows-x64", WindowsPortable, "linux-x64" };
    public const string WindowsPortable = "windows-x64-portable";

    /// <summary>
    /// The version is the tag as given, so tag "v1.2" with key "linux-x64" gives
    /// "LongshotLauncher-v1.2-x86_64.AppImage"; any unknown key also gets the AppImage name.
    /// </summary>
    public static string LauncherFile(string version, string key) => key switch
    {
        "windows-x64" => "LongshotLauncher-" + version + "-windows-x64-setup.exe",
        WindowsPortable => "LongshotLauncher-" + version + "-windows-x64-portable.zip",
        _ => "LongshotLauncher-" + version + "-x86_64.AppImage",
    };

    public static string BuilderFile(string version, string platform) =>
        platform == "windows-x64" ? "LongshotBuilder-" + version + "-windows-x64.zip" : "Longshot-" + version + "-x86_64.AppImage";

    public static IReadOnlyList<ListedRelease> ParseList(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            // The root must be an array, or EnumerateArray throws InvalidOperationException;
            // ToList runs the lazy Select inside the try so failures in Listed are wrapped too.
            return d.RootElement.EnumerateArray().Select(Listed).ToList();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("The release list cannot be read: " + e.Message, e);
        }
    }

    /// <summary>One release, read the way a release listing is.</summary>
    public static ListedRelease ParseOne(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            return Listed(d.RootElement);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("The release cannot be read: " + e.Message, e);
        }
    }

    /// <summary>
    /// Yields null for a missing field or any non-string value such as JSON null, so absent fields
    /// never throw here.
    /// </summary>
    private static string Opt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a JSON true counts; a missing field or the string "true" reads as false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // Only https assets survive.
    private static ListedRelease Listed(JsonElement r)
    {
        var assets = new List<(string, string, long)>();
        if (r.TryGetProperty("assets", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var a in arr.EnumerateArray())
            {
                var name = Opt(a, "name");
                var url = Opt(a, "browser_download_url");
                // Assets lacking a name or url, or with a non-https url, are skipped silently; a
                // missing or non-integer size throws and the caller turns that into
                // InvalidDataException.
                if (name != null && url != null && url.StartsWith("https://", StringComparison.Ordinal))
                    assets.Add((name, url, a.GetProperty("size").GetInt64()));
            }
        // An unparseable date becomes null rather than an error; a date without an offset is read
        // as UTC.
        var pub = Opt(r, "published_at");
        return new ListedRelease(Opt(r, "tag_name") ?? "", Flag(r, "draft"), Flag(r, "prerelease"),
            pub != null && DateTimeOffset.TryParse(pub, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var p) ? p : null,
            Opt(r, "html_url") is { } h && h.StartsWith("https://", StringComparison.Ordinal) ? h : null,
            Opt(r, "target_commitish") ?? "", assets,
            Opt(r, "body") is { } b ? (b.Length > MaxBody ? b[..MaxBody] : b) : null);
    }

    /// <summary>The tag a build on this channel should take next, or null when there is nothing newer.</summary>
    public static string Newest(IEnumerable<ListedRelease> list, string channel, Product product) =>
        OnChannel(list, channel, product).FirstOrDefault()?.Tag;

    /// <summary>Every published release on this channel, newest first.</summary>
    public static IReadOnlyList<ListedRelease> OnChannel(IEnumerable<ListedRelease> list, string channel, Product product)
    {
        // Drafts and names that are not version tags are dropped before any channel is applied.
        var rest = list.Where(r => !r.Draft && Versions.IsTagName(r.Tag));
        // An unknown channel throws ArgumentException, which no caller here wraps.
        var current = channel switch
        {
            "nightly" => rest.Where(r => Versions.TrackOf(r.Tag) == "nightly"),
            "stable" => rest.Where(r => !r.Prerelease && Versions.IsRelease(r.Tag, product.FirstMajor)),
            _ => throw new ArgumentException("Not a channel: " + channel, nameof(channel)),
        };
        // HashSet.Add is false on a repeat, so only the first release with a tag in input order is
        // kept.
        var tags = new HashSet<string>(StringComparer.Ordinal);
        // Returns 1 when a is newer, so the descending sort puts the newest tag first; the sort is
        // stable, so equal tags keep input order.
        var byAge = Comparer<string>.Create((a, b) =>
            Versions.Newer(a, b, product.FirstMajor) ? 1 : Versions.Newer(b, a, product.FirstMajor) ? -1 : 0);
        return current.Where(r => tags.Add(r.Tag)).OrderByDescending(r => r.Tag, byAge).ToList();
    }

    // A product's own release: its own files, and for the builder its tools lock.
    public static ReleaseInfo Build(ListedRelease r,
        IReadOnlyDictionary<string, string> sums, Product product)
    {
        // Two assets with the same name make ToDictionary throw ArgumentException.
        var assets = r.Assets.ToDictionary(a => a.Name, a => a, StringComparer.Ordinal);

        // A key is added only when its file is both an asset and in sums; a file missing from
        // either just leaves the key out.
        Dictionary<string, FileRef> Files(Func<string, string> name, IEnumerable<string> keys = null)
        {
            var f = new Dictionary<string, FileRef>(StringComparer.Ordinal);
            // Builder releases use just these two keys.
            foreach (var p in keys ?? ["windows-x64", "linux-x64"])
            { var file = name(p); if (assets.TryGetValue(file, out var a) && sums.TryGetValue(file, out var h))
                {
                    if (a.Size < 0 || a.Size > MaxFile) throw new InvalidDataException(file + ": a size out of range.");
                    f[p] = new FileRef(a.Url, h, a.Size);
                }
            }
            return f;
        }
        var none = new Dictionary<string, FileRef>();
        // Products are matched by Name only.
        if (product.Name == Product.Launcher.Name)
        {
            // A name the launcher never builds is nothing to download, not a release the installer refuses as malformed.
            return new ReleaseInfo(product.Name, r.Tag, r.Commit, r.Published, r.Body ?? "",
                Files(p => LauncherFile(r.Tag, p), LauncherKeys), none, none);
        }
        var tools = new Dictionary<string, FileRef>(StringComparer.Ordinal);
        if (assets.TryGetValue(ToolsLock, out var lockAsset) && sums.TryGetValue(ToolsLock, out var lockSum))
            tools["windows-x64"] = new FileRef(lockAsset.Url, lockSum, lockAsset.Size);
        return new ReleaseInfo(product.Name, r.Tag, r.Commit, r.Published, r.Body ?? "",
            none,
            tools,
            Files(p => BuilderFile(r.Tag, p)));
    }

    /// <summary>A file that must hash to what its release names, and stay within what the release allows.</summary>
    public static async Task<byte[]> FetchAsync(IFetcher fetcher, FileRef file, long max, CancellationToken cancel)
    {
        // Refuses before any download when the declared size is above the caller's limit.
        if (file.Size > max) throw new InvalidDataException(file.Url + " is larger than expected.");
        // The declared size is the download cap, so a file that grows past it is stopped
        // mid-transfer.
        var data = await FetchUncheckedAsync(fetcher, file.Url, file.Size, cancel).ConfigureAwait(false);
        // The length check short-circuits the hash; the digest is lowercase hex compared
        // ordinally, so a sum written in uppercase never matches.
        if (data.Length != file.Size ||
            Convert.ToHexStringLower(SHA256.HashData(data)) != file.Sha256)
            throw new InvalidDataException(file.Url + " is not the file its release names (size or SHA-256).");
        return data;
    }

    public static async Task<byte[]> FetchUncheckedAsync(IFetcher fetcher, string url, long max, CancellationToken cancel)
    {
        // The whole file is held in memory, and ToArray returns a second copy of it.
        using var bytes = new MemoryStream();
        await fetcher.DownloadAsync(url, bytes, have =>
        {
            if (have > max) throw new InvalidDataException(url + " is larger than expected."); // While downloading, not after.
        }, cancel).ConfigureAwait(false);
        return bytes.ToArray();
    }
}
