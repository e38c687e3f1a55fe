using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>How the copy turned out, worded like the start: a plain line out, then the detail, then what
/// is safe faintly under it. The Back here is the one that asks nothing, so this
/// screen has no discard check.</summary>
public sealed class SavesResultViewModel : ViewModelBase
{
    public SavesResultViewModel(SavesConfirmViewModel confirm, SaveResult kind, string? backup,
        string? message = null, IReadOnlyList<string>? who = null)
    {
        Confirm = confirm;
        Kind = kind;
        Backup = backup;
        Message = message;
        // A null list becomes empty, so Sub falls back to "A game" rather than joining no names.
        Who = who ?? Array.Empty<string>();
        var main = confirm.Page.Main;
        // Reload comes before Navigate so the page returns showing the saves as they are now. The
        // toast is shown after Navigate so it lands on that page, and only when the copy finished.
        BackCommand = new Command(() =>
        {
            confirm.Op.Forget();
            confirm.Page.Reload();
            main.Navigate(confirm.Page);
            if (Done) main.ShowToast(DoneToast);
        });
        RetryCommand  = new Command(confirm.Retry);
        // When no backup was made there is nothing to open, so the command does nothing.
        BackupCommand = new Command(() => { if (Backup is not null) main.Host?.Open(Backup); });
        CopyCommand = main.CopyReportCommand(
            () => Tr.Sentences(Heading, Sub),
            () => new[] { $"saves: {confirm.Op.Mode} with {confirm.Op.Program.Name}, from {confirm.From.Path} to {confirm.To.Path}" });

        // Only failures are logged, once, when this result screen is built.
        if (kind == SaveResult.Failed)
            LauncherLog.Add($"saves {confirm.Op.Mode} with {confirm.Op.Program.Name} failed: {message}");
    }

    public SavesConfirmViewModel Confirm { get; }
    public SaveResult Kind { get; }
    public string? Backup { get; }
    public string? Message { get; }

    /// <summary>The games running, named.</summary>
    public IReadOnlyList<string> Who { get; }

    public bool Done    => Kind == SaveResult.Done;
    /// <summary>
    /// Refused covers every kind except Done, so Failed counts as well as Running and Waiting.
    /// </summary>
    public bool Refused => !Done;
    public bool HasBackup => Backup is not null;
    public bool Failed  => Kind == SaveResult.Failed;
    public string Heading => Kind switch
    {
        SaveResult.Done => Confirm.Op.Mode switch
        {
            SaveMode.Import  => Tr.F("Saves imported from {0}", Confirm.From.Name),
            SaveMode.Restore => Tr.T("Saves restored from the backup"),
            _                => Tr.F("Saves exported to {0}", Confirm.To.Name),
        },
        SaveResult.Running => Tr.T("Close the game first"),
        SaveResult.Waiting => Tr.T("NX2navi has a save waiting"),
        _                  => Tr.T("The saves were not copied"),
    };

    /// <summary>
    /// Any kind other than Done, Running or Waiting shows the message as given, or an empty line
    /// when there is none.
    /// </summary>
    public string Sub => Kind switch
    {
        SaveResult.Done => Tr.F(Confirm.Op.KeepSettings
            ? "{0} now has {1}, with its own game settings kept."
            : "{0} now has {1}.", Confirm.To.Name, SaveText.Long(Confirm.TargetSlotsNow(), DateTime.Now)),
        SaveResult.Running => Tr.F(
            "{0} is running. A running game can write its save again when it quits, and undo the copy. Close it, then try again.",
            Who.Count > 0 ? string.Join(Tr.T(" and "), Who) : Tr.T("A game")),
        SaveResult.Waiting => Tr.T("NX2navi writes a save to profile/save-tx first and moves it into place at its next start; until then that is the save it loads. Start NX2navi and quit it, then try again."),
        _                  => Message ?? "",
    };

    /// <summary>The toast Back lands the page with — one line, said once, in sentence case.</summary>
    public string DoneToast
    {
        get
        {
            // The count is taken when Back is pressed, from the target as it stands then. Tr.P
            // picks the wording by this count: 1 gives "Exported 1 save slot to X.", and 3 gives
            // "Exported 3 save slots to X."
            var slots = Confirm.TargetSlotsNow().Count;
            return Confirm.Op.Mode switch
            {
                SaveMode.Import => Tr.P(slots,
                    "Imported 1 save slot from {1}.", "Imported {0} save slots from {1}.", Confirm.From.Name),
                SaveMode.Restore => Tr.P(slots,
                    "Restored 1 save slot from a backup.", "Restored {0} save slots from a backup."),
                _ => Tr.P(slots,
                    "Exported 1 save slot to {1}.", "Exported {0} save slots to {1}.", Confirm.To.Name),
            };
        }
    }

    /// <summary>The faint line under the detail. When a zip is chosen the backup is not
    /// listed, because the fact a zip is what is open is already in the line above it.</summary>
    public string Faint => Done
        ? (Confirm.ZipExport
            ? (Message ?? Tr.T("Nothing in your saves was changed."))
            : HasBackup ? Tr.F("The saves it replaced are backed up, in {0}.", ShownPath.Of(Backup!))
                        : Tr.T("There was nothing there to back up."))
        : (HasBackup
            ? Tr.F("Nothing was changed. The backup made first is in {0}.", ShownPath.Of(Backup!))
            : Tr.T("Nothing was changed."));

