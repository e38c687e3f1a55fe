using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

/// <summary>
/// The modal host for <see cref="ReleaseNotesViewModel"/>: each version's
/// notes, rendered by the Markdown notes control, a primary action button,
/// and a link out to the release page.
/// </summary>
public sealed class ReleaseNotesView : UserControl
{
    public ReleaseNotesView()
    {
        // This builds the dialog from its markup. Without it, nothing is shown.
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips the XAML load and leaves the view empty.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
