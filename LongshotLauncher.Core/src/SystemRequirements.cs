namespace LongshotLauncher.Core;

/// <summary>What the PC check found: its verdict, a line saying it, and what it rests on.</summary>
public sealed record RequirementResult(RequirementStatus Status, string Summary, string Detail);

public enum RequirementStatus
{
    Gray,
    Green,
    Yellow,
    Red,
}

/// <summary>
/// The check on the game file step, before anything is built: whether this PC can build and run Longshot. Red is
/// below what a build needs at all; yellow builds, but slowly, or needs something done first (space freed, a
/// graphics card the game can run on); green is all there.
/// </summary>
public static class SystemRequirements
{
    /// <summary>The free space a build needs on the drive it goes to, as the settings step asks.</summary>
    public const long BuildSpace = 60L << 30;

    /// <summary>Below these the build does not get through: the compilers need about 2 GB each.</summary>
    private const int MinThreads = 4, MinMemoryGb = 8;

    /// <summary>From these on the build runs at the speed the page's estimates assume.</summary>
    private const int GoodThreads = 8, GoodMemoryGb = 16;

    /// <summary>This PC, with the build going to <paramref name="installDir"/>. Only Linux lists its graphics cards
    /// here; Windows reads its own in the app, so they are not judged.</summary>
    public static RequirementResult Check(string installDir)
    {
        var platform = Platforms.Current;
        return Judge(Environment.Is64BitOperatingSystem, SystemInfo.Threads(), SystemInfo.MemoryGb(),
            Disk.FreeBytes(installDir), Disk.DriveName(installDir),
            platform == Platform.Linux ? SystemInfo.GpuVendors(platform) : null);
    }

    /// <summary>The verdict on these facts: the worst any of them gives. <paramref name="free"/> null is free space
    /// that could not be told, <paramref name="gpus"/> null cards that were not looked for; neither counts
    /// against the PC.</summary>
    public static RequirementResult Judge(bool system64, int threads, int memoryGb, long? free, string drive, IReadOnlyList<string>? gpus)
    {
        var tooLow = new List<string>();
        var limits = new List<string>();
        if (!system64)
        {
            tooLow.Add(Tr.T("Longshot needs a 64-bit system."));
        }
        if (threads < MinThreads)
        {
            tooLow.Add(Tr.F("{0} threads: a build needs at least {1}.", threads, MinThreads));
        }
        else if (threads < GoodThreads)
        {
            limits.Add(Tr.F("{0} threads: a build takes longer than with {1} or more.", threads, GoodThreads));
        }
        if (memoryGb < MinMemoryGb)
        {
            tooLow.Add(Tr.F("{0} GB of memory: a build needs at least {1} GB.", memoryGb, MinMemoryGb));
        }
        else if (memoryGb < GoodMemoryGb)
        {
            limits.Add(Tr.F("{0} GB of memory: a build takes longer than with {1} GB or more.", memoryGb, GoodMemoryGb));
        }
        if (free is { } bytes && bytes < BuildSpace)
        {
            limits.Add(Tr.F("{0} GB free on {1}: a build needs {2} GB, so free some space or build on another drive.", bytes >> 30, drive, BuildSpace >> 30));
        }
        if (gpus is { Count: 0 })
        {
            limits.Add(Tr.T("No NVIDIA, AMD or Intel graphics card was found: Longshot needs one that runs Vulkan."));
        }

        if (tooLow.Count > 0)
        {
            return new(RequirementStatus.Red, Tr.T("This PC is below what Longshot needs"), string.Join(" ", tooLow.Concat(limits)));
        }
        if (limits.Count > 0)
        {
            return new(RequirementStatus.Yellow, Tr.T("This PC can build Longshot, with limits"), string.Join(" ", limits));
        }
        string facts = Tr.F("{0} threads, {1} GB of memory", threads, memoryGb)
            + (free is { } room ? Tr.F(", {0} GB free on {1}", room >> 30, drive) : "")
            + (gpus is { Count: > 0 } ? Tr.F(", {0} graphics", string.Join(" and ", gpus)) : "");
        return new(RequirementStatus.Green, Tr.T("This PC meets Longshot's requirements"), facts + ".");
    }
}
