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
    /// group's property names, which the compiler does not check.
    /// </summary>
    private Control BuildGroupRow(IServiceProvider services)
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
        check.Bind(IsVisibleProperty, new Binding("IsComplete"));
        header.Children.Add(check);

        var count = new TextBlock
        {
            Classes = { "faint", "tnum" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(count, 1);
        count.Bind(TextBlock.TextProperty, new Binding("Progress"));
        count.Bind(IsVisibleProperty, new Binding("IsEditable"));
        header.Children.Add(count);

        var set = new Button
        {
            Classes = { "link", "soft", "smaller" },
            Content = new TExtension("Set").ProvideValue(services),
        };
        Grid.SetColumn(set, 2);
        set.Bind(Button.CommandProperty, new Binding("SetCommand"));
        set.Bind(IsVisibleProperty, new Binding("IsEditable"));
        header.Children.Add(set);

        var takeAway = new Button
        {
            Classes = { "link", "soft", "smaller" },
            Content = new TExtension("Take away").ProvideValue(services),
        };
        Grid.SetColumn(takeAway, 3);
        takeAway.Bind(Button.CommandProperty, new Binding("TakeAwayCommand"));
        takeAway.Bind(IsVisibleProperty, new Binding("CanTakeAway"));
        header.Children.Add(takeAway);

        // The left margin of 12 indents the entries under their header.
        var items = new ItemsControl
        {
            Margin = new Thickness(12, 0, 0, 0),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));

        var row = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
        };
        row.Children.Add(header);
        row.Children.Add(items);
        return row;
    }

    /// <summary>
    /// Needs no services because nothing here is translated.
    /// </summary>
    private static Control BuildNoteLine()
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
