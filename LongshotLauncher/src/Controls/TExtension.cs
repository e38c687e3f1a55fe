using System.ComponentModel;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using LongshotLauncher.Core;

namespace LongshotLauncher.Controls;

/// <summary>
/// <c>{c:T 'English text'}</c>, or <c>&lt;c:T&gt;English text&lt;/c:T&gt;</c>: the text in the
/// launcher's language (<see cref="Tr.T"/>), following it when the language changes.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension()
    {
    }

    public TExtension(string text) => Text = text;

    /// <summary>The English source text, which is also the catalog's key.</summary>
    [Content]
    public string Text { get; set; } = "";

    /// <summary>
    /// A binding to the shared <see cref="Language"/>, whose change makes the target ask again.
    /// It needs no service provider, so code may pass null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new ReflectionBinding(nameof(Language.Code))
        {
            Source = Language.Now,
            Converter = Translate,
            ConverterParameter = Text,
            Mode = BindingMode.OneWay,
        };

    private static readonly IValueConverter Translate =
        new FuncValueConverter<string, string, string>((_, english) => Tr.T(english ?? ""));

    /// <summary>
    /// Tr.Changed as a property: bindings listen to it weakly, so the texts of a closed page do
    /// not stay alive on the static event.
    /// </summary>
    private sealed class Language : INotifyPropertyChanged
    {
        public static readonly Language Now = new();

        private Language() => Tr.Changed += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code)));

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Code => Tr.Current;
    }
}
