using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

/// <summary>
/// The modal host for <see cref="ReleaseNotesViewModel"/>: each version's
/// notes, rendered by the Markdown notes control, a primary action button,
/// and a link out to the release page.
/// </summary>
public sealed partial class ReleaseNotesView : UserControl
{
    public ReleaseNotesView()
    {
        // This builds the dialog from its markup. Without it, nothing is shown.
        InitializeComponent();
    }
}
