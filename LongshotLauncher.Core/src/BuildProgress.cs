namespace LongshotLauncher.Core;

using System.Text.RegularExpressions;

/// <summary>
/// One stage of the build, in the order the tools run them, with its place and
/// length along the whole bar.
/// </summary>
public sealed class BuildStage
{
  /// <summary>
  /// Stages are made only by BuildProgress, which lays them end to end, so each From is the sum of
  /// the Sizes before it.
  /// </summary>
  internal BuildStage(string id, string title, double from, double size)
  {
    Id = id;
    Title = title;
    From = from;
    Size = size;
  }

  /// <summary>The stage's identifier, as the tools announce it and as Times() reports it.</summary>
  public string Id { get; }

  /// <summary>What the player reads.</summary>
  public string Title { get; }

  /// <summary>How the stage is going; <see cref="StageState.Running"/> while a stage is being worked on.</summary>
  public StageState State { get; internal set; }

  /// <summary>What the tools say about the stage, otherwise.</summary>
  public string? Note { get; internal set; }

  /// <summary>The start of the stage along the whole build, 0..1.</summary>
  public double Start => From;

  /// <summary>The length of the stage along the whole build, 0..1.</summary>
  public double Weight => Size;

  /// <summary>How many seconds the stage has been worked on so far.</summary>
  public double Seconds(DateTime now) =>
    Began is { } began ? Earlier + Math.Max(0, ((Ended ?? now) - began).TotalSeconds) : 0;

  /// <summary>True when the stage is done through already existing files.</summary>
  public bool Kept { get; internal set; }

  // The start and the length of the stage along the whole build, 0..1.
  internal double From;
  internal double Size;

  // How far the build said the stage has come, 0..1.
  internal double Reported;

  // When the stage was started, and when it came to an end.
  internal DateTime? Began;
  /// <summary>
  /// Null while the stage runs, so Seconds counts on up to now.
  /// </summary>
  internal DateTime? Ended;
  /// <summary>
  /// Seconds of runs that ended before a comeback. Example: 10 s, a pause, then 5 s so far gives
  /// Earlier 10 plus 5 from Began.
  /// </summary>
  internal double Earlier;
}

/// <summary>
/// Turns the lines the build's tools print into the bar the player reads.
/// </summary>
public sealed class BuildProgress
{
  // Every stage that exists, in order, with what the player reads.
  private static readonly (string Id, string Title)[] Titles =
  [
    ("download", "Download the build tools"),
    ("read", "Read your game files"),
    ("lift", "Translate the game to PC code"),
    ("compile", "Compile"),
    ("finish", "Put the game together"),
    ("shaders", "Prepare the shaders"),
  ];

  private readonly List<BuildStage> stages = new();
  private BuildStage? current;
  private double readBytes;

  /// <param name="download">False when there is no download to watch.</param>
  /// <param name="shaders">False when no shaders are prepared; the stage is left off the bar.</param>
  /// <param name="update">True when the game files kept in the folder are read again.</param>
  ///
  /// The stages' lengths along the bar are their forecast seconds divided by
  /// the sum of them, so the bar fills at the speed the build runs. A build
  /// that skips a stage spreads the rest over what is left.
  public BuildProgress(bool download, bool shaders, bool update = false, int threads = BuildForecast.ReferenceThreads)
  {
    // Only the download and shaders stages can be left off; the rest always stay, in Titles order.
    var stages = Titles.Where(t => (download || t.Id != "download") && (shaders || t.Id != "shaders")).ToList();
    double total = stages.Sum(t => BuildForecast.Seconds(t.Id, threads));
    double start = 0;
    foreach (var t in stages)
    {
      // Example: forecasts of 30, 60 and 10 seconds give sizes 0.3, 0.6 and 0.1, starting at 0,
      // 0.3 and 0.9. The sizes always add up to 1.
      double size = BuildForecast.Seconds(t.Id, threads) / total;
      // With update, the read stage gets its own title and starts out Kept; a size line later
      // turns Kept off again.
      this.stages.Add(new BuildStage(t.Id, update && t.Id == "read" ? "Read the game files kept in the folder" : t.Title, start, size) { Kept = update && t.Id == "read" });
      start += size;
    }
  }

