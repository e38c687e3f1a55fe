using System.IO;
using Avalonia;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// One area of a category, with its count, the entries it is missing and the buttons that set or clear all of it.
/// </summary>
public sealed class SaveAreaRow
{
    public SaveAreaRow(SaveEditorArea area, IReadOnlyList<SaveMissingRow> entries, Command set, Command clear)
    {
        Name = SaveEditorText.Humanize(area.Area);
        Count = Tr.F("{0} of {1}", area.Have, area.Of);
        Done = area.Complete;
        // With nothing present there is nothing to clear.
        HasAny = area.Have > 0;
        Entries = entries;
        SetCommand = set;
        ClearCommand = clear;
    }

    /// <summary>The area's name, made readable.</summary>
    public string Name { get; }
    /// <summary>How much of the area is there: "5 of 6".</summary>
    public string Count { get; }
    /// <summary>Whether the area is already complete.</summary>
    public bool Done { get; }
    /// <summary>Whether the area opens into its missing entries.</summary>
    public bool Open => !Done;
    /// <summary>Whether there is anything here to take away.</summary>
    public bool HasAny { get; }
    public IReadOnlyList<SaveMissingRow> Entries { get; }
    public Command SetCommand { get; }
    public Command ClearCommand { get; }
}

/// <summary>
/// One thing the slot is missing, under its own name and where to get it.
/// </summary>
public sealed class SaveMissingRow
{
    public SaveMissingRow(SaveEditorEntry entry, Command set)
    {
        Name = entry.Label;
        // An entry without an area gets an empty Where rather than being humanized.
        Where = entry.Area.Length > 0 ? SaveEditorText.Humanize(entry.Area) : "";
        string? note = entry.Note;
        // The match is ordinal and case-sensitive. A label "Skull (Forest)" with the note "Forest"
        // shows no note.
        Note = note is not null && note.Length > 0 && !entry.Label.Contains(note, StringComparison.Ordinal) ? note : "";
        // Something that is only had or not had, with Of at 1 or less, shows no count.
        Count = entry.Of > 1 ? Tr.F("{0} of {1}", entry.Have, entry.Of) : "";
        SetCommand = set;
    }

    /// <summary>The entry's own name.</summary>
    public string Name { get; }
    /// <summary>The area it is in, made readable. Empty when it has none.</summary>
    public string Where { get; }
    public bool HasWhere => Where.Length > 0;
    /// <summary>The entry's note, unless the name already says it. Empty when there is none.</summary>
    public string Note { get; }
    public bool HasNote => Note.Length > 0;
    /// <summary>For what is counted rather than had or not: "14 of 32".</summary>
    public string Count { get; }
    public bool HasCount => Count.Length > 0;
    public Command SetCommand { get; }
}

/// <summary>One line said about an entry the file does not tell.</summary>
public sealed record SaveLine(string Text);

public sealed class SaveEditorViewModel : ViewModelBase
{
    private readonly SavesViewModel saves;
    private CancellationTokenSource? reading;
    private string? problem;
    private SaveEditorSlot? data;
    private SaveCategoryRow? selected;
    private bool loading = true;

    /// <summary>The areas of the selected category, each with its own missing entries.</summary>
    public IReadOnlyList<SaveAreaRow> Areas { get; private set; } = Array.Empty<SaveAreaRow>();
    public IReadOnlyList<SaveMissingRow> Missing { get; private set; } = Array.Empty<SaveMissingRow>();
    public IReadOnlyList<SaveLine> Unreadable { get; private set; } = Array.Empty<SaveLine>();

    /// <summary>
    /// Every command the detail's rows hold, so that a change of state can re-ask each of them. They are forgotten the moment
    /// the detail is built again.
    /// </summary>
    private readonly List<Command> rowCommands = [];

