namespace LongshotLauncher.Core;

/// <summary>
/// One display adapter: its vendor as <see cref="SystemInfo.VendorOfName"/> names it ("NVIDIA", "AMD" or "Intel"), and
/// its name where the system tells it (Windows does). An unnamed card of a vendor counts as one that may do what its
/// vendor's cards do.
/// </summary>
public sealed record Gpu(string Vendor, string? Name = null);
