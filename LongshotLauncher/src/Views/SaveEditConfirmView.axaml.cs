/*
 * Avalonia user control whose layout is defined in paired XAML.
 */
using Avalonia.Controls;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

public sealed partial class SaveEditConfirmView : UserControl
{
    public SaveEditConfirmView()
    {
        // Builds that XAML layout into this control.
        InitializeComponent();
    }
}