    public SaveEditorViewModel(SavesViewModel saves, SaveEditing editing, string slot)
    {
        this.saves = saves;
        Editing = editing;
        Slot = slot;
        BackCommand = new Command(() =>
        {
            // The slot being read is finished with: what comes back after leaving is thrown away.
            reading?.Cancel();
            // Re-read the cards first so the one just edited shows its new state when the list returns.
            saves.Reload();
            Main.Navigate(saves);
        });
        // Reload is refused while a read is running. Reading again from elsewhere cancels the
        // running read instead.
        ReloadCommand = new Command(() => _ = LoadAsync(), () => !loading);
        GiveCommand = new Command(() => Main.Modal = new SaveEditAskViewModel(this, SaveAsk.Give), () => CanEdit);
        StartCommand = new Command(() => Main.Modal = new SaveEditAskViewModel(this, SaveAsk.Start), () => CanEdit);
        CopyCommand = new Command(() => Main.Modal = new SaveEditAskViewModel(this, SaveAsk.Copy), () => CanEdit);
        // The can-execute check requires a selection, so this runs only with one.
        SetCategoryCommand = new Command(() => Confirm(SaveEditPlan.Set(Slot, selected!.Category.Id, Tr.F(
            "Set everything in {0}: done, owned or found.", selected.Title))), () => CanEdit && selected is not null);
        ClearCategoryCommand = new Command(() => Confirm(SaveEditPlan.Clear(Slot, selected!.Category.Id, Tr.F(
            "Take away everything in {0}.", selected.Title))), () => CanEdit && selected is not null);
        ReportCommand = Main.CopyReportCommand(() => Tr.F("The save editor could not read {0}: {1}", Slot, problem ?? ""),
            () => [$"save editor: {Slot} of {Editing.Save}"]);
        _ = LoadAsync();
    }

    public MainViewModel Main => saves.Main;
    public SaveEditing Editing { get; }
    /// <summary>The slot being read.</summary>
    public string Slot { get; }

    /// <summary>What was read of the slot. Null while the first read is running or after a read failed.</summary>
    public SaveEditorSlot? Data => data;
    public string Title => Tr.F("Slot {0}: progress", SaveText.Number(Slot));
    public string Via
    {
        get
        {
            // An unknown version gives an empty line, which hides it through HasVia.
            string? v = GameFolder.Version(Editing.Game);
            return v is null ? "" : Tr.F("From the game files of {0}", Versions.Shown(v));
        }
    }
    public bool HasVia => Via.Length > 0;

    /// <summary>What this view says it is.</summary>
    public string Sub => Tr.T(
        "What this slot has and is missing, from your own game files. Edits back up the whole save first.");

    /// <summary>Whether a read is still going. Buttons wait on it and the screen says so.</summary>
    public bool Loading
    {
        get => loading;
        private set
        {
            if (!Set(ref loading, value))
            {
                return;
            }
            // These properties read the loading flag, so they must be raised with it. The Reload
            // command is not in ChangedAll and is asked on its own.
            RaiseAll("Showing", "HasProblem", "CanEdit");
            ReloadCommand.Changed();
            ChangedAll();
        }
    }

    public string? Problem
    {
        get => problem;
        private set
        {
            if (!Set(ref problem, value))
            {
                return;
            }
            RaiseAll("HasProblem", "Showing", "NotShowing", "CanEdit");
            ChangedAll();
        }
    }

    /// <summary>
    /// A problem is not shown while a new read is running.
    /// </summary>
    public bool HasProblem => problem is not null && !loading;
    /// <summary>Whether there is data to show.</summary>
    public bool Showing => data is not null && problem is null;
    public bool NotShowing => !Showing;
    /// <summary>Editing is offered only with the file read and no problem said about it.</summary>
    public bool CanEdit => !loading && problem is null && data is { Problem: null };
    /// <summary>Said while the read goes.</summary>
    public string LoadingText => Tr.T("Reading your game's files to count what this slot has…");

