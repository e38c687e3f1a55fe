using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// A game problem on a page of its own, with its fix and a report to copy; its bindings expect a ProblemPageViewModel.
/// </summary>
public sealed partial class ProblemPageView : UserControl
{
    public ProblemPageView() => InitializeComponent();
}
