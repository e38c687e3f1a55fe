using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The save backups, newest first, each one restorable or opened as a folder.
/// </summary>
public sealed partial class BackupsView : UserControl
{
    public BackupsView()
    {
        // Builds the controls declared in BackupsView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
