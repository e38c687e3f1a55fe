/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace LongshotLauncher.Views;

public sealed partial class HookshotSettingsView : UserControl
{
    public HookshotSettingsView()
    {
        InitializeComponent();
    }
}
