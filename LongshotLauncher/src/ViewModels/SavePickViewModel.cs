using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LongshotLauncher.Core;
using static LongshotLauncher.Core.Tr;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// The emulator the saves come from or go to, and, for a zip, the file.
/// </summary>
public sealed class SavePickViewModel : ViewModelBase
{
    public SavesViewModel Page { get; }
    public SaveMode Mode { get; }
    public IReadOnlyList<Option> Options { get; }
    public Command GoCommand { get; }
    public Command CancelCommand { get; }

    public string Title => Mode != SaveMode.Import
        ? T("Export to which emulator?")
        : T("Import from which emulator?");

    public string Sub => Mode != SaveMode.Export
        ? T("Its saves replace the ones every build uses, after a backup.")
        : T("The saves every build uses replace the ones there, after a backup.");

    public SavePickViewModel(SavesViewModel page, SaveMode mode)
    {
        Page = page;
        Mode = mode;
        var now = DateTime.Now;
        var main = page.Main;
        // A found emulator shows its profile count when it has more than one, and otherwise
        // describes its first profile. A found emulator therefore needs at least one profile.
        // Waiting marks any profile with a commit still pending.
        Options = page.Emulators
            .Select(e => new Option(
                this, e.Owner, e.Display.Replace(" / ", ", "),
                e.Found ? "" : T("Not found on this PC"),
                !e.Found ? ""
                    : e.Profiles.Count > 1
                        ? P(e.Profiles.Count, "1 profile", "{0} profiles")
                        : SaveText.Long(SaveViews.Describe(e.Profiles[0]), now),
                e.Found,
                channel: null,
                waiting: e.Profiles.Any(p => Saves.PendingCommit(p.Path) != null)))
            .Append(new Option(
                this, "folder", T("Another folder…"),
                mode != SaveMode.Import
                    ? T("A portable emulator's user folder, or any folder")
                    : T("A folder holding account.sav and slot folders, or one above it"),
                "", true))
            .Append(new Option(
                this, "zip", T("A .zip file…"),
                mode == SaveMode.Import
                    ? T("A .zip of saves the launcher made, or of a save folder")
                    : T("One file to keep or to send: the whole save folder, as it is"),
                "", true))
            .ToList();
        GoCommand = new Command(() => GoAsync(), () => CanGo);
        // Pick is set only after GoCommand and Options exist, because its setter walks Options and
        // calls GoCommand.Changed(). The folder and zip cards are always enabled, so a first pick
        // is always found.
        Pick = Options.FirstOrDefault(o => o.Enabled)?.Key;
        CancelCommand = new Command(() => main.Modal = null);
    }

    /// <summary>One card, carrying its own full line so nothing truncates it.</summary>
    public sealed class Option : ViewModelBase
    {
        private readonly SavePickViewModel owner;
        public Option(SavePickViewModel owner, string key, string name, string about,
                      string right, bool enabled, string? channel = null, bool waiting = false)
        {
            this.owner = owner;
            this.Key = key;
            this.Name = name;
            this.About = about;
            this.Right = right;
            this.Enabled = enabled;
            this.Channel = channel;
            this.Waiting = waiting;
        }
        public string Key { get; }
        public string Name { get; }
        public string About { get; }
        public bool HasAbout => About.Length > 0;
        public string Right { get; }
        public bool Enabled { get; }
        public bool Dim => !Enabled;
        /// <summary>"stable" or "nightly", the mark drawn with the name; null where there is none.</summary>
        public string? Channel { get; }
        public bool HasChannel => Channel != null;
        public bool IsRelease => Channel == "stable";
        public bool IsNightly => Channel == "nightly";
        /// <summary>The emulator is holding its saves back until the game is closed.</summary>
        public bool Waiting { get; }

        public bool IsPicked
        {
            get => owner.Pick == Key;
            // Unchecking a card never clears the pick. Only checking another card moves it.
            set { if (value) owner.Pick = Key; }
        }
        public void Changed() => Raise(nameof(IsPicked));
    }

    /// <summary>One folder an emulator has, with what is in it.</summary>
    public sealed class ProfileOption : ViewModelBase
    {
        private readonly SavePickViewModel owner;
        private readonly SaveProfile profile;
        private readonly string summary;
        public ProfileOption(SavePickViewModel owner, SaveProfile p, string summary)
        {
            this.owner = owner;
            profile = p;
            this.summary = summary;
        }
        public string Id => profile.Id;
        /// <summary>
        /// Long ids keep their first 8 and last 4 characters. A 20-character "0123456789abcdef0123"
        /// shows as "01234567…0123".
        /// </summary>
        public string Name => F("Profile {0}", profile.Id.Length <= 16
            ? profile.Id
            : profile.Id[..8] + "…" + profile.Id[^4..]);
        public string Summary => summary;
        public bool IsPicked
        {
            get => owner.Profile == profile.Id;
            set { if (value) owner.Profile = profile.Id; }
        }
        public void Changed() => Raise(nameof(IsPicked));
    }

