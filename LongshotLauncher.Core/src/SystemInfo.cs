using System.Globalization;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// Facts about this PC the build and its settings depend on: threads, memory, the processor's name, and the display
/// adapters and what each can run.
/// </summary>
public static class SystemInfo
{
    /// <summary>The vendors by their PCI ids, as the Linux kernel lists a card's device.</summary>
    private static readonly IReadOnlyDictionary<string, string> PciVendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["0x10de"] = "NVIDIA",
        ["0x1002"] = "AMD",
        ["0x8086"] = "Intel",
    };

    /// <summary>A card in /sys/class/drm, as opposed to one of its outputs (card0-HDMI-A-1).</summary>
    private static readonly Regex Card = new(@"^card\d+$", RegexOptions.CultureInvariant);

    private static readonly Regex Nvidia = new(@"\b(NVIDIA|GeForce|Quadro|TITAN)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex Amd = new(@"\b(AMD|Radeon|ATI)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex Intel = new(@"\b(Intel|Iris)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex Rtx = new(@"\bRTX\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>The model number of a Radeon RX card: 6800 in "AMD Radeon RX 6800 XT".</summary>
    private static readonly Regex RadeonRx = new(@"\bRX\s*([0-9]{4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>The threads this PC runs at once.</summary>
    public static int Threads() => Environment.ProcessorCount;

    /// <summary>The memory this PC has, in whole GB rounded up: the system keeps a little for itself, so 32 GB reads
    /// as a little under 32.</summary>
    public static int MemoryGb() => (int)Math.Ceiling(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (double)(1L << 30));

    /// <summary>How many compilers a build runs at once when the player leaves it to the launcher: one per thread, as
    /// far as the memory allows at about 2 GB each, and at least one.</summary>
    public static int AutomaticWorkers() => Math.Max(1, Math.Min(Threads(), MemoryGb() / 2));

    /// <summary>The processor's name off Windows (Windows reads its own in the app), or null where it cannot be
    /// read.</summary>
    public static string? CpuName()
    {
        try
        {
            if (!OperatingSystem.IsLinux())
            {
                return null;
            }

            // "model name	: AMD Ryzen 7 5800X 8-Core Processor"
            return File.ReadLines("/proc/cpuinfo")
                .Where(l => l.StartsWith("model name", StringComparison.Ordinal) && l.Contains(':'))
                .Select(l => l[(l.IndexOf(':') + 1)..].Trim())
                .FirstOrDefault(n => n.Length > 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The vendors of this PC's display adapters, each once, off Windows: read from the cards the Linux kernel lists
    /// in /sys/class/drm. Windows reads its adapters in the app, with their names, so it gets none here.
    /// </summary>
    public static IReadOnlyList<string> GpuVendors(Platform platform)
    {
        if (platform != Platform.Linux)
        {
            return [];
        }

        try
        {
            const string drm = "/sys/class/drm";
            if (!Directory.Exists(drm))
            {
                return [];
            }

            return [.. Directory.EnumerateDirectories(drm)
                .Where(d => Card.IsMatch(Path.GetFileName(d)))
                .Order(StringComparer.Ordinal)
                .Select(d => Path.Combine(d, "device", "vendor"))
                .Where(File.Exists)
                .Select(f => VendorOfPci(File.ReadAllText(f).Trim()))
                .OfType<string>()
                .Distinct()];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The vendor of a PCI vendor id written as the Linux kernel writes it ("0x10de"): "NVIDIA", "AMD" or
    /// "Intel"; null for any other.</summary>
    public static string? VendorOfPci(string id) => PciVendors.GetValueOrDefault(id);

    /// <summary>The vendor a card's name belongs to: "NVIDIA", "AMD" or "Intel"; null for any other (a software
    /// renderer, say).</summary>
    public static string? VendorOfName(string name) =>
        Nvidia.IsMatch(name) ? "NVIDIA"
        : Amd.IsMatch(name) ? "AMD"
        : Intel.IsMatch(name) ? "Intel"
        : null;

    /// <summary>Whether the adapters offer what <paramref name="runs"/> asks: one of them runs it. With none found,
    /// nothing rules it out.</summary>
    public static bool Offers(IReadOnlyList<Gpu> gpus, Func<Gpu, bool> runs) => gpus.Count == 0 || gpus.Any(runs);

    /// <summary>Whether a card runs DLSS: a GeForce RTX, or an NVIDIA card whose name is not known.</summary>
    public static bool DlssRuns(Gpu gpu) => gpu.Vendor == "NVIDIA" && (gpu.Name is not { } name || Rtx.IsMatch(name));

    /// <summary>Whether a card runs FSR 4: a Radeon RX 6000 or newer, or an AMD card whose name is not known.</summary>
    public static bool FsrRuns(Gpu gpu) =>
        gpu.Vendor == "AMD" && (gpu.Name is not { } name
            || RadeonRx.Match(name) is { Success: true } rx && int.Parse(rx.Groups[1].Value, CultureInfo.InvariantCulture) >= 6000);

    /// <summary>Whether a card is an Intel one XeSS is made for: an Arc, or an Intel card whose name is not known.</summary>
    public static bool XessIntel(Gpu gpu) =>
        gpu.Vendor == "Intel" && (gpu.Name is not { } name || name.Contains("Arc", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the Intel compile settings mean anything here: they are given to the game on Windows only
    /// (<see cref="GamePlay.Environment"/>), and only Intel's driver reads them.</summary>
    public static bool IntelCompilesApply(Platform platform, IReadOnlyList<Gpu> gpus) =>
        platform == Platform.Windows && gpus.Any(g => g.Vendor == "Intel");
}
