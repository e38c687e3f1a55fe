using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// What a change would do, before there is a change (the author taps Apply to
/// write it). The lines are the editor's own words, so what is shown is what
/// would be written.
///
/// <para>Nothing is written until Apply, and the whole save is backed up
/// first.</para>
/// </summary>
public sealed class SaveEditConfirmViewModel : ViewModelBase
{
    private readonly SaveEditAskViewModel? back;
    private bool working;
    private string? problem;
    private string? backup;
    private SaveEditResult? preview;

    /// <summary>False once the preview (and the busy check with it) is filled
    /// in, until then the screen says why the lines are not there yet.</summary>
    private bool previewing = true;

    /// <summary>The games running the files the edit is about (nothing is
    /// written while there is one).</summary>
    private IReadOnlyList<string> busy = [];

    public SaveEditConfirmViewModel(SaveEditorViewModel page, SaveEditPlan plan, SaveEditAskViewModel? back)
    {
        Page = page;
        Plan = plan;
        this.back = back;
        // Back and Cancel are blocked while Apply is running. With no ask screen, Back sets Modal
        // to null.
        BackCommand = new Command(() => Main.Modal = back, () => !working);
        CancelCommand = new Command(() => Main.Modal = null, () => !working);
        // Apply needs a finished preview that reports a change and no Problem.
        ApplyCommand = new Command(() => _ = ApplyAsync(),
            () => !previewing && !working && preview?.Changed == true && Problem == null);
        // The preview starts at once, and nothing is written by it.
        _ = PreviewAsync();
    }

    public SaveEditorViewModel Page { get; }
    public SaveEditPlan Plan { get; }
    private MainViewModel Main => Page.Main;

    public string Title => Tr.T("Check the edit");
    /// <summary>What the edit is (the editor's own words, the part that says
    /// what a player gets).</summary>
    public string What => Plan.What;
    /// <summary>"In Slot 12" on its own line (the plan stays in "slot_11" form
    /// inside files on disk).</summary>
    public string SlotLine => Tr.F("In Slot {0}", SaveText.Number(Plan.Slot));

    /// <summary>True while the editor is saying what a change would do: the
    /// screen waits for the game's own answer instead of inviting a change it
    /// has not been told yet.</summary>
    public bool Previewing
    {
        get => previewing;
        private set
        {
            if (!Set(ref previewing, value)) return;
            RaiseAll(["HasLines", "NothingToChange"]);
            // Previewing is one of Apply's conditions, so the commands are re-evaluated when it
            // changes.
            Changed();
        }
    }

    public bool Working
    {
        get => working;
        private set
        {
            if (!Set(ref working, value)) return;
            Changed();
        }
    }

    public string? Problem
    {
        get => problem;
        private set
        {
            if (!Set(ref problem, value)) return;
            RaiseAll(["HasProblem", "NothingToChange"]);
            Changed();
        }
    }

    public bool HasProblem => problem != null;

    /// <summary>Where the backup was put; when it is set, the edit itself has
    /// <b>not</b> been made, and the author is told where the backup is.</summary>
    public string? BackupMade
    {
        get => backup;
        private set
        {
            if (Set(ref backup, value)) RaiseAll(nameof(HasBackupMade), nameof(BackupMadeText));
        }
    }

    public bool HasBackupMade => backup != null;

    public string BackupMadeText => backup is { } shown
        ? Tr.F("Nothing was changed. The backup made first is in {0}.", ShownPath.Of(shown))
        : "";

    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public IReadOnlyList<SaveLine> Lines =>
        preview?.Said.Select(l => new SaveLine(l)).ToList() ?? [];

    public bool HasLines => !previewing && Lines.Count > 0;

    /// <summary>True when the preview is there and the editor said it would
    /// change nothing (no file is written).</summary>
    public bool NothingToChange => !previewing && problem is null && preview is { Changed: false };

    /// <summary>Which files would change, shown so the author sees that only the
    /// slot the edit is about (and their backup) is being written.</summary>
    public string FilesLine => preview is { Files: [_, ..] } p
        ? Tr.F("Writes {0}.", string.Join(", ", p.Files))
        : "";

    public bool HasFilesLine => FilesLine.Length > 0;

    public string PreviewingText => Tr.T("Asking the save editor what this would change…");

    /// <summary>Where the backup will be put (set before anything is written).</summary>
    public string BackupLine => Tr.F(
        "The whole save is backed up first, in {0}.",
        ShownPath.Of(Page.Editing.BackupRoot));

    /// <summary>What the screen says about a running game.</summary>
    public string CloseFirst
    {
        get
        {
            // With no running game found, the warning is still shown in a general form.
            if (busy.Count <= 0)
                return Tr.T("Close the game first: a running game writes its save again when it quits and would undo the edit.");
            return Tr.F(
                "{0} is running. A running game writes its save again when it quits and would undo the edit. Close it first.",
                string.Join(Tr.T(" and "), busy));
        }
    }

    public bool IsBusy => busy.Count > 0;
    public bool NotBusy => busy.Count == 0;

    public bool HasBack => back != null;

    public Command BackCommand { get; }
    public Command CancelCommand { get; }
    public Command ApplyCommand { get; }

    private void Changed()
    {
        BackCommand.Changed();
        CancelCommand.Changed();
        ApplyCommand.Changed();
    }

    private async Task PreviewAsync()
    {
        try
        {
            // The running games are read before the preview. After a failed Apply they are read
            // again.
            busy = Page.Editing.Busy();
            RaiseAll(["CloseFirst", "IsBusy", "NotBusy"]);
            preview = await Page.Editing.PreviewAsync(Plan, CancellationToken.None);
            RaiseAll(["Lines", "FilesLine", "HasFilesLine"]);
        }
        catch (Exception e) when (e is SaveFailure or IOException)
        {
            Problem = e.Message;
        }
        finally
        {
            // Previewing ends even on failure. Apply stays off because preview is null or Problem
            // is set.
            Previewing = false;
        }
    }

    private async Task ApplyAsync()
    {
        Working = true;
        // A Problem from an earlier attempt would otherwise keep Apply disabled.
        Problem = null;
        try
        {
            var result = await Page.Editing.ApplyAsync(Plan, CancellationToken.None);
            LauncherLog.Add($"save editor: {Plan.Kind} {Plan.Slot}: {string.Join("; ", result.Said)}");
            Page.Edited(result);
        }
        catch (SaveFailure e)
        {
            // The names carried by the refusal are used when there are any. Otherwise the running
            // games are read again.
            busy = e.Reason == SaveRefusal.Running && e.Who.Count > 0 ? e.Who : Page.Editing.Busy();
            RaiseAll(["CloseFirst", "IsBusy", "NotBusy"]);
            BackupMade = e.Backup;
            // A refusal that names running games leaves Problem null. CloseFirst already says why,
            // and Apply stays enabled for a retry once the game is closed.
            if (e.Reason != SaveRefusal.Running || busy.Count == 0)
                Problem = e.Message;
        }
        catch (IOException e)
        {
            Problem = e.Message;
        }
        finally
        {
            Working = false;
        }
    }
}