    public IReadOnlyList<ProfileOption> Profiles
    {
        get => profiles;
        private set { profiles = value; RaiseAll(nameof(Profiles), nameof(HasProfiles), nameof(ProfileHint)); }
    }
    private IReadOnlyList<ProfileOption> profiles = System.Array.Empty<ProfileOption>();
    public bool HasProfiles => profiles.Count > 0;
    public string ProfileHint
    {
        get
        {
            var set = PickedSet;
            return set == null ? "" :
                P(set.Profiles.Count, "{1} has saves in 1 profile. Pick the one you play on.",
                    "{1} has saves in {0} profiles. Pick the one you play on.", set.Display.Replace(" / ", ", "));
        }
    }
    private string? profile;
    public string? Profile
    {
        get => profile;
        set
        {
            if (!Set(ref profile, value)) return;
            foreach (var x in profiles) x.Changed();
            Raise(nameof(CanGo));
            GoCommand.Changed();
        }
    }
    /// <summary>One choice at a time, and what the list shows agrees.</summary>
    public string? Pick
    {
        get => pick;
        set
        {
            if (!Set(ref pick, value)) return;
            foreach (var o in Options) o.Changed();
            var set = PickedSet;
            // The profile list appears only when there are two or more profiles. With one profile
            // it is chosen at once, and with none the choice is cleared.
            Profiles = set?.Profiles is { Count: > 1 } ps
                ? ps.Select(p => new ProfileOption(this, p, SaveText.Long(Saves.Describe(p.Path), DateTime.Now))).ToList()
                : System.Array.Empty<ProfileOption>();
            // The field is set directly, bypassing Profile's setter, so the next line raises
            // Profile itself.
            profile = set?.Profiles is { Count: 1 } c ? c[0].Id : null;
            RaiseAll(nameof(Profile), nameof(CanGo));
            GoCommand.Changed();
        }
    }
    private string? pick;
    /// <summary>
    /// The folder and zip cards have no PickedSet, so for them only a pick is needed. An emulator
    /// with several profiles also needs one chosen.
    /// </summary>
    public bool CanGo => pick != null && (PickedSet?.Profiles is not { Count: > 1 } || profile != null);

    /// <summary>The picked emulator, whether found or not, because its folder is what we work from.</summary>
    private SaveSet? PickedSet => Page.Emulators.FirstOrDefault(e => e.Owner == pick);

    private async Task GoAsync()
    {
        var main = Page.Main;
        var op = new SaveOp { Mode = Mode };
        if (pick == "zip")
        {
            if (main.Host is not { } host) return;
            string? zip = Mode != SaveMode.Import
                ? await host.PickSaveFileAsync(T("Save the saves as"),
                      SaveArchive.DefaultName(DateTime.Now), ["*.zip"])
                : await host.PickFileAsync(T("The .zip file with the saves"), ["*.zip"]);
            // A cancelled file dialog returns here with the modal still open, so the user can pick
            // again.
            if (zip == null) return;
            op.Zip = zip;
        }
        else if (pick == "folder")
        {
            if (main.Host is not { } host) return;
            var folder = await host.PickFolderAsync(
                Mode != SaveMode.Import ? T("The folder to export to") : T("The folder with the saves"), null);
            if (folder == null) return;
            op.Folder = folder;
        }
        else
        {
            op.Set = PickedSet;
            // The emulator's folder is used even when it was not found, since the look-up starts
            // from it.
            op.Folder = PickedSet?.Folder;
            op.Profile = profile;
        }
        // The modal is closed before navigating, so it does not stay over the confirmation page.
        main.Modal = null;
        main.Navigate(new SavesConfirmViewModel(Page, op));
    }
}

/// <summary>
/// What will happen, stated as what happens to saves. This is the last page before the copy.
/// </summary>
public sealed class SavesConfirmViewModel : ViewModelBase
{
    public SavesViewModel Page { get; }
    public SaveOp Op { get; }
    public SaveSide From { get; private set; } = null!;
    public SaveSide To { get; private set; } = null!;
    public IReadOnlyList<SlotViewModel> FromSlots => SaveViews.Slots(From.Slots);
    public IReadOnlyList<SlotViewModel> ToSlots => SaveViews.Slots(To.Slots);
    public bool FromEmpty => From.Slots.Count == 0;
    public bool ToEmpty => To.Slots.Count == 0;
    public string FromWhere => SaveViews.Short(From.Where);
    public string ToWhere => SaveViews.Short(To.Where);
    /// <summary>Where the backup will be.</summary>
    public string? Backup { get; private set; }
    public string? Problem { get; private set; }
    private LauncherService Service => Page.Main.Service;

