namespace LongshotLauncher.Core;

/// <summary>
/// One line of the build tools' output, typed by its "@@kind": what <see cref="MakeGameProtocol.Parse"/> gives back,
/// so the progress, the clock and the check each match only the kinds they follow.
/// </summary>
public abstract record MakeGameLine
{
  /// <summary>Any line that is not a well-formed "@@" line, kept as it was printed.</summary>
  public sealed record Plain(string Text) : MakeGameLine;

  /// <summary>The shaders were not prepared now, and why: they are left to the game's first start.</summary>
  public sealed record NotPrepared(string Reason) : MakeGameLine;

  /// <summary>A stage begins: its identifier and the title the tools give it.</summary>
  public sealed record Stage(string Id, string Text) : MakeGameLine;

  /// <summary>How far the current stage is, from 0 to 1.</summary>
  public sealed record Progress(double Fraction) : MakeGameLine;

  /// <summary>How many of the game's files need compiling, of how many in all.</summary>
  public sealed record Plan(int Changed, int Total) : MakeGameLine;

  /// <summary>One file done: its name, the seconds it took, and whether it was compiled new, again or kept.</summary>
  public sealed record File(string Name, double Seconds, string Kind) : MakeGameLine;

  /// <summary>The compiler's estimate of the seconds left.</summary>
  public sealed record Eta(double Seconds) : MakeGameLine;

  /// <summary>The shader stage's estimate of the seconds left: null when unknown, or while the cache is saved.</summary>
  public sealed record ShaderEta(double? Seconds, bool Saving) : MakeGameLine;

  /// <summary>The three totals the tools report when they finish.</summary>
  public sealed record Times(long First, long Second, long Third) : MakeGameLine;

  /// <summary>The answer to a check of a game file: whether it is supported, and what the tools say of it.</summary>
  public sealed record Check(bool Ok, string Text) : MakeGameLine;

  /// <summary>The build finished, in this folder.</summary>
  public sealed record Done(string Folder) : MakeGameLine;

  /// <summary>The tools stopped with this error.</summary>
  public sealed record Error(string Text) : MakeGameLine;
}
