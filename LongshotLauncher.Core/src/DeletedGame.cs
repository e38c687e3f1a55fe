namespace LongshotLauncher.Core;

using System.Collections.Generic;
using System.IO;

/// <summary>How deleting a game ended.</summary>
/// <param name="Deleted">true if the folder was removed.</param>
/// <param name="Backup">The backup that was kept, if any.</param>
/// <param name="Problem">The reason, if something went wrong.</param>
public sealed record DeletedGame(
    string Folder,
    bool Deleted,
    SaveGathered? Gathered,
    string? GatherProblem,
    string? Backup,
    string? Problem)
{
    /// <summary>What the player is told, or null when there is nothing to say.</summary>
    public string? Said()
    {
        var lines = new List<string>();
        if (Gathered is not null) lines.Add(SaveText.Gathered(Gathered));
        if (GatherProblem is not null) lines.Add(Tr.F("Your saves were not brought together: {0}", GatherProblem));
        // Points at the game folder's user/save path, so the player can see which saves the backup
        // holds.
        if (Backup is not null) lines.Add(Tr.F("The save in {0} is backed up in {1}.", Path.Combine(Folder, "user", "save"), Backup));
        // A successful deletion adds no line; only a failure is reported.
        if (!Deleted) lines.Add(Tr.F("{0} could not be deleted: {1}", Folder, this.Problem));
        // No lines means nothing worth telling, so this returns null rather than an empty string.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }
}