    public SavesConfirmViewModel(SavesViewModel page, SaveOp op)
    {
        Page = page;
        Op = op;
        BackCommand = new Command(() =>
        {
            // Op is forgotten on the way back, as after a finished import. A restore goes back to
            // the backups list, and everything else to the saves page.
            op.Forget();
            page.Main.Navigate(op.Backup != null ? new BackupsViewModel(page) : page);
        });
        // Run stays off while there is a Problem or either side has no Path, which is how every
        // failed check in Refresh blocks the copy.
        RunCommand = new Command(Run, () => Problem == null && From.Path != null && To.Path != null);
        // Refresh must run before anything reads From or To, which start as null!.
        Refresh();
    }

    public string Title => Op.Mode switch
    {
        SaveMode.Import => F("Import saves from {0}", From.Name),
        SaveMode.Restore when Op.Backup is { Kind: BackupKind.Export }
            => F("Restore {0}'s old save into Longshot", BackupsViewModel.OtherOf(Op.Backup)),
        SaveMode.Restore => T("Restore saves from a backup"),
        _ => F("Export saves to {0}", To.Name),
    };
    public string Sub => F("Check what gets replaced. Nothing changes until you choose {0}.", Op.Verb);
    public string Verb => Op.Verb;

    /// <summary>A zip export writes one file and changes nothing a game reads.</summary>
    public bool ZipExport => Op.Zip != null && Op.Mode == SaveMode.Export;
    /// <summary>
    /// A zip export replaces something only when the file already exists.
    /// </summary>
    public bool ToReplaced => !ZipExport || File.Exists(Op.Zip);

    /// <summary>A folder taken as it is.</summary>
    public bool WholeImport => Op.Zip != null && Op.Mode == SaveMode.Import
                               && Op.Unpacked is { Whole: true };

    public string Replaced
    {
        get
        {
            if (ZipExport)
                return F(File.Exists(Op.Zip)
                    ? "{0} is written over with Longshot's whole save folder: every slot, the game's settings, and every other file in it."
                    : "A new file, {0}, with Longshot's whole save folder: every slot, the game's settings, and every other file in it.", To.Name);
            if (WholeImport)
                return F(Op.KeepSettings
                    ? "Replaced: Longshot's whole save folder ({0}) and every file in it, its game settings (option.sav) kept."
                    : "Replaced: Longshot's whole save folder ({0}) and every file in it, its game settings (option.sav) too.",
                    To.Slots.Count == 0 ? T("nothing saved yet") : SaveText.Long(To.Slots, DateTime.Now));
            // Keeping the settings means option.sav is never named as replaced, whatever the
            // source holds.
            bool account = FromHas("account.sav"), option = !Op.KeepSettings && FromHas("option.sav");
            return account && option ? F("Replaced in {0}: {1}, its account.sav, and its game settings (option.sav).", To.Name, ToSaves)
                 : account ? F("Replaced in {0}: {1} and its account.sav. Its game settings (option.sav) stay as they are.", To.Name, ToSaves)
                 : option ? F("Replaced in {0}: {1} and its game settings (option.sav). Its account.sav stays as it is.", To.Name, ToSaves)
                 :     F("Replaced in {0}: {1}. Its account.sav and its game settings (option.sav) stay as they are.", To.Name, ToSaves);
        }
    }

    /// <summary>What the target holds now, named, or told that it holds nothing.</summary>
    private string ToSaves => To.Slots.Count == 0 ? T("nothing saved yet") : SaveText.Long(To.Slots, DateTime.Now);

    /// <summary>
    /// With no source path, the file is taken as present, so the text names more as replaced rather
    /// than less.
    /// </summary>
    private bool FromHas(string file) => From.Path == null || File.Exists(Path.Combine(From.Path, file));
    public string KeepLabel => F("Keep {0}'s own game settings (option.sav)", To.Name);
    public string KeepHint => Op.KeepSettings
        ? T("Its camera, text speed and other game options stay as they are.")
        : Op.Mode == SaveMode.Restore
              ? T("Camera, text speed and other game options from the backup replace them.")
              : F("Camera, text speed and other game options from {0} replace them.", From.Name);