    /// <summary>
    /// Without a place, only who is shown.
    /// </summary>
    public string Where => data is { } d
        ? d.Place is { Length: > 0 } p ? Tr.F("{0} in {1}", Link(d.Age), p) : Link(d.Age)
        : "";

    /// <summary>
    /// Any age other than these two is shown as plain Link.
    /// </summary>
    private static string Link(string age) => age switch
    {
        "child" => Tr.T("Child Link"),
        "adult" => Tr.T("Adult Link"),
        _ => Tr.T("Link"),
    };

    /// <summary>Hearts, rupees, game clock, when it was saved and whether the game was cleared.</summary>
    public string Facts
    {
        get
        {
            if (data is not { } d)
            {
                return "";
            }
            // Hearts round up, so 2.5 hearts are shown as 3. Rupees are shown as they are.
            var parts = new List<string> { Tr.P((long)Math.Ceiling(d.Hearts), "1 heart", "{0} hearts"), Tr.P(d.Rupees, "1 rupee", "{0} rupees") };
            if (d.Clock is not null)
            {
                parts.Add(Tr.F("game clock {0}", d.Clock));
            }
            if (d.Saved is not null)
            {
                parts.Add(Tr.F("saved {0}", d.Saved));
            }
            if (d.Cleared)
            {
                parts.Add(Tr.T("game cleared"));
            }
            return string.Join("  ·  ", parts);
        }
    }

    public bool Complete => data?.Complete is true;
    public bool Incomplete => data is { Complete: false };

    /// <summary>How complete, from the counted categories.</summary>
    public int Percent
    {
        get
        {
            if (data is not { } d)
            {
                return 0;
            }
            // Only counted categories add to the total. For example, 30 of 40 gives 75, and
            // Overall is then 0.75.
            int have = d.Categories.Where(c => c.Counted).Sum(c => c.Have), of = d.Categories.Where(c => c.Counted).Sum(c => c.Of);
            return SaveEditorText.Percent(have, of);
        }
    }
    public double Overall => Percent / 100.0;
    public string Verdict => data is { } d
        ? d.Complete ? Tr.T("100%: nothing is missing") : Tr.F("{0}%: {1} missing", Percent, d.MissingTotal)
        : "";

    /// <summary>
    /// Why the slot is not to be edited, when the read says so.
    /// </summary>
    public string? Warning => data?.Problem is { } problem
        ? Tr.F("{0}. Edits are off for it: use the game version that wrote it.", problem)
        : null;
    public bool HasWarning => data?.Problem is not null;

    public IReadOnlyList<SaveCategoryRow> Categories { get; private set; } = Array.Empty<SaveCategoryRow>();
    /// <summary>How many categories were read.</summary>
    public int Listed => Categories.Count;

    public SaveCategoryRow? Selected
    {
        get => selected;
        private set
        {
            if (selected is not null && selected != value)
            {
                selected.Selected = false;
            }
            if (!Set(ref selected, value))
            {
                return;
            }
            if (value is not null)
            {
                value.Selected = true;
            }
            RaiseDetail();
        }
    }

