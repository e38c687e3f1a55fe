using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// What a pull request is and who vouched for it, before it is built; its bindings expect a PullRequestWarningViewModel.
/// </summary>
public sealed partial class PullRequestWarningView : UserControl
{
    public PullRequestWarningView() => InitializeComponent();
}
