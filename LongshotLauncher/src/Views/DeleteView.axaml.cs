using Avalonia.Controls;

namespace LongshotLauncher.Views;

/// <summary>
/// Asked before a version is deleted, naming the folder that goes; its bindings expect a DeleteViewModel.
/// </summary>
public sealed partial class DeleteView : UserControl
{
    public DeleteView() => InitializeComponent();
}
