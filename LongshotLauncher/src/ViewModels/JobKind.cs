namespace LongshotLauncher.ViewModels;

/// <summary>What a build job does: the first build, a newer version in place of one, the same version again, or another build.</summary>
public enum JobKind
{
    Install,
    Update,
    Rebuild,
    Build,
}
