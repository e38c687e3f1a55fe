namespace LongshotLauncher.Core;

/// <summary>
/// One display adapter: its vendor as <see cref="SystemInfo.VendorOfName"/> names it ("NVIDIA", "AMD" or "Intel"), and,
/// where the system tells, its name and kind. Off Windows only the vendor is read, so what the launcher decides from
/// the name treats an unnamed card of a vendor as one that may do it.
/// </summary>
public sealed record Gpu(string Vendor, string? Name = null, GpuKind Kind = GpuKind.Other);
