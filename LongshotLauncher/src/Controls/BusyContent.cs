using Avalonia;
using Avalonia.Controls;

namespace LongshotLauncher.Controls;

/// <summary>
/// Content that gives way to a spinner and <see cref="BusyText"/> while <see cref="IsBusy"/>,
/// such as a button's label while its work runs. The parts come from the app's template
/// (App.CreateBusyContentTemplate: Idle, and Busy with the spinner and text), and the app's
/// styles swap them on IsBusy.
/// </summary>
public sealed class BusyContent : ContentControl
{
    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<BusyContent, bool>(nameof(IsBusy));

    public static readonly StyledProperty<string?> BusyTextProperty =
        AvaloniaProperty.Register<BusyContent, string?>(nameof(BusyText));

    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>What shows beside the spinner while busy.</summary>
    public string? BusyText
    {
        get => GetValue(BusyTextProperty);
        set => SetValue(BusyTextProperty, value);
    }
}