    private void RaiseDetail()
    {
        SaveCategoryRow? row = selected;
        // The commands built for the detail being left are forgotten before the new ones are built.
        rowCommands.Clear();

        // Area buttons address an area as the category id, a slash and the area name. Each entry
        // is listed under the area whose name it has.
        Areas = row?.Category.Areas.Select(a => new SaveAreaRow(a,
            row.Category.Missing.Where(m => m.Area == a.Area)
                .Select(m => new SaveMissingRow(m, RowCommand(() => Confirm(SaveEditPlan.Set(Slot, m.Id, Tr.F(
                    "Set {0}: done, owned or found.", m.Label)))))).ToList(),
            RowCommand(() => Confirm(SaveEditPlan.Set(Slot, row.Category.Id + "/" + a.Area, Tr.F(
                "Set everything in {0}, {1}: done, owned or found.", row.Category.Title,
                SaveEditorText.Humanize(a.Area))))),
            RowCommand(() => Confirm(SaveEditPlan.Clear(Slot, row.Category.Id + "/" + a.Area, Tr.F(
                "Take away everything in {0}, {1}.", row.Category.Title, SaveEditorText.Humanize(a.Area))))))).ToList()
            ?? new List<SaveAreaRow>();
        // Entries with an empty area belong to no area row, so they are listed on their own here.
        Missing = row?.Category.Missing.Where(m => m.Area.Length == 0)
            .Select(m => new SaveMissingRow(m, RowCommand(() => Confirm(SaveEditPlan.Set(Slot, m.Id, Tr.F(
                "Set {0}: done, owned or found.", m.Label)))))).ToList()
            ?? new List<SaveMissingRow>();
        // An entry the file does not tell is said rather than listed with nothing to set.
        Unreadable = row?.Category.Unreadable.Select(u => new SaveLine(Tr.F("{0}: the file does not say", u.Label))).ToList()
            ?? new List<SaveLine>();
        RaiseAll("DetailTitle", "DetailCount", "DetailNote", "HasDetailNote", "Areas", "HasAreas", "Missing", "HasMissing",
            "Unreadable", "HasUnreadable", "DetailDone", "HasDetail");
        // The new row commands are asked once, so they start with the current CanEdit.
        ChangedAll();
    }

    /// <summary>
    /// A row's button, enabled while the screen can edit, and kept so that it is asked again together with every other command.
    /// </summary>
    private Command RowCommand(Action run)
    {
        // Every row button follows CanEdit. It is kept so that ChangedAll reaches it when loading
        // or the problem changes.
        Command command = new(run, () => CanEdit);
        rowCommands.Add(command);
        return command;
    }

    public bool HasDetail => selected is not null;
    public string DetailTitle => selected?.Title ?? "";
    /// <summary>Said only where the category has something to count.</summary>
    public string DetailCount => selected is { Category.Of: > 0 } s ? Tr.F("{0} of {1}", s.Category.Have, s.Category.Of) : "";
    /// <summary>The selected category's note.</summary>
    public string DetailNote => selected?.Category.Note ?? "";
    public bool HasDetailNote => DetailNote.Length > 0;
    /// <summary>Whether the selected category is already complete.</summary>
    public bool DetailDone => selected is { Done: true };
    public bool HasAreas => Areas.Count > 0;
    public bool HasMissing => Missing.Count > 0;
    public bool HasUnreadable => Unreadable.Count > 0;

    public Command BackCommand { get; }
    public Command ReloadCommand { get; }
    public Command GiveCommand { get; }
    public Command StartCommand { get; }
    public Command CopyCommand { get; }
    public Command SetCategoryCommand { get; }
    public Command ClearCategoryCommand { get; }
    public Command ReportCommand { get; }

    /// <summary>
    /// Every editing command asks again whether it can run.
    /// </summary>
    private void ChangedAll()
    {
        foreach (Command command in new[] { GiveCommand, StartCommand, CopyCommand, SetCategoryCommand, ClearCategoryCommand }.Concat(rowCommands))
        {
            command?.Changed();
        }
    }

    private void Confirm(SaveEditPlan plan) => Main.Modal = new SaveEditConfirmViewModel(this, plan, null);

