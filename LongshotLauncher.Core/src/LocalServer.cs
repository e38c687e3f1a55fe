using System.Net.Http;

namespace LongshotLauncher.Core;

/// <summary>
/// Sends the requests meant for the release server, Beanstalk and the build-report endpoints to a server on this
/// machine, when <see cref="Variable"/> names one (its host:port): the stand-in in stubs/ answers for all of them
/// where they cannot be reached. The path and query are kept, and the host asked for goes in the Host header, which
/// is how that one server tells them apart. Unset, every request goes where it was meant to.
/// </summary>
/// <remarks>
/// The variable is read on each request rather than once: the handler it sits in is made once for the process, and a
/// test that starts its stand-in later still reaches it.
/// </remarks>
public sealed class LocalServer(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    /// <summary>The address (host:port) of the server that answers for <see cref="Hosts"/>.</summary>
    public const string Variable = "LONGSHOT_LAUNCHER_SERVER";

    /// <summary>
    /// The hosts it answers for: the releases and the source archives, the pull-request list, and the two places the
    /// build reports are posted (BuildViewModel, BuildStepViewModel).
    /// </summary>
    public static readonly IReadOnlyList<string> Hosts =
        [new Uri(Product.Server).Host, new Uri(PullRequests.Beanstalk).Host, "reports.example", "data-services.example"];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } server && request.RequestUri is { } meant
            && Hosts.Contains(meant.Host, StringComparer.OrdinalIgnoreCase))
        {
            request.Headers.Host = meant.Authority;
            request.RequestUri = new Uri("http://" + server + meant.PathAndQuery);
        }
        return base.SendAsync(request, cancellationToken);
    }
}
