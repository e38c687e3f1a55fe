using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using LongshotLauncher.Core;

namespace LongshotLauncher;

/// <summary>
/// The launcher's own <see cref="IFetcher"/>: plain HTTP through the system's proxy, connecting with
/// <see cref="Connections.ConnectAsync"/> so every lookup and attempt is in the log. Whatever does not give what was
/// asked for is a <see cref="FetchException"/> worded by <see cref="NetFailure"/>, carrying the status when the server
/// answered, so the callers can tell a refusal from a busy or silent server.
/// </summary>
public sealed class HttpFetcher : IFetcher
{
    /// <summary>
    /// One handler for every fetcher, so the catalogue and the downloads share their connections. Its proxy is the
    /// system's (<see cref="HttpClient.DefaultProxy"/>), the same one <see cref="ProxyFor"/> names. Through
    /// <see cref="LocalServer"/>, the release hosts go to a server on this machine when one is named.
    /// </summary>
    private static readonly HttpMessageHandler Handler = new LocalServer(new SocketsHttpHandler
    {
        ConnectCallback = Connections.ConnectAsync,
        AutomaticDecompression = DecompressionMethods.All,
        // A pooled connection is given up now and then, so a changed network or DNS answer is picked up.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    });

    private readonly HttpClient client;

    /// <summary>How long a request may wait for an answer, and a download for its next bytes.</summary>
    private readonly TimeSpan timeout;

    /// <param name="timeout">
    /// How long a server may stay silent: for a text the whole request, for a download each wait for more bytes, so
    /// a large file on a slow line is not cut off while it still arrives.
    /// </param>
    public HttpFetcher(TimeSpan timeout)
    {
        this.timeout = timeout;
        // The handler's clock is off: the timeout above is kept per request, so it can restart as bytes arrive.
        client = new HttpClient(Handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LongshotLauncher", SelfUpdate.OwnTag()));
    }

    /// <summary>The proxy the system's settings send a request for this address through; null when it goes direct.</summary>
    public static Uri? ProxyFor(Uri address)
    {
        var proxy = HttpClient.DefaultProxy;
        if (proxy.IsBypassed(address)) return null;
        var through = proxy.GetProxy(address);
        // Some proxies answer the address itself for "direct".
        return through is null || through == address ? null : through;
    }

    public async Task<string> GetTextAsync(string url, string? accept, CancellationToken cancel)
    {
        var address = Address(url);
        using var clock = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        clock.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            if (!string.IsNullOrEmpty(accept)) request.Headers.TryAddWithoutValidation("Accept", accept);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, clock.Token).ConfigureAwait(false);
            Answered(response, address);
            return await response.Content.ReadAsStringAsync(clock.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (Failure(e, address, cancel) is { } failure)
        {
            throw failure;
        }
    }

    public async Task DownloadAsync(string url, Stream to, Action<long>? progress, CancellationToken cancel)
    {
        var address = Address(url);
        using var clock = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        clock.CancelAfter(timeout);
        HttpResponseMessage response;
        Stream body;
        try
        {
            response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, clock.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (Failure(e, address, cancel) is { } failure)
        {
            throw failure;
        }
        using (response)
        {
            // Nothing is written for an answer that is not the file.
            Answered(response, address);
            try { body = await response.Content.ReadAsStreamAsync(clock.Token).ConfigureAwait(false); }
            catch (Exception e) when (Failure(e, address, cancel) is { } failure) { throw failure; }
            using (body)
            {
                var buffer = new byte[81920];
                long have = 0;
                while (true)
                {
                    int read;
                    // Only the network's side is turned into a FetchException. A refused write and whatever the
                    // progress callback throws (a file larger than its release says) reach the caller as they are.
                    try
                    {
                        clock.CancelAfter(timeout);
                        read = await body.ReadAsync(buffer, clock.Token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (Failure(e, address, cancel) is { } failure)
                    {
                        throw failure;
                    }
                    if (read == 0) break;
                    await to.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    have += read;
                    progress?.Invoke(have);
                }
            }
        }
    }

    /// <summary>A web address, or a refusal that says it is none: a release can name anything.</summary>
    private static Uri Address(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var address) && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp)
            ? address
            : throw new FetchException(Tr.F("{0} is not a web address.", url));

    /// <summary>Throws when the server answered with anything but success; a busy or failing server may answer later.</summary>
    private static void Answered(HttpResponseMessage response, Uri address)
    {
        if (response.IsSuccessStatusCode) return;
        var status = (int)response.StatusCode;
        LauncherLog.Add($"fetch {LauncherLog.Link(address.ToString())}: HTTP {status}");
        throw new FetchException(NetFailure.Status(status, address.Host), status,
            transient: status >= 500 || status is 408 or 429);
    }

    /// <summary>
    /// What a failed contact becomes: a <see cref="FetchException"/> for no answer, a cut-off answer or a server
    /// that stayed silent past the timeout; null (left to pass) for the caller's own cancel and anything else.
    /// </summary>
    private static FetchException? Failure(Exception e, Uri address, CancellationToken cancel)
    {
        if (e is FetchException) return null;
        string host = address.Host;
        FetchException? failure = e switch
        {
            HttpRequestException http => new FetchException(NetFailure.Why(http, host, ProxyFor(address)),
                http.StatusCode is { } code ? (int)code : null, transient: true, inner: e),
            // Only the clock's cancel is a timeout; the caller's own goes on as a cancel.
            OperationCanceledException when !cancel.IsCancellationRequested =>
                new FetchException(NetFailure.TimedOut(host), null, transient: true, inner: e),
            // The answer broke off while its body was read.
            IOException io => new FetchException(NetFailure.Why(
                new HttpRequestException(io is HttpIOException cut ? cut.HttpRequestError : HttpRequestError.ResponseEnded, io.Message, io),
                host, ProxyFor(address)), null, transient: true, inner: e),
            _ => null,
        };
        if (failure is not null) LauncherLog.Add($"fetch {LauncherLog.Link(address.ToString())}: {failure.Message}");
        return failure;
    }
}
