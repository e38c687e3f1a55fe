using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace LongshotLauncher.Views;

/// <summary>
/// The wizard's second step, inside the window's wizard frame; its bindings expect a SettingsStepViewModel.
/// </summary>
public sealed partial class SettingsStepView : UserControl
{
    public SettingsStepView() => InitializeComponent();

    /// <summary>
    /// For a tick whose setter may refuse the click (an upscaler waiting on its licence): Avalonia leaves the box as clicked
    /// when the value it last read did not change, so after the click the box reads the model again.
    /// </summary>
    private void ReadBack(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox box)
            Dispatcher.UIThread.Post(() =>
                BindingOperations.GetBindingExpressionBase(box, ToggleButton.IsCheckedProperty)?.UpdateTarget());
    }
}
