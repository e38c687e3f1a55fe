/*
 * Backs the NFC tags page for one folder of tag dump files. Reload lists the folder into rows and
 * keeps the ticks of files that are still there. The file picker, the folder picker and
 * drag-and-drop all go through AddAsync: it finds and copies files on the thread pool, reports
 * anything not added as it was, and then reloads. ScanAsync reads a tag from the controller while
 * the scanning token source is held, and Scanned saves the tag. Deleting opens NfcDeleteViewModel,
 * which passes its own file list back to Delete.
 */
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// The NFC tags page: the files the game will serve as figures. This page lists them, adds them (copied from a
/// folder, dropped paths or a list of picked files), reads one from a controller over USB, and deletes what the
/// player picks, with a window that lists every file that is going.
/// </summary>
public sealed class NfcViewModel : ViewModelBase
{
    public NfcViewModel(MainViewModel main)
    {
        Main = main;
        // The default home entry may be null, so NfcTags.Folder is given a null folder in that
        // case.
        Folder = NfcTags.Folder(main.Platform, main.Service.SaveEnv.Getenv, main.Home.Default?.Entry.Folder);
        // The add commands are disabled while an add runs, and AddAsync checks Adding again
        // because drops bypass these commands.
        AddCommand = new Command(() => AddFilesAsync(), () => !Adding);
        AddFolderCommand = new Command(() => AddFolderAsync(), () => !Adding);
        // The picked rows are copied when the command runs, so rows ticked later do not change
        // what the window lists.
        DeleteCommand = new Command(
            () => AskDelete([.. Rows.Where(r => r.IsPicked)]),
            () => !Adding && Rows.Any(r => r.IsPicked));
        OpenCommand = new Command(Open);
        ScanCommand = new Command(() => ScanAsync(), () => CanScan && !Scanning);
        // With no scan running, scanning is null and this does nothing.
        CancelScanCommand = new Command(() => scanning?.Cancel());
        DoneCommand = new Command(() =>
        {
            // Leaving the page cancels any running scan, so it is not left waiting for a tag.
            scanning?.Cancel();
            Main.ShowHome();
        });
        // Rows is still empty here, so the first load keeps no ticks.
        Reload();
    }

    public MainViewModel Main { get; }

    public string Folder { get; }
    public string FolderShown => ShownPath.Of(Folder);

    /// <summary>The tags in the folder.</summary>
    public IReadOnlyList<NfcRowViewModel> Rows { get; private set; } = [];
    public bool HasRows => Rows.Count > 0;
    public bool NoRows => Rows.Count == 0;
    public string Count
    {
        get
        {
            var valid = Rows.Count(r => r.Valid);
            var invalid = Rows.Count(r => r.Invalid);
            // Rows that are neither Valid nor Invalid count in neither total; for example, 3 valid
            // and 1 invalid gives "3 NFC tags, 1 not a dump".
            return (valid == 1 ? "1 NFC tag" : $"{valid} NFC tags") + (invalid > 0 ? $", {invalid} not a dump" : "");
        }
    }

    /// <summary>The game lists no more than 256 files, so with more in the folder the rest are not served.</summary>
    public bool TooMany => Rows.Count > NfcTags.Most;
    public string TooManyText => $"The game lists only {NfcTags.Most} of the {Rows.Count} .bin and .nfc files here, files that are not a dump included, and not "
        + "the first by name: whichever the folder gives it first. Delete some to choose which it lists.";

    public string DeleteLabel
    {
        get
        {
            var picked = Rows.Count(r => r.IsPicked);
            return picked > 0 ? $"Delete selected ({picked})" : "Delete selected";
        }
    }

    private IReadOnlyList<string> report = [];
    public IReadOnlyList<string> Report
    {
        get => report;
        private set
        {
            report = value;
            RaiseAll("Report", "HasReport");
        }
    }
    public bool HasReport => report.Count > 0;

    public Command AddCommand { get; }
    public Command AddFolderCommand { get; }
    public Command DeleteCommand { get; }
    public Command OpenCommand { get; }
    public Command DoneCommand { get; }
    public Command ScanCommand { get; }
    public Command CancelScanCommand { get; }

