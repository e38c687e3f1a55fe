/*
 * Fills the application's resource dictionary in code as the App is constructed. It adds one solid
 * brush for each ARGB value paired with a key, two font families, a tabular-number font feature
 * set, several control templates and five focus-ring values. Each template is a
 * FuncControlTemplate factory that builds a new control tree every time it is applied. The
 * factories register named parts in the template's name scope and bind them to the templated
 * parent. The switch template reads brushes back from Application.Current, so it only finds them
 * once this constructor has stored them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LongshotLauncher.ViewModels;
using LongshotLauncher.Views;

namespace LongshotLauncher;

public sealed partial class App : Application
{
    /// <summary>
    /// Base URI against which the FontFamily constructors resolve the family names given in this
    /// class.
    /// </summary>
    private static readonly Uri ResourceBaseUri = new("avares://LongshotLauncher/App.axaml");

    // Colors of the application's solid brush resources, in declaration order.
    internal static readonly uint[] BrushColors =
    {
        0xFF14161A, 0xFF1C1F24, 0xFF23272D, 0xFF2C3037, 0xFF3D434C,
        0xFFEDEFF2, 0xFFA2A9B3, 0xFF6E7681,
        0xFF3D63E6, 0xFF4B70F0, 0xFFDFE6FF,
        0xFF5FB08A, 0xFF70C09A, 0xFF06150E,
        0xFFE2B86B, 0xFFE2776B, 0xFF5FB08A,
        0x0DFFFFFF, 0x17FFFFFF, 0x17FFFFFF, 0x2AFFFFFF,
        0x265FB08A, 0x26E2776B, 0x1FE2B86B, 0x333D63E6,
        0xFF8A919B,
        0x0DFFFFFF, 0x14FFFFFF, 0x08FFFFFF, 0x1FFFFFFF, 0x33FFFFFF, 0x40FFFFFF,
        0x08FFFFFF, 0x40FFFFFF, 0x12FFFFFF, 0x14FFFFFF, 0x80FFFFFF,
        0xFFB9C8FF, 0x143D63E6, 0x0FFFFFFF, 0x05FFFFFF,
        0xFF3357D0, 0xFF539C7A, 0xFFEC8B80, 0xFFD2685C, 0xFFC42B1C, 0xFFA8261A, 0xFF93AAFF,
    };

    /// <summary>
    /// The key of each brush in <see cref="BrushColors"/>, at the same place: the views and the
    /// code look the brushes up by these names.
    /// </summary>
    internal static readonly string[] BrushKeys =
    {
        "Page", "Surface", "Raised", "Field", "FieldHover",
        "Ink", "InkSoft", "InkFaint",
        "Brand", "BrandHover", "OnBrand",
        "Go", "GoHover", "OnGo",
        "Warn", "Bad", "Ok",
        "Glass", "GlassLine", "Divider", "GlassLineStrong",
        "GoSoft", "BadSoft", "WarnSoft", "BrandSoft",
        "InkFaintText",
        "SoftFill", "SoftFillHover", "RowFill", "SoftFillPressed", "SoftLineHover", "TickLine",
        "QuietFill", "FieldFocusLine", "TagFill", "QuietLine", "FocusRing",
        "InfoInk", "Selected", "RowHover", "Wash",
        "BrandPressed", "GoPressed", "BadHover", "DangerHover", "Danger", "DangerPressed", "Link",
    };

    /// <summary>
    /// App.axaml's resources that are made in code: the brushes from <see cref="BrushColors"/>,
    /// the fonts, the control templates and the focus rings. They are in place before App.axaml
    /// is loaded, so its styles find them.
    /// </summary>
    public App()
    {
        // The keys are read by the index of the colors, so BrushKeys must have at least as many
        // entries as BrushColors and keep the same order; both now hold 48, pairing e.g.
        // 0xFF14161A with "Page".
        for (var i = 0; i < BrushColors.Length; i++)
            Resources[BrushKeys[i]] = CreateBrush(BrushColors[i]);
        // These go in after the brushes but still inside the constructor, so App.axaml's styles
        // can look them up when they load.
        Resources["Ui"] = CreateDefaultFontFamily();
        Resources["Mono"] = CreateMonospaceFontFamily();
        Resources["TabularNumbers"] = CreateTabularNumberFeatures();
        Resources["BorderedTemplate"] = CreateBorderedContentTemplate();
        Resources["BusyTemplate"] = CreateBusyContentTemplate();
        Resources["SwitchTemplate"] = CreateSwitchTemplate();
        // Each of these three lambdas runs again whenever the template is applied, handing the new
        // name scope to the builder so its parts are registered there.
        Resources["TickTemplate"] = new FuncControlTemplate((_, scope) => Templates.BuildTickTemplate(scope));
        Resources["OptionTemplate"] = new FuncControlTemplate((_, scope) => Templates.BuildOptionTemplate(scope));
        Resources["QuietTemplate"] = new FuncControlTemplate((_, scope) => Templates.BuildQuietTemplate(scope));
        // The focus-ring values are stored under keys that repeat their member names.
        Resources["FocusRingOutset"] = FocusRingOutset;
        Resources["FocusRingLoose"] = FocusRingLoose;
        Resources["FocusRingInset"] = FocusRingInset;
        Resources["FocusRingWide"] = FocusRingWide;
        Resources["FocusRingField"] = FocusRingField;
    }

    /// <summary>
    /// Color.FromUInt32 reads the top byte as alpha, so 0x0DFFFFFF is white at alpha 13 of 255,
    /// about 5% opaque.
    /// </summary>
    internal static SolidColorBrush CreateBrush(uint argb) => new() { Color = Color.FromUInt32(argb) };

    /// <summary>
    /// The OpenType "tnum" feature gives every digit the same advance width, so changing numbers
    /// don't shift their neighbours.
    /// </summary>
    internal static FontFeatureCollection CreateTabularNumberFeatures() => new() { FontFeature.Parse("+tnum") };

    internal static FontFamily CreateDefaultFontFamily() => new(ResourceBaseUri, DefaultFont);

    /// <summary>
    /// The comma-separated names are a fallback chain: the first family that is available is used,
    /// ending with the generic monospace family.
    /// </summary>
    internal static FontFamily CreateMonospaceFontFamily() =>
        new(ResourceBaseUri, "Cascadia Mono, Consolas, JetBrains Mono, DejaVu Sans Mono, monospace");

    // Border named "Bd" hosting a ContentPresenter named "Content", both bound to the templated parent.
    internal static FuncControlTemplate CreateBorderedContentTemplate() => new((_, scope) =>
    {
        Border border = new() { Name = "Bd" };
        scope.Register("Bd", border);
        // The templated control's Background, BorderBrush, BorderThickness and CornerRadius flow
        // into the border, so styles set them on the control itself.
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        ContentPresenter content = new() { Name = "Content" };
        border.Child = content;
        // Registering the parts by name lets selectors and code reach "Bd" and "Content" inside
        // the applied template.
        scope.Register("Content", content);
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        // Padding is applied by the presenter inside the border, so it insets the content from the
        // border line.
        content.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        content.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    });

    // Idle content and a hidden spinner with busy text, swapped by styles on the templated parent.
    internal static FuncControlTemplate CreateBusyContentTemplate() => new((_, scope) =>
    {
        // A plain Panel stacks both children in the same space, so the idle content and the busy
        // row overlap rather than sit side by side.
        Panel panel = new();

        ContentPresenter idle = new() { Name = "Idle" };
        panel.Children.Add(idle);
        scope.Register("Idle", idle);
        idle.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        idle.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        // Values set at Template priority rather than as local values can still be replaced by
        // higher-priority sources such as style triggers, which lets styles change these parts.
        idle.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        idle.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);

        StackPanel busy = new() { Name = "Busy" };
        panel.Children.Add(busy);
        scope.Register("Busy", busy);
        busy.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        busy.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        // The busy row starts hidden; nothing in this method ever shows it.
        busy.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        busy.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        busy.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);

        LongshotLauncher.Controls.Spinner spinner = new();
        busy.Children.Add(spinner);
        spinner.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        TextBlock busyText = new();
        busy.Children.Add(busyText);
        // The busy text comes from the templated parent's BusyContent.BusyText property, so this
        // template only fills it on a control that has that property.
        busyText.Bind(TextBlock.TextProperty, new TemplateBinding(LongshotLauncher.Controls.BusyContent.BusyTextProperty));
        busyText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        return panel;
    });

    // Rounded track named "Track" with a round knob named "Knob" resting on the left.
    internal static FuncControlTemplate CreateSwitchTemplate() => new((_, scope) =>
    {
        Border track = new() { Name = "Track" };
        scope.Register("Track", track);
        // Track is 38 by 22; a corner radius of 11, half the height, makes both ends fully round.
        track.SetValue(Layoutable.WidthProperty, 38d, BindingPriority.Template);
        track.SetValue(Layoutable.HeightProperty, 22d, BindingPriority.Template);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(11d, 11d, 11d, 11d), BindingPriority.Template);
        // The ImmutableSolidColorBrush takes the ARGB value directly: white at alpha 0x1F.
        track.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x1FFFFFFF), BindingPriority.Template);
        track.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d), BindingPriority.Template);
        // FindBrush runs when the template is applied, after the constructor stored
        // "GlassLineStrong"; a missing key or a null Current would leave the border brush null.
        track.SetValue(Border.BorderBrushProperty, FindBrush("GlassLineStrong"), BindingPriority.Template);

        Ellipse knob = new() { Name = "Knob" };
        track.Child = knob;
        scope.Register("Knob", knob);
        knob.SetValue(Layoutable.WidthProperty, 14d, BindingPriority.Template);
        knob.SetValue(Layoutable.HeightProperty, 14d, BindingPriority.Template);
        knob.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        // Inside the 1-pixel border the track is 20 high, so the 14-high knob leaves (20 − 14) / 2
        // = 3 above and below, matching this 3-pixel left margin.
        knob.SetValue(Layoutable.MarginProperty, new Thickness(3d, 0d, 0d, 0d), BindingPriority.Template);
        knob.SetValue(Shape.FillProperty, FindBrush("InkSoft"), BindingPriority.Template);

        return track;
    });

    /// <summary>
    /// Returns null when there is no current application, when the key is not found, or when the
    /// resource is not a brush.
    /// </summary>
    private static IBrush? FindBrush(string key) => Current?.FindResource(key) as IBrush;
}
