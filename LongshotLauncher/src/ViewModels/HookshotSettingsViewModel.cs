/*
 * Lets the user choose a Hookshot settings folder and a built Longshot version, previews the
 * import, and then carries it out. The constructor looks for candidate folders that hold
 * hookshot_options.ini or language.txt, and it preselects one only when exactly one exists.
 * Choosing a folder or a target calls Refresh, which rebuilds the file list and a dry-run preview
 * from scratch. Import runs the same import again with overwrite on and dry run off, may adopt the
 * carried language into the launcher's settings, and then closes the modal. Changed raises every
 * derived property at once, so each state change ends with it.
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
/// Imports Hookshot's settings into a Longshot version, at any time, rather
/// than only when its updated version is first installed.
/// </summary>
public sealed class HookshotSettingsViewModel : ViewModelBase
{
    private string? sourceFolder;
    private BuildEntry? target;
    private HookshotSettingsCopy? preview;
    private string? problem;
    private bool busy;
    /// <summary>
    /// Set once in the constructor, and only chooses the wording of SourceHint.
    /// </summary>
    private readonly bool severalSources;
    private IReadOnlyList<string> files = Array.Empty<string>();

    public HookshotSettingsViewModel(MainViewModel main)
    {
        Main = main;
        BackCommand = new Command(() => Main.Modal = new HookshotImportViewModel(Main));
        CloseCommand = new Command(() => Main.Modal = null);
        PickFolderCommand = new Command(() => _ = PickFolderAsync());
        ImportCommand = new Command(Import, () => CanImport);
        // The report says plainly that the settings were not imported.
        CopyCommand = main.CopyReportCommand(() => "Hookshot's settings were not imported: " + problem);
        // Only versions the service reports as built are offered. The list is fixed for the life
        // of this view model, which is why Import checks IsBuilt again.
        Targets = main.Service.Registry.Builds.Where(main.Service.IsBuilt).ToList();
        // No target starts out chosen, so there is no preview until the user picks one, and
        // NeedsTarget reads true whenever Targets is not empty.
        target = null;

        var sources = HookshotSaves.Roots(main.Service.SaveEnv)
            .Where(r => File.Exists(Path.Combine(r, "hookshot_options.ini"))
                   || File.Exists(Path.Combine(r, "language.txt"))).ToList();
        // With two or more candidate folders none is preselected, and with none, sourceFolder also
        // stays null. For example, roots A and B that both hold language.txt give severalSources
        // true and sourceFolder null.
        severalSources = sources.Count > 1;
        sourceFolder = sources.Count == 1 ? sources[0] : null;
        // Builds the starting file list; because target is null, no preview is made yet.
        Refresh();
    }

    public MainViewModel Main { get; }

    public IReadOnlyList<BuildEntry> Targets { get; }
    public bool HasTargets => Targets.Count > 0;
    public bool NoTargets => !HasTargets;

    public string SourcePath => ShownPath.Of(sourceFolder);
    public bool HasSource => sourceFolder != null;
    public string SourceHint => severalSources
        ? Tr.T("Several Hookshot folders have settings. Choose the game folder you want to import from.")
        : Tr.T("Choose your Hookshot game folder, which holds hookshot_options.ini or language.txt.");

    public string TargetPath => ShownPath.Of(Target?.Folder);
    public bool HasTarget => Target != null;
    public bool NeedsTarget => HasTargets && !HasTarget;

    public string FilesText => files.Count == 0 ? ""
        : Tr.F("Files to import: {0}.", string.Join(", ", files));
    public bool HasFiles => files.Count > 0;

    public string BackupText => preview?.Backup == null
        ? Tr.T("There are no matching Longshot files to back up.")
        : Tr.F("Existing files will be backed up in {0}.", ShownPath.Of(preview.Backup));

    public bool HasPreview => preview != null;

    public string SkippedText => preview is { SkippedKeys.Count: > 0 }
        ? Tr.P(preview.SkippedKeys.Count,
            "1 Hookshot option is unknown to Longshot or has a value it does not take, and will be skipped: {1}.",
            "{0} Hookshot options are unknown to Longshot or have a value it does not take, and will be skipped: {1}.",
            string.Join(", ", preview.SkippedKeys))
        : "";
    public bool HasSkipped => preview?.SkippedKeys.Count > 0;

    /// <summary>
    /// The game language Hookshot carries over, when it differs from the
    /// launcher's, so the import makes it the launcher's too and updating this
    /// version keeps it.
    /// </summary>
    private string? LanguageChange
    {
        get
        {
            var carried = preview?.Language;
            if (carried == null) return null;
            var ours = Languages.Normalize(Main.Service.Settings.Language);
            // Returns the carried language only when the launcher's normalized language exists and
            // differs from it. For example, launcher "en" and Hookshot "fr" give "fr", while equal
            // values or a null launcher language give null, so nothing is shown or adopted.
            return ours != null && ours != carried ? carried : null;
        }
    }

    public string LanguageText => LanguageChange == null ? ""
        : Tr.F("The launcher's game language also becomes {0}, so updating this version keeps it. Other versions take it when they are next updated.",
            Tr.T(Languages.NameOf(LanguageChange)));
    public bool HasLanguageText => LanguageChange != null;

    public string? Problem => problem;
    public bool HasProblem => problem != null;
    public Command CopyCommand { get; }

    public bool CanImport => !busy && preview != null;

    public BuildEntry? Target
    {
        get => target;
        // Set returns false for an unchanged value, so selecting the same build again does not
        // rebuild the preview.
        set { if (Set(ref target, value)) Refresh(); }
    }

    public Command BackCommand { get; }
    public Command CloseCommand { get; }
    public Command PickFolderCommand { get; }
    public Command ImportCommand { get; }

    private async Task PickFolderAsync()
    {
        var host = Main.Host;
        // Without a window host there is no folder picker, so the command does nothing.
        if (host == null) return;
        var path = await host.PickFolderAsync(Tr.T("Your Hookshot game folder"), sourceFolder);
        // A cancelled pick keeps the current folder and preview.
        if (path == null) return;
        sourceFolder = path;
        Refresh();
    }

    private void Refresh()
    {
        // Resetting first means a failure below leaves no stale preview, and CanImport stays false
        // until a new preview succeeds.
        problem = null;
        preview = null;
        files = Array.Empty<string>();
        try
        {
            if (sourceFolder != null)
            {
                // The file list is filled even without a target, so the user sees what would be
                // imported before choosing a version.
                files = HookshotSettings.FilesIn(sourceFolder);
                if (Target != null)
                    preview = HookshotSettings.Import(sourceFolder, Target.Folder,
                        Main.Service.SaveEnv.BackupRoot, overwrite: false, dryRun: true,
                        optionsFile: Main.Service.OptionsFileOf(Target.Folder));
            }
        }
        catch (Exception e) when (e is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // Only these three exception kinds become the shown problem; any other exception
            // propagates out of the constructor or the Target setter.
            problem = e.Message;
            LauncherLog.Add("Hookshot settings preview: " + problem);
        }
        Changed();
    }

    private void Import()
    {
        // Also guards direct calls, not just the command's can-execute check.
        if (!CanImport || sourceFolder == null || Target == null) return;
        busy = true;
        problem = null;
        // Raised before the work starts, so CanImport reads false while the import runs.
        Changed();
        try
        {
            // Targets was captured in the constructor, so the build may have gone since then; this
            // turns that case into a SaveFailure that is shown as the problem.
            if (!Main.Service.IsBuilt(Target))
                throw new SaveFailure(Tr.T("This Longshot version is no longer built. Build it before importing settings."),
                    SaveRefusal.Other);
            // Hookshot's game language becomes the launcher's too, so updating
            // this version later keeps it.
            var adopt = LanguageChange;
            var copy = HookshotSettings.Import(sourceFolder, Target.Folder,
                Main.Service.SaveEnv.BackupRoot, overwrite: true, dryRun: false,
                optionsFile: Main.Service.OptionsFileOf(Target.Folder));
            // The language is adopted only if the real import carried the same language the
            // preview did.
            if (adopt != null && copy.Language == adopt)
            {
                Main.Service.Settings.Language = adopt;
                // A failed save is ignored: the in-memory language stays set and the import stays
                // done.
                try { Main.Service.SaveSettings(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* never undoes the import */ }
            }
            Main.Modal = null;
            Main.ShowToast(copy.Backup == null
                ? Tr.F("Imported Hookshot settings into {0}.", Target.Name)
                : Tr.F("Imported Hookshot settings into {0}. The earlier files are in {1}.",
                    Target.Name, ShownPath.Of(copy.Backup)));
            Main.Home.Refresh();
        }
        catch (Exception e) when (e is SaveFailure or IOException or UnauthorizedAccessException)
        {
            // When the failure names a backup, its path is appended so the user can find the
            // earlier files.
            problem = e is SaveFailure f && f.Backup != null
                ? Tr.Sentences(e.Message, Tr.F("Backup: {0}.", ShownPath.Of(f.Backup)))
                : e.Message;
            LauncherLog.Add("Hookshot settings import: " + problem);
        }
        finally { busy = false; Changed(); }
    }

    private void Changed()
    {
        RaiseAll(nameof(SourcePath), nameof(HasSource), nameof(TargetPath), nameof(HasTarget),
            nameof(NeedsTarget), nameof(FilesText), nameof(HasFiles), nameof(BackupText),
            nameof(HasPreview), nameof(SkippedText), nameof(HasSkipped), nameof(LanguageText),
            nameof(HasLanguageText),
            nameof(Problem), nameof(HasProblem), nameof(CanImport));
        // Refreshes ImportCommand's enabled state along with the raised properties.
        ImportCommand.Changed();
    }
}
