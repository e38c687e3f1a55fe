using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LongshotLauncher.Core;

/// <summary>
/// Starting the editor's process goes through this delegate, which returns its result
/// asynchronously.
/// </summary>
public delegate Task<SaveEditorRun> SaveEditorRunner(ProcessStartInfo start, CancellationToken cancel);

public enum SaveEditorWhy
{
    Ready,
    NoSave,
    NoBuild,
    NoGameFiles,
    NoTools,
    NoEditor,
}

// Editing a save slot: behind the whole thing is the game's own editor, `longshot_save_editor.py`,
// in this build's Tools folder, run with this build's Python, against this build's game files.
//
// Anything that changes a save is done by the editor, behind a backup it makes.
public sealed class SaveEditing
{
  private readonly SaveEditorTool tool;
  private readonly SaveEnvironment env;
  private readonly SaveEditorRunner run;
  private readonly Func<IReadOnlyList<string>> running;

  public const string ScriptName = "longshot_save_editor.py";

  public SaveEditing(SaveEditorTool tool, SaveEnvironment env, string save,
    SaveEditorRunner run = null, Func<IReadOnlyList<string>> running = null)
  {
    this.tool = tool;
    this.env = env;
    Save = save;
    // Both the runner and the running-game check can be passed in. Without them, the editor runs
    // as a real process, and the running games are asked of Saves for this build's platform.
    this.run = run ?? RunProcess;
    // The lambda asks again on every call, so each Busy() and ApplyAsync sees who is running at
    // that moment.
    this.running = running ?? (() => Saves.Running(env.Platform));
  }

  // The save the edits go into, and so the one the backups row names.
  public string Save { get; }
  public string Game => tool.Game;

  // Who holds the save the edits go into right now. A running game writes its save again when it
  // quits, over whatever has been done to it since, so an edit is not given to one.
  public IReadOnlyList<string> Busy() => running();

  // Where the safety copies go: the same folder the editor itself writes them into, so there is
  // one place to look.
  public string BackupRoot => env.BackupRoot;

  public static string ScriptOf(Toolchain tools) =>
    Path.Combine(tools.ToolsRoot, "scripts", ScriptName);

  // A slot from its own build is editable only when the editor is on this PC: its Tools folder
  // here and its own Python. The reasons say which is missing, in the order the page would want
  // to name them.
  public static (SaveEditorTool Tool, SaveEditorWhy Why) Find(BuildEntry build, Toolchains tools,
    Func<string, bool> file = null, Func<string, bool> folder = null)
  {
    file ??= File.Exists;
    folder ??= Directory.Exists;
    // A null build and a missing build folder give the same answer, and that answer comes before
    // every other check.
    if (build is null || !folder(build.Folder))
      return (null, SaveEditorWhy.NoBuild);
    if (!folder(Path.Combine(build.Folder, "romfs")))
      return (null, SaveEditorWhy.NoGameFiles);

    // A folder with no readable version finds no toolchain, so it gets NoTools just as a toolchain
    // without its Python does.
    var version = GameFolder.Version(build.Folder);
    var chain = version is null ? null : tools.Find(version);
    if (chain is null || !file(chain.Python))
      return (null, SaveEditorWhy.NoTools);

    var script = ScriptOf(chain);
    // The editor is only usable with oot_savefile.py beside it. A script on its own still gives
    // NoEditor.
    if (!file(script) || !file(Path.Combine(Path.GetDirectoryName(script), "oot_savefile.py")))
      return (null, SaveEditorWhy.NoEditor);

    return (new SaveEditorTool(chain.Python, script, chain.ToolsRoot, build.Folder),
            SaveEditorWhy.Ready);
  }

  /// <summary>
  /// Ready and any reason without its own arm give an empty string, so the page has nothing to say
  /// for them.
  /// </summary>
  public static string Say(SaveEditorWhy why) => why switch
  {
    SaveEditorWhy.NoSave => Tr.T("There is no save to edit yet."),
    SaveEditorWhy.NoBuild =>
      Tr.T("Build Longshot first: the save editor reads the game's own files."),
    SaveEditorWhy.NoGameFiles =>
      Tr.T("This build's game files are not in its folder, and the save editor reads them. Build it again."),
    SaveEditorWhy.NoTools =>
      Tr.T("This build's tools are not on this PC, and the save editor runs from them. Update or build it again."),
    SaveEditorWhy.NoEditor =>
      Tr.T("This version has no save editor yet. A newer version has it."),
    _ => "",
  };

