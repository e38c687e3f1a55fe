/*
 * Avalonia user control code-behind; its layout is defined in the paired AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LongshotLauncher.Views;

public sealed partial class FreeSpaceView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the control tree from the markup.
    /// </summary>
    public FreeSpaceView() => InitializeComponent();
}
