using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The last page before a save copy: both sides, what gets replaced and where the backup goes.
/// </summary>
public sealed partial class SavesConfirmView : UserControl
{
    public SavesConfirmView()
    {
        // Builds the controls declared in SavesConfirmView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
