namespace LongshotLauncher.Core;

/// <summary>A snapshot of the reader's progress.</summary>
/// <param name="State">One of the reader's state constants.</param>
/// <param name="Error">One of its error constants, which mean nothing in any other state.</param>
/// <param name="Uid">The tag's UID, once it has been read.</param>
public sealed record NfcReaderState(int State, int Error, byte[]? Uid)
{
    /// <summary>
    /// The values have gaps, so test State against these by equality; a range such as State &lt;
    /// Found also takes in unnamed numbers.
    /// </summary>
    public const int Idle = 0;
    public const int Looking = 1;
    public const int ReadDone = 4;
    public const int Failed = 7;
    public const int Found = 9;
    public const int PasswordRefused = 72;
}
