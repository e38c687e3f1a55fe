namespace LongshotLauncher.Core;

/// <summary>
/// Listed in the order Plan tries them: an exact build, then another build on the track, then none.
/// </summary>
public enum PickAction
{
    Play,
    Replace,
    Build,
}
