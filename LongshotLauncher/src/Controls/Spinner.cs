using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Rendering.Composition.Animations;

namespace LongshotLauncher.Controls;

/// <summary>
/// The launcher's busy indicator: a faint ring with a bright quarter going round it, in the text
/// colour around it. The turning runs in the compositor, so a spinner costs the window's thread
/// nothing and stops with the frames when it is hidden.
/// </summary>
/// <remarks>
/// Avalonia has an abstract <c>Avalonia.Controls.Spinner</c> of its own; the app's global alias
/// (Mapping.cs) makes the plain name mean this one in code, and XAML reaches it by a prefix.
/// </remarks>
public sealed class Spinner : Control
{
    /// <summary>One turn, in seconds.</summary>
    private const double Turn = 0.9;

    static Spinner()
    {
        // Unsized spinners take the size of a line of text.
        WidthProperty.OverrideDefaultValue<Spinner>(16);
        HeightProperty.OverrideDefaultValue<Spinner>(16);
        AffectsRender<Spinner>(TextElement.ForegroundProperty);
    }

    public override void Render(DrawingContext context)
    {
        if (TextElement.GetForeground(this) is not { } brush)
            return;
        var side = Math.Min(Bounds.Width, Bounds.Height);
        var thickness = Math.Max(1.5, side / 8);
        var radius = (side - thickness) / 2;
        if (radius <= 0)
            return;
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        using (context.PushOpacity(0.25))
            context.DrawEllipse(null, new Pen(brush, thickness), centre, radius, radius);
        // A quarter of the ring, from the top round to the right.
        var arc = new StreamGeometry();
        using (var draw = arc.Open())
        {
            draw.BeginFigure(new Point(centre.X, centre.Y - radius), false);
            draw.ArcTo(new Point(centre.X + radius, centre.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            draw.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(brush, thickness, lineCap: PenLineCap.Round), arc);
    }

    /// <summary>
    /// The control's composition visual exists from here on; a spinner taken out of the window
    /// loses its visual and the turning with it, and starts again when it is shown anew.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (ElementComposition.GetElementVisual(this) is not { } visual)
            return;
        var turning = visual.Compositor.CreateScalarKeyFrameAnimation();
        turning.InsertKeyFrame(0f, 0f);
        turning.InsertKeyFrame(1f, MathF.Tau, new LinearEasing());
        turning.Duration = TimeSpan.FromSeconds(Turn);
        turning.IterationBehavior = AnimationIterationBehavior.Forever;
        Centre(visual);
        visual.StartAnimation("RotationAngle", turning);
    }

    /// <summary>The turn goes round the middle of the spinner, wherever its size puts it.</summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        if (ElementComposition.GetElementVisual(this) is { } visual)
            Centre(visual);
    }

    private void Centre(CompositionVisual visual) =>
        visual.CenterPoint = new Vector3D(Bounds.Width / 2, Bounds.Height / 2, 0);
}
