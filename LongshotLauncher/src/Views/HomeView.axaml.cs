using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LongshotLauncher.Controls;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

/// <summary>
/// The home page: HomeView.axaml lays it out, and the code builds the parts it repeats: the
/// builds list's rows (BuildVersionRow, in HomeView.VersionRow.cs) and the version picker's items.
/// </summary>
public sealed partial class HomeView : UserControl
{
    /// <summary>The builds list's row, one per BuildItemViewModel.</summary>
    private static readonly FuncDataTemplate<BuildItemViewModel> RowTemplate = new((_, _) => BuildVersionRow());

    public HomeView()
    {
        InitializeComponent();

        // The templates are the code's own, so they are handed over here rather than named in XAML.
        BuildList.ItemTemplate = RowTemplate;
        TrackBox.ItemTemplate = TrackTemplate;
        VersionBox.ItemTemplate = UpdatableItemTemplate;
        // The closed box shows the pick without its chip: the card's update line says it instead.
        VersionBox.SelectionBoxItemTemplate = ItemTemplate;
    }

    /// <summary>A track's name (TrackChoice), in the track picker.</summary>
    private static readonly FuncDataTemplate<object> TrackTemplate = new((_, _) => BuildTrackItem());
    /// <summary>
    /// Each template builds new controls for every row; the two item templates differ only in
    /// whether the update chip is added. They show a VersionChoice.
    /// </summary>
    private static readonly FuncDataTemplate<object> ItemTemplate = new((_, _) => BuildItem(false));
    private static readonly FuncDataTemplate<object> UpdatableItemTemplate = new((_, _) => BuildItem(true));

    private static Control BuildTrackItem()
    {
        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        return name;
    }

    private static Control BuildItem(bool showUpdateChip)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(16, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            ColumnSpacing = 8
        };

        var icon = new Icon
        {
            Kind = "check",
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Bound as a dynamic resource so the colour follows theme changes.
        icon.Bind(Icon.ForegroundProperty, new DynamicResourceExtension("Go"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("Installed"));
        SetTranslated(icon, ToolTip.TipProperty, "Installed");
        grid.Children.Add(icon);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Shown"));
        grid.Children.Add(name);

        var note = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(note, 2);
        note.Classes.Add("faint");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        // Hidden when HasUpdate, so it never overlaps the chip in column 2; rows built without the
        // chip show nothing there while an update is pending.
        note.Bind(Visual.IsVisibleProperty, new Binding("!HasUpdate"));
        grid.Children.Add(note);

        if (showUpdateChip)
        {
            var chip = new Border();
            Grid.SetColumn(chip, 2);
            chip.Classes.Add("chip");
            chip.Classes.Add("small");
            chip.Classes.Add("update");
            chip.Bind(Visual.IsVisibleProperty, new Binding("HasUpdate"));

            var label = new TextBlock();
            chip.Child = label;
            SetTranslated(label, TextBlock.TextProperty, "Update available");
            grid.Children.Add(chip);
        }

        return grid;
    }

    private static void SetTranslated(Control target, AvaloniaProperty property, string key)
    {
        // The result may be a binding or a plain value, so both cases are handled below.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
