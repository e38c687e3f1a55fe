using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>"Delete this version?": says what deleting its folder frees on disk, and keeps a folder
/// that is not a game folder.</summary>
public sealed class DeleteViewModel : ViewModelBase
{
    private readonly BuildItemViewModel build;

    public DeleteViewModel(MainViewModel main, BuildItemViewModel build)
    {
        Main = main;
        this.build = build;
        KeepCommand = new Command(() => Main.Modal = null);
        DeleteCommand = new Command(() => DeleteAsync());
    }

    public MainViewModel Main { get; }
    public string Title => Tr.F("Delete {0}?", build.Version);

    /// <summary>Only a game's folder is Longshot's to delete: the rest of the disk is not ours.</summary>
    private bool GameFolderHere => GameFolder.IsGameFolder(build.Entry.Folder, Main.Platform);

    /// <summary>
    /// Three cases: a game folder with a known size, a game folder with an unknown size, or a
    /// folder that is not a game folder and is only dropped from the list.
    /// </summary>
    public string Sub => GameFolderHere && Freed(build.Entry) is { } bytes
        ? Tr.F("This deletes its folder and frees {0}:", Durations.Size(bytes))
        : GameFolderHere ? Tr.T("This deletes its folder:")
        : Tr.T("This takes it off your versions. Its folder is not a Longshot game folder, so it stays on the disk:");

    /// <summary>The folder it will delete, shown ~-relative.</summary>
    public string Folder => ShownPath.Of(build.Entry.Folder);

    public string FolderFull => build.Entry.Folder;

    /// <summary>What removing this folder really frees, when the figure is known.</summary>
    private static long? Freed(BuildEntry e) => e.Bytes is { } bytes ? e.Frees ?? e.Bytes : null;

    /// <summary>The first other build, or null when this one is the only build left.</summary>
    private BuildEntry? Next => Main.Service.Registry.Builds.FirstOrDefault(b => b.Id != build.Entry.Id);

    /// <summary>Only when this is the default and another build is left.</summary>
    public bool DefaultNote => build.IsDefault && Next != null;

    public string DefaultText => Next is { } b
        ? Tr.F("It is your default: Play will start {0} instead.", b.Version != null ? Versions.Shown(b.Version) : b.Name) : "";

    public Command KeepCommand { get; }
    public Command DeleteCommand { get; }

    private async Task DeleteAsync()
    {
        Main.Modal = null;
        var entry = build.Entry;
        // Read once, so the running check, the delete and the final toast all go by the same
        // answer.
        bool gameFolder = GameFolderHere;
        // Only a folder that is really deleted needs the running games checked.
        var running = gameFolder ? Saves.Running(Main.Service.Platform) : Array.Empty<string>();

        if (running.Contains(Saves.Longshot.Display))
        {
            Main.Home.Notice = Tr.F("Close Longshot first: {0} is not deleted while a game runs.", build.Version);
            return;
        }

        try
        {
            if (gameFolder)
            {
                Main.ShowToast(Tr.F("Deleting {0}…", build.Version));
                // The deleting mark is cleared in the finally block, even when DeleteGame throws.
                Main.Home.Deleting(entry, true);
                DeletedGame removed;
                try
                {
                    // The delete runs off the UI thread.
                    removed = await Task.Run(() => Main.Service.DeleteGame(entry, running));
                }
                finally
                {
                    Main.Home.Deleting(entry, false);
                }
                if (removed.Said() is { } said) Main.Home.Notice = said;
                // When nothing was deleted, the entry stays registered.
                if (!removed.Deleted)
                {
                    Main.Home.Refresh();
                    return;
                }
            }

            // Read before Remove, which can change what IsDefault reports.
            bool wasDefault = build.IsDefault;
            Main.Service.Remove(entry, false);
            // The default followed the version out: Play needs another one, the one DefaultText named.
            if (wasDefault && Next is { } next)
                Main.Service.SetDefault(next);

            // The freed size is claimed only when a game folder was deleted.
            Main.ShowToast(Freed(entry) is { } bytes && gameFolder
                ? Tr.F("Deleted {0}, {1} freed.", build.Version, Durations.Size(bytes))
                : Tr.F("Deleted {0}.", build.Version));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Main.Home.Notice = Tr.F("{0} could not be deleted: {1}", entry.Folder, ex.Message);
        }
        // Also runs after an IO or access failure, so the list matches the disk.
        Main.Home.Refresh();
    }
}
