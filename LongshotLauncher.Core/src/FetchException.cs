namespace LongshotLauncher.Core;

/// <summary>
/// A request through an <see cref="IFetcher"/> that did not give what was asked for. The callers decide from it
/// whether another try or another server may help, so it carries the answer's status, if any came.
/// </summary>
public sealed class FetchException : Exception
{
    public FetchException(string message, int? status = null, bool transient = false, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        Transient = transient;
    }

    /// <summary>The HTTP status the server answered with; null when no answer came at all.</summary>
    public int? Status { get; }

    /// <summary>Whether trying again later may help (no answer, a timeout, a busy or failing server).</summary>
    public bool Transient { get; }
}
