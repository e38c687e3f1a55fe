/*
 * Code-behind for a user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace LongshotLauncher.Views;

public sealed partial class PullRequestFindView : UserControl
{
    public PullRequestFindView()
    {
        InitializeComponent();
    }
}
