using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using LongshotLauncher.Core;
using LongshotLauncher.Controls;

namespace LongshotLauncher.Views;

public sealed partial class SaveEditorView : UserControl
{
    public SaveEditorView()
    {
        // Builds the page in code: SaveEditorView.Layout.cs's InitializeComponent() wins over the generated
        // one, so the .axaml is never loaded.
        InitializeComponent();
    }
}