  // The one command every run is built on: this build's own Python, started in its Tools
  // folder and with its own game files, pointed at this save and at the safety-copy folder so
  // a backup lands with the launcher's own.
  public static ProcessStartInfo Command(SaveEditorTool tool, Platform platform,
    string save, string backups, IEnumerable<string> args,
    IReadOnlyDictionary<string, string> current = null)
  {
    var start = new ProcessStartInfo(tool.Python)
    {
      WorkingDirectory = tool.ToolsRoot,
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      StandardOutputEncoding = new UTF8Encoding(false),
      StandardErrorEncoding = new UTF8Encoding(false),
    };
    // -B: the editor's own byte-code would otherwise be written into the build's Tools folder;
    // -I: a user's own Python profile is nothing the editor is asked to obey.
    foreach (var arg in new[] { "-I", "-B", tool.Script,
      "--game", tool.Game, "--save", save, "--backup-dir", backups })
      start.ArgumentList.Add(arg);
    // The caller's arguments always follow the fixed ones, with the command name first among them.
    foreach (var arg in args)
      start.ArgumentList.Add(arg);

    // The launcher's own environment is read only when none is given. A variable with a null value
    // becomes an empty string.
    current ??= System.Environment.GetEnvironmentVariables()
      .Cast<System.Collections.DictionaryEntry>()
      .ToDictionary(e => (string)e.Key, e => (string)e.Value ?? "");
    // The child gets only what GamePlay.Environment returns, not everything the launcher
    // inherited.
    start.Environment.Clear();
    foreach (var (name, value) in GamePlay.Environment(platform, current, 0, false))
      start.Environment[name] = value;
    // This is set last so it overrides anything GamePlay.Environment gave, and it matches the
    // UTF-8 decoding of both streams.
    start.Environment["PYTHONIOENCODING"] = "utf-8";
    return start;
  }

  // What is in the slot, without changing it.
  public async Task<SaveEditorReport> ReportAsync(string slot,
    CancellationToken cancel = default)
  {
    var args = new List<string> { "report" };
    // A null slot adds no slot argument, and the report covers the whole save.
    if (slot is not null) args.Add(SaveEditPlan.CheckSlot(slot));
    using var answer = await Run(args, cancel).ConfigureAwait(false);
    return SaveEditorReport.Read(answer.RootElement);
  }

  // What the editor knows to give, with what each one is called and whether it is counted.
  public async Task<SaveEditorGives> ItemsAsync(CancellationToken cancel = default)
  {
    using var answer = await Run(new[] { "items" }, cancel).ConfigureAwait(false);
    return ReadItems(answer.RootElement);
  }

  // The places the editor knows, each saying whether loading it is possible.
  public async Task<IReadOnlyList<SaveEditorPlace>> PlacesAsync(
    CancellationToken cancel = default)
  {
    using var answer = await Run(new[] { "places" }, cancel).ConfigureAwait(false);
    return ReadPlaces(answer.RootElement);
  }

  // The same plan, said rather than done.
  public async Task<SaveEditResult> PreviewAsync(SaveEditPlan plan,
    CancellationToken cancel = default)
  {
    using var answer = await Run(plan.Command(true), cancel).ConfigureAwait(false);
    return SaveEditResult.Read(answer.RootElement);
  }

  // The plan for real.
  public async Task<SaveEditResult> ApplyAsync(SaveEditPlan plan,
    CancellationToken cancel = default)
  {
    // Checked again rather than trusted from the page: a game could have been opened between
    // the dialog being asked its question and this writing one byte.
    var busy = running();
    // A null list from the running-game check counts as nothing running.
    if (busy is { Count: > 0 })
      throw new SaveFailure(
        Tr.F("{0} is running. A running game writes its save again when it quits and would undo the edit. Close it, then try again.",
          string.Join(Tr.T(" and "), busy)),
        SaveRefusal.Running, busy, null, "running");

    using var answer = await Run(plan.Command(false), cancel).ConfigureAwait(false);
    return SaveEditResult.Read(answer.RootElement);
  }

  private async Task<JsonDocument> Run(IReadOnlyList<string> args, CancellationToken cancel)
  {
    SaveEditorRun done;
    try
    {
      // Every command asks for --json, because SaveEditorAnswer reads nothing else.
      done = await run(Command(tool, env.Platform, Save, env.BackupRoot,
        args.Append("--json")), cancel).ConfigureAwait(false);
    }
    catch (Exception e) when (e is System.ComponentModel.Win32Exception
      or IOException or InvalidOperationException)
    {
      // Only these three exception kinds become a SaveFailure here. A cancellation by the caller
      // passes through as it is.
      throw new SaveFailure(Tr.F("The save editor could not start: {0}", e.Message),
        SaveRefusal.Other);
    }
    // args[0] is the command name, and the answer must echo it back. The list is never empty when
    // it reaches here.
    return SaveEditorAnswer.Of(done, args[0]);
  }

