using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The second question for a pull request nobody approved; its bindings expect a PullRequestConfirmViewModel.
/// </summary>
public sealed partial class PullRequestConfirmView : UserControl
{
    public PullRequestConfirmView() => InitializeComponent();
}
