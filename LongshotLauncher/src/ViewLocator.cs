using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher;

/// <summary>
/// Picks the view for a page or a modal by name: LongshotLauncher.ViewModels.XViewModel is shown by
/// LongshotLauncher.Views.XView. A model with no view yet is shown as its type's name, so a missing
/// view is seen rather than a blank window.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        var name = data!.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        return Type.GetType(name) is { } view
            ? (Control)Activator.CreateInstance(view)!
            : new TextBlock { Text = data.GetType().FullName };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
