namespace LongshotLauncher.Core;

/// <summary>What one looking for an NFC tag ended with.</summary>
/// <param name="Outcome">How the looking ended.</param>
/// <param name="Tag">The UID, when the tag was read.</param>
/// <param name="Problem">Why it failed, when it did.</param>
public sealed record NfcScan(NfcScanOutcome Outcome, byte[]? Tag, string? Problem);
