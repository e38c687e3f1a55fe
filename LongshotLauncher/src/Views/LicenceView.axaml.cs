using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// A vendor's licence or notice, shown before an upscaler is turned on; its bindings expect a LicenceViewModel.
/// </summary>
public sealed partial class LicenceView : UserControl
{
    public LicenceView() => InitializeComponent();
}
