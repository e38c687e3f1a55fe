using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace LongshotLauncher.Core;

/// <summary>
/// Turns a failed contact with a server into a sentence about what to do,
/// together with what the system said was wrong, so the person can work out
/// whether their network or the site is at fault.
/// </summary>
public static class NetFailure
{
    /// <summary>What a person should do, and why it was said to fail.</summary>
    /// <param name="host">The server that was being contacted, for the sentence.</param>
    /// <param name="proxy">The proxy the machine's settings route this request through, if any.</param>
    public static string Why(HttpRequestException e, string host, Uri? proxy = null)
    {
        // Arms are tried in order. The proxy arm comes before the name and connection arms, so
        // with a proxy set those two errors blame the proxy. A status code is read before the
        // inner exceptions are searched for an AuthenticationException or SocketException.
        string what = e.HttpRequestError switch
        {
            // A certificate cannot be checked when the clock is wrong.
            HttpRequestError.SecureConnectionError => NotSecure(host),
            // Only what was actually connected to can be named: a proxy's
            // tunnel failure can carry the destination's refusal in its inner
            // exception, and pointing at that computer would be a mislead.
            HttpRequestError.ProxyTunnelError => Tr.F(
                "The proxy this PC uses did not connect to {0}. Check the proxy settings.", host),
            // The connection answered, then the answer was cut off or could
            // not be read: trouble along the way or at the server.
            HttpRequestError.InvalidResponse or HttpRequestError.ResponseEnded => Tr.F(
                "{0}'s answer was cut off or could not be read. A proxy, filter or antivirus may be in the way, or the server is having trouble: try again in a few minutes.",
                host),
            _ when proxy is not null && e.HttpRequestError is
                HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                => Tr.F(
                    "This PC is set to go through the proxy {1}, which did not answer, so {0} was not reached. Check the proxy settings, or turn the proxy off.",
                    host, proxy.Authority),
            HttpRequestError.NameResolutionError => NoAddress(host),
            HttpRequestError.ConnectionError =>
                Connection(Find<SocketException>(e)?.SocketErrorCode, host),
            _ when e.StatusCode is { } status => Status((int)status, host),
            _ when Find<AuthenticationException>(e) is not null => NotSecure(host),
            _ when Find<SocketException>(e) is { } socket => Connection(socket.SocketErrorCode, host),
            _ => NoConnection(host),
        };

        return WithDetail(what, e);
    }

    /// <summary>The same, for a request this side gave up on rather than one that broke.</summary>
    public static string TimedOut(string host)
        => Tr.F(
            "{0} did not answer in time. The server may be down or busy, or the network slow or blocking it: try again in a few minutes.",
            host);

    /// <summary>What a server that answered with an error status means in practice.</summary>
    public static string Status(int status, string host)
    {
        // A code the enum names also shows its name, as in "HTTP 403 (Forbidden)"; any other code
        // shows its number only.
        string code = Enum.IsDefined(typeof(HttpStatusCode), status)
            ? $"HTTP {status} ({(HttpStatusCode)status})"
            : $"HTTP {status}";

        // The connection itself was fine; the site turned this request away.
        if (status == 403)
            return Tr.F(
                "{0} refused the request ({1}). It may block the VPN, proxy or network filter this PC goes through: try without it.",
                host, code);

        if (status == 429)
            return Tr.F("{0} has had too many requests from this network ({1}). Try again in a few minutes.", host, code);

        // Other codes below 500 are stated as they are, with no advice.
        return status >= 500
            ? Tr.F("{0} is having trouble ({1}). Try again in a few minutes.", host, code)
            : Tr.F("{0} answered {1}.", host, code);
    }

    /// <summary>
    /// A null error, when no SocketException was found, gives the general advice.
    /// </summary>
    private static string Connection(SocketError? error, string host) => error switch
    {
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => NoAddress(host),
        SocketError.ConnectionRefused => Tr.F(
            "{0} refused the connection: the server may be down, or a firewall is blocking it. Try again in a few minutes.", host),
        SocketError.TimedOut => TimedOut(host),
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable
            => Tr.F("This PC has no route to {0}. Check that it is online.", host),
        SocketError.ConnectionAborted or SocketError.ConnectionReset
            => Tr.F("The connection to {0} was cut. A firewall, antivirus or VPN may be blocking the site.", host),
        _ => NoConnection(host),
    };

    private static string NoAddress(string host) => Tr.F(
        "This PC could not look up {0}'s address. Check that it is online, and that no VPN, filter or DNS setting blocks the site.", host);

    private static string NotSecure(string host) => Tr.F(
        "The secure connection to {0} failed. Check that this PC's date and time are right; an antivirus or a network that inspects HTTPS can also cause this.", host);

    private static string NoConnection(string host) => Tr.F(
        "Could not connect to {0}. Check that this PC is online, and that no firewall, VPN or antivirus blocks the site.", host);

    private static string WithDetail(string why, Exception e)
    {
        // The innermost exception is taken as the system's own reason: "Connection refused." is
        // added as "(Connection refused)", and an empty message adds nothing.
        Exception root = e;
        while (root.InnerException is not null) root = root.InnerException;
        string detail = root.Message.Trim().TrimEnd('.');
        return detail.Length == 0 ? why : why + " (" + detail + ")";
    }

    private static T? Find<T>(Exception e) where T : Exception
    {
        // The outermost match wins, walking the inner exceptions down from e.
        for (Exception? cursor = e; cursor is not null; cursor = cursor.InnerException)
            if (cursor is T match) return match;
        return null;
    }
}
