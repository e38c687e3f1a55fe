namespace LongshotLauncher.Core;

/// <summary>
/// Takes one command's bytes and returns the reply as bytes.
/// </summary>
public delegate byte[] NfcExchange(byte[] command);

public enum NfcScanOutcome
{
    Read,
    NoTag,
    Failed,
    Cancelled,
}

public enum NfcScanStep
{
    Looking,
    Reading,
}

public enum NfcTagOutcome
{
    Added,
    Numbered,
    Same,
    Refused,
}
