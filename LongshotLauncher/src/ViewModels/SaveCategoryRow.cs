using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>One category of the list: its tile in the left bar, with how far
/// the slot is in it. A category without totals draws no count, and the tile
/// is just its own name.</summary>
public sealed class SaveCategoryRow : ViewModelBase
{
    private bool selected;

    public SaveCategoryRow(SaveEditorCategory category, Action<SaveCategoryRow> pick)
    {
        Category = category;
        // The row passes itself, so the page can mark which row is selected.
        PickCommand = new Command(() => pick(this));
    }

    public SaveEditorCategory Category { get; }

    /// <summary>The game's own name for the category ("Tunics", "Songs").</summary>
    public string Title => Category.Title;

    /// <summary>How far the slot is ("4 of 11"), empty with no totals.</summary>
    public string Count => Category.Of > 0 ? Tr.F("{0} of {1}", Category.Have, Category.Of) : "";

    /// <summary>The bar under the name.</summary>
    public double Fraction => Category.Fraction;

    /// <summary>True for a category with totals whose every item is
    /// accounted for.</summary>
    public bool Done => Category.Complete && Category.Of > 0;

    /// <summary>The mirror of <see cref="Done"/>.</summary>
    public bool Open => !Done;

    /// <summary>True for a category whose items are not counted.</summary>
    public bool NotCounted => !Category.Counted;

    /// <summary>The category this page is showing.</summary>
    public bool Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    /// <summary>Asks for this category.</summary>
    public Command PickCommand { get; }
}
