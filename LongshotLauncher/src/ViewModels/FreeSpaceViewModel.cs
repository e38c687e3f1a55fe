using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>The pane that shows what gets deleted and what it costs, measured first.</summary>
/// <remarks>
/// Measured on a task, because the build folders hold gigabytes; the window paints up front.
/// The sizes follow Disk.WorkGroups, so the preview lists the same groups that are freed.
/// </remarks>
public sealed class FreeSpaceViewModel : ViewModelBase {
    private readonly SettingsViewModel settings;
    private IReadOnlyList<long>? groups;
    private long caches;
    private int versions;
    private bool clearCaches;

    public FreeSpaceViewModel(SettingsViewModel settings,
        (IReadOnlyList<long> Groups, long ShaderCaches, int Versions)? measured = null) {
        this.settings = settings;
        // Only asked when this pane measures for itself; with sizes handed in, Running stays false
        // and the caches count as clearable.
        Running = measured == null && Saves.Running(settings.Main.Platform)
            .Contains(Saves.Longshot.Display);
        KeepCommand = new Command(() => settings.Main.Modal = null);
        // Stays off until the sizes are in, and then needs build bytes, or caches that are both
        // ticked and non-empty.
        DeleteCommand = new Command(Delete, () =>
            groups != null && (WorkTotal > 0 || (clearCaches && caches > 0)));
        if (measured is not { } m) {
            // Read here on the calling thread, before the task, so the worker only uses these two
            // values.
            var work = settings.Main.Service.Work;
            var games = settings.GameFolders();
            Task.Run(() => {
                var groupSizes = Disk.GroupBytes(work);
                var cacheSizes = games.Select(g => ShaderCaches.ClearableBytes(g)).ToList();
                // All fields are written in one posted action, so Measuring turns false only once
                // the caches and the count are set too.
                Ui.Post(() => {
                    groups = groupSizes;
                    caches = cacheSizes.Sum();
                    // Counts the folders with anything to clear: sizes of 0, 300 MB and 1 GB give
                    // 2 versions and 1.3 GB.
                    versions = cacheSizes.Count(b => b > 0);
                    RaiseAll("Measuring", nameof(Parts), nameof(HasParts), nameof(Total),
                        nameof(CacheText), nameof(HasCaches), nameof(CanClearCaches));
                    // Delete's can-state hangs on fields, not on a raised property, so the button
                    // is told directly.
                    DeleteCommand.Changed();
                });
            });
        } else {
            groups = m.Groups;
            caches = m.ShaderCaches;
            versions = m.Versions;
        }
    }

    /// <summary>The scan has not come back: no sizes yet, and the window shows a wait, because
    /// filtering the build groups by size would say there is nothing to delete.</summary>
    public bool Measuring => groups == null;

    /// <summary>Only the groups measured: the shader caches are listed on their own line.</summary>
    private long WorkTotal => groups?.Sum() ?? 0;

    /// <summary>The build groups that take space, with their sizes.</summary>
    public IReadOnlyList<Part> Parts => groups == null
        ? []
        : Disk.WorkGroups.Select((g, i) => (g, Bytes: groups[i])).Where(p => p.Bytes > 0)
            .Select(p => new Part(Tr.T(p.g.Name), Tr.T(p.g.About),
                Durations.Size(p.Bytes))).ToList();

    /// <summary>False when every build folder is empty.</summary>
    public bool HasParts => WorkTotal > 0;

    public string Total => groups == null ? ""
        : WorkTotal <= 0 ? Tr.T("No build files to delete.")
        : Tr.F("{0} in all. The next build or update makes them again, so it takes longer: " +
            "up to as long as a first build.", Durations.Size(WorkTotal));

    /// <summary>Longshot is running: its shader caches may not be cleared now.</summary>
    public bool Running { get; }

    /// <summary>False when there is nothing to clear.</summary>
    public bool HasCaches => caches > 0;

    public bool CanClearCaches => HasCaches && !Running;

    /// <summary>
    /// How many versions those shader caches belong to, counted as the folders that have
    /// anything to clear.
    /// </summary>
    public string CacheText => Tr.P(versions, "Also clear the shader caches of your version ({1})",
        "Also clear the shader caches of your {0} versions ({1})", Durations.Size(caches));

    /// <summary>The caches are shader compiles, so the warning says what clearing them costs.</summary>
    public string CacheHint => Running
        ? Tr.T("Close Longshot to clear the shader caches: it holds them while it runs.")
        : Tr.T("Each version then prepares its shaders again when it next starts: several " +
            "minutes, and it may stutter at first.");

    /// <summary>Only set while the caches can be cleared.</summary>
    public bool ClearCaches {
        get => clearCaches;
        // A tick asked for while the caches cannot be cleared is stored as false; Delete is told
        // only on a real change.
        set { if (Set(ref clearCaches, value && CanClearCaches)) DeleteCommand.Changed(); }
    }

    public Command KeepCommand { get; }
    public Command DeleteCommand { get; }

    private void Delete() {
        settings.Main.Modal = null;
        // Checked again, so the caches are cleared only while they can be.
        settings.Free(clearCaches && CanClearCaches);
    }

    /// <summary>One build group's size on disk, for the preview list.</summary>
    public sealed record Part(string Name, string About, string Size);
}
