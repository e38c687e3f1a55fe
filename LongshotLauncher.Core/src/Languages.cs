namespace LongshotLauncher.Core;

/// <summary>
/// The language codes Longshot offers, with the name each is listed by.
/// </summary>
public static class Languages
{
    public static readonly IReadOnlyList<(string Code, string Name)> All = new[]
    {
        ("en-US", "English (US)"), ("en-GB", "English (UK)"), ("fr", "French (France)"),
        ("fr-CA", "French (Canada)"), ("de", "German"), ("it", "Italian"), ("es", "Spanish (Spain)"),
        ("es-419", "Spanish (Latin America)"), ("pt-BR", "Portuguese (Brazil)"), ("nl", "Dutch"),
        ("pl", "Polish"), ("ru", "Russian"), ("ja", "Japanese"), ("ko", "Korean"), ("zh-Hans", "Chinese (Simplified)"),
        ("zh-Hant", "Chinese (Traditional)"),
    };

    /// <returns>The code in the game's list, or null if it is not one of them.</returns>
    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        code = code.Trim();
        foreach ((string known, _) in All)
        {
            // The match ignores case, and the list's own spelling is returned: "EN-us" gives
            // "en-US".
            if (string.Equals(known, code, StringComparison.OrdinalIgnoreCase))
            {
                return known;
            }
        }

        // Otherwise the bare language, where the list has it on its own.
        string language = code.Split('-', '_')[0];
        foreach ((string known, _) in All)
        {
            if (string.Equals(known, language, StringComparison.OrdinalIgnoreCase))
            {
                return known;
            }
        }

        return null;
    }

    /// <summary>
    /// An unknown or null code matches nothing, so the default tuple's null Name falls back to
    /// "English (US)".
    /// </summary>
    public static string NameOf(string? code) => All.FirstOrDefault(l => l.Code == Normalize(code)).Name ?? "English (US)";
}
