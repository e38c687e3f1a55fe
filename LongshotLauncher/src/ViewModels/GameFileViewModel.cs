using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public sealed class GameFileViewModel : ViewModelBase {
    private readonly FilesStepViewModel step;
    private GameCheck? check;

    public GameFileViewModel(FilesStepViewModel step, FoundGameFile file) {
        this.step = step;
        File = file;
        CheckAgainCommand = new Command(
            () => step.CheckAgain(this), () => Dim);
        // The lambdas read check when the report is copied, so it carries the latest result.
        CopyReportCommand = step.Job.Main.CopyReportCommand(
            () => "The game file was not taken: " + check?.Text,
            () => new[] { "game file: " + file.Name + ", " +
                    (file.Folders ? "romfs and exefs folders" : file.Size + " bytes"),
                $"check: {check?.Status}",
                $"tools: {step.Job.Version} ({step.Job.Channel})" });
    }

    public FoundGameFile File { get; }
    public string Name => File.Folders ? Tr.F("{0} (romfs and exefs)", File.Name) : File.Name;

    /// <summary>
    /// Where the file was found, as one short line: the folder it sits in, with the home
    /// folder written as ~. The full path is in WhereFull.
    /// </summary>
    public string Where => File.Where == "Dropped on the window"
        ? Tr.T("Dropped on the window") : ShownPath.Of(Path.GetDirectoryName(File.Path) ?? File.Path);
    /// <summary>
    /// Null for a dropped file, which has no path to show in full.
    /// </summary>
    public string WhereFull => File.Where == "Dropped on the window" ? null! : File.Path;
    public GameCheck? Check { get => check; set {
        // An equal check raises nothing; a new one raises every reading built on it, and the
        // command's can-state, which no property carries.
        if (!Set(ref check, value)) return;
        RaiseAll(nameof(Checking), nameof(Ok), nameof(Old), nameof(Bad),
            nameof(ChipText), nameof(Dim), nameof(CanPick), nameof(Tip), nameof(Why), nameof(HasWhy));
        CheckAgainCommand.Changed();
    } }
    public bool Checking => check == null;
    public bool Ok => check?.Status == GameCheckStatus.Supported;
    public bool Old => check?.Status == GameCheckStatus.OtherVersion;
    /// <summary>
    /// CheckFailed counts as bad; Old is neither Ok nor Bad, yet still dims.
    /// </summary>
    public bool Bad => check?.Status is GameCheckStatus.Unreadable or GameCheckStatus.CheckFailed;

    public string ChipText => check?.Status switch {
        GameCheckStatus.Supported => Tr.T("Supported version"),
        GameCheckStatus.OtherVersion => Tr.T("Not the supported version"),
        GameCheckStatus.Unreadable => Tr.T("Can't be read"),
        GameCheckStatus.CheckFailed => Tr.T("Not checked"),
        _ => Tr.T("Checking…")
    };

    public string? Tip => check?.Text;
    public string? Why => check?.Why;
    public bool HasWhy => Why != null;

    public Command CheckAgainCommand { get; }
    public Command CopyReportCommand { get; }

    /// <summary>
    /// Null means still checking, which is not dimmed.
    /// </summary>
    public bool Dim => check != null && !Ok;
    /// <summary>A file still being checked may be picked; one that failed the check may not.</summary>
    public bool CanPick => !Dim;

    /// <summary>Two-way, so the card can be picked from the view; a set that cannot be taken
    /// raises the current state again.</summary>
    public bool IsPicked {
        get => step.Picked == this;
        set {
            // A refused set, or an unpick, leaves the step's pick alone and sends the view back to
            // it.
            if (value && CanPick) step.Picked = this;
            else Raise(nameof(IsPicked));
        }
    }

    /// <summary>Called when the step's pick changes.</summary>
    public void PickedChanged() => Raise(nameof(IsPicked));
}
