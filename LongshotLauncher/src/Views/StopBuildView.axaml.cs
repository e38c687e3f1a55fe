using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// Asked before a running build is abandoned; its bindings expect a StopBuildViewModel.
/// </summary>
public sealed partial class StopBuildView : UserControl
{
    public StopBuildView() => InitializeComponent();
}
