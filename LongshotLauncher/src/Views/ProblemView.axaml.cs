using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The wizard's last page when the build stopped; its bindings expect a ProblemViewModel.
/// </summary>
public sealed partial class ProblemView : UserControl
{
    public ProblemView() => InitializeComponent();
}
