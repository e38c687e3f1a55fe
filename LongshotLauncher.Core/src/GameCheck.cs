namespace LongshotLauncher.Core;

/// <summary>
/// The outcome of checking a game file with the build tools before a build:
/// whether the file is supported, another version, unreadable, or whether the
/// check itself failed.
/// </summary>
public sealed record GameCheck(GameCheckStatus Status, string Text, bool ThisPc = false)
{
  /// <summary>The file is ready to build from: what the build's own check printed is <see cref="Text"/>.</summary>
  public bool Ok => Status == GameCheckStatus.Supported;

  /// <summary>Sorts an error's words: file failures are <see cref="GameCheckStatus.Unreadable"/>, the rest is <see cref="GameCheckStatus.CheckFailed"/>.</summary>
  public static GameCheckStatus Of(string error) =>
    FileFailures.Any(f => error.Contains(f, StringComparison.OrdinalIgnoreCase)) ? GameCheckStatus.Unreadable
      : GameCheckStatus.CheckFailed;

  // Words in an error that mean the file itself could not be read.
  private static readonly string[] FileFailures =
  [
    "nup.py stopped",
    "not a NUP package",
    ".nup file",
    "nxar.py stopped",
    "not a .nx archive",
    ".nx file",
    "is not a game executable",
    "is not a game module",
    "Your drive could not read",
  ];

  /// <summary>What the player reads about the check; null when the file checks out.</summary>
  public string? Why => Status switch
  {
    GameCheckStatus.Supported => null,
    GameCheckStatus.OtherVersion => Problems.FromBuild(Text) is { Kind: ProblemKind.WrongGameVersion } problem ? Tr.T(problem.Detail) : Text,
    GameCheckStatus.Unreadable => Has("not a NUP package") || Has("not a .nx archive") ? Tr.T("This file is not a .nup or .nx package, or its beginning is damaged. Pick the .nup or .nx file of your dump, or copy it again.")
      : Has("as NCA files") ? Tr.T("This .nx file holds the game as NCA files, which Longshot can't read. Make the .nx from your .nup with nxconvert pack-nup, or pick the .nup itself.")
      : Has("incomplete") || Has("ends early") ? Tr.T("This file is incomplete: it is smaller than it should be. Copy or download it again, then check it again.")
      : Has("is not a game executable") || Has("is not a game module") ? Tr.T("This dump's game code is not in a form Longshot can read. Try another dump of the game.")
      : Has("Your drive could not read") ? Text
      : Tr.T("This file is damaged and could not be read. Copy or download it again, or try another dump of the game."),
    _ => ThisPc ? Tr.F("The file could not be checked, because of this PC rather than the file: {0}", Text)
      : Tr.F("The check stopped before it could tell anything about this file: {0}", Text),
  };

  /// <summary>
  /// Case is ignored here, as in Of.
  /// </summary>
  private bool Has(string words) => Text.Contains(words, StringComparison.OrdinalIgnoreCase);

  /// <summary>Reads the check's outcome from the build tools' output; the last check or error line wins.</summary>
  public static GameCheck Read(IEnumerable<string> stdout, string lastError, int exitCode)
  {
    // Every check or error line replaces what was found before, so the last one decides.
    GameCheck? found = null;
    // Lines that are neither a check nor an error are passed over.
    foreach (string line in stdout)
      switch (MakeGameProtocol.Parse(line))
      {
        // Any check line that is not "ok" means another version of the game, not a damaged file.
        case MakeGameLine.Check { Ok: true } supported: found = new(GameCheckStatus.Supported, supported.Text); break;
        case MakeGameLine.Check other: found = new(GameCheckStatus.OtherVersion, other.Text); break;
        // An error the tools did not expect is their own fault; any other is put down to this PC.
        case MakeGameLine.Error error: found = new(Of(error.Text), error.Text, !error.Text.Contains("did not expect", StringComparison.Ordinal)); break;
      }
    // With no check or error line, the last error text is shown; when that is blank, the exit code
    // is shown.
    return found ?? new(GameCheckStatus.CheckFailed, string.IsNullOrWhiteSpace(lastError) ? Tr.F("The build tools stopped without saying why (exit code {0}).", exitCode) : lastError.Trim());
  }
}
