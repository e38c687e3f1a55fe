using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LongshotLauncher.Controls;

namespace LongshotLauncher.Views;

public sealed partial class SaveEditorView : UserControl
{
    /// <summary>
    /// All bindings resolve against the row's DataContext, so these string paths must match the
    /// area row's property names, which the compiler does not check.
    /// </summary>
    private Control BuildAreaRow()
    {
        // The title takes the star column and trims with an ellipsis, so a long name shrinks
        // instead of pushing the Auto columns out of the 30-pixel row.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 10,
            Height = 30,
        };

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var check = new Icon
        {
            Kind = "check",
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(check, 1);
        // The brush is looked up once here rather than bound dynamically, so a later change to
        // "Go" does not reach rows already built.
        check.SetValue(Icon.ForegroundProperty, this.FindResource("Go"));
        check.Bind(IsVisibleProperty, new Binding("Done"));
        header.Children.Add(check);

        var count = new TextBlock
        {
            Classes = { "faint", "tnum" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(count, 1);
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.Bind(IsVisibleProperty, new Binding("Open"));
        header.Children.Add(count);

        var set = Localized(new Button
        {
            Classes = { "link", "soft", "smaller" },
        }, ContentControl.ContentProperty, "Set");
        Grid.SetColumn(set, 2);
        set.Bind(Button.CommandProperty, new Binding("SetCommand"));
        set.Bind(IsVisibleProperty, new Binding("Open"));
        header.Children.Add(set);

        var takeAway = Localized(new Button
        {
            Classes = { "link", "soft", "smaller" },
        }, ContentControl.ContentProperty, "Take away");
        Grid.SetColumn(takeAway, 3);
        takeAway.Bind(Button.CommandProperty, new Binding("ClearCommand"));
        takeAway.Bind(IsVisibleProperty, new Binding("HasAny"));
        header.Children.Add(takeAway);

        // The left margin of 12 indents the entries under their header.
        var items = new ItemsControl
        {
            Margin = new Thickness(12, 0, 0, 0),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));

        var row = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
        };
        row.Children.Add(header);
        row.Children.Add(items);
        return row;
    }

    /// <summary>
    /// One missing entry: its name, its note on where to get it, its count when it is counted, and
    /// a Set button. Its Where is left out: under an area row the header already names the area,
    /// and the entries listed on their own have none.
    /// </summary>
    private static Control BuildMissingRow() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        ColumnSpacing = 10,
        MinHeight = 30,
        Margin = new Thickness(0, 1),
        Children =
        {
            new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
                Children =
                {
                    new TextBlock
                    {
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("Name"),
                    },
                    new TextBlock
                    {
                        Classes = { "faint" },
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("Note"),
                        [!Visual.IsVisibleProperty] = new Binding("HasNote"),
                    },
                }
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "faint", "tnum" },
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Count"),
                [!Visual.IsVisibleProperty] = new Binding("HasCount"),
            },
            Localized(new Button
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "link", "soft", "smaller" },
                [!Button.CommandProperty] = new Binding("SetCommand"),
            }, ContentControl.ContentProperty, "Set"),
        }
    };

    /// <summary>
    /// Needs no services because nothing here is translated.
    /// </summary>
    private static Control BuildSaveLine()
    {
        var note = new TextBlock
        {
            Classes = { "faint" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
        note.Bind(TextBlock.TextProperty, new Binding("Text"));
        return note;
    }
}
