using Avalonia.Media;
using LongshotLauncher.Core;

namespace LongshotLauncher.Controls;

/// <summary>
/// The colour of each log level, from the app's brushes, so the log's level marks and the
/// level picker's bars agree with the rest of the window: errors Bad, warnings Warn, info InfoInk,
/// and the chatty levels fading from there.
/// </summary>
public static class LogColors
{
    /// <summary>
    /// Looked up when asked, so it follows the app's resources; grey when there is no
    /// application or the brush is missing.
    /// </summary>
    public static IBrush Of(LogLevel level) =>
        SetupWindows.Brush(level switch
        {
            LogLevel.Error => "Bad",
            LogLevel.Warning => "Warn",
            LogLevel.Info => "InfoInk",
            LogLevel.Debug => "InkFaintText",
            _ => "InkFaint",
        });
}