    /// <summary>Reads the controller's tag over USB: Windows only.</summary>
    public bool CanScan => Main.Platform == Platform.Windows && OperatingSystem.IsWindows();
    public string ScanHint => CanScan ? "With a Switch 2 Pro Controller over USB" : "Windows only: it needs the controller over USB";

    private CancellationTokenSource? scanning;
    public bool Scanning => scanning != null;
    public bool NotScanning => scanning == null;
    private string scanText = "";
    public string ScanText { get => scanText; private set => Set(ref scanText, value); }

    private bool adding;
    public bool Adding => adding;
    private string addingText = "";
    public string AddingText { get => addingText; private set => Set(ref addingText, value); }

    /// <summary>
    /// Each add run takes a new number, so a progress post from an earlier run cannot overwrite the
    /// text of a later one.
    /// </summary>
    private int addRun;

    /// <summary>Rebuilds <see cref="Rows"/> from the folder, keeping the ticks that are still there.</summary>
    public void Reload()
    {
        // Ticks are keyed by file name, so a file that is gone from the folder loses its tick and
        // a replaced file with the same name keeps it.
        var picked = Rows.Where(r => r.IsPicked).Select(r => r.File.FileName).ToHashSet();
        IReadOnlyList<NfcTagFile> files;
        try { files = NfcTags.List(Folder); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            files = [];
            // On success Report is left alone, so a message set just before a Reload survives it.
            Report = [FolderShown + " could not be read: " + error.Message];
        }
        Rows = [.. files.Select((file, index) => new NfcRowViewModel(this, file, picked.Contains(file.FileName), index == 0))];
        RaiseAll("Rows", "HasRows", "NoRows", "Count", "TooMany", "TooManyText");
        // Reloading can drop picked rows, so the delete label and the delete command's state are
        // refreshed.
        PickedChanged();
    }

    public void PickedChanged()
    {
        Raise("DeleteLabel");
        DeleteCommand.Changed();
    }

    /// <summary>Asks for dump files and adds them.</summary>
    private async Task AddFilesAsync()
    {
        if (Adding || Main.Host is not { } host) return;
        var files = await host.PickFilesAsync(
            "Your NFC tag dumps (.bin, .nfc)",
            "NFC tag dumps", "*.bin", "*.nfc", "*.BIN", "*.NFC");
        // An empty pick, as when the picker is dismissed, adds nothing and leaves the report as it
        // was.
        if (files.Count > 0) await AddAsync(() => files, "No file was picked.");
    }