    /// <summary>Offered only where both sides have a game settings file.</summary>
    public bool KeepVisible => !ZipExport
                               && To.Path != null && File.Exists(Path.Combine(To.Path, "option.sav"))
                               && (WholeImport || FromHas("option.sav"));
    public bool KeepSettings { get => Op.KeepSettings;
                               // Only the texts are raised here. The backup shown stays what
                               // Refresh worked out.
                               set { Op.KeepSettings = value; RaiseAll(nameof(KeepSettings), nameof(Replaced), nameof(KeepHint)); } }

    public string BackupLine => ZipExport ? T("Nothing in your saves is changed.")
                              : Backup != null ? F("Backup first, to {0}", ShownPath.Of(Backup))
                              : Problem ?? T("Nothing there yet to back up.");

    /// <summary>
    /// Where Display holds a '/', the wording names no single emulator.
    /// </summary>
    public string CloseFirst => Op.Set == null ? T("Close the game first.")
                              : Op.Set.Display.Contains('/') ? T("Close the game and the emulator first.")
                              : F("Close the game and {0} first.", Op.OtherName);

    public Command BackCommand { get; }
    public Command RunCommand { get; }

    /// <summary>Longshot's own folder, as the copy is to leave it.</summary>
    private SaveSide LongshotSide()
    {
        var path = Op.IntoLongshot
            ? Saves.ImportTarget(Page.Env)
            : Saves.Pick(Saves.Shared(Page.Env).Profiles, "Longshot", null).Path;
        return new SaveSide("Longshot", path, Saves.Describe(path), path);
    }

    /// <summary>Where both sides stand now, and where the safeguard would go if something were overwritten.</summary>
    private void Refresh()
    {
        Problem = null;
        SaveSide other;
        if (Op.Backup is { } backup)
        {
            // A backup folder that is gone gives a null Path, so Run stays off.
            other = Directory.Exists(backup.Path)
                ? new SaveSide(BackupsViewModel.What(backup), backup.Path, Saves.Describe(backup.Path), backup.Path)
                : new SaveSide(BackupsViewModel.What(backup), backup.Path, [], Path: null);
        }
        else if (Op.Zip != null)
        {
            other = ZipSide();
        }
        else
        {
            try
            {
                // Export looks for a target, while import and restore look for existing saves.
                var (why, profiles) = Op.Mode == SaveMode.Export
                    ? Saves.ExportTarget(Op.Program, Op.Folder, Page.Env)
                    : Saves.Locate(Op.Program, Op.Folder, Page.Env);
                var pick = Saves.Pick(profiles, Op.OtherName, Op.Profile);
                // The profile is named only when there is a choice. Math.Min keeps a short id from
                // throwing: "abc" shows as "(profile abc…)".
                other = new SaveSide(Op.OtherName,
                    pick.Path + (profiles.Count > 1 ? F(" (profile {0}…)", pick.Id[..Math.Min(8, pick.Id.Length)]) : ""),
                    Saves.Describe(pick.Path), pick.Path, ChoosesProfile: true);
            }
            catch (SaveFailure ex)
            {
                // The picker should never let this through, but a folder can change while the page is open.
                Problem = ex.Message;
                // A failed look-up leaves a null Path, keeping Run off until the page is built
                // again.
                other = new SaveSide(Op.OtherName, Op.Folder ?? "", [], Path: null, ChoosesProfile: true);
            }
        }
        SaveSide longshot;
        try { longshot = LongshotSide(); }
        catch (SaveFailure ex) { Problem = ex.Message;
            longshot = new SaveSide("Longshot", Page.Env.SaveFolder, [], Path: null); }

        (From, To) = Op.IntoLongshot ? (other, longshot) : (longshot, other);
        if (WholeImport && From.Path != null)
        {
            // This is the same call Run makes, but with its last flag true rather than false. Only
            // its Backup is kept here, to show where the backup will go. Any failure it throws
            // becomes Problem, which disables Run.
            try
            {
                var copied = SaveArchive.ImportWhole(Op.Unpacked!, Page.Env, Op.KeepSettings, true);
                Backup = copied.Backup;
            }
            catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
            { Problem = ex.Message; }
        }
        else if (From.Path != null && To.Path != null && !ZipExport)
        {
            try
            {
                // This is the same copy Run makes, but with the trailing flags true rather than
                // false. Only Backup is kept from it. Any failure it throws becomes Problem, which
                // disables Run.
                var copy = Saves.Copy(
                    From.Path, To.Path, Page.Env.BackupRoot,
                    Op.Mode == SaveMode.Import ? "import" : Op.Mode == SaveMode.Restore ? "restore" : "export",
                    Op.Program.Name, Op.KeepSettings, true, true);
                Backup = copy.Backup;
            }
            catch (Exception ex) when (ex is SaveFailure or IOException or UnauthorizedAccessException)
            { Problem = ex.Message; }
        }
    }

