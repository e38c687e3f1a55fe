namespace LongshotLauncher.ViewModels;

/// <summary>Whose licence a licence page shows: NVIDIA's for DLSS, AMD's for FSR 4, Intel's for XeSS.</summary>
public enum LicenceOf
{
    Nvidia,
    Amd,
    Intel,
}
