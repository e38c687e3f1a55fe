using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

// A plain-English problem Longshot has recognised, and what to do about it.
// Several screens want the same lines and the same fix buttons. FromBuild
// reads the message a failed build ends with. FromLog reads the log the game
// leaves when it dies. Kept out of the window so the tests can say what each
// kind of failure reads.
public sealed record Problem(
    ProblemKind Kind, string Headline, string Detail, IReadOnlyList<Fix> Fixes,
    string? Signature = null);

public static partial class Problems
{
    // What a build's message says when a folder Windows protects stopped it.
    public const string BlockedFolderWords =
        "Windows doesn't let programs look inside";

    // Ends the builder where step 1 picks the game files again.
    static readonly Fix BuildAgain = new(FixKind.BuildAgain, Tr.N("Build again"));

    // The vendor's download page for the card's driver, or null for a vendor
    // that is none of the three (unknown, a software renderer).
    public static string? DriverPage(string vendor) => vendor switch
    {
        "NVIDIA" => "https://www.nvidia.com/Download/index.aspx",
        "AMD" => "https://www.amd.com/en/support/download/drivers.html",
        "Intel" => "https://www.intel.com/content/www/us/en/download-center/home.html",
        _ => null,
    };

    /// <summary>
    /// Without a vendor page the fix is only a reminder with nothing to open. A null vendor matches
    /// no case, so it gets this plain fix too.
    /// </summary>
    static Fix DriverFix(string vendor) => DriverPage(vendor) is { } page
        ? new Fix(FixKind.DriverPage, Tr.N("Get the latest graphics driver"), page)
        : new Fix(FixKind.None, Tr.N("Update your graphics driver"));

    /// <summary>
    /// Reads the message a failed build ends with. The checks run in order and the first match
    /// wins, so a message naming both a protected folder and the antivirus reads as a protected
    /// folder. Never returns null: anything unmatched becomes Unknown with Build again.
    /// </summary>
    public static Problem? FromBuild(string why)
    {
        // A null message reads as empty and so ends as Unknown.
        var w = why ?? "";
        // Case is ignored, so a message still matches if the builder changes the case of its
        // words.
        bool Has(string s) => w.Contains(s, StringComparison.OrdinalIgnoreCase);

        if (Has(BlockedFolderWords))
        {
            return new Problem(
                ProblemKind.BlockedFolder,
                Tr.N("Longshot is in a folder Windows protects"),
                Tr.N("Windows doesn't let programs look inside one of the folders Longshot is in "
                    + "(such as C:\\Users\\<you>\\Cookies), so its build tools can't start. Move "
                    + "Longshot's folder somewhere else, for example C:\\Longshot, start Longshot "
                    + "from there and build again."),
                [BuildAgain]);
        }

        if (Has("antivirus most likely removed") || Has("a folder your antivirus allows"))
        {
            return new Problem(
                ProblemKind.Antivirus,
                Tr.N("Your antivirus removed some of Longshot's files"),
                Tr.N("This is a false alarm: Longshot's build tools aren't signed, so some "
                    + "antivirus programs flag them. Restore the files from your antivirus's "
                    + "quarantine (Windows Security: Protection history) and allow Longshot's "
                    + "folder, then build again."),
                [BuildAgain]);
        }

        if (Has("Longshot supports build"))
        {
            return new Problem(
                ProblemKind.WrongGameVersion,
                Tr.N("These game files are a different version"),
                Tr.N("Longshot needs the game with update 2.0.0 installed (program 0400486024DEC000, "
                    + "update v131072). Pick the files of that version, or dump your game again with "
                    + "the update."),
                [new Fix(FixKind.PickOtherFiles, Tr.N("Pick other game files"))]);
        }

        // "still has" alone is too common to go by, so it counts only alongside "damaged file".
        if (Has("dump is incomplete") || (Has("still has") && Has("damaged file")))
        {
            return new Problem(
                ProblemKind.IncompleteDump,
                Tr.N("Your game dump is incomplete"),
                Tr.N("Some of the game's files are damaged or missing (a complete dump is about "
                    + "23.8 GB). Dump the game again and build from the new dump."),
                [new Fix(FixKind.PickOtherFiles, Tr.N("Pick other game files"))]);
        }

        if (Has("No space left") || Has("not enough space") || Has("disk full"))
        {
            return new Problem(
                ProblemKind.DiskFull, Tr.N("The drive is full"),
                Tr.N("The build needs about 60 GB free while it runs. Free up space on that drive, "
                    + "or build to another drive."),
                [new Fix(FixKind.ChooseOtherFolder, Tr.N("Build to another folder")), BuildAgain]);
        }

        if (Has("ran out of memory") || Has("MemoryError") || Has("out of memory"))
        {
            return new Problem(
                ProblemKind.BuildMemory, Tr.N("Your PC ran out of memory while building"),
                Tr.N("Close other programs, or set Build memory lower in step 2's Advanced, then "
                    + "build again: what was built so far is kept."),
                [new Fix(FixKind.LowerBuildMemory, Tr.N("Use less memory")), BuildAgain]);
        }

        if (Has("still running from this folder"))
        {
            return new Problem(
                ProblemKind.GameRunning, Tr.N("Longshot is still running"),
                Tr.N("The new version is built, but it can't replace the game while Longshot runs "
                    + "from its folder. Save and close Longshot, then build again: what was built "
                    + "so far is kept."),
                [BuildAgain]);
        }

        return new Problem(
            ProblemKind.Unknown, Tr.N("The build stopped"),
            Tr.N("Something went wrong that Longshot doesn't recognise yet."),
            [BuildAgain]);
    }

