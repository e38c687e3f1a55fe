using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using LongshotLauncher.Controls;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

// Edit the picked save: show what we read and set the items we write. A backup is
// made first — the game must be shut.
public sealed partial class SaveEditorView : UserControl
{
    /// <summary>
    /// The picked style is repeated for :pointerover so that hovering a picked category keeps the
    /// selected background.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<Button>().Class("cat"))
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 9)) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("cat").Class("picked"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Res("Selected")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("cat").Class("picked").Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Res("Selected")) }
        });

        DataTemplates.Add(new FuncDataTemplate<SaveMissingRow>((_, _) => BuildMissingRow()));

        var backButton = Localized(new Button
        {
            [Grid.ColumnProperty] = 4,
            Classes = { "primary" },
            [!Button.CommandProperty] = new Binding("BackCommand"),
        }, ContentControl.ContentProperty, "Back to saves");
        Pad.SetBack(backButton, true);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 14,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 20,
                    Children =
                    {
                        new StackPanel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "heading" },
                                    [!TextBlock.TextProperty] = new Binding("Title"),
                                },
                                new TextBlock
                                {
                                    Classes = { "sub" },
                                    [!TextBlock.TextProperty] = new Binding("Facts"),
                                    [!Visual.IsVisibleProperty] = new Binding("Showing"),
                                    [TextBlock.ForegroundProperty] = Res("Ink"),
                                },
                                new TextBlock
                                {
                                    Classes = { "faint" },
                                    [!TextBlock.TextProperty] = new Binding("Where"),
                                    [!Visual.IsVisibleProperty] = new Binding("Showing"),
                                    Margin = new Thickness(0, 3, 0, 0),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Warning"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasWarning"),
                                    [TextBlock.ForegroundProperty] = Res("Warn"),
                                    FontSize = 12,
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 4, 0, 0),
                                },
                                new TextBlock
                                {
                                    Classes = { "sub" },
                                    [!TextBlock.TextProperty] = new Binding("Sub"),
                                },
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 6,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            MinWidth = 190,
                            [!Visual.IsVisibleProperty] = new Binding("Showing"),
                            Children =
                            {
                                new Border
                                {
                                    Classes = { "chip", "go" },
                                    [!Visual.IsVisibleProperty] = new Binding("Complete"),
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    Child = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        Children =
                                        {
                                            new Icon
                                            {
                                                Kind = "check",
                                                Width = 14,
                                                Height = 14,
                                                [Icon.ForegroundProperty] = Res("Go"),
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("Verdict"),
                                            },
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Verdict"),
                                    [!Visual.IsVisibleProperty] = new Binding("Incomplete"),
                                    FontWeight = FontWeight.SemiBold,
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                },
                                new Bar
                                {
                                    Height = 6,
                                    [!Bar.ValueProperty] = new Binding("Overall"),
                                    [Bar.FillProperty] = Res("Brand"),
                                    [!Visual.IsVisibleProperty] = new Binding("Incomplete"),
                                },
                                new TextBlock
                                {
                                    Classes = { "faint" },
                                    [!TextBlock.TextProperty] = new Binding("Via"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasVia"),
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                },
                            }
                        },
                    }
                },
                new Panel
                {
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        new StackPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("Loading"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Spacing = 14,
                            Children =
                            {
                                new Spinner { HorizontalAlignment = HorizontalAlignment.Center },
                                new TextBlock
                                {
                                    Classes = { "note" },
                                    [!TextBlock.TextProperty] = new Binding("LoadingText"),
                                    TextAlignment = TextAlignment.Center,
                                },
                            }
                        },
                        new StackPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("HasProblem"),
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            MaxWidth = 560,
                            Spacing = 10,
                            Children =
                            {
                                new Border
                                {
                                    Classes = { "warnbox" },
                                    Child = new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                        ColumnSpacing = 10,
                                        Children =
                                        {
                                            new Border
                                            {
                                                Width = 18,
                                                Height = 18,
                                                CornerRadius = new CornerRadius(9),
                                                Background = new ImmutableSolidColorBrush(0x33E2B86B),
                                                VerticalAlignment = VerticalAlignment.Top,
                                                Margin = new Thickness(0, 1, 0, 0),
                                                Child = new Icon
                                                {
                                                    Kind = "alert",
                                                    Width = 18,
                                                    Height = 18,
                                                    [Icon.ForegroundProperty] = Res("Warn"),
                                                },
                                            },
                                            new TextBlock
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                [!TextBlock.TextProperty] = new Binding("Problem"),
                                                TextWrapping = TextWrapping.Wrap,
                                            },
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 10,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Children =
                                    {
                                        Localized(new Button
                                        {
                                            [!Button.CommandProperty] = new Binding("ReloadCommand"),
                                        }, ContentControl.ContentProperty, "Try again"),
                                        Localized(new Button
                                        {
                                            Classes = { "link", "soft" },
                                            [!Button.CommandProperty] = new Binding("ReportCommand"),
                                        }, ContentControl.ContentProperty, "Copy for a bug report"),
                                    }
                                },
                            }
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("300,*"),
                            ColumnSpacing = 18,
                            [!Visual.IsVisibleProperty] = new Binding("Showing"),
                            Children =
                            {
                                new Border
                                {
                                    Classes = { "card" },
                                    Child = new ScrollViewer
                                    {
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                        Content = new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Categories"),
                                            ItemTemplate = new FuncDataTemplate<SaveCategoryRow>((_, _) => BuildCategoryRow()),
                                        }
                                    }
                                },
                                new Border
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "card" },
                                    Padding = new Thickness(18, 14),
                                    [!Visual.IsVisibleProperty] = new Binding("HasDetail"),
                                    Child = new DockPanel
                                    {
                                        Children =
                                        {
                                            new Grid
                                            {
                                                [DockPanel.DockProperty] = Dock.Top,
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                                ColumnSpacing = 8,
                                                Children =
                                                {
                                                    new StackPanel
                                                    {
                                                        Orientation = Orientation.Horizontal,
                                                        Spacing = 10,
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                [!TextBlock.TextProperty] = new Binding("DetailTitle"),
                                                                FontSize = 16,
                                                                FontWeight = FontWeight.Bold,
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                            },
                                                            new TextBlock
                                                            {
                                                                Classes = { "faint", "tnum" },
                                                                [!TextBlock.TextProperty] = new Binding("DetailCount"),
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                            },
                                                        }
                                                    },
                                                    Localized(new Button
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Classes = { "small" },
                                                        [!Button.CommandProperty] = new Binding("SetCategoryCommand"),
                                                    }, ContentControl.ContentProperty, "Set all"),
                                                    Localized(new Button
                                                    {
                                                        [Grid.ColumnProperty] = 2,
                                                        Classes = { "small" },
                                                        [!Button.CommandProperty] = new Binding("ClearCategoryCommand"),
                                                    }, ContentControl.ContentProperty, "Take all away"),
                                                }
                                            },
                                            new TextBlock
                                            {
                                                [DockPanel.DockProperty] = Dock.Top,
                                                Classes = { "faint" },
                                                [!TextBlock.TextProperty] = new Binding("DetailNote"),
                                                [!Visual.IsVisibleProperty] = new Binding("HasDetailNote"),
                                                TextWrapping = TextWrapping.Wrap,
                                                Margin = new Thickness(0, 4, 0, 0),
                                            },
                                            new ScrollViewer
                                            {
                                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                                Margin = new Thickness(0, 8, -8, 0),
                                                Padding = new Thickness(0, 0, 8, 0),
                                                Content = new StackPanel
                                                {
                                                    Children =
                                                    {
                                                        new StackPanel
                                                        {
                                                            Orientation = Orientation.Horizontal,
                                                            Spacing = 8,
                                                            [!Visual.IsVisibleProperty] = new Binding("DetailDone"),
                                                            Margin = new Thickness(0, 10),
                                                            Children =
                                                            {
                                                                new Icon
                                                                {
                                                                    Kind = "check",
                                                                    Width = 16,
                                                                    Height = 16,
                                                                    [Icon.ForegroundProperty] = Res("Go"),
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                },
                                                                Localized(new TextBlock
                                                                {
                                                                    Classes = { "note" },
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                }, TextBlock.TextProperty, "Nothing is missing here."),
                                                            }
                                                        },
                                                        new ItemsControl
                                                        {
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Areas"),
                                                            [!Visual.IsVisibleProperty] = new Binding("HasAreas"),
                                                            Margin = new Thickness(0, 8, 0, 0),
                                                            ItemTemplate = new FuncDataTemplate<SaveAreaRow>((_, _) => BuildAreaRow()),
                                                        },
                                                        Localized(new TextBlock
                                                        {
                                                            Classes = { "label" },
                                                            Margin = new Thickness(0, 12, 0, 4),
                                                            [!Visual.IsVisibleProperty] = new Binding("HasMissing"),
                                                        }, TextBlock.TextProperty, "MISSING"),
                                                        new ItemsControl
                                                        {
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Missing"),
                                                            [!Visual.IsVisibleProperty] = new Binding("HasMissing"),
                                                        },
                                                        new ItemsControl
                                                        {
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Unreadable"),
                                                            [!Visual.IsVisibleProperty] = new Binding("HasUnreadable"),
                                                            Margin = new Thickness(0, 10, 0, 0),
                                                            ItemTemplate = new FuncDataTemplate<SaveLine>((_, _) => BuildSaveLine()),
                                                        },
                                                    }
                                                }
                                            },
                                        }
                                    }
                                },
                            }
                        },
                    }
                },
                new Grid
                {
                    [Grid.RowProperty] = 2,
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        Localized(new Button
                        {
                            [!Button.CommandProperty] = new Binding("GiveCommand"),
                        }, ContentControl.ContentProperty, "Give…"),
                        Localized(new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            [!Button.CommandProperty] = new Binding("StartCommand"),
                        }, ContentControl.ContentProperty, "Start place…"),
                        Localized(new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            [!Button.CommandProperty] = new Binding("CopyCommand"),
                        }, ContentControl.ContentProperty, "Copy slot…"),
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 3,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(8, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Icon
                                {
                                    Kind = "check",
                                    Width = 14,
                                    Height = 14,
                                    [Icon.ForegroundProperty] = Res("Go"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                Localized(new TextBlock
                                {
                                    Classes = { "faint" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                }, TextBlock.TextProperty, "Backed up first. Close the game before editing."),
                            }
                        },
                        backButton,
                    }
                },
            }
        };
    }

    private static object? Res(string key) => Application.Current?.FindResource(key);

    private static T Localized<T>(T target, AvaloniaProperty property, string text) where T : AvaloniaObject
    {
        var value = new TExtension(text).ProvideValue(null!);
        // The extension can return a binding, which must be bound to the property rather than set
        // as a value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }
}
