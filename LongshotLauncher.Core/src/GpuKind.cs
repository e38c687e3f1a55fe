namespace LongshotLauncher.Core;

public enum GpuKind
{
    /// <summary>
    /// Other is the zero value, so an unset GpuKind reads as Other.
    /// </summary>
    Other,
    Integrated,
    Discrete,
}
