using Avalonia.Controls;
using Avalonia.Interactivity;
using LongshotLauncher.Core;
using LongshotLauncher.Controls;

namespace LongshotLauncher.Views;

public sealed partial class SaveEditorView : UserControl
{
    public SaveEditorView()
    {
        // Loads the paired XAML markup; without it the row shows nothing.
        InitializeComponent();
    }
}
