namespace LongshotLauncher.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// The upscaler settings a launch carries, and whether this machine can run an upscaler at all.
/// </summary>
public static class Upscalers
{
    /// <summary>
    /// True when no gpu in the list offers what runs asks for.
    /// </summary>
    public static bool Unsupported(IReadOnlyList<Gpu> gpus, Func<Gpu, bool> runs) =>
        !SystemInfo.Offers(gpus, runs);

    /// <summary>
    /// The request with the player's upscaler settings and licenses. On Linux the FSR license
    /// is the Linux notice; elsewhere it is the recorded FSR license.
    /// </summary>
    public static BuildRequest Chosen(BuildRequest request, LauncherSettings settings, Platform platform) =>
        request with
        {
            Dlss = settings.Dlss, DlssLicense = settings.DlssLicense,
            Fsr = settings.Fsr, FsrLicense = platform is Platform.Linux ? settings.FsrLinuxNotice : settings.FsrLicense,
            Xess = settings.Xess, XessLicense = settings.XessLicense,
        };
}
