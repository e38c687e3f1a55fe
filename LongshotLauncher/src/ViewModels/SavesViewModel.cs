/*
 * Builds the saves screen's view models. SavesViewModel.Reload asks the service for the shared
 * Longshot slots, each emulator's save set, whether the slot editor can run, and the backups. It
 * turns these into group and location rows, slot view models and slot rows, then raises change
 * notices for every derived property. Reload must run again whenever saves change, because the
 * lists and the commands' enabled state depend on it. SaveViews holds the path and slot formatting
 * helpers. SaveOp carries one import, export or restore, and picks its program and display name
 * from Backup, Zip or Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels
{
	public sealed record SlotViewModel(int Number, string Name, string Saved);

	public sealed class SlotRowViewModel
	{
		public SlotRowViewModel(SlotViewModel slot, Command progress, string? why)
		{
			Slot = slot;
			ProgressCommand = progress;
			Why = why;
		}

		public SlotViewModel Slot { get; }

		public int Number => Slot.Number;
		public string Name => Slot.Name;
		public string Saved => Slot.Saved;

		public Command ProgressCommand { get; }
		/// <summary>
		/// Holds the reason the progress command is unavailable, or null when it can run.
		/// </summary>
		public string? Why { get; }
	}

	internal static class SaveViews
	{
		/// <summary>
		/// Shortens a shown path longer than 34 characters to its first segment, an ellipsis and
		/// its last two segments. For example, "C:\Users\a\AppData\Roaming\Game\saves" (37
		/// characters) becomes "C:\…\Game\saves". A long path with three or fewer segments is
		/// returned whole.
		/// </summary>
		public static string Short(string p)
		{
			p = ShownPath.Of(p);
			if (p.Length <= 34)
			{
				return p;
			}

			// Splits on '/' if the path contains any, otherwise on '\'.
			var s = p.Contains('/') ? '/' : '\\';
			var bits = p.Split(s);
			return bits.Length <= 3
				? p
				: bits[0] + s + "…" + s + string.Join(s, bits[^2..]);
		}

		/// <summary>
		/// Makes the same view model as Slot for each slot. The number comes from the slot name,
		/// and the time is empty when the slot has never been saved.
		/// </summary>
		public static IReadOnlyList<SlotViewModel> Slots(IReadOnlyList<SaveSlot> slots)
			=> slots.Select(s => new SlotViewModel(
				SaveText.Number(s.Name),
				Tr.F("Slot {0}", SaveText.Number(s.Name)),
				s.Saved is { } t ? Durations.When(t, DateTime.Now) : "")).ToList();

		/// <summary>
		/// A missing profile gives an empty slot list, so the summary still has something to
		/// describe.
		/// </summary>
		public static IReadOnlyList<SaveSlot> Describe(SaveProfile? p)
			=> p is null ? Array.Empty<SaveSlot>() : Saves.Describe(p.Path);

		public static SlotViewModel Slot(SaveSlot s)
			=> new(
				SaveText.Number(s.Name),
				Tr.F("Slot {0}", SaveText.Number(s.Name)),
				s.Saved is { } t ? Durations.When(t, DateTime.Now) : "");
	}

	public sealed class SavesViewModel : ViewModelBase
	{
		public SavesViewModel(MainViewModel main)
		{
			Main = main;

			ImportCommand = new Command(() => Main.Modal = new SavePickViewModel(this, SaveMode.Import));

			// Export is offered only when the shared folder has slots. Reload re-raises this
			// check.
			ExportCommand = new Command(
				() => Main.Modal = new SavePickViewModel(this, SaveMode.Export),
				() => Slots.Count > 0);

			HookshotCommand = new Command(() => Main.Modal = new HookshotImportViewModel(Main));
			// The backups page opens only when there is at least one backup.
			BackupsCommand = new Command(
				() => Main.Navigate(new BackupsViewModel(this)),
				() => Backups.Count > 0);
			DoneCommand = new Command(Main.ShowHome);
			OpenFolderCommand = new Command(OpenFolder);
			// Fills every list before the view binds, so the Slots and Backups checks above have
			// data.
			Reload();
		}

		public MainViewModel Main { get; }
		public Command HookshotCommand { get; }
		private LauncherService Service => Main.Service;
		public SaveEnvironment Env => Service.SaveEnv;

		public IReadOnlyList<SaveRowViewModel> Rows { get; private set; } = Array.Empty<SaveRowViewModel>();
		public IReadOnlyList<SlotViewModel> Slots { get; private set; } = Array.Empty<SlotViewModel>();
		public IReadOnlyList<SlotRowViewModel> SlotRows { get; private set; } = Array.Empty<SlotRowViewModel>();

		// Says why the slots cannot be edited, when they cannot.
		public string? EditorNote { get; private set; }
		public bool HasEditorNote => EditorNote is not null;
		public IReadOnlyList<SaveSet> Emulators { get; private set; } = Array.Empty<SaveSet>();

		public bool HasSlots => Slots.Count > 0;
		public bool NoSlots => Slots.Count == 0;
		public string Sub => Tr.T("All your Longshot versions share these saves.");
		public string EmptyHint => Tr.T("Import saves from an emulator or Hookshot. They will be available to every Longshot version.");
		public string SlotCount => Tr.P(Slots.Count, "1 save slot", "{0} save slots");

		/// <summary>
		/// Leaves out group headers, the shared row and dimmed emulators that were not found.
		/// </summary>
		public IReadOnlyList<SaveRowViewModel> OtherSaves
			=> Rows.Where(r => r.IsRow && !r.IsThis && !r.Dim).ToList();

		public bool HasOtherSaves => OtherSaves.Count > 0;
		public string OtherSavesLabel => Tr.F("Other save locations ({0})", OtherSaves.Count);

		public string ExportHint => HasSlots
			? Tr.T("Send to an emulator, a folder or a .zip")
			: Tr.T("Play or import saves to enable export");

		public Command ImportCommand { get; }
		public Command ExportCommand { get; }
		public Command DoneCommand { get; }
		public Command BackupsCommand { get; }

		public Command OpenFolderCommand { get; }

		public string SaveFolderShown => ShownPath.Of(Env.SaveFolder);

		/// <summary>
		/// Creates the folder first so the host opens an existing path. If that fails, a toast
		/// reports it and nothing opens. A null host skips opening.
		/// </summary>
		private void OpenFolder()
		{
			try
			{
				Directory.CreateDirectory(Env.SaveFolder);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Main.ShowToast(Tr.F("The saves folder could not be made: {0}", e.Message));
				return;
			}

			Main.Host?.Open(Env.SaveFolder);
		}

		/// <summary>
		/// The date in the hint is taken from the first entry of Backups.
		/// </summary>
		public string BackupsHint => Backups.Count == 0
			? Tr.T("None yet: every copy makes one first")
			: Tr.P(Backups.Count, "1 backup, made {1}", "{0} backups, the newest {1}",
				Durations.When(Backups[0].When, DateTime.Now));

		public IReadOnlyList<BackupSave> Backups { get; private set; } = Array.Empty<BackupSave>();

		public void Reload()
		{
			var now = DateTime.Now;
			var rows = new List<SaveRowViewModel>
			{
				new() { IsGroup = true, Name = "Longshot", First = true },
			};

			// One read of the shared slots feeds the summary row, Slots and SlotRows alike.
			var shared = Service.SaveSlots();
			rows.Add(new SaveRowViewModel
			{
				Name = Tr.T("Every build"),
				Shared = true,
				IsThis = true,
				Where = SaveViews.Short(Saves.ShownProfile(Env) ?? Env.SaveFolder),
				Summary = SaveText.Long(shared, now),
			});

			rows.Add(new SaveRowViewModel { IsGroup = true, Name = Tr.T("Emulators and ports") });
			Emulators = Saves.Emulator(Env);
			foreach (var e in Emulators)
			{
				// A missing emulator gets a dimmed row with no summary or profile count.
				if (!e.Found)
				{
					// On its own line rather than folded into the name, which is too long otherwise.
					rows.Add(new SaveRowViewModel
					{
						Name = e.Display.Replace(" / ", ", "),
						Where = Tr.T("Not found on this PC"),
						Dim = true,
					});
					continue;
				}

				// The summary covers only the first profile. Waiting is set if any profile has a
				// pending commit. The profile count is shown only when there are two or more.
				rows.Add(new SaveRowViewModel
				{
					Name = e.Display.Replace(" / ", ", "),
					Where = SaveViews.Short(e.Folder ?? ""),
					Profiles = e.Profiles.Count > 1 ? Tr.P(e.Profiles.Count, "1 profile", "{0} profiles") : null,
					Waiting = e.Profiles.Any(p => Saves.PendingCommit(p.Path) is not null),
					Summary = SaveText.Long(SaveViews.Describe(e.Profiles[0]), now),
				});
			}

			// Flags each row that directly follows a group header, such as "Every build" after
			// "Longshot". The loop starts at 1 because the first row has nothing before it.
			for (var j = 1; j < rows.Count; j++)
			{
				rows[j].AfterGroup = rows[j - 1].IsGroup;
			}

			Rows = rows;
			Slots = SaveViews.Slots(shared);

			var (editing, why) = Service.SaveEditor();
			// When the editor is unavailable, its reason replaces the per-slot
			// missing-progress.sav message on every row.
			var note = editing is null ? SaveEditing.Say(why) : null;
			SlotRows = shared.Select(s =>
			{
				var slot = SaveViews.Slot(s);
				// The null-forgiving editing is reached only when the check allows it, meaning an
				// editor exists and the slot has a saved file.
				var progress = new Command(
					() => Main.Navigate(new SaveEditorViewModel(this, editing!, s.Name)),
					() => editing is not null && s.Saved is not null);

				return new SlotRowViewModel(slot, progress,
					note ?? (s.Saved is null ? Tr.T("This slot has no progress.sav yet.") : null));
			}).ToList();
			// The note is hidden when there are no slots to explain it for.
			EditorNote = shared.Count > 0 ? note : null;

			Backups = SaveBackups.List(Env);
			// Backups was just replaced, so the command re-evaluates its enabled check.
			BackupsCommand.Changed();

			RaiseAll(nameof(Backups), nameof(BackupsHint),
				nameof(Rows), nameof(Slots), nameof(HasSlots), nameof(NoSlots), nameof(SlotCount),
				nameof(OtherSaves), nameof(HasOtherSaves), nameof(OtherSavesLabel),
				nameof(ExportHint), nameof(SlotRows), nameof(EditorNote), nameof(HasEditorNote));
			// Slots was replaced, so export re-checks whether it can run.
			ExportCommand.Changed();
		}
	}

	// One side of a copy, as much as either place can be told about it.
	public sealed record SaveSide(string Name, string Where, IReadOnlyList<SaveSlot> Slots, string? Path, bool ChoosesProfile = false);

	public sealed class SaveOp
	{
		public SaveMode Mode { get; init; }

		public SaveSet? Set { get; set; }
		public string? Folder { get; set; }
		public string? Profile { get; set; }
		public BackupSave? Backup { get; init; }

		public bool KeepSettings { get; set; }
		public string? Zip { get; set; }
		public UnpackedSaves? Unpacked { get; set; }

		/// <summary>
		/// Both Import and Restore write into Longshot. Only Export goes out.
		/// </summary>
		public bool IntoLongshot => Mode != SaveMode.Export;

		public string Verb => Mode switch
		{
			SaveMode.Import => Tr.T("Import"),
			SaveMode.Restore => Tr.T("Restore"),
			_ => Tr.T("Export"),
		};

		/// <summary>
		/// Precedence is backup, then zip, then emulator set, and the plain folder otherwise. The
		/// same order is used for OtherName.
		/// </summary>
		public SaveProgram Program => Backup is not null
			? SaveBackups.Program
			: Zip is not null
			? Saves.Zip
			: Set is not null
				? Saves.Named(Set.Owner)
				: Saves.Folder;

		public string OtherName => Backup is not null
			? BackupsViewModel.What(Backup)
			: Zip is not null
			? Path.GetFileName(Zip)
			: Set is not null
				? Set.Display.Replace(" / ", ", ")
				: Tr.T("the folder");

		/// <summary>
		/// Disposes the unpacked archive and clears the reference, so a second call does nothing.
		/// </summary>
		public void Forget()
		{
			Unpacked?.Dispose();
			Unpacked = null;
		}
	}
}