    /// <summary>The zip's end of the operation, with the zip standing for one folder.</summary>
    private SaveSide ZipSide()
    {
        var file = Op.Zip!;
        var name = Path.GetFileName(file);
        if (Op.Mode == SaveMode.Export)
            return new(name, file, File.Exists(file) ? SaveArchive.Read(file).Slots : [], file, true);

        // Unpacked once while the page evaluates, handed on to the import itself so the
        // unpacking is not repeated there.
        Op.Forget();
        var unpacked = SaveArchive.Unpack(file);
        if (!unpacked.Valid)
        {
            Problem = F("This .zip can't be imported: {0}. Nothing was copied.",
                string.Join("; ", unpacked.Problems));
            // A null Path here disables Run. The problems are joined with "; " so the message
            // stays one line.
            return new(name, file, SaveArchive.Read(file).Slots, null, true);
        }
        Op.Unpacked = unpacked;
        // A whole-folder zip is described from that one subfolder inside the unpacked folder, not
        // from the folder itself.
        return new(name, file, Saves.Describe(unpacked.Whole
            ? Path.Combine(unpacked.Folder, Saves.LongshotId)
            : unpacked.Folder), unpacked.Folder, true);
    }

    private void Run()
    {
        var main = Page.Main;
        try
        {
            if (ZipExport)
            {
                var written = SaveArchive.ExportSave(Page.Env.SaveFolder, Op.Zip!, Service.OwnTag);
                main.Navigate(new SavesResultViewModel(this, SaveResult.Done, null,
                    written.Skipped.Count > 0 ? F("Left out, being links: {0}.", string.Join(", ", written.Skipped)) : null));
                return;
            }

            if (WholeImport)
            {
                var copied = SaveArchive.ImportWhole(Op.Unpacked!, Page.Env, Op.KeepSettings, false);
                Op.Forget();
                main.Navigate(new SavesResultViewModel(this, SaveResult.Done, copied.Backup));
                return;
            }

            // This compares against the target Refresh saw. If Longshot's save location moved
            // since then, the page is refused rather than copied to a place the user never
            // reviewed.
            if (Op.IntoLongshot && Saves.ImportTarget(Page.Env) != To.Path)
                throw new SaveFailure(T("Longshot's save location changed. Go back and review the import again."),
                    SaveRefusal.Other);
            if (Op.Backup is { } restoring)
            {
                var back = SaveBackups.Restore(restoring, Page.Env, Op.KeepSettings, false);
                main.Navigate(new SavesResultViewModel(this, SaveResult.Done, back.Backup));
                return;
            }

            var copy = Saves.ImportExport(Op.Mode == SaveMode.Import, Op.Program, Op.Unpacked?.Folder ?? Op.Folder,
                Page.Env, Op.Profile, Op.KeepSettings, false, false);
            // Forget comes only after success. A failed run keeps Op as it is, so Retry can run
            // the same copy with the same unpacked zip.
            Op.Forget();
            // Told about only after it worked, so a refused import costs nothing, and only the
            // first time, because after it the offer on the home page has gone for good.
            if (Op.Mode == SaveMode.Import && Op.Program.Name == "nx2navi")
            {
                Service.Settings.Nx2naviSavesAsked = true;
                // A settings file that can't be written is ignored. The flag is still set in
                // memory and the offer is still taken off the home page.
                try { Service.SaveSettings(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                main.Home.Nx2naviOffer = null;
            }
            main.Navigate(new SavesResultViewModel(this, SaveResult.Done, copy.Backup));
        }
        catch (SaveFailure ex)
        {
            // Only a running game and a pending write get their own result pages. Every other
            // refusal counts as a failure, with any backup already made passed on.
            var state = ex.Reason switch
            {
                SaveRefusal.Running => SaveResult.Running,
                SaveRefusal.Waiting => SaveResult.Waiting,
                _ => SaveResult.Failed,
            };
            main.Navigate(new SavesResultViewModel(this, state, ex.Backup, ex.Message, ex.Who));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { main.Navigate(new SavesResultViewModel(this, SaveResult.Failed, null, ex.Message)); }
    }

    /// <summary>Runs the same copy again.</summary>
    public void Retry() => Run();

    /// <summary>What is in the target now.</summary>
    public IReadOnlyList<SaveSlot> TargetSlotsNow()
        => To.Path == null ? Array.Empty<SaveSlot>()
                           : ZipExport ? SaveArchive.Read(To.Path).Slots : Saves.Describe(To.Path);
}
