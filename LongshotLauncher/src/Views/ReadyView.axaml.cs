using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The wizard's last page once the build is done; its bindings expect a ReadyViewModel.
/// </summary>
public sealed partial class ReadyView : UserControl
{
    public ReadyView() => InitializeComponent();
}