  /// <summary>The build's stages, in the order they are worked on.</summary>
  public IReadOnlyList<BuildStage> Stages => stages;

  /// <summary>How far the whole build has come, 0..1; never goes back.</summary>
  public double Overall { get; private set; }

  /// <summary>The identifier of the stage being worked on, or null between stages.</summary>
  public string? Current => current?.Id;

  /// <summary>The latest estimate of the seconds left, or null before the compiler has given one.</summary>
  public double? Eta { get; private set; }

  /// <summary>How many estimates the compiler has given.</summary>
  public int EtaLines { get; private set; }

  /// <summary>What the shaders stage has said about its timing since it started, or null until it has said something.</summary>
  public MakeGameLine.ShaderEta? ShaderTiming { get; private set; }

  /// <summary>True once the compile finished without failures and only linking is left.</summary>
  public bool Linking { get; private set; }

  /// <summary>How many files need a new compile, out of <see cref="FilesTotal"/>.</summary>
  public int? FilesChanged { get; private set; }

  /// <summary>See <see cref="FilesChanged"/>.</summary>
  public int? FilesTotal { get; private set; }

  /// <summary>How many of the changed files have been compiled so far.</summary>
  public int FilesCompiled { get; private set; }

  /// <summary>True once the build has been reported as done (<see cref="Complete"/>).</summary>
  public bool Finished { get; private set; }

  /// <summary>The words the build stopped with, or null.</summary>
  public string? Error { get; private set; }

  /// <summary>The folder the finished build reported.</summary>
  public string? Folder { get; private set; }

  // The time of day for the stages and the Eta.
  public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

  /// <summary>
  /// Values outside 0..1 are clamped, and a lower value, such as a stage announced again, is
  /// dropped, so the bar never goes back.
  /// </summary>
  private void Set(double f) { f = Math.Clamp(f, 0, 1); if (f > Overall) Overall = f; }

  private void Begin(string id)
  {
    // Unknown ids are ignored, including a download or shaders stage this build left off.
    var found = stages.FirstOrDefault(s => s.Id == id);
    if (found is null) return; // a stage this build does not have

    DateTime now = Now();
    // The running stage is ended unless the same stage is announced again.
    if (current is not null && !ReferenceEquals(current, found) && current.State == StageState.Running) End(current, now);
    // Every stage before this one is over once this one starts.
    foreach (var done in stages.TakeWhile(s => !ReferenceEquals(s, found)))
      if (done.State is StageState.Waiting or StageState.Running) End(done, now);
    // Counters are reset only when a different stage begins; announcing the running stage again
    // keeps its fraction and notes.
    if (!ReferenceEquals(current, found))
    {
      found.Reported = 0;
      // A new compile run starts with no estimate, plan or file count from before, and is not yet
      // counted as kept.
      if (id == "compile") { Eta = null; Linking = false; FilesTotal = FilesChanged = null; FilesCompiled = 0; found.Note = null; found.Kept = false; }
      else if (id == "lift") found.Kept = false;
      else if (id == "shaders") ShaderTiming = null;
    }
    current = found;
    found.State = StageState.Running;
    // A comeback carries on from what was counted before; the pause is not counted.
    if (found.Began is { } wasBegun && found.Ended is { } wasEnded)
    {
      // Example: an earlier run from 0 to 10 s adds 10 to Earlier, and Began moves to now.
      found.Earlier += Math.Max(0, (wasEnded - wasBegun).TotalSeconds);
      found.Began = now;
    }
    // Set only on the first start; a comeback already moved it above.
    found.Began ??= now;
    found.Ended = null;
    // The bar jumps to the stage's start before any progress line comes.
    Set(found.From);
  }

  // The download's own fraction, handed over instead of read off the build's lines.
  public void Download(double fraction)
  {
    var download = stages.FirstOrDefault(s => s.Id == "download");
    if (download is null) return; // no download stage in this build
    // Fractions that arrive before the stage line begin the stage themselves.
    if (!ReferenceEquals(current, download)) Begin("download");
    Report(download, fraction);
    // A fraction of 1 or more ends the stage without waiting for the next one.
    if (fraction >= 1) End(download, Now());
  }

