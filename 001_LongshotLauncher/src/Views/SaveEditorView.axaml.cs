using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using LongshotLauncher.Core.Game;

namespace LongshotLauncher.Views;

public sealed partial class SaveEditorView : UserControl
{
    public SaveEditorView()
    {
        // Loads the paired AXAML layout; run before touching any named control.
        InitializeComponent();
    }
}
