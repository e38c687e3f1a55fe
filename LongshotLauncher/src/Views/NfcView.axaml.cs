using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// NFC page: the tag dumps the game offers, with adding, scanning
/// and removing them.
/// </summary>
public sealed partial class NfcView : UserControl
{
    public NfcView()
    {
        // Loads NfcView.axaml, whose bindings are typed against an NfcViewModel DataContext.
        InitializeComponent();
    }
}