    public Command BackCommand   { get; }
    public Command RetryCommand  { get; }
    public Command BackupCommand { get; }
    public Command CopyCommand   { get; }
}

/// <summary>The saves a group made, newest first. A backup has no name a person chose and no size on any
/// screen, so this page is the only place its folder is named.</summary>
public sealed class BackupsViewModel : ViewModelBase
{
    public BackupsViewModel(SavesViewModel page)
    {
        Page = page;
        // One moment is taken for all rows, so every relative date is measured against the same
        // now.
        var now = DateTime.Now;
        Rows = [.. page.Backups.Select(b => new Row(this, b, now))];
        BackCommand   = new Command(() => page.Main.Navigate(page));
        // The command is disabled while the shown backup root does not exist.
        FolderCommand = new Command(() => page.Main.Host?.Open(page.Env.ShownBackupRoot),
            () => Directory.Exists(page.Env.ShownBackupRoot));
    }

    public SavesViewModel Page { get; }
    public IReadOnlyList<Row> Rows { get; }
    public Command BackCommand   { get; }
    public Command FolderCommand { get; }
    public string Where => ShownPath.Of(Page.Env.ShownBackupRoot);
    public string Count => Tr.P(Rows.Count, "1 backup", "{0} backups");

    /// <summary>
    /// Below 1 MiB the size is shown in whole kilobytes, rounded down but never under one. Both 0
    /// and 1536 bytes show "1 KB", and 5000 bytes shows "4 KB". From 1048576 bytes up,
    /// Durations.Size formats it.
    /// </summary>
    private static string Size(long bytes) => bytes >= 1024 * 1024
        ? Durations.Size(bytes) : $"{Math.Max(1, bytes >> 10)} KB";

    /// <summary>
    /// A restore goes through the confirm screen rather than copying straight from this list.
    /// </summary>
    private void Restore(BackupSave b) => Page.Main.Navigate(
        new SavesConfirmViewModel(Page, new SaveOp { Mode = SaveMode.Restore, Backup = b }));

    /// <summary>What a kind of backup is, as a person would say it.</summary>
    public static string What(BackupSave b) => b.Kind switch
    {
        BackupKind.Import => Tr.F("Before an import from {0}", OtherOf(b)),
        BackupKind.Export => Tr.F("The save of {0} before an export to it, to restore into Longshot", OtherOf(b)),
        BackupKind.Hookshot => Tr.T("Before an import from Hookshot"),
        BackupKind.Restore       => Tr.T("Before a backup was restored"),
        BackupKind.Gather    => b.Part switch
        {
            "shared" or "shared (set aside)" => Tr.T("The shared save, before the versions' saves were brought together"),
            { } name                         => Tr.F("{0}'s own save, before the versions' saves were brought together", name),
            _                                => Tr.T("Before the versions' saves were brought together"),
        },
        BackupKind.Delete => b.Part is { } name
            ? Tr.F("{0}'s own save, before it was deleted", name)
            : Tr.T("A version's own save, before it was deleted"),
        BackupKind.Edit => Tr.T("Before an edit in Progress"),
        _ => Path.GetFileName(b.Folder),
    } + (b.Profile is { } p
        ? Tr.F(" (profile {0}…)", p[..Math.Min(8, p.Length)]) : "");

    /// <summary>What a backup's other pair was, whether or not it still exists.</summary>
    public static string OtherOf(BackupSave b) => b.Name switch
    {
        null     => Tr.T("the folder"),
        "zip"    => Tr.T("a .zip file"),
        "folder" => Tr.T("a folder"),
        _ => Saves.Emulators.FirstOrDefault(p => p.Name == b.Name)?.Display ?? b.Name,
    };

    public sealed class Row
    {
        private readonly BackupsViewModel _owner;
        private readonly DateTime _now;

        public Row(BackupsViewModel owner, BackupSave b, DateTime now)
        {
            _owner = owner;
            Backup = b;
            _now = now;
            // Each row captures its own backup, so its command restores that row's save.
            RestoreCommand = new Command(() => owner.Restore(b));
            // The folder it is, reached from where the restore is decided, so open it without leaving the page.
            FolderCommand  = new Command(() => owner.Page.Main.Host?.Open(b.Path));
        }

        public BackupSave Backup { get; }
        public string What => BackupsViewModel.What(Backup);
        public string When => Durations.When(Backup.When, _now);
        /// <summary>
        /// The root is named only when there is more than one backup root, since with a single root
        /// it would tell nothing.
        /// </summary>
        public string Summary => SaveText.Long(Backup.Slots, _now) + " · " + Size(Backup.Bytes)
            + (_owner.Page.Env.BackupRoots.Count > 1
                ? " · " + Tr.F("in {0}", SaveViews.Short(Backup.Root)) : "");
        public string Where => SaveViews.Short(Backup.Path);
        public string FullPath => ShownPath.Of(Backup.Path);
        public Command RestoreCommand { get; }
        public Command FolderCommand  { get; }
    }
}
/// <summary>A thing a picker chooses, whose label and value are not the same thing, unlike the picker over
/// plain strings.</summary>
public sealed record Choice(int? Value, string Label);

/// <summary>A picker item for a language: its own code, which is what is stored, and the name shown for it.</summary>
public sealed record LanguageChoice(string Code, string Name);
