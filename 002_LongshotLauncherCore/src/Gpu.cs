namespace LongshotLauncher.Core;

/// <summary>
/// One display adapter: its vendor as <see cref="SystemInfo.VendorOfName"/> names it ("NVIDIA", "AMD" or "Intel").
/// Only the vendor is read, so what the launcher decides from a card treats any card of a vendor as one that may do it.
/// </summary>
public sealed record Gpu(string Vendor);