    /// <summary>Files and folders dragged onto the page: their dumps are added, folders with the ones they hold.</summary>
    public void AddDropped(IReadOnlyList<string> paths)
    {
        // The task is not awaited; AddAsync catches its own errors and reports them.
        _ = AddAsync(() =>
        {
            var files = new List<string>();
            foreach (var path in paths)
            {
                try
                {
                    // An unreadable path is skipped so the other dropped paths still count, and a
                    // path that is neither a file nor a folder is ignored.
                    if (Directory.Exists(path)) files.AddRange(NfcTags.FilesUnder(path));
                    else if (File.Exists(path)) files.Add(path);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            return files;
        }, "Nothing dropped was a .bin or .nfc file, or a folder with one in it.");
    }

    /// <summary>Asks for a folder and adds the dumps under it.</summary>
    private async Task AddFolderAsync()
    {
        if (Adding || Main.Host is not { } host) return;
        if (await host.PickFolderAsync("A folder of NFC tag dumps") is not { } from) return;
        // The folder is passed so that a read failure names it.
        await AddAsync(() => NfcTags.FilesUnder(from), ShownPath.Of(from) + " has no .bin or .nfc file in it.", from);
    }

    /// <summary>Finds and copies the files off the page's thread, and reports the ones that were not added as they were.</summary>
    private async Task AddAsync(Func<IReadOnlyList<string>> find, string none, string? from = null)
    {
        if (Adding) return;
        // The new run number is kept locally to match against addRun in later progress posts.
        var run = ++addRun;
        SetAdding(true);
        AddingText = "Looking for NFC tag dumps…";
        // Clears the previous run's messages so only this run's results show.
        Report = [];
        try
        {
            IReadOnlyList<string> files;
            try { files = await Task.Run(find); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Report = [ShownPath.Of(from) + " could not be read: " + error.Message];
                // The early returns still pass through finally, which turns Adding off.
                return;
            }
            if (files.Count == 0)
            {
                Report = [none];
                return;
            }
            AddingText = files.Count == 1
                ? "Adding 1 file…"
                : $"Adding {files.Count} files…";
            // counted is lazy: the selector runs as NfcTags.Add enumerates it on the worker
            // thread, posting progress every 20th file. With 45 files it posts at index 20 and 40,
            // for example "Adding 40 of 45 files…".
            var counted = files.Select((file, index) =>
            {
                if (index > 0 && index % 20 == 0) Ui.Post(() =>
                {
                    // A post that arrives after the run ended, or after another run began, is
                    // dropped.
                    if (addRun == run && adding) AddingText = $"Adding {index} of {files.Count} files…";
                });
                return file;
            });
            IReadOnlyList<NfcTagAdded> done;
            try { done = await Task.Run(() => NfcTags.Add(Folder, counted)); }
            // A folder through which listing succeeded but taking the next file does not.
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Report = ["Nothing was added: " + error.Message];
                // Some files may have been copied before the failure, so the list is reloaded.
                Reload();
                return;
            }
            Added(done);
        }
        catch (Exception error)
        {
            Report = ["The files could not be added: " + error.Message];
            Reload();
        }
        finally
        {
            SetAdding(false);
        }
    }

    /// <summary>
    /// Besides the commands, the main view is told, so it can refuse drops while copying.
    /// </summary>
    private void SetAdding(bool on)
    {
        adding = on;
        Raise("Adding");
        Main.RaiseAcceptsDrop();
        AddCommand.Changed();
        AddFolderCommand.Changed();
        DeleteCommand.Changed();
    }

    private void Added(IReadOnlyList<NfcTagAdded> done)
    {
        // Only outcomes other than Added become report lines; for example, a name already taken
        // shows as "x.bin: added as" followed by the new file name.
        Report = [.. done.Where(d => d.Outcome != NfcTagOutcome.Added).Select(d =>
        {
            var name = Path.GetFileName(d.Source);
            return d.Outcome == NfcTagOutcome.Numbered
                ? name + ": added as " + d.FileName + " (another tag has its name)"
                : d.Outcome == NfcTagOutcome.Same
                    ? name + ": already there"
                    : name + ": skipped, not an NFC tag dump (" + d.Reason + ")";
        })];
        // Every result that was not copied, whether Same or refused, counts as skipped; for
        // example, 5 copied and 2 not gives "Added 5 NFC tags, skipped 2."
        var added = done.Count(d => d.Copied);
        var skipped = done.Count(d => !d.Copied);
        Main.ShowToast((added == 1 ? "Added 1 NFC tag" : $"Added {added} NFC tags")
            + (skipped > 0 ? $", skipped {skipped}." : "."));
        Reload();
    }

    private async Task ScanAsync()
    {
        if (!CanScan || scanning != null) return;
        // The source is disposed when the method ends, after finally has cleared scanning.
        using var stop = new CancellationTokenSource();
        // Scanning, NotScanning and the scan command's state all derive from this field.
        scanning = stop;
        ScanText = "Looking for the controller…";
        Report = [];
        ScanChanged();
        try
        {
            var scan = await Task.Run(() => NfcReader.ScanUsb(stop.Token, step => Ui.Post(() =>
            {
                // The reference check drops a step that arrives after this scan has ended.
                if (ReferenceEquals(scanning, stop)) ScanText = step == NfcScanStep.Looking
                    ? "Hold the tag on the controller's logo… up to 10 s"
                    : "Reading the tag… keep it still";
            })));
            Scanned(scan);
        }
        catch (NfcReaderFailure failure)
        {
            var problem = failure.Problem switch
            {
                NfcReaderProblem.NoController
                    => "No controller found over USB. Plug in a Switch 2 Pro Controller with its cable, then scan again.",
                NfcReaderProblem.InUse
                    => "The controller is in use by another program. Close Steam, Longshot and any controller bridge, then scan again.",
                _ => failure.Message,
            };
            Report = [problem];
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or IOException)
        {
            Report = ["The controller could not be read: " + error.Message];
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Report = ["The scan stopped: " + error.Message];
        }
        finally
        {
            // This runs on every exit path, so the scan button comes back after a failure too.
            scanning = null;
            ScanChanged();
        }
    }

    private void ScanChanged()
    {
        RaiseAll("Scanning", "NotScanning");
        ScanCommand.Changed();
    }

    private void Scanned(NfcScan scan)
    {
        switch (scan.Outcome)
        {
            // A cancelled scan leaves the report and the list as they were.
            case NfcScanOutcome.Cancelled: return;
            case NfcScanOutcome.NoTag:
                Report = ["No tag found. Hold the tag flat on the controller's logo, then scan again."];
                return;
            case NfcScanOutcome.Failed:
                Report = ["The tag could not be read: " + scan.Problem + "."];
                return;
        }
        // The tag is saved on this thread, and the result says whether it was refused, already
        // there, or written under a file name.
        var saved = NfcReader.Save(Folder, scan.Tag);
        if (saved.Outcome == NfcTagOutcome.Refused)
        {
            Report = ["The tag was read, but it is not a figure's tag (" + saved.Reason + "). Nothing was saved."];
            // A refused tag changes nothing on disk, so no reload is needed.
            return;
        }
        if (saved.Outcome == NfcTagOutcome.Same)
        {
            Report = ["This tag is already there, as " + saved.FileName + "."];
        }
        else
        {
            Main.ShowToast("Saved as " + saved.FileName + ".");
        }
        Reload();
    }

    /// <summary>Asks before deleting: the window names what is going.</summary>
    public void AskDelete(IReadOnlyList<NfcRowViewModel> rows)
    {
        // An empty selection opens no window; the files are copied into a new list for the window.
        if (rows.Count > 0) Main.Modal = new NfcDeleteViewModel(this, [.. rows.Select(r => r.File)]);
    }

    public void Delete(IReadOnlyList<NfcTagFile> files)
    {
        try
        {
            var deleted = NfcTags.Delete(Folder, files.Select(f => f.FileName));
            Report = [];
            // A single deleted file is named; any other count, zero included, gives "Deleted N
            // files."
            Main.ShowToast(deleted.Count == 1
                ? "Deleted " + deleted[0] + "."
                : $"Deleted {deleted.Count} files.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Report = ["Not everything was deleted: " + error.Message];
        }
        // The list is reloaded after a partial failure too, so rows match what is left on disk.
        Reload();
    }

    private void Open()
    {
        try
        {
            // The folder is created first so there is something to open; an existing folder is
            // left as it is.
            Directory.CreateDirectory(Folder);
            Main.Host?.Open(Folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Report = [FolderShown + " could not be made: " + error.Message];
        }
    }
}

/// <summary>
/// The page's confirmation window: the files it names are what <see cref="NfcViewModel.Delete"/> takes, so the window and
/// the deleting cannot disagree about what is going.
/// </summary>
public sealed class NfcDeleteViewModel : ViewModelBase
{
    /// <summary>
    /// Names shows at most this many file names; with 11 files it shows 8 names and then "and 3
    /// more".
    /// </summary>
    private const int Shown = 8;

    public NfcDeleteViewModel(NfcViewModel page, IReadOnlyList<NfcTagFile> files)
    {
        Files = files;
        // Keeping closes the window and deletes nothing.
        KeepCommand = new Command(() => page.Main.Modal = null);
        DeleteCommand = new Command(() =>
        {
            // The window is closed before deleting, so the toast and the reload land on the page.
            page.Main.Modal = null;
            page.Delete(files);
        });
    }

    public IReadOnlyList<NfcTagFile> Files { get; }
    public string Title => Files.Count == 1
        ? "Delete " + Files[0].Name + "?"
        : $"Delete {Files.Count} files?";
    public string Sub => (Files.Count == 1 ? "This deletes the file" : "This deletes the files") + " from the NFC folder. The files you added them from, and your figures, are not touched.";
    public IReadOnlyList<string> Names => [.. Files.Take(Shown).Select(f => f.FileName),
        .. Files.Count > Shown ? (IEnumerable<string>)[$"and {Files.Count - Shown} more"] : []];
    public string KeepLabel => Files.Count == 1 ? "Keep it" : "Keep them";
    public Command KeepCommand { get; }
    public Command DeleteCommand { get; }
}
