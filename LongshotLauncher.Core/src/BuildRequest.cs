namespace LongshotLauncher.Core;

/// <summary>
/// Everything one build is asked to do: where its game files come from and where the game goes, the build's own
/// settings, and each upscaler with whether its licence was accepted, since one is built only with both.
/// <see cref="MakeGameCommand.For"/> turns it into the tools' command line.
/// </summary>
/// <param name="Folder">The game folder the build writes.</param>
/// <param name="Work">The working folder the tools keep their files in between builds.</param>
/// <param name="MemoryGb">The memory the build may take; null leaves it to the tools.</param>
/// <param name="Shaders">Whether the shaders are prepared at the end of the build.</param>
/// <param name="Caches">A build of the same game files whose prepared shaders this one starts from.</param>
/// <param name="IntelCompiles">The game's Intel compile choice, as <see cref="GamePlay.IntelCompilesValue"/> reads it: preparing the shaders runs the game.</param>
public sealed record BuildRequest(
    BuildSource Source, string Folder, string? Language, string Work,
    int Workers, int? MemoryGb, bool Shaders,
    bool Dlss, bool DlssLicense, bool Fsr, bool FsrLicense,
    string? Caches, int IntelCompiles, bool IntelLongerLimits,
    bool Xess, bool XessLicense);
