namespace LongshotLauncher.ViewModels;

/// <summary>A save state or account for the dropdowns of the save editing window, with its key and label.</summary>
public sealed record SaveChoice(string Key, string Label);

/// <summary>An item among those the game defines, with its category and the label shown.</summary>
public sealed record SaveItemChoice(Core.SaveEditorItem Item, string Category)
{
	/// <summary>
	/// The label is the item's own, and the category takes no part in it.
	/// </summary>
	public string Label => Item.Label;
}
