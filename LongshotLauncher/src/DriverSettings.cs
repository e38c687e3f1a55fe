using LongshotLauncher.Core;

namespace LongshotLauncher;

/// <summary>
/// The driver settings a player gave one build's program, carried to another's: each build is a program of its own
/// (its own folder), so Windows and the NVIDIA driver would otherwise meet every new build as a stranger. What the
/// player already set for the program itself is never touched.
/// </summary>
public static class DriverSettings
{
    /// <summary>Windows' per-program graphics choice (Settings, System, Display, Graphics): a value per program path.</summary>
    public const string GpuPreferences = @"Software\Microsoft\DirectX\UserGpuPreferences";

    /// <summary>
    /// Gives <paramref name="program"/> the graphics choice of the first of <paramref name="others"/> that has one
    /// (they come newest first), as the whole value ("GpuPreference=2;" and whatever else Windows keeps there).
    /// Returns the value given; null when the program has its own already or no other has one.
    /// </summary>
    public static string? GpuPreference(IUserRegistry registry, string program, IReadOnlyList<string> others)
    {
        if (registry.Read(GpuPreferences) is not { } set || ValueOf(set, program) is not null) return null;
        foreach (var other in others)
        {
            if (ValueOf(set, other) is not { } value) continue;
            registry.Write(GpuPreferences, new Dictionary<string, object> { [program] = value });
            LauncherLog.Add($"driver settings: Windows' graphics choice of {other} ({value}) given to {program}");
            return value;
        }
        return null;
    }

    /// <summary>
    /// Adds <paramref name="program"/> to the NVIDIA profile of the first of <paramref name="others"/> that the
    /// player put in one. Returns the profile's name; null when the program is in a profile already or no other is.
    /// </summary>
    public static string? Nvidia(INvidiaProfiles nvidia, string program, IReadOnlyList<string> others)
    {
        if (nvidia.Covers(program)) return null;
        foreach (var other in others)
        {
            if (!nvidia.Covers(other)) continue;
            var profile = nvidia.ProfileNaming(other);
            nvidia.Add(profile, program, other);
            LauncherLog.Add($"driver settings: {program} added to the NVIDIA profile {profile}, as {other} is");
            return profile;
        }
        return null;
    }

    /// <summary>A program's text value; the registry's values come keyed ignoring case, as the registry matches names.</summary>
    private static string? ValueOf(IReadOnlyDictionary<string, object> values, string program) =>
        values.GetValueOrDefault(program) as string;
}
