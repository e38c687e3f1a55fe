using System.Text.Json;

namespace LongshotLauncher.Core;

// The editor's answer to a run, checked as a whole before anything is read out of it: which
// command it is an answer to, whether that command succeeded, and what the refusal is when it
// did not.
internal static class SaveEditorAnswer
{
  // The newest answer schema this launcher reads.
  public const int Schema = 1;

  // The answer is this run's: `command` is the one that was asked. An answer that says it
  // failed is the editor's refusal; one that says it succeeded while the process failed is
  // taken from what the process said.
  public static JsonDocument Of(SaveEditorRun done, string command)
  {
    // Output that is not a JSON object is reported by exit code. Exit 0 means the answer is
    // malformed; any other exit reports what stderr said last.
    var document = Parse(done.Output);
    if (document is null)
      throw done.Exit == 0 ? NotAnAnswer() : Stopped(done);

    try
    {
      var root = document.RootElement;
      // A newer schema is refused, while an equal or older one is read. An answer with no schema
      // becomes NotAnAnswer.
      if (root.GetProperty("schema").GetInt32() > Schema)
        throw new SaveFailure(Tr.T("This version's save editor is newer than the launcher knows. Update the launcher."),
          SaveRefusal.Other);
      if (root.GetProperty("command").GetString() != command)
        throw NotAnAnswer();
      // A success counts only when the answer says ok and the exit code is 0. An ok answer from a
      // failed process is reported as Stopped.
      if (root.GetProperty("ok").GetBoolean() && done.Exit == 0)
        return document;
      throw root.GetProperty("ok").GetBoolean() ? Stopped(done) : Refusal(root);
    }
    catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException
      or FormatException or OverflowException)
    {
      // The caller owns the document only on success, so every throwing path disposes of it here.
      document.Dispose();
      throw NotAnAnswer();
    }
    catch
    {
      document.Dispose();
      throw;
    }
  }

  // The refusal in a started process's answer, whatever the dialog does with it. An output
  // that is not a refusal has nothing recognisable to say, and then the page names what the
  // process said when it stopped.
  public static SaveFailure Failure(SaveEditorRun done)
  {
    try
    {
      using var document = Parse(done.Output);
      // Only an explicit "ok": false is taken as a refusal. Everything else falls through to
      // Stopped.
      if (document is not null &&
          document.RootElement.TryGetProperty("ok", out var ok) &&
          ok.ValueKind == JsonValueKind.False)
        return Refusal(document.RootElement);
    }
    catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException
      or FormatException)
    {
      // Nothing recognisable was said.
    }
    return Stopped(done);
  }

  // Only an object is an answer: JSON that is a number, a string or an array says nothing
  // this launcher reads.
  private static JsonDocument Parse(string text)
  {
    try
    {
      var document = JsonDocument.Parse(text);
      if (document.RootElement.ValueKind == JsonValueKind.Object)
        return document;
      document.Dispose();
    }
    catch (JsonException) { }
    return null;
  }

  private static SaveFailure NotAnAnswer() => new(
    Tr.T("The save editor's answer is not in a form this launcher reads."),
    SaveRefusal.Other);

  private static SaveFailure Refusal(JsonElement root)
  {
    var error = root.GetProperty("error");
    var code = error.GetProperty("code").GetString() ?? "error";
    var message = error.GetProperty("message").GetString() ?? "";
    // A missing games list becomes empty, and entries that are not strings are dropped.
    var games = error.TryGetProperty("games", out var g) && g.ValueKind == JsonValueKind.Array
      ? g.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).OfType<string>().ToList()
      : [];
    string backup = error.TryGetProperty("backup", out var b) && b.ValueKind == JsonValueKind.String
      ? b.GetString() : null;
    // Only these two codes get a kind of their own. Every other code is Other, and the code itself
    // is still kept on the failure.
    var kind = code == "running" ? SaveRefusal.Running
      : code == "nx2navi_pending" ? SaveRefusal.Waiting
      : SaveRefusal.Other;
    return new SaveFailure(Say(code, message, games), kind, games, backup, code);
  }

  // What the editor's refusals say, in the launcher's own words, chosen by their code rather
  // than guessed from the message.
  public static string Say(string code, string message, IReadOnlyList<string> games) => code switch
  {
    "running" => Tr.F("{0} is running. A running game writes its save again when it quits and would undo the edit. Close it, then try again.",
      string.Join(Tr.T(" and "), games.Count > 0 ? games : [Tr.T("A game")])),
    "nx2navi_pending" => Tr.T("NX2navi has a save waiting. Start NX2navi and quit it once, then try again."),
    "link" => Tr.F("The save folder holds a link, and the save editor will not write through one. ({0})", message),
    "backup_inside_save" => Tr.F("The backup folder is inside the save folder, so the editor will not use it. ({0})", message),
    "write_failed" => Tr.F("The edit could not be written, and the files were put back as they were. ({0})", message),
    "io_error" => Tr.F("A file could not be read or written: {0}", message),
    "no_game" => Tr.F("The save editor could not read this build's game files: {0}", message),
    "no_zstd" => Tr.F("The Python of this version's tools cannot read the game's compressed files: {0}", message),
    "unsupported_game_file" => Tr.F("This game version has a file the save editor cannot read: {0}", message),
    "other_version" => Tr.F("This save was written by another game version, so it is not edited. Use the build that wrote it. ({0})", message),
    "would_overwrite" => Tr.T("That slot already holds a save. Choose to replace it, or another slot."),
    "same_slot" => Tr.T("That is the same slot. Choose another."),
    "needs_age" => Tr.F("That area has both ages: choose Link's age. ({0})", message),
    "damaged" => Tr.F("A save file is damaged: {0}", message),
    "no_slot" => Tr.F("That slot is not in the save any more. Go back to the Saves page. ({0})", message),
    // The message is the editor's own English sentence, for codes this launcher has not met.
    _ => message,
  };

  private static SaveFailure Stopped(SaveEditorRun done)
  {
    // The last non-empty line of stderr is used, with CR trimmed. For example,
    // "Traceback...\r\nValueError: x\r\n" gives "ValueError: x".
    var said = done.Error.Split('\n').Select(l => l.TrimEnd('\r'))
      .LastOrDefault(l => l.Length > 0);
    return new SaveFailure(said ?? Tr.F("The save editor stopped with exit code {0} without saying why.", done.Exit), SaveRefusal.Other);
  }
}
