/*
 * Builds Avalonia control templates in code: a tick box, a round option, a quiet panel and several
 * keyboard focus outlines. Each public builder creates a small visual tree, registers its named
 * parts in the scope the caller passes in, and returns the root control. Fixed look values go
 * through Set at Template priority, so local values and triggered style setters (for example
 * checked or pointer-over selectors) can still replace them. Brushes are looked up in application
 * resources by key when the template is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LongshotLauncher.Controls;

namespace LongshotLauncher
{
    public sealed partial class App : Application
    {
        private partial class Templates
        {
            /// <summary>
            /// Looks up a brush by resource key; yields null when there is no current application,
            /// the key is missing or the resource is not a brush, and a null brush simply draws
            /// nothing.
            /// </summary>
            static IBrush? Resource(string key) => Application.Current?.FindResource(key) as IBrush;

            /// <summary>
            /// Sets a value at Template priority rather than as a local value, which is what lets
            /// styles override the defaults given below.
            /// </summary>
            static void Set<T>(AvaloniaObject target, StyledProperty<T> property, T value) =>
                target.SetValue(property, value, BindingPriority.Template);

            /// <summary>
            /// Links a part's property to a property of the templated control, so later changes on
            /// the control flow into the part.
            /// </summary>
            static void TemplateBind(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source) =>
                target.Bind(property, new TemplateBinding(source));

            // Tick box: a rounded square with a check mark, the content beside it.
            public static Control BuildTickTemplate(INameScope scope)
            {
                // The 18-pixel first column matches the box width; the star column gives the
                // content all remaining width.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(18, GridUnitType.Pixel),
                        new ColumnDefinition(1, GridUnitType.Star),
                    },
                };
                // The brush's alpha byte is zero, so it is fully transparent, yet a non-null
                // background makes the whole row, gaps included, respond to the pointer.
                Set(grid, Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));

                var box = new Border { Name = "Box" };
                grid.Children.Add(box);
                // Registering the part under its name lets styles and code find it in the
                // template's name scope.
                scope.Register("Box", box);
                Set(box, Border.WidthProperty, 18d);
                Set(box, Border.HeightProperty, 18d);
                Set(box, Border.CornerRadiusProperty, new CornerRadius(5));
                Set(box, Border.BorderThicknessProperty, new Thickness(1.5));
                Set(box, Border.BorderBrushProperty, Resource("TickLine"));
                // Top alignment plus the 2-pixel top margin keeps the box beside the first line of
                // content when the content wraps to several lines.
                Set(box, Border.VerticalAlignmentProperty, VerticalAlignment.Top);
                Set(box, Border.MarginProperty, new Thickness(0, 2, 0, 0));

                var mark = new Icon { Name = "Mark" };
                box.Child = mark;
                scope.Register("Mark", mark);
                Set(mark, Icon.KindProperty, "check");
                Set(mark, Icon.WidthProperty, 14d);
                Set(mark, Icon.HeightProperty, 14d);
                Set(mark, Icon.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu));
                // The check mark starts invisible; some other setter must raise its opacity to
                // show the ticked state.
                Set(mark, Icon.OpacityProperty, 0d);

                var presenter = new ContentPresenter();
                grid.Children.Add(presenter);
                Set(presenter, Grid.ColumnProperty, 1);
                Set(presenter, ContentPresenter.MarginProperty, new Thickness(10, 0, 0, 0));
                // Only Content is forwarded here; the presenter reads it from the templated
                // control.
                TemplateBind(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
                Set(presenter, ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                return grid;
            }

            // Round option: a ring with a dot, the content beside it.
            public static Control BuildOptionTemplate(INameScope scope)
            {
                var frame = new Border { Name = "Bd" };
                scope.Register("Bd", frame);
                // The outer frame takes all its look from the templated control's own properties,
                // so setting Background, Padding and so on on the control restyles it.
                TemplateBind(frame, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
                TemplateBind(frame, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                TemplateBind(frame, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                TemplateBind(frame, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
                TemplateBind(frame, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(18, GridUnitType.Pixel),
                        new ColumnDefinition(1, GridUnitType.Star),
                    },
                };
                frame.Child = grid;

                var ring = new Border { Name = "Ring" };
                grid.Children.Add(ring);
                scope.Register("Ring", ring);
                Set(ring, Border.WidthProperty, 18d);
                Set(ring, Border.HeightProperty, 18d);
                // A radius of 9 on an 18 by 18 border is half its size, which turns the square
                // into a circle.
                Set(ring, Border.CornerRadiusProperty, new CornerRadius(9));
                Set(ring, Border.BorderThicknessProperty, new Thickness(2));
                Set(ring, Border.BorderBrushProperty, Resource("InkFaint"));
                Set(ring, Border.VerticalAlignmentProperty, VerticalAlignment.Center);

                var dot = new Ellipse { Name = "Dot" };
                ring.Child = dot;
                scope.Register("Dot", dot);
                // The 18-pixel ring less 2 pixels of border on each side leaves 14 pixels inside,
                // so the 8-pixel dot sits with room around it.
                Set(dot, Ellipse.WidthProperty, 8d);
                Set(dot, Ellipse.HeightProperty, 8d);
                Set(dot, Shape.FillProperty, Resource("Brand"));
                // The dot is hidden by default; something outside this template must make it
                // visible for the selected state.
                Set(dot, Ellipse.IsVisibleProperty, false);

                var presenter = new ContentPresenter();
                grid.Children.Add(presenter);
                Set(presenter, Grid.ColumnProperty, 1);
                Set(presenter, ContentPresenter.MarginProperty, new Thickness(14, 0, 0, 0));
                TemplateBind(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
                TemplateBind(presenter, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
                // Stretch lets content fill the star column's width instead of shrinking to its
                // own size.
                Set(presenter, ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                Set(presenter, ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                return frame;
            }

            // Quiet panel: soft fill and line around the content.
            public static Control BuildQuietTemplate(INameScope scope)
            {
                var frame = new Border { Name = "Bd" };
                scope.Register("Bd", frame);
                // Unlike the option frame, padding, corners and brushes are fixed here and not
                // bound to the control, so the control's own Background or Padding have no effect
                // on this frame.
                Set(frame, Decorator.PaddingProperty, new Thickness(14, 10, 14, 10));
                Set(frame, Border.CornerRadiusProperty, new CornerRadius(8));
                Set(frame, Border.BorderThicknessProperty, new Thickness(1));
                Set(frame, Border.BackgroundProperty, Resource("QuietFill"));
                Set(frame, Border.BorderBrushProperty, Resource("QuietLine"));

                var presenter = new ContentPresenter();
                frame.Child = presenter;
                TemplateBind(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
                TemplateBind(presenter, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
                return frame;
            }

            // Keyboard focus outlines, drawn outside the control's clip.
            public static Control BuildFocusRingRadius12() => FocusRing(new Thickness(-4), 12);

            public static Control BuildFocusRingRadius11() => FocusRing(new Thickness(-4), 11);

            public static Control BuildFocusRingRadius14() => FocusRing(new Thickness(-4), 14);

            /// <summary>
            /// Extends 4 pixels past each side but only 2 above and below, for controls with little
            /// vertical room.
            /// </summary>
            public static Control BuildFocusRingCompact() => FocusRing(new Thickness(-4, -2, -4, -2), 6);

            /// <summary>
            /// A positive margin draws the outline 2 pixels inside the control's edges rather than
            /// around them.
            /// </summary>
            public static Control BuildFocusRingInset() => FocusRing(new Thickness(2), 6);

            static Control FocusRing(Thickness margin, double radius)
            {
                var ring = new Border();
                // Turning off adorner clipping lets the outline draw beyond the adorned control's
                // bounds.
                AdornerLayer.SetIsClipEnabled(ring, false);
                // A negative margin such as -4 grows the ring 4 pixels outward on each side; these
                // values are set directly as local values, not through Set.
                ring.Margin = margin;
                ring.CornerRadius = new CornerRadius(radius);
                ring.BorderThickness = new Thickness(2);
                ring.BorderBrush = Resource("FocusRing");
                return ring;
            }
        }
    }
}
