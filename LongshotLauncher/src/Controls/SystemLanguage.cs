using System.Globalization;
using LongshotLauncher.Core;

namespace LongshotLauncher.Controls;

/// <summary>The language the system shows its own words in: the launcher's language until one is chosen.</summary>
public static class SystemLanguage
{
    /// <summary>
    /// A language code for <see cref="Tr.Use"/>. Windows names it in the UI culture. Elsewhere
    /// the environment decides as gettext reads it (LANGUAGE, then LC_ALL, LC_MESSAGES, LANG),
    /// and the UI culture only when that names no language the launcher has.
    /// </summary>
    public static string Name() =>
        (OperatingSystem.IsWindows() ? null : Tr.FromEnvironment(Environment.GetEnvironmentVariable))
        ?? CultureInfo.CurrentUICulture.Name;
}
