/*
 * Code-behind for an Avalonia user control that loads its XAML layout when constructed.
 */
using Avalonia.Markup.Xaml;

namespace LongshotLauncher.Views;

public sealed partial class ChannelPickerView : Avalonia.Controls.UserControl
{
    public ChannelPickerView() => InitializeComponent();
}
