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
    /// <summary>A category tab: picked state, name, count and progress bar; clicking runs its select command.</summary>
    private Button BuildCategoryRow()
    {
        var tab = new Button();
        tab.Classes.Add("row");
        tab.Classes.Add("cat");
        tab.BindClass("picked", new Binding("Selected"), null);
        tab.Bind(Button.CommandProperty, new Binding("PickCommand"));

        // Column 0 takes the spare width for the name, column 1 sizes to the status row, and row 1
        // holds the bars.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 6d,
        };
        tab.Content = grid;

        // The name column is star-sized, so long names are cut with an ellipsis.
        var name = new TextBlock
        {
            FontSize = 13d,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(name);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 1);
        grid.Children.Add(status);

        var notCounted = new TextBlock();
        notCounted.Classes.Add("faint");
        // ProvideValue may return a binding or a plain value; a binding is attached so the text
        // follows it, otherwise its string is set once, and null leaves the text empty.
        var notCountedText = new TExtension("not counted").ProvideValue(null!);
        if (notCountedText is BindingBase notCountedBinding)
            notCounted.Bind(TextBlock.TextProperty, notCountedBinding);
        else
            notCounted.Text = notCountedText?.ToString();
        notCounted.Bind(Visual.IsVisibleProperty, new Binding("NotCounted"));
        status.Children.Add(notCounted);

        // The check mark and the full bar both follow Done.
        var check = new Icon
        {
            Kind = "check",
            Width = 13d,
            Height = 13d,
            Foreground = this.FindResource("Go") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        check.Bind(Visual.IsVisibleProperty, new Binding("Done"));
        status.Children.Add(check);

        var count = new TextBlock();
        count.Classes.Add("faint");
        count.Classes.Add("tnum");
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        status.Children.Add(count);

        var progress = new Bar
        {
            Height = 4d,
            Fill = this.FindResource("Brand") as IBrush,
        };
        Grid.SetRow(progress, 1);
        Grid.SetColumnSpan(progress, 2);
        progress.Bind(Bar.ValueProperty, new Binding("Fraction"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("Open"));
        grid.Children.Add(progress);

        // Shares row 1 with the progress bar; its value is fixed at 1 so it draws full. Which bar
        // shows depends on Open and Done.
        var done = new Bar
        {
            Height = 4d,
            Value = 1d,
            Fill = this.FindResource("Go") as IBrush,
        };
        Grid.SetRow(done, 1);
        Grid.SetColumnSpan(done, 2);
        done.Bind(Visual.IsVisibleProperty, new Binding("Done"));
        grid.Children.Add(done);

        return tab;
    }
}
