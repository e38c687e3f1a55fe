namespace LongshotLauncher.Core;

public enum CachesKept
{
    /// <summary>
    /// Kept is the zero value, so a default CachesKept reads as Kept.
    /// </summary>
    Kept,
    NoCaches,
    HasCaches,
    OtherTranslator,
    Running,
    NoSpace,
}
