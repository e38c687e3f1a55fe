using System.Text.Json;

namespace LongshotLauncher.Core;

/// <summary>
/// The releases git.ralvirel.dev offers, and the things that check them.
/// </summary>
public sealed class Releases(
    IFetcher fetcher,
    Platform platform,
    IReadOnlyList<ReleaseKey> keys,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    Product? product = null)
{
    /// <summary>The repository on git.ralvirel.dev.</summary>
    public const string Repo = "https://git.ralvirel.dev/RalviRelDev/Longshot";

    /// <summary>The launcher's own repository: what it is published from, not what it ships.</summary>
    public const string LauncherRepo = "https://git.ralvirel.dev/RalviRelDev/LongshotLauncher";

    /// <summary>
    /// This caps the tools.lock download at 4 MiB.
    /// </summary>
    const long MaxSmall = 4 * 1024 * 1024;

    public IFetcher Fetcher { get; } = fetcher;
    public Platform Platform { get; } = platform;

    /// <summary>What this launcher installs and updates: Longshot by default.</summary>
    public Product Product { get; } = product ?? Product.Longshot;

    readonly IReadOnlyList<ReleaseKey> keys = keys;
    readonly Func<TimeSpan, CancellationToken, Task> delay = delay ?? Task.Delay;
    /// <summary>
    /// Only releases that passed the signature check and Build are stored here. Entries never
    /// expire for the life of this object.
    /// </summary>
    readonly Dictionary<string, ReleaseInfo> known = new(StringComparer.Ordinal);
    /// <summary>
    /// Each TextAsync call resets this, so it only explains the TextAsync call just made. Calls
    /// that overlap on one instance overwrite each other's value.
    /// </summary>
    string? lastFailure;

    /// <summary>Why the newest release could not be read, if it could not.</summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// Why the releases could not be reached at all, if they could not. Null when they could have
    /// been, whatever came of it.
    /// </summary>
    public string? Unreachable { get; private set; }

    /// <summary>The page(s) the releases came from, if they have. Set by <see cref="ListAsync"/>.</summary>
    public IReadOnlyList<ListedRelease>? Listed { get; set; }

    /// <summary>The URL a page of the releases is fetched from. One for each page until one is short.</summary>
    public string ListUrl(int page) =>
        $"{Product.Api}/releases?limit=50&page={page}";

    /// <summary>The URL of one release's entry.</summary>
    public string VersionUrl(string tag)
    {
        // The tag goes into the path unescaped, unlike PageOf, so only a version name gets
        // through.
        if (Versions.IsTagName(tag) is false)
            throw new ArgumentException("Not a version name: " + tag, nameof(tag));
        return Product.Api + "/releases/tags/" + tag;
    }

    /// <summary>The published releases, newest first.</summary>
    public async Task<IReadOnlyList<ListedRelease>?> ListAsync(CancellationToken cancel = default)
    {
        // Both are cleared so a reason left from an earlier call is not reported as this one's.
        Problem = null;
        Unreachable = null;

        var all = new List<ListedRelease>();
        // Reading stops after 20 pages of 50, that is 1000 releases, and returns what it has
        // without saying so.
        for (int page = 1; page <= 20; page++)
        {
            string? text = await TextAsync(ListUrl(page), tries: 2, cancel).ConfigureAwait(false);
            if (text is null)
            {
                // The first page not answering is the whole listing not being there. A later one that
                // does not answer keeps the ones that did.
                if (page > 1) return (Listed = all);
                // Unreachable is set only when page 1 fails.
                Unreachable = lastFailure;
                return null;
            }

            IReadOnlyList<ListedRelease> pageOfReleases;
            // A page that does not parse drops every page already read and leaves Listed as it
            // was.
            try { pageOfReleases = ReleaseManifest.ParseList(text); }
            catch (InvalidDataException e) { Problem = e.Message; return null; }

            // Drafts are dropped here, but the test below counts the whole page, so a full page of
            // drafts still leads on to the next page.
            all.AddRange(pageOfReleases.Where(r => r.Draft is false));
            // A short page is the last one. Exactly 100 releases cost a third request, for a page
            // that is empty.
            if (pageOfReleases.Count < 50) break;
        }
        return (Listed = all);
    }

    /// <summary>A channel's newest release. Null when it could not be found or read.</summary>
    public async Task<ReleaseInfo?> ChannelAsync(string channel, CancellationToken cancel = default) =>
        (await ChannelsAsync([channel], cancel).ConfigureAwait(false))[channel];

    /// <summary>The newest release on each of some channels: one listing between them.</summary>
    public async Task<IReadOnlyDictionary<string, ReleaseInfo?>> ChannelsAsync(IEnumerable<string> channels, CancellationToken cancel = default)
    {
        var wanted = channels.ToList();
        foreach (var c in wanted)
            if (Versions.IsChannel(c) is false)
                throw new ArgumentException("Not a channel: " + c, nameof(channels));

        // Repeated channels collapse into one key. A channel with no release, or one whose release
        // fails its checks, stays null.
        var answers = wanted.Distinct().ToDictionary(c => c, _ => (ReleaseInfo?)null);

        var list = await ListAsync(cancel).ConfigureAwait(false);
        // If the listing is unreachable, every channel is null and Unreachable says why.
        if (list is null) return answers;

        foreach (var channel in answers.Keys.ToList())
        {
            var tag = ReleaseManifest.Newest(list, channel, Product);
            if (tag is null) continue;
            try
            {
                // This uses the entry already in the listing, which saves one request per channel.
                answers[channel] = await VersionAsync(tag, list.First(r => r.Tag == tag), cancel).ConfigureAwait(false);
            }
            catch (Exception e) when (e is InvalidDataException or FetchException)
            {
                // One channel failing does not stop the others. Problem keeps the last failure
                // only.
                Problem = e.Message;
            }
        }
        return answers;
    }

    /// <summary>A channel's newest version, by name.</summary>
    public async Task<string?> NewestAsync(string channel, CancellationToken cancel = default) =>
        (await ChannelAsync(channel, cancel).ConfigureAwait(false))?.Version;

    /// <summary>
    /// What one release on offer is: what installing it installs and what updating to it updates.
    /// Asks for its entry if it is not known yet.
    /// </summary>
    public async Task<ReleaseInfo> VersionAsync(string tag, CancellationToken cancel = default)
    {
        if (known.TryGetValue(tag, out var k)) return k;

        string? text = await TextAsync(VersionUrl(tag), tries: 2, cancel).ConfigureAwait(false);
        if (text is null)
            throw new FetchException($"git.ralvirel.dev has no {Product.Display} release {tag}, or did not answer.{(lastFailure is null ? "" : " " + lastFailure)}");

        return await VersionAsync(tag, ReleaseManifest.ParseOne(text), cancel).ConfigureAwait(false);
    }

    /// <summary>As <see cref="VersionAsync(string, CancellationToken)"/>, but from the entry in hand.</summary>
    async Task<ReleaseInfo> VersionAsync(string tag, ListedRelease listed, CancellationToken cancel)
    {
        if (known.TryGetValue(tag, out var k)) return k;
        // The entry must be the tag that was asked for, since whatever is built from it is cached
        // under that tag.
        if (listed.Tag != tag)
            throw new InvalidDataException($"The release of {tag} is {listed.Tag}'s.");
        if (listed.Draft)
            throw new InvalidDataException(tag + " is not published.");
        // Nightly tags are exempt from the release-version rule.
        if (Versions.TrackOf(tag) != "nightly" && Versions.IsRelease(tag, Product.FirstMajor) is false)
            throw new InvalidDataException(tag + " is not a version of " + Product.Display + ".");

        var sums = listed.Assets.FirstOrDefault(a => a.Name == "SHA256SUMS");
        var sig = listed.Assets.FirstOrDefault(a => a.Name == "SHA256SUMS.sig");
        // Assets are values, so a missing one comes back as default with a null Url.
        if (sums.Url is null || sig.Url is null)
            throw new InvalidDataException(tag + " has no signed SHA256SUMS.");

        // These caps match SignedSums.Open's own limits of 1 MiB and 4096. The bytes are only
        // believed once the signature over them checks out.
        byte[] sumBytes = await ReleaseManifest.FetchUncheckedAsync(Fetcher, sums.Url, SignedSums.MaxBytes, cancel).ConfigureAwait(false);
        byte[] sigBytes = await ReleaseManifest.FetchUncheckedAsync(Fetcher, sig.Url, 4096, cancel).ConfigureAwait(false);
        // The signature file is base64, so ASCII is enough.
        string sigText = System.Text.Encoding.ASCII.GetString(sigBytes);

        var signed = SignedSums.Open(sumBytes, sigText, keys);
        var info = ReleaseManifest.Build(listed, signed, Product);
        // The entry is cached only after verify and Build succeed. A failure caches nothing, so
        // the next call fetches again.
        known[tag] = info;
        return info;
    }

    /// <summary>What building this release's setup asks of one platform, from this platform.</summary>
    public async Task<PartsList> ToolsListAsync(string tag, CancellationToken cancel = default)
    {
        var info = await VersionAsync(tag, cancel).ConfigureAwait(false);
        if (Platform is not Platform.Windows)
            throw new InvalidOperationException("The Linux builder is an AppImage: BuilderAsync.");

        if (info.Builder.TryGetValue("windows-x64", out var zip) is false)
            throw new InvalidDataException(tag + " has no Windows builder.");

        // Tools use the same platform key as the builder.
        var toolsFile = info.Tools.TryGetValue("windows-x64", out var f) ? f : null;
        if (toolsFile is null)
            throw new InvalidDataException(tag + " has no tools.lock.");
        var toolsLock = System.Text.Encoding.UTF8.GetString(
            await ReleaseManifest.FetchAsync(Fetcher, toolsFile, MaxSmall, cancel).ConfigureAwait(false));

        // The builder is unpacked at the root, ".", and downloaded and checked as the rest are.
        var parts = new List<Part>
        {
            new(zip.Sha256, zip.Size, ".", null, null, zip.Url, null),
        };
        parts.AddRange(ToolsLock.Parse(toolsLock, "windows-x64"));

        // The builder executable's path, taken from the root the zip is unpacked at.
        return new PartsList(ListKind.Setup, tag, parts, "LongshotBuilder/LongshotBuilder.exe");
    }

    /// <summary>Where the builder for a release on this platform is.</summary>
    public async Task<FileRef> BuilderAsync(string tag, CancellationToken cancel = default)
    {
        var info = await VersionAsync(tag, cancel).ConfigureAwait(false);
        if (info.Builder.TryGetValue(ReleaseManifest.PlatformKey(Platform), out var file) is false)
            throw new InvalidDataException(tag + " has no builder for " + ReleaseManifest.PlatformKey(Platform) + ".");
        return file;
    }

    /// <summary>One getter call, with the busy answer ridden out.</summary>
    async Task<string?> TextAsync(string url, int tries, CancellationToken cancel)
    {
        lastFailure = null;
        for (int attempt = 0; attempt < tries; attempt++)
        {
            // A refusal ends at once. A transient failure is retried after 2 seconds, so with
            // tries 2 there are at most two requests and one wait.
            try { return await Fetcher.GetTextAsync(url, "application/json", cancel).ConfigureAwait(false); }
            catch (FetchException e) when (e.Transient is false)
            {
                // Says no: final, and worth saying.
                lastFailure = e.Message;
                return null;
            }
            catch (FetchException e)
            {
                lastFailure = e.Message;
                // There is no wait after the last try.
                if (attempt + 1 < tries) await delay(TimeSpan.FromSeconds(2), cancel).ConfigureAwait(false);
            }
        }
        // Every try was transient, so lastFailure holds the last message.
        return null;
    }
}
