/*
 * Parses each line the build tools print into a MakeGameLine. A line starting "@@" is split into a
 * kind and space-separated words, and each known kind checks its word count and numbers before it
 * becomes a typed line. An "@@" line that fails those checks, or has an unknown kind, comes back
 * as Plain, and so does any ordinary line except the shader notice, which becomes NotPrepared.
 * Numbers are read with the invariant culture.
 */
namespace LongshotLauncher.Core;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the lines the build's tools print: "@@kind words" lines carry the
/// build's state, every other line is plain text.
/// </summary>
public static class MakeGameProtocol
{
  public const string ShadersStage = "shaders";

  /// <summary>
  /// The capture is greedy, so the reason runs up to the last "): " on the line.
  /// </summary>
  private static readonly Regex NotPreparedLine = new(@"^the shaders were not prepared now \((.*)\): ", RegexOptions.CultureInvariant);

  /// <summary>
  /// double.TryParse accepts NaN and infinities; they are refused here.
  /// </summary>
  private static bool Number(string s, out double v) =>
    double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);

  /// <summary>
  /// Only a leading sign is allowed: no spaces, separators or decimals.
  /// </summary>
  private static bool Whole(string s, out long v) =>
    long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);

  /// <summary>Reads one line of the build's output.</summary>
  public static MakeGameLine Parse(string line)
  {
    // Drops a carriage return left by CRLF endings, so the last word still parses as a number.
    line = line.TrimEnd('\r');
    if (!line.StartsWith("@@", StringComparison.Ordinal))
      return NotPreparedLine.Match(line) is { Success: true } missed
        ? new MakeGameLine.NotPrepared(missed.Groups[1].Value)
        : new MakeGameLine.Plain(line);

    int space = line.IndexOf(' ');
    // For "@@stage compile Compile all", kind is "stage" and rest is "compile Compile all".
    string kind = space < 0 ? line[2..] : line[2..space];
    string rest = space < 0 ? "" : line[(space + 1)..];
    // Empty entries are kept, so a doubled space breaks the word counts, and an empty rest still
    // gives words[0] as "".
    string[] words = rest.Split(' ');

    switch (kind)
    {
      case "stage":
        // The title is cut from rest, not rebuilt from words, so its own spaces stay as printed.
        if (words[0].Length > 0)
          return new MakeGameLine.Stage(words[0], words.Length > 1 ? rest[(words[0].Length + 1)..] : "");
        break;

      case "progress":
        if (words.Length == 1 && Number(words[0], out double fraction))
          return new MakeGameLine.Progress(Math.Clamp(fraction, 0, 1));
        break;

      case "plan":
        if (words.Length == 2 && Whole(words[0], out long changed) && Whole(words[1], out long total))
          return new MakeGameLine.Plan((int)changed, (int)total);
        break;

      case "file":
        if (words.Length == 3 && Number(words[1], out double seconds))
          return new MakeGameLine.File(words[0], seconds, words[2]);
        break;

      case "eta":
        if (words.Length == 1 && Number(words[0], out double eta))
          return new MakeGameLine.Eta(eta);
        break;

      case "shader_eta":
        // Only these two exact texts give a null rate; a negative number falls through to Plain.
        if (rest == "unknown") return new MakeGameLine.ShaderEta(null, false);
        if (rest == "saving") return new MakeGameLine.ShaderEta(null, true);
        if (words.Length == 1 && Number(words[0], out double rate) && rate >= 0)
          return new MakeGameLine.ShaderEta(rate, false);
        break;

      case "times":
        if (words.Length == 3 && Whole(words[0], out long first) && Whole(words[1], out long second) && Whole(words[2], out long third))
          return new MakeGameLine.Times(first, second, third);
        break;

      case "check":
        if (words[0] is "ok" or "bad")
          return new MakeGameLine.Check(words[0] == "ok", words.Length > 1 ? rest[(words[0].Length + 1)..] : "");
        break;

      case "done":
        // Done and Error take rest whole, even when it is empty.
        return new MakeGameLine.Done(rest);

      case "error":
        return new MakeGameLine.Error(rest);
    }
    return new MakeGameLine.Plain(line);
  }
}
