using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The saves page: the slots every build shares, where other saves are, and the ways to move them.
/// </summary>
public sealed partial class SavesView : UserControl
{
    public SavesView()
    {
        // Builds the controls declared in SavesView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
