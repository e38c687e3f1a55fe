using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The modal that brings Hookshot's saves into Longshot, asking before it replaces a save.
/// </summary>
public sealed partial class HookshotImportView : UserControl
{
    public HookshotImportView()
    {
        // Builds the controls declared in HookshotImportView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
