using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LongshotLauncher.Controls;

/// <summary>
/// A thin rounded progress bar: a faint track with <see cref="Fill"/> covering
/// <see cref="Value"/> of it from the left.
/// </summary>
public sealed class Bar : Control
{
    /// <summary>How far along, from 0 (empty) to 1 (full); values outside are held to that range.</summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<Bar, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<Bar, IBrush?>(nameof(Fill));

    /// <summary>White at an eighth, so the track reads on any of the launcher's dark surfaces.</summary>
    private static readonly IBrush Track = new ImmutableSolidColorBrush(0x1FFFFFFFu);

    static Bar()
    {
        AffectsRender<Bar>(ValueProperty, FillProperty);
        // An unsized bar is a thin line.
        HeightProperty.OverrideDefaultValue<Bar>(6);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        var radius = size.Height / 2;
        context.DrawRectangle(Track, null, new RoundedRect(new Rect(size), radius));
        var done = Math.Clamp(Value, 0, 1);
        if (done > 0 && Fill is { } fill)
            // At least a full circle, so a bar that has just started shows as a dot, not a sliver.
            context.DrawRectangle(fill, null,
                new RoundedRect(new Rect(0, 0, Math.Max(size.Width * done, size.Height), size.Height), radius));
    }
}