  // The fraction only ever grows.
  private void Report(BuildStage stage, double fraction)
  {
    // A lower fraction than before is ignored, so a count that starts over does not shrink the
    // stage.
    stage.Reported = Math.Max(stage.Reported, Math.Clamp(fraction, 0, 1));
    // Example: a stage from 0.3 with size 0.6, reported at 0.5, sets the bar to 0.6.
    Set(stage.From + (stage.Size * stage.Reported));
  }

  /// <summary>Takes one line off the build's output and carries out what it says.</summary>
  public MakeGameLine Feed(string line)
  {
    var parsed = MakeGameProtocol.Parse(line);
    Apply(parsed);
    return parsed;
  }

  public void Apply(MakeGameLine line)
  {
    switch (line)
    {
      case MakeGameLine.Stage s: Begin(s.Id); break;

      // Once the read size is known, the written figures fill the first part of
      // the reading stage and the reported fraction fills the rest.
      case MakeGameLine.Progress p when current is not null:
        // Example: once the size is known, a reported 0.5 becomes 0.95 + 0.05 × 0.5 = 0.975;
        // before that, 0.5 is used as it is.
        Report(current, current.Id == "read" && readBytes > 0
          ? ReadUnpacking + ((1 - ReadUnpacking) * p.Fraction)
          : p.Fraction);
        break;

      case MakeGameLine.Plan pl:
      {
        FilesChanged = pl.Changed; FilesTotal = pl.Total; FilesCompiled = 0;
        // The compile counts as kept only when fewer files need a compile than there are in all.
        if (stages.FirstOrDefault(s => s.Id == "compile") is { } compile) compile.Kept = pl.Changed < pl.Total;
        Note();
        break;
      }

      // Only files compiled new or again are counted; other kinds leave FilesCompiled alone.
      case MakeGameLine.File f when f.Kind is "new" or "again":
        FilesCompiled++;
        Note();
        break;

      // The compiler's estimate of the seconds left.
      case MakeGameLine.Eta e when current?.Id == "compile":
        // Negative estimates show as 0; estimates outside the compile stage are dropped.
        Eta = Math.Max(0, e.Seconds);
        EtaLines++;
        break;

      // Timings that come after the stage has ended or been skipped are dropped.
      case MakeGameLine.ShaderEta s when current?.Id == "shaders" && current.State == StageState.Running:
        ShaderTiming = s;
        break;

      // The declared size of what is read, in decimal GB; added up over every such line.
      case MakeGameLine.Plain { Text: var t } when current?.Id == "read"
             && ReadSize.Match(t) is { Success: true } m:
      {
        // A size that does not parse, or is 0 or less, is ignored.
        if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
              System.Globalization.CultureInfo.InvariantCulture, out double gb) || gb <= 0) break;
        // A declared size means the files are really read, so the stage no longer counts as kept.
        current.Kept = false;
        readBytes += gb * 1e9;
        break;
      }

