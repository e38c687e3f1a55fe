using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LongshotLauncher.Core;

/// <summary>Reads text and downloads files over the network.</summary>
public interface IFetcher
{
    Task<string> GetTextAsync(string url, string accept, CancellationToken cancel);

    /// <summary>
    /// Writes into a stream the caller supplies, reporting progress as a long count.
    /// </summary>
    Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel);
}
