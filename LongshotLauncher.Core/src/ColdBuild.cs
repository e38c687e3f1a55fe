namespace LongshotLauncher.Core;

/// <summary>
/// Frees the work folder and the shader caches.
/// </summary>
public static class ColdBuild
{
    /// <summary>Returns what it freed, null when the shader caches were not cleared.</summary>
    public static Cleared? Clear(string work, string game,
        Func<bool>? running = null)
    {
        // When the shader caches are not cleared, the work folder is left untouched.
        if (ShaderCaches.Clear(game, true, running) is not { } shaders) return null;
        // Measured before freeing, since the folder is gone afterwards.
        var bytes = Disk.WorkBytes(work);
        Disk.FreeWork(work);
        return new(bytes, shaders);
    }

    /// <summary>Both numbers, so the window can say what was freed.</summary>
    public sealed record Cleared(long Work, long Caches);
}