    // vendor is the card's vendor as the caller knows it; a GPU Config line
    // in the log names the card itself, and then its vendor wins.
    public static Problem? FromLog(IEnumerable<string> lines, string? vendor = null)
    {
        // code and module come from the first crash line only, and a later crash line doesn't
        // replace them. driverLine keeps the last GPU Config line seen.
        string? code = null, module = null, driverLine = null;
        bool gpuLost = false, meshShaders = false;
        foreach (var line in lines)
        {
            if (code == null)
            {
                var m = CrashLine().Match(line);
                if (m?.Success == true)
                {
                    code = m.Groups[1].Value.ToLowerInvariant();
                    module = m.Groups[3].Value;
                }
            }
            var gpu = GpuLine().Match(line);
            if (gpu?.Success == true)
                driverLine = gpu.Groups[1].Value;
            // A lost device on any line counts, whether or not a crash line follows.
            if (line.Contains("device lost", StringComparison.OrdinalIgnoreCase)
                || line.Contains("VK_ERROR_DEVICE_LOST", StringComparison.Ordinal))
                gpuLost = true;
            if (line.Contains("this GPU has no mesh shaders", StringComparison.Ordinal))
                meshShaders = true;
        }

        // The card named in the log wins over the vendor the caller passed.
        if (driverLine != null)
            vendor = SystemInfo.VendorOfName(driverLine);
        // Neither a crash line nor a lost device means no crash, so a mesh-shader line on its own
        // gives null.
        if (!gpuLost && code == null) return null;

        // Missing mesh shaders outrank a lost device. The lost device then shows only in the
        // signature.
        if (meshShaders)
            return new Problem(
                ProblemKind.NoMeshShaders,
                Tr.N("Your graphics card can't draw this game"),
                Tr.N("It, or its driver, has no mesh shaders, which the game needs. An NVIDIA "
                    + "RTX 20 series or newer, an AMD Radeon RX 6000 or newer, or an Intel Arc "
                    + "card can. If your card is one of those, update its driver."),
                [DriverFix(vendor!)],
                Signature(code, module, gpuLost ? "device lost" : null));
        if (gpuLost)
            return new Problem(
                ProblemKind.GpuLost, Tr.N("The graphics driver stopped responding"),
                Tr.N("This is often fixed by the latest graphics driver."),
                [DriverFix(vendor!)], Signature(code, module, "device lost"));

        return new Problem(
            ProblemKind.GameCrashed, Tr.N("The game closed unexpectedly"),
            Tr.N("If it happens again at the same place, the latest graphics driver is worth a try."),
            [DriverFix(vendor!)], Signature(code, module, null));
    }

    // What stays the same whichever user hits this crash: the code, the file
    // name of the module it happened in, and what happened.
    static string Signature(string? code, string? module, string? what)
    {
        // Backslashes become slashes so the file name comes out on Linux too, where GetFileName
        // splits only at '/'. For example, code 0x1f, module C:\Game\longshot.exe and a lost
        // device give "0x1f longshot.exe device lost".
        var moduleFile = module == null
            ? "" : Path.GetFileName(module.Replace('\\', '/'));
        // Empty parts are dropped, so a lost device with no crash line reads just "device lost".
        // Lowercasing keeps one crash on one signature whatever case the log used.
        return string.Join(" ", new[] { code, moduleFile.Length > 0 ? moduleFile : null, what }
            .Where(p => !string.IsNullOrEmpty(p))).Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
    }

    // A crash line in the game's log:
    //   CRASH: exception 0x0000000000000000 (read at 0x..) at module
    [GeneratedRegex(@"CRASH: exception (0x[0-9a-fA-F]+) \((read|write)[^)]*\) at (\S+)")]
    private static partial Regex CrashLine();

    // The GPU Config line naming the card: "vk: NAME, Vulkan 1.4, driver ...".
    // The driver's own "vk: device N: NAME" lines are left out.
    [GeneratedRegex(@"vk: (?!device \d+: )(.+?), Vulkan \d+\.\d+, driver ")]
    private static partial Regex GpuLine();
}
