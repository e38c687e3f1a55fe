using System;

namespace LongshotLauncher.Core;

/// <summary>One track, as a player sees it: what the network says it is, and whether we hold it.</summary>
public sealed record TrackVersion(string Tag, DateTimeOffset? Published, bool Newest, BuildEntry? Build)
{
    /// <summary>True once the build is on disk.</summary>
    public bool Installed => Build is not null;
}

/// <summary>
/// What a pick will do, decided before anything touches the disk.
/// </summary>
public sealed record PickPlan(PickAction Action, string Version, BuildEntry? Build, bool Older);