      // The reader's running total in MiB written, against the declared size.
      case MakeGameLine.Plain { Text: var t } when current?.Id == "read" && readBytes > 0
             && ReadWritten.Match(t) is { Success: true } m:
      {
        if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
              System.Globalization.CultureInfo.InvariantCulture, out double written)) break;
        // MiB against decimal bytes. Example: 30000 MiB of a 63.9 GB read is 31,457,280,000 /
        // 63.9e9 ≈ 0.492, which fills 0.95 × 0.492 ≈ 0.468 of the stage.
        Report(current, ReadUnpacking * Math.Clamp(written * 1_048_576 / readBytes, 0, 1));
        break;
      }

      // Only a summary ending in ", 0 failed" turns Linking on; any failures leave it off.
      case MakeGameLine.Plain { Text: var t } when current?.Id == "compile"
             && t.StartsWith("compiled in ", StringComparison.Ordinal)
             && t.EndsWith(", 0 failed", StringComparison.Ordinal):
        Linking = true;
        break;

      // The game files were kept from an earlier build and only linked again.
      case MakeGameLine.Plain { Text: var t } when current?.Id == "read"
             && t.StartsWith("the game files come from ", StringComparison.Ordinal)
             && t.EndsWith("linked, not read again", StringComparison.Ordinal):
        current.Kept = true;
        break;

      case MakeGameLine.Plain t when current is not null
             && KeptLines.Any(k => current.Id == k.Id && t.Text.StartsWith(k.Text, StringComparison.Ordinal)):
        current.Kept = true;
        break;

      // The times line closes the finish stage; without one, the finish stage ends only when
      // Complete runs.
      case MakeGameLine.Times when current?.Id == "finish" && current.State == StageState.Running:
        End(current, Now());
        break;

      // The shaders were not prepared now; they are left to the game's first start.
      case MakeGameLine.NotPrepared np:
      {
        var shaders = stages.FirstOrDefault(s => s.Id == "shaders");
        if (shaders is null) break; // shader stage off, nothing to end
        ShaderTiming = null;
        // An end time set before is kept.
        shaders.Ended ??= Now();
        // Complete leaves skipped stages as they are, so this note stays.
        shaders.State = StageState.Skipped;
        shaders.Note = "Left to the game's first start: " + np.Reason;
        break;
      }

      case MakeGameLine.Done d:
        Folder = d.Folder;
        Complete();
        break;

      case MakeGameLine.Error e:
        Error = e.Text;
        // The stage goes back to Waiting with its end time kept, so its seconds stop, and a later
        // Begin carries on from them.
        if (current is { State: StageState.Running }) { current.State = StageState.Waiting; current.Ended ??= Now(); }
        break;
    }
  }

  // Lines that say a stage is done through files kept from an earlier build.
  private static readonly (string Id, string Text)[] KeptLines =
  [
    ("read", "the game was read from this .nup before"),
    ("lift", "the game was translated with these tools before"),
    ("lift", "the game was translated with these tools in another work folder:"),
  ];

  // The declared size of what is read: "title 1234: ... romfs 24677 files, 63.9 GB".
  private static readonly Regex ReadSize = new(@"^title \d+: .* romfs \d+ files, ([\d.]+) GB", RegexOptions.CultureInvariant);

  // The reader's running total: "   1234.5 MiB written (1172 files completed)".
  private static readonly Regex ReadWritten = new(@"^\s+([\d.]+) MiB written \(\d+ files completed\)", RegexOptions.CultureInvariant);

  /// <summary>
  /// A stage that never began gets no end time and keeps Seconds at 0; a first end time is never
  /// overwritten.
  /// </summary>
  private static void End(BuildStage s, DateTime now) { s.State = StageState.Done; if (s.Began is not null) s.Ended ??= now; }

  /// <summary>How far the stage is filled, 0..1: done, or as far as it has been reported to have come.</summary>
  public double Fraction(BuildStage s) => s.State == StageState.Done ? 1 : s.Reported;

  // The share of the reading stage filled by the written figures.
  private const double ReadUnpacking = 0.95;

  // Each stage's fraction, its seconds so far, and whether it was done through kept files.
  public IReadOnlyDictionary<string, (double Fraction, double Seconds, bool Kept)> Times()
  {
    var now = Now();
    // The ids in Titles are unique, so the dictionary never meets a duplicate key.
    return stages.ToDictionary(s => s.Id, s => (Math.Round(Fraction(s), 3), Math.Round(s.Seconds(now), 1), s.Kept));
  }

  private void Note()
  {
    var compile = stages.FirstOrDefault(s => s.Id == "compile");
    // Nothing is noted until a plan line has given both counts.
    if (compile is null || FilesChanged is not int changed || FilesTotal is not int total) return;
    // Example: "12 of 40 changed files" when 40 of 100 files need a compile; plain "files" when
    // all of them do.
    compile.Note = changed == 0 ? "Everything is already built"
      : changed >= total ? $"{FilesCompiled} of {changed} files"
      : $"{FilesCompiled} of {changed} changed files";
  }

  public void Complete()
  {
    // Shaders still waiting at the end never ran, so they are marked skipped rather than done;
    // every other stage that is not skipped is ended.
    foreach (var s in stages)
      if (s.State != StageState.Skipped)
        if (s.Id == "shaders" && s.State == StageState.Waiting)
        {
          s.State = StageState.Skipped;
          s.Note ??= "Left to the game's first start";
        }
        else
          End(s, Now());
    current = null;
    Finished = true;
    // Set straight to 1, whatever was last reported.
    Overall = 1;
  }
}
