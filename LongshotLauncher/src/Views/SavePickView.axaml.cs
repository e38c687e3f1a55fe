using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The modal that picks where saves come from or go to: an emulator, a folder or a .zip.
/// </summary>
public sealed partial class SavePickView : UserControl
{
    public SavePickView()
    {
        // Builds the controls declared in SavePickView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
