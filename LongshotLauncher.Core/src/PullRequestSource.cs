using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace LongshotLauncher.Core;

/// <summary>
/// Building a pull request that Beanstalk still holds: the source of its
/// newest push, built with the newest nightly's tools.
/// </summary>
public static partial class PullRequestSource
{
    /// <summary>
    /// The source archive of one push of one pull request.
    /// </summary>
    public static string ArchiveUrl(string commit) => $"{Product.Longshot.Api}/archive/{commit}.tar.gz";

    /// <summary>
    /// The largest archive accepted: the cap only stops pointing this at
    /// something enormous.
    /// </summary>
    public const long MaxArchive = 128 * 1024 * 1024;

    /// <summary>
    /// Makes sure <paramref name="tag"/>'s tools are installed: from disk
    /// when already cached, otherwise built from the pull request it names.
    /// Returns the installed toolchain.
    /// </summary>
    public static async Task<Toolchain> EnsureAsync(
        Toolchains chains, Releases releases, string tag,
        Func<int, CancellationToken, Task<PullRequest?>> find,
        Action<ToolsDownloadProgress>? progress = null, CancellationToken cancel = default,
        Func<string, string, CancellationToken, Task>? extract = null)
    {
        // A cached toolchain is returned without asking Beanstalk, and progress reports it as
        // complete with 0 bytes.
        if (chains.Find(tag) is { } cached)
        {
            progress?.Invoke(new ToolsDownloadProgress(1, 0));
            return cached;
        }

        var (number, commit) = Versions.PullRequestOf(tag) ??
                               throw new ArgumentException("Not a pull request's build: " + tag, nameof(tag));
        var pr = await find(number, cancel).ConfigureAwait(false) ??
                 throw new InvalidDataException(Tr.F(
                     "Pull request #{0} is not open any more, or Beanstalk did not answer.", number));
        // The draft and platform checks run before anything is downloaded.
        if (PullRequests.Problem(pr, releases.Platform) is { } problem) throw new InvalidDataException(problem);

        // Only the newest push can be built.
        if (pr.Tag != tag)
            throw new InvalidDataException(Tr.F("#{0} has a newer push ({1}): pick it again to build that one.",
                pr.Number, pr.Head[..8]));

        // The newest nightly's tools build every pull request. A build with
        // no nightly to read is said so and not attempted.
        var nightly = await releases.NewestAsync("nightly", cancel).ConfigureAwait(false) ??
                      throw new InvalidDataException(Tr.T(
                          "No nightly could be read: a pull request is built with the newest nightly's tools."));
        // Keeps the largest total the tools step reported.
        var total = 0L;
        var tools = await ToolsSource.EnsureAsync(chains, releases, nightly,
            p =>
            {
                total = Math.Max(total, p.Total);
                // The tools step fills the first 90% of the progress, so a tools fraction of 0.5
                // shows as 0.45.
                progress?.Invoke(p with { Fraction = p.Fraction * 0.9 });
            }, cancel, extract).ConfigureAwait(false);
        progress?.Invoke(new ToolsDownloadProgress(0.9, total));

        // The archive is fetched by the newest head, refused above MaxArchive, and not checked
        // against a hash.
        var archive = await ReleaseManifest.FetchUncheckedAsync(chains.Fetcher, ArchiveUrl(pr.Head), MaxArchive,
            cancel).ConfigureAwait(false);
        var files = Files(archive, pr.Head);

        // Everything downloaded is in hand; the building runs on the thread pool.
        var installed = await Task.Run(() => chains.InstallPullRequest(tag, tools, files, releases.Platform, cancel),
            cancel).ConfigureAwait(false);
        // The final total counts the archive's bytes on top of the tools' bytes.
        progress?.Invoke(new ToolsDownloadProgress(1, total + archive.Length));
        return installed;
    }

    /// <summary>
    /// The files a pull request changes in a toolchain: the regular files of its source's tools folder, by their
    /// path inside it. The archive holds the repository in one top folder, whatever it is called; a name
    /// that would lead out of the tools folder makes the whole archive refused.
    /// </summary>
    public static IReadOnlyList<SourceFile> Files(byte[] archive, string head)
    {
        const string tools = "tools/";
        var files = new List<SourceFile>();
        try
        {
            using var tar = new TarReader(new GZipStream(new MemoryStream(archive), CompressionMode.Decompress));
            while (tar.GetNextEntry() is { } entry)
            {
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
                var name = entry.Name;
                var top = name.IndexOf('/');
                if (top < 0 || !name.AsSpan(top + 1).StartsWith(tools, StringComparison.Ordinal)) continue;
                var path = name[(top + 1 + tools.Length)..];
                if (!ToolsLock.SafeName(path) || path.Contains('\\'))
                    throw new InvalidDataException(Tr.F("A file name the launcher does not accept: {0}", name));
                using var bytes = new MemoryStream();
                entry.DataStream?.CopyTo(bytes);
                files.Add(new SourceFile(path, bytes.ToArray(), (entry.Mode & UnixFileMode.UserExecute) != 0));
            }
        }
        catch (Exception e) when (e is InvalidDataException or FormatException or EndOfStreamException)
        {
            throw new InvalidDataException(Tr.F("The source of {0} could not be read: {1}", head[..8], e.Message), e);
        }
        if (files.Count == 0)
            throw new InvalidDataException(Tr.F("The source of {0} has no tools folder.", head[..8]));
        return files;
    }
}