    public async Task LoadAsync()
    {
        // Asking again cancels the read already running rather than racing a second one against it.
        reading?.Cancel();
        // The local keeps this read's own source, so the checks below can tell it apart from a
        // newer one stored in the same field.
        CancellationTokenSource mine = reading = new CancellationTokenSource();
        Loading = true;
        Problem = null;
        try
        {
            SaveEditorReport report = await Editing.ReportAsync(Slot, mine.Token);
            // The token was passed along, but the report can still finish after a newer read
            // began. Returning here leaves the screen to the newer read.
            if (mine.IsCancellationRequested)
            {
                return;
            }
            SaveEditorSlot slot = report.Slots.FirstOrDefault(s => s.Slot == Slot)
                ?? throw new SaveFailure(Tr.F("The save editor's report has no {0}.", Slot));
            if (slot.Unreadable is not null)
            {
                throw new SaveFailure(Tr.F("{0} cannot be read: {1}", Tr.F("Slot {0}", slot.Number), slot.Unreadable));
            }
            Fill(slot);
        }
        catch (OperationCanceledException) when (mine.IsCancellationRequested)
        {
            // Another read was asked while this one ran.
        }
        catch (Exception e) when (e is SaveFailure or IOException)
        {
            // The old data is dropped so that Showing and CanEdit turn false alongside the
            // problem.
            data = null;
            LauncherLog.Add($"save editor: {Slot}: {e.Message}");
            Problem = e.Message;
        }
        finally
        {
            // Only the read still wanted ends the busy state.
            if (ReferenceEquals(reading, mine))
            {
                Loading = false;
            }
        }
    }

    private void Fill(SaveEditorSlot slot)
    {
        // The id is taken before the categories are replaced, because the new rows are new objects
        // and only the id can match across a re-read.
        string? keep = selected?.Category.Id;
        data = slot;
        Categories = slot.Listed.Select(c => new SaveCategoryRow(c, row => Selected = row)).ToList();
        RaiseAll("Categories", "Listed", "Where", "Facts", "Complete", "Incomplete", "Percent", "Overall", "Verdict",
            "Warning", "HasWarning", "Showing", "NotShowing", "CanEdit");

        // The old row belongs to the list just replaced. The field is cleared without the setter,
        // so no row that is no longer shown gets un-marked.
        selected = null;
        // What was chosen before a re-read is kept.
        Selected = Categories.FirstOrDefault(c => c.Category.Id == keep)
            ?? Categories.FirstOrDefault(c => c.Category.Counted && !c.Category.Complete)
            ?? Categories.FirstOrDefault();
        // When no category is picked, the setter sees null replaced by null and returns early. The
        // detail is rebuilt here so the previous category's rows are cleared.
        RaiseDetail();
    }

    public void Edited(SaveEditResult result)
    {
        // The modal closes before the recount, so the screen shows the read starting.
        Main.Modal = null;
        // Recount from the file that was just written, and re-read the slots, so a copy's new slot
        // is offered as one to replace by the next copy.
        saves.Reload();
        _ = LoadAsync();
        // Without a backup, nothing was written.
        Main.ShowToast(result.Backup is not null ? Tr.F("Done. The save was backed up first, in {0}", ShownPath.Of(result.Backup)) : Tr.T("Nothing needed changing."));
    }

    /// <summary>The numbers of the slots the saves screen lists, in its order.</summary>
    public IReadOnlyList<int> SlotNumbers => saves.Slots.Select(s => s.Number).ToList();
}

/// <summary>
/// One row of a list of saves, or a group heading in it.
/// </summary>
public sealed class SaveRowViewModel
{
    public bool IsGroup { get; init; }
    public bool IsRow => !IsGroup;
    public string? Channel { get; init; }
    public bool IsRelease => Channel == "stable";
    public bool IsNightly => Channel == "nightly";
    public bool HasChannel => Channel is not null;
    public bool IsThis { get; init; }
    public bool Shared { get; init; }
    public bool Dim { get; init; }
    public string? Profiles { get; init; }
    public bool HasProfiles => Profiles is not null;
    public bool Waiting { get; init; }
    public bool First { get; init; }
    public bool AfterGroup { get; set; }
    /// <summary>A line above the row, except right after a group heading.</summary>
    public Thickness Line => AfterGroup ? default : new Thickness(0, 1, 0, 0);
    public string Name { get; init; } = "";
    public string Where { get; init; } = "";
    public string Summary { get; init; } = "";
}
