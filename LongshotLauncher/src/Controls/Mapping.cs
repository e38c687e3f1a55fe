// Avalonia.Controls has an abstract Spinner of its own, and the views import both namespaces: the
// plain name means the launcher's busy indicator everywhere in the app's code.
global using Spinner = LongshotLauncher.Controls.Spinner;

using Avalonia.Metadata;

// Views may use the controls without a prefix, as SettingsView does. Spinner is the exception:
// unprefixed, XAML finds Avalonia's first, so it always takes the controls' prefix.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "LongshotLauncher.Controls")]
