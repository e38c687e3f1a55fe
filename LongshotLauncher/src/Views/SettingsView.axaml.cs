/*
 * Avalonia user control whose constructor builds its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LongshotLauncher.Views;

public sealed partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
