/*
 * Builds the modal notice shown before an upscaler build step: its title, subtitle, body text and
 * accept label all depend on which vendor is concerned and whether the page is for Linux. The
 * constructor picks the body text once, while the other labels are recomputed from Of and Linux on
 * each read. Both commands close the modal on Main and then run the callback that the caller
 * passed in.
 */
using System;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>The page's notice before a download: what runs if it goes through.</summary>
public sealed class LicenceViewModel : ViewModelBase
{
    /// <summary>
    /// The caller's callbacks; the commands run exactly one of them each time they fire, after the
    /// modal has already been cleared.
    /// </summary>
    private readonly Action accepted;
    private readonly Action declined;

    public LicenceViewModel(MainViewModel main, LicenceOf of, bool linux,
        Action accepted, Action declined)
    {
        Main = main;
        Of = of;
        this.accepted = accepted;
        this.declined = declined;
        Linux = linux;
        // The default arm covers Amd and any other LicenceOf value. For example, Of = Amd with
        // linux = true gives FsrLinuxText, while Of = Nvidia with linux = true still gives the
        // DLSS text, only with the .so file names.
        Text = of switch
        {
            LicenceOf.Nvidia => DlssText(linux),
            LicenceOf.Intel => XessText,
            _ => linux ? FsrLinuxText : FsrText
        };
        // Main.Modal is cleared before the callback runs, so a callback that opens another modal
        // keeps it open instead of having it wiped afterwards.
        AcceptCommand = new Command(() => { Main.Modal = null; this.accepted(); }, null);
        DeclineCommand = new Command(() => { Main.Modal = null; this.declined(); }, null);
    }

    public MainViewModel Main { get; }
    public LicenceOf Of { get; }
    public bool Linux { get; }

    /// <summary>The Linux FSR notice turns the feature on rather than downloads a SDK.</summary>
    private bool FsrNotice => Of == LicenceOf.Amd && Linux;

    /// <summary>
    /// Only the Linux AMD notice says "Turn on"; every other combination says "Accept".
    /// </summary>
    public string AcceptText => FsrNotice ? Tr.T("Turn on") : Tr.T("Accept");

    /// <summary>
    /// Linux changes the title only in the AMD arm; the NVIDIA and Intel titles are the same on
    /// both platforms.
    /// </summary>
    public string Title => Of switch
    {
        LicenceOf.Nvidia => Tr.T("NVIDIA's licence for DLSS"),
        LicenceOf.Intel => Tr.T("Intel's licence for XeSS"),
        _ => Linux ? Tr.T("AMD FSR 4 on Linux") : Tr.T("AMD's licence for FSR 4")
    };

    /// <summary>
    /// FsrNotice is tested before the vendor switch, so Linux AMD gets the compile wording, and
    /// every other case gets that vendor's download wording.
    /// </summary>
    public string Sub => FsrNotice
        ? Tr.T("The build compiles FSR 4 into the game. Nothing of AMD's comes with Longshot.")
        : Of switch
        {
            LicenceOf.Nvidia => Tr.T(
                "The build downloads NVIDIA's DLSS SDK under this licence. Nothing of NVIDIA's comes with Longshot."),
            LicenceOf.Intel => Tr.T(
                "The build downloads Intel's XeSS library under this licence. Nothing of Intel's comes with Longshot."),
            _ => Tr.T(
                "The build downloads AMD's FSR 4 runtime under this licence. Nothing of AMD's comes with Longshot.")
        };

    public string Text { get; }

    public Command AcceptCommand { get; }
    public Command DeclineCommand { get; }

    /// <summary>
    /// The text is two formatted pieces joined around a literal link, which sits outside Tr.F and
    /// Tr.T. The linux flag only chooses which pair of library names fills {1}.
    /// </summary>
    private static string DlssText(bool linux) =>
        Tr.F("NVIDIA DLSS is NVIDIA's, not Longshot's. With it on, the build downloads NVIDIA's DLSS " +
             "SDK (release {0}) from {1}, under NVIDIA's own license, the NVIDIA RTX SDKs license:",
             "v310.9.16", "github.com/NVIDIA/DLSS") +
        "\n\nhttps://github.com/NVIDIA/DLSS/blob/9981c6350dc58c0ce21f024fd65e31e851c31689/LICENSE.txt\n\n" +
        Tr.F("Its files stay on this PC (in the launcher's {0} folder, and {1} in the game folder's " +
             "{2} folder). Longshot never includes or shares them: never share a game folder built with them.",
             "ngx-sdk",
             linux
                 ? "libnvidia-ngx-dlss.so, libnvidia-ngx-dlssg.so"
                 : "nvngx_dlss.dll, nvngx_dlssg.dll",
             "ngx");

    /// <summary>
    /// This is an expression-bodied property, so it is rebuilt on every read, but the constructor
    /// reads it only once into Text.
    /// </summary>
    private static string FsrText =>
        Tr.F("AMD FSR 4 is AMD's, not Longshot's. With it on, the build downloads AMD's FSR runtime for " +
             "Vulkan ({0}: {1}, signed by AMD) from {2}, each file checked against its SHA-256, under AMD's " +
             "FSR SDK license:",
             "FidelityFX SDK v2.4.0",
             "amd_fidelityfx_loader_vk.dll, amd_fidelityfx_upscaler_vk.dll",
             "github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK") +
        "\n\nhttps://github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK/blob/7539ae8b6568ad29ed78a753404351daf3b5cca7/Kits/FidelityFX/docs/license.md\n\n" +
        Tr.F("Its files stay on this PC (in the launcher's {0} folder, and the two DLLs with {1} in the " +
             "game folder).", "ffx-sdk", "LICENSE-AMD-FSR-SDK.md");

    /// <summary>
    /// Unlike DlssText, this has no Linux variant: the same Windows library names are shown
    /// whatever the platform flag.
    /// </summary>
    private static string XessText =>
        Tr.F("Intel XeSS is Intel's, not Longshot's. With it on, the build downloads Intel's XeSS Super " +
             "Resolution library ({0}, signed by Intel) from {1}, each file checked against its SHA-256, under " +
             "the Intel Simplified Software License:",
             "libxess.dll 2.0.2.68",
             "github.com/intel/xess") +
        "\n\nhttps://github.com/intel/xess/blob/de0fb9c1c510661c571164e1418ceca8101dab69/LICENSE.txt\n\n" +
        Tr.F("Its files stay on this PC (in the launcher's {0} folder, and {1} with {2} in the game folder).",
            "xess-sdk",
            "libxess.dll",
            "LICENSE-INTEL-XESS-SDK.txt");

    /// <summary>The Linux page's notice, no download: the library is yours to supply.</summary>
    private static string FsrLinuxText =>
        Tr.F("AMD FSR 4 is AMD's, not Longshot's. On Linux the build compiles FSR 4 into the game's " +
             "Vulkan renderer (a few minutes longer), and the game runs it through a Vulkan FSR 4 library, " +
             "{0}. AMD publishes its own runtime for Windows only and Longshot can't include AMD's files, so " +
             "the library is yours to provide, under its own terms.",
             "amd_fidelityfx_upscaler_vk.so") +
        "\n\n" + Tr.T(
            "Choose it in the build settings and the launcher copies it into the game folder with each " +
            "build. Without it, the game's Upscaler row says AMD's files were not found and offers the " +
            "other upscalers.");
}
