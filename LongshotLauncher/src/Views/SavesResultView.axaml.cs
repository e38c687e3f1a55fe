using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// How a save copy ended, with the backup it made and a way to try again.
/// </summary>
public sealed partial class SavesResultView : UserControl
{
    public SavesResultView()
    {
        // Builds the controls declared in SavesResultView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
