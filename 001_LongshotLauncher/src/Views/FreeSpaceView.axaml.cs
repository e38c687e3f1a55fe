using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LongshotLauncher.Views;

public sealed class FreeSpaceView : UserControl
{
    public FreeSpaceView() => InitializeComponent();
    /// <summary>
    /// Passing false skips loading the markup, leaving the control without its children.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    { if (loadXaml) AvaloniaXamlLoader.Load(this); }
}
