namespace LongshotLauncher.Core;

/// <summary>
/// Makes sure a tag's toolchain is installed: the one already at hand, a pull request's, a builder image, or the
/// parts of its tools list. All of them report through <see cref="ToolsDownloadProgress"/>.
/// </summary>
public static class ToolsSource
{
    public static async Task<Toolchain> EnsureAsync(Toolchains chains, Releases releases, string tag,
        Action<ToolsDownloadProgress>? progress = null, CancellationToken cancel = default,
        Func<string, string, CancellationToken, Task>? extract = null,
        Func<int, CancellationToken, Task<PullRequest?>>? pullRequest = null)
    {
        var found = chains.Find(tag);
        if (found != null)
        {
            // Reports done with a total of zero, meaning the size is unknown, since nothing was
            // downloaded.
            progress?.Invoke(new(1, 0));
            return found;
        }

        if (Versions.IsPullRequest(tag))
            return await PullRequestSource.EnsureAsync(chains, releases, tag, pullRequest ?? (static (_, _) => Task.FromResult<PullRequest?>(null)), progress, cancel, extract).ConfigureAwait(false);

        if (releases.Platform != Platform.Windows)
        {
            var image = await releases.BuilderAsync(tag, cancel).ConfigureAwait(false);
            // Reported before installing so watchers learn the size at once; the installer's own
            // totals are replaced by image.Size.
            progress?.Invoke(new(0, image.Size));
            return await chains.InstallAppImageAsync(tag, image, extract, p => progress?.Invoke(new(p.Fraction, image.Size)), cancel).ConfigureAwait(false);
        }

        var list = await releases.ToolsListAsync(tag, cancel).ConfigureAwait(false);
        // Parts of 3 and 5 bytes give a total of 8; an empty list gives 0, which reads as unknown.
        var total = list.Parts.Sum(p => p.Size);
        progress?.Invoke(new(0, total));
        return await chains.InstallAsync(list, p => progress?.Invoke(new(p.Fraction, total)), cancel).ConfigureAwait(false);
    }
}
