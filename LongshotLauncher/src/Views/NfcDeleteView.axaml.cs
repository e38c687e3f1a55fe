using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// The modal that names the NFC files about to be deleted before they go.
/// </summary>
public sealed partial class NfcDeleteView : UserControl
{
    public NfcDeleteView()
    {
        // Builds the controls declared in NfcDeleteView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
