/*
 * Defines the focus outlines as templates. Each FuncTemplate builds a fresh Border through
 * FocusRing every time it is applied, so no two controls share one outline. A negative margin puts
 * the ring outside the control's bounds, and a positive margin puts it inside.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace LongshotLauncher
{
    public sealed partial class App : Application
    {
        // Focus outlines, each fitted to the shape of the control it marks.
        internal static readonly FuncTemplate<Control> FocusRingInset = new FuncTemplate<Control>(() => FocusRing(new Thickness(2), 8));
        internal static readonly FuncTemplate<Control> FocusRingRound = new FuncTemplate<Control>(() => FocusRing(new Thickness(-3), 17));
        internal static readonly FuncTemplate<Control> FocusRingWide = new FuncTemplate<Control>(() => FocusRing(new Thickness(-4), 15));
        internal static readonly FuncTemplate<Control> FocusRingField = new FuncTemplate<Control>(() => FocusRing(new Thickness(-4, -3, -4, -3), 6));
        internal static readonly FuncTemplate<Control> FocusRingInsetSmall = new FuncTemplate<Control>(() => FocusRing(new Thickness(2), 6));
        internal static readonly FuncTemplate<Control> FocusRingOutset = new FuncTemplate<Control>(() => FocusRing(new Thickness(-4), 12));
        internal static readonly FuncTemplate<Control> FocusRingLoose = new FuncTemplate<Control>(() => FocusRing(new Thickness(-8, -6, -8, -6), 6));

        /// <summary>
        /// Builds a 2-pixel outline. Its brush comes from the application resource "FocusRing". The
        /// brush stays unset when there is no current Application, when there is no such resource,
        /// or when the resource is not an IBrush.
        /// </summary>
        static Control FocusRing(Thickness margin, double cornerRadius)
        {
            Border ring = new Border();
            // With adorner clipping off, a ring with a negative margin, such as the -4 of
            // FocusRingWide, draws past the control's edge instead of being cut off there.
            AdornerLayer.SetIsClipEnabled(ring, false);
            ring.Margin = margin;
            ring.CornerRadius = new CornerRadius(cornerRadius);
            ring.BorderThickness = new Thickness(2);
            if (Current != null && Current.TryFindResource("FocusRing", out object brush))
                ring.BorderBrush = brush as IBrush;
            return ring;
        }
    }
}
