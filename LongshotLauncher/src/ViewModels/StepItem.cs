using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// One wizard step's state for display, with a title that is translated when
/// read.
/// </summary>
public sealed class StepItem : ViewModelBase
{
    private bool done;
    private bool now;

    public StepItem(int number, string title)
    {
        Number = number;
        // The untranslated title is kept, so Title follows the language in use each time it is
        // read.
        Text = title;
    }

    public int Number { get; }
    private string Text { get; }
    public string Title => Tr.T(Text);
    public bool IsDone
    {
        get => done;
        // IsTodo rests on both flags, so each setter raises it.
        set { if (Set(ref done, value)) Raise(nameof(IsTodo)); }
    }

    public bool IsNow
    {
        get => now;
        set { if (Set(ref now, value)) Raise(nameof(IsTodo)); }
    }

    /// <summary>Neither done nor where the wizard is: an open circle on the still-ahead steps.</summary>
    public bool IsTodo => !done && !now;
}
