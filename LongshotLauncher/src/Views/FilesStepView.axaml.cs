using Avalonia.Controls;

namespace LongshotLauncher.Views;

public sealed partial class FilesStepView : UserControl
{
    /// <summary>
    /// Compiled bindings assume the DataContext is a FilesStepViewModel.
    /// </summary>
    public FilesStepView() => InitializeComponent();

    // InitializeComponent is generated from FilesStepView.axaml at build time.
}
