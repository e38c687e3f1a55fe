/*
 * Finds Hookshot saves, either in the usual place or in a folder the player picks, and lists each
 * one as a Source row with its own import command. Choosing a row looks up where Longshot's save
 * goes. If a save is already there, the screen switches to a confirm page; otherwise the import
 * runs at once. Run does the copy, records that the Hookshot offer was answered, then closes the
 * modal and refreshes the other pages. Every failure ends up in Problem, which the screen shows
 * and the launcher log records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// Brings the saves Hookshot kept into Longshot. The found saves are listed, and a folder can be
/// chosen when they are somewhere else.
/// </summary>
public sealed class HookshotImportViewModel : ViewModelBase
{
    /// <summary>
    /// The confirm page shows only while both chosen and target are set, since Asking checks the
    /// two together.
    /// </summary>
    private HookshotSource? chosen;
    private string? target;
    private string? problem;
    /// <summary>
    /// Stops Run from starting a second import while one is still in progress, for example when
    /// Replace is clicked twice.
    /// </summary>
    private bool busy;

    public List<Source> Sources { get; private set; } = new();

    public HookshotImportViewModel(MainViewModel main)
    {
        Main = main;
        CloseCommand = new Command(() => Main.Modal = null);
        PickFolderCommand = new Command(() => PickFolderAsync());
        SettingsCommand = new Command(() => Main.Modal = new HookshotSettingsViewModel(Main));
        ReplaceCommand = new Command(() => Run(true));
        // Clearing only chosen is enough to leave the confirm page, because Asking needs both
        // fields. Choose sets target again before anything uses it.
        KeepCommand = new Command(() => { chosen = null; RaiseAll(nameof(Asking), nameof(Listing)); });
        CopyCommand = main.CopyReportCommand(
            () => "Hookshot's saves were not imported: " + Problem);
        // With a null folder, Find searches its default place. An empty result there reports no
        // Problem and only shows NoneText.
        Load(null);
    }

    public MainViewModel Main { get; }

    public bool HasSources => Sources.Count > 0;
    public bool NoSources => Sources.Count == 0;
    public string NoneText => Main.Linux
        ? Tr.T("No Hookshot save in ~/.local/share/hookshot. If yours are somewhere else, choose the folder.")
        : Tr.T("No Hookshot save in Games\\Hookshot in your user folder. If your Hookshot game folder is somewhere else, choose it.");

    public string Sub => Tr.T("Your Hookshot saves are copied into Longshot. They stay in Hookshot as they are.");

    /// <summary>Asking whether to replace the save Longshot already has, as a page of this screen.</summary>
    public bool Asking => chosen != null && target != null;
    public bool Listing => !Asking;
    public string AskText => chosen != null && target != null
        ? Tr.F("Longshot already has a save in {0}. Replace it with Hookshot's ({1})? Longshot's save is backed up first.",
               ShownPath.Of(target), SaveText.Long(chosen.Slots, DateTime.Now))
        : "";

    public string? Problem
    {
        get => problem;
        set { if (!Set(ref problem, value)) return; Raise(nameof(HasProblem));
            if (value != null) LauncherLog.Add("Hookshot saves import: " + value); }
    }
    public bool HasProblem => problem != null;

    public Command CloseCommand { get; }
    public Command CopyCommand { get; }
    public Command PickFolderCommand { get; }
    public Command SettingsCommand { get; }
    public Command ReplaceCommand { get; }
    public Command KeepCommand { get; }

    // --- actions ----------------------------------------------------------

    private SaveEnvironment Env => Main.Service.SaveEnv;

    private void Load(string? folder)
    {
        Sources = HookshotSaves.Find(Env, folder).Select(s => new Source(this, s)).ToList();
        // Only a folder the player chose produces an error message; an empty default search just
        // leaves the list empty.
        if (folder != null && Sources.Count == 0)
            Problem = Tr.F("No Hookshot save in {0}: choose the folder that holds account.sav and the slot folders, or a Hookshot game folder.",
                ShownPath.Of(folder));
        // Sources is a plain list, new on every load, so the view learns of the new items only from
        // these notifications.
        RaiseAll(nameof(Sources), nameof(HasSources), nameof(NoSources));
    }

    private async Task PickFolderAsync()
    {
        if (Main.Host is not { } h) return;
        var f = await h.PickFolderAsync(Tr.T("Your Hookshot saves, or your Hookshot game folder"));
        if (f == null) return;
        // Resetting to null first means the same message for the same folder still counts as a
        // change, so it is raised and logged again.
        Problem = null;
        Load(f);
    }

    private void Choose(HookshotSource source)
    {
        Problem = null;
        try
        {
            var into = Saves.ImportTarget(Env);
            chosen = source;
            // target is set in both branches because Run returns early without it. Run(false)
            // imports without overwriting, since nothing would be replaced.
            if (HookshotSaves.WouldReplace(into))
            {
                target = into;
                RaiseAll(nameof(Asking), nameof(Listing), nameof(AskText));
            }
            else { target = into; Run(false); }
        }
        catch (SaveFailure ex) { Problem = ex.Message; }
    }

    private void Run(bool overwrite)
    {
        if (busy || chosen == null || target == null) return;
        busy = true;
        try
        {
            // The location is looked up again so that a change made between the question and
            // Replace refuses the import instead of writing to the location the player was shown.
            if (Saves.ImportTarget(Env) != target)
                throw new SaveFailure(Tr.T("Longshot's save location changed. Choose the Hookshot save again and review the import."), SaveRefusal.Other);
            var copy = HookshotSaves.Import(chosen, target, Env.BackupRoot, overwrite);
            // The player decided about Hookshot: every later start offers nothing about it.
            Main.Service.Settings.HookshotSavesAsked = true;
            Main.Home.HookshotOffer = null;
            // The import has already happened, so a failed settings write is ignored; the only
            // effect is that the offer may come back on the next start.
            try { Main.Service.SaveSettings(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Main.Modal = null;
            Main.ShowToast(copy.Backup != null
                ? Tr.P(copy.Slots.Count, "Imported 1 save slot from Hookshot. Longshot's earlier save is in {1}",
                    "Imported {0} save slots from Hookshot. Longshot's earlier save is in {1}", ShownPath.Of(copy.Backup))
                : Tr.P(copy.Slots.Count, "Imported 1 save slot from Hookshot.", "Imported {0} save slots from Hookshot."));
            Main.Home.Refresh();
            // The saves page is reloaded only when it is the current page, so it lists the slots
            // that were just imported.
            if (Main.Page is SavesViewModel s) s.Reload();
        }
        catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // Clearing both fields returns the screen to the list, where Problem shows why the
            // import failed.
            chosen = null; target = null;
            RaiseAll(nameof(Asking), nameof(Listing));
            Problem = ex.Message;
        }
        finally { busy = false; }
    }

    /// <summary>One found save, carrying the command that imports it.</summary>
    public sealed class Source : ViewModelBase
    {
        private readonly HookshotSource source;
        public Source(HookshotImportViewModel owner, HookshotSource source)
        {
            this.source = source;
            // The command is enabled only for a valid source; an invalid one lists its problems in
            // Summary instead.
            ImportCommand = new Command(() => owner.Choose(source), () => source.Valid);
        }
        public HookshotSource Value => source;
        public string Where => ShownPath.Of(source.Path);
        public string WhereFull => source.Path;
        public string Summary => source.Valid ? SaveText.Long(source.Slots, DateTime.Now)
            : Tr.F("Cannot be imported: {0}", string.Join("; ", source.Problems));
        public bool Valid => source.Valid;
        public Command ImportCommand { get; }
    }
}