  public static SaveEditorGives ReadItems(JsonElement root)
  {
    try
    {
      // A missing property or one of the wrong kind anywhere in the answer gives the same single
      // failure.
      var items = root.GetProperty("items").EnumerateArray()
        .Select(i => new SaveEditorItem(
          i.GetProperty("category").GetString() ?? "",
          i.GetProperty("id").GetString() ?? "",
          i.GetProperty("label").GetString() ?? "",
          i.GetProperty("counted").GetBoolean())).ToList();
      var keys = root.GetProperty("small_keys").EnumerateArray()
        .Select(k => new SaveEditorKeys(
          k.GetProperty("dungeon").GetString() ?? "",
          k.GetProperty("of").GetInt32())).ToList();
      var hearts = root.GetProperty("hearts");
      return new SaveEditorGives(items, keys,
        hearts.GetProperty("min").GetInt32(), hearts.GetProperty("max").GetInt32());
    }
    catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException
      or FormatException or OverflowException)
    {
      throw new SaveFailure(Tr.T("The save editor's answer is not in a form this launcher reads."), SaveRefusal.Other);
    }
  }

  public static IReadOnlyList<SaveEditorPlace> ReadPlaces(JsonElement root)
  {
    try
    {
      // The default place of an area is given an empty name, whatever name the answer holds for
      // it.
      return root.GetProperty("places").EnumerateArray().Select(p => new SaveEditorPlace(
        p.GetProperty("area").GetString() ?? "",
        p.GetProperty("default").GetBoolean() ? "" : p.GetProperty("name").GetString() ?? "",
        p.GetProperty("spec").GetString() ?? "",
        p.GetProperty("age").ValueKind == JsonValueKind.String
          ? p.GetProperty("age").GetString() : null,
        p.GetProperty("loadable").GetBoolean())).ToList();
    }
    catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException
      or FormatException or OverflowException)
    {
      throw new SaveFailure(Tr.T("The save editor's answer is not in a form this launcher reads."), SaveRefusal.Other);
    }
  }

  // Both streams are buffered to a limit as they arrive, and the run has an end: a tool is a
  // subprocess, and one that stopped answering would otherwise hold the page on it for ever.
  private static async Task<SaveEditorRun> RunProcess(ProcessStartInfo start, CancellationToken cancel)
  {
    // A start that returns no process throws InvalidOperationException, which Run reports as the
    // editor not starting.
    using var process = Process.Start(start) ?? throw new InvalidOperationException("no process");
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
    // The limit is linked to the caller's token, so either one ends the run.
    timeout.CancelAfter(TimeSpan.FromMinutes(3));
    try
    {
      // Both are read from the start, so a report that fills one while the other is being
      // waited on cannot hold either of them up.
      async Task<string> Drain(StreamReader r)
      {
        var buffer = new char[8192];
        var text = new StringBuilder();
        int n;
        while ((n = await r.ReadAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false)) > 0)
        {
          // The limit applies to each stream on its own: 32 * 1024 * 1024 = 33,554,432 characters.
          // Going over it ends the process, so the wait below returns, and throws.
          if (text.Length + n > 32 * 1024 * 1024)
          {
            Kill(process);
            throw new IOException("the save editor said more than "
              + (32 * 1024 * 1024) + " characters");
          }
          text.Append(buffer, 0, n);
        }
        return text.ToString();
      }
      var output = Drain(process.StandardOutput);
      var error = Drain(process.StandardError);
      // The exit is awaited before the output, and both readers are already running, so a full
      // pipe cannot stall the exit.
      await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
      return new SaveEditorRun(process.ExitCode, await output.ConfigureAwait(false),
        await error.ConfigureAwait(false));
    }
    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
    {
      // Only the limit's own token was cancelled here. A cancellation by the caller goes to the
      // catch below instead.
      Kill(process);
      throw new IOException("the save editor did not finish in 3 minutes");
    }
    catch
    {
      // Every other failure, a cancellation by the caller included, ends the whole process tree
      // before it rethrows.
      Kill(process);
      throw;
    }
  }

  private static void Kill(Process process)
  {
    // The process can exit between the check and the kill, so these two exceptions are ignored.
    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
  }
}
