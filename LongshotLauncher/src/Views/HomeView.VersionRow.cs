/*
 * Builds in code the control tree for one version row: a full-width select button (a marker, the
 * version title, a meta line or delete progress, and tag chips) above an action bar. Nothing is
 * read while building. Every changing part is a binding by property name, so the row only fills in
 * once its DataContext supplies IsSelected, Version, Meta, the Show flags and the commands.
 * LabelledButton and SetTranslated are shared helpers. Resource takes brushes from the running
 * application's resources, so those colours only apply once Application.Current exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using LongshotLauncher.Controls;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Each call creates new controls, so no two rows share children. The returned Border has no
    /// DataContext of its own and gets one from whoever hosts it.
    /// </summary>
    private static Control BuildVersionRow()
    {
        var row = new Border { Background = Brushes.Transparent };
        row.Classes.Add("vrow");
        // Toggles the "selected" style class on and off as IsSelected changes, so row styles can
        // key off it.
        row.BindClass("selected", new Binding("IsSelected"), null!);
        row.SetValue(Border.BorderBrushProperty, Resource("GlassLine"));
        // The view model supplies the border thickness, so it decides which edges of this row draw
        // the GlassLine separator.
        row.Bind(Border.BorderThicknessProperty, new Binding("Separator"));

        // Stripe and body share one cell of this Panel. The stripe is added first, so it is drawn
        // beneath the body.
        var layers = new Panel();
        row.Child = layers;

        // A 3-pixel accent on the left edge, inset 10 at top and bottom. It only shows while the
        // row is selected.
        var stripe = new Border
        {
            Width = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 10),
            CornerRadius = new CornerRadius(0, 2, 2, 0),
        };
        stripe.SetValue(Border.BackgroundProperty, Resource("Brand"));
        stripe.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        layers.Children.Add(stripe);

        // Row 0 holds the select button and row 1 holds the action bar. The action bar spans both
        // columns.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        layers.Children.Add(body);

        // The whole summary is the content of one button, so a click anywhere on it runs
        // SelectCommand.
        var select = new Button { Background = Brushes.Transparent };
        select.Classes.Add("row");
        select.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        body.Children.Add(select);

        // The columns are 20 for the marker, star for the texts and Auto for the tags. The tags
        // keep their full width and the title is trimmed first.
        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*,Auto"),
            ColumnSpacing = 14,
            Margin = new Thickness(16, 13, 16, 13),
        };
        select.Content = summary;

        // Star and ring overlap in one cell; IsDefault and ShowRing choose which marker shows.
        var marker = new Panel { VerticalAlignment = VerticalAlignment.Center };
        summary.Children.Add(marker);

        var star = new Icon { Kind = "star", Width = 17, Height = 17 };
        star.SetValue(Icon.ForegroundProperty, Resource("Warn"));
        star.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        marker.Children.Add(star);

        var ring = new Ellipse { Width = 14, Height = 14, StrokeThickness = 1.5 };
        ring.SetValue(Shape.StrokeProperty, Resource("InkFaint"));
        ring.Bind(Visual.IsVisibleProperty, new Binding("ShowRing"));
        marker.Children.Add(ring);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        summary.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Version"));
        texts.Children.Add(title);

        // ShowMeta hides the line entirely while the row is being deleted, so it takes no height.
        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("faint");
        detail.Bind(TextBlock.TextProperty, new Binding("Meta"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("ShowMeta"));
        texts.Children.Add(detail);

        // Sits in the same stack as the title. While IsDeleting is true it stands in for the meta
        // line that ShowMeta hides.
        var busy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        busy.Bind(Visual.IsVisibleProperty, new Binding("IsDeleting"));
        texts.Children.Add(busy);

        busy.Children.Add(new Spinner
        {
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var busyText = new TextBlock();
        busyText.Classes.Add("faint");
        busyText.Bind(TextBlock.TextProperty, new Binding("DeletingText"));
        busy.Children.Add(busyText);

        var tags = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(tags, 2);
        summary.Children.Add(tags);

        var update = new Border();
        update.Classes.Add("chip");
        update.Classes.Add("small");
        update.Classes.Add("update");
        update.Bind(Visual.IsVisibleProperty, new Binding("ShowUpdateBadge"));
        var updateText = new TextBlock();
        // The chip label goes through SetTranslated like every other fixed string here, so it
        // follows the active translation.
        SetTranslated(updateText, TextBlock.TextProperty, "Update available");
        update.Child = updateText;
        tags.Children.Add(update);

        var defaultChip = new Border();
        defaultChip.Classes.Add("chip");
        defaultChip.Classes.Add("quiet");
        defaultChip.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        var defaultChipText = new TextBlock();
        SetTranslated(defaultChipText, TextBlock.TextProperty, "Default");
        defaultChip.Child = defaultChipText;
        tags.Children.Add(defaultChip);

        var channel = new Border();
        channel.Classes.Add("tag");
        // The nightly and pr classes are toggled independently. If both flags are true, both
        // classes apply to the tag.
        channel.BindClass("nightly", new Binding("IsNightly"), null!);
        channel.BindClass("pr", new Binding("IsPullRequest"), null!);
        var channelText = new TextBlock();
        channelText.Bind(TextBlock.TextProperty, new Binding("Channel"));
        channel.Child = channelText;
        tags.Children.Add(channel);

        // The left margin of 50 lines the bar up with the title text: 16 summary margin + 20
        // marker column + 14 column spacing = 50.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(50, 0, 12, 12),
        };
        Grid.SetRow(actions, 1);
        Grid.SetColumnSpan(actions, 2);
        // The whole bar, including the note, the launch buttons and the manage buttons, is hidden
        // unless ShowActions is true.
        actions.Bind(Visual.IsVisibleProperty, new Binding("ShowActions"));
        body.Children.Add(actions);

        // Shows a small star beside the default-version note, as the alternative to the launch
        // buttons.
        var defaultNote = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        defaultNote.Bind(Visual.IsVisibleProperty, new Binding("ShowDefaultNote"));
        // The note and the launch buttons share column 0, so ShowDefaultNote and ShowOtherActions
        // decide which of them fills that cell.
        actions.Children.Add(defaultNote);

        var noteStar = new Icon
        {
            Kind = "star",
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        noteStar.SetValue(Icon.ForegroundProperty, Resource("Warn"));
        defaultNote.Children.Add(noteStar);

        var noteText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(noteText, 1);
        noteText.Classes.Add("faint");
        SetTranslated(noteText, TextBlock.TextProperty, "Your default: the Play button starts this one");
        defaultNote.Children.Add(noteText);

        // A WrapPanel lets the two launch buttons move onto a second line when column 0 gets
        // narrow. The manage column is Auto and keeps its width.
        var launch = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        launch.Bind(Visual.IsVisibleProperty, new Binding("ShowOtherActions"));
        actions.Children.Add(launch);

        // Both buttons bind their commands by name on the row's DataContext, the same as the rest
        // of the row.
        launch.Children.Add(LabelledButton("PlayCommand", "play", "Play this version"));
        launch.Children.Add(LabelledButton("SetDefaultCommand", "starLine", "Set as default"));

        var manage = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(manage, 1);
        actions.Children.Add(manage);

        var saves = LabelledButton("SavesCommand", "disk", "Saves");
        // Only the Saves button carries an explanatory tooltip. The icon-only buttons below get
        // short tooltips as their only label.
        SetTranslated(saves, ToolTip.TipProperty, "Import or export your saves, which every version shares");
        manage.Children.Add(saves);

        // Icon-only buttons use the "icon" class. The delete button adds "iconbad" so styles can
        // mark it apart.
        var openFolder = new Button { Content = new Icon { Kind = "folder" } };
        openFolder.Classes.Add("icon");
        openFolder.Bind(Button.CommandProperty, new Binding("FolderCommand"));
        SetTranslated(openFolder, ToolTip.TipProperty, "Open folder");
        manage.Children.Add(openFolder);

        var delete = new Button { Content = new Icon { Kind = "trash" } };
        delete.Classes.Add("icon");
        delete.Classes.Add("iconbad");
        delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        SetTranslated(delete, ToolTip.TipProperty, "Delete");
        manage.Children.Add(delete);

        return row;
    }

    /// <summary>
    /// Builds a small button with a 14×14 icon and a label. Its Command binds to the given property
    /// path on the DataContext, and its label is translated with SetTranslated.
    /// </summary>
    private static Button LabelledButton(string command, string icon, string text)
    {
        var button = new Button();
        button.Classes.Add("small");
        button.Bind(Button.CommandProperty, new Binding(command));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new Icon { Kind = icon, Width = 14, Height = 14 });
        var label = new TextBlock();
        SetTranslated(label, TextBlock.TextProperty, text);
        content.Children.Add(label);
        button.Content = content;

        return button;
    }

    /// <summary>
    /// Returns null when no Application is running or the key is not found. The caller then sets
    /// that property to null.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Applies a translatable string to any Avalonia property, so labels and tooltips share one
    /// path.
    /// </summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        // ProvideValue is called with no service provider. What it returns decides how the text is
        // applied: a binding is attached so the target follows later changes, while any other
        // value is set once as is.
        var value = new TExtension(text).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
