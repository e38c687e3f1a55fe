using Avalonia;
using Avalonia.Controls;

namespace LongshotLauncher.Controls;

/// <summary>
/// Marks what a gamepad's Back press fires on a page or dialog: the button set with
/// <c>Pad.Back="True"</c>, so Back means that page's own Cancel, Close or Done.
/// </summary>
public static class Pad
{
    public static readonly AttachedProperty<bool> BackProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Back", typeof(Pad));

    public static bool GetBack(Control control) => control.GetValue(BackProperty);

    public static void SetBack(Control control, bool value) => control.SetValue(BackProperty, value);
}
