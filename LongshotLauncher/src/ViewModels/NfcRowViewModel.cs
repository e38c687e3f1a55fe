using Avalonia;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// One row of the NFC page's dump list. Its check box only exists while the
/// page is selecting; <see cref="IsPicked"/> is what the page acts on.
/// </summary>
public sealed class NfcRowViewModel : ViewModelBase
{
    private readonly NfcViewModel page;
    private bool picked;

    public NfcRowViewModel(NfcViewModel page, NfcTagFile file, bool picked, bool first)
    {
        this.page = page;
        this.picked = picked;
        File = file;
        First = first;
        // Deleting one row goes through the same request as deleting several, with just this row.
        DeleteCommand = new Command(() => page.AskDelete(new[] { this }));
    }

    public NfcTagFile File { get; }

    public string Name => File.Name;
    public string Format => File.Format;
    public bool Valid => File.Valid;
    public bool Invalid => !File.Valid;
    public string Model => File.Model ?? "";
    public string Problem => File.Problem is { } p ? "Not an NFC tag dump: " + p : "";

    /// <summary>Every row but the first has a line over it.</summary>
    public bool First { get; }
    /// <summary>
    /// Rows other than the first get a one-unit line along their top edge only.
    /// </summary>
    public Thickness Line => First ? new Thickness() : new Thickness(0, 1, 0, 0);

    /// <summary>For the check box's screen-reader name: the check boxes repeat, so each needs to say which dump it is.</summary>
    public string PickName => "Select " + File.FileName;

    public bool IsPicked
    {
        get => picked;
        // The page hears of a pick only when its value really changes.
        set { if (Set(ref picked, value)) page.PickedChanged(); }
    }

    public Command DeleteCommand { get; }
}
