using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>The places an install writes to outside the library folder, tied together.</summary>
/// <param name="Program">where the launcher is put to run from</param>
/// <param name="StartMenuLink">the shortcut in the user's Start menu</param>
/// <param name="Home">the app's data - identical to <c>LauncherHome.Resolve(...).Root</c></param>
public sealed record InstallPlaces(string Program, string StartMenuLink, string Home)
{
	/// <summary>Where the launcher is put on this machine.</summary>
	/// <param name="getenv">for a test to give the folders its own - as in <see cref="LauncherHome.Resolve"/></param>
	/// <returns>the program, the Start menu shortcut to it and the folder its data is in</returns>
	/// <seealso cref="Installer.Register">what is done with it</seealso>
	public static InstallPlaces Of(Func<string, string?>? getenv = null)
	{
		getenv ??= Environment.GetEnvironmentVariable;
		var appdata = getenv("APPDATA");
		// An APPDATA that is unset or empty falls back to the roaming folder Windows reports, so a
		// test's getenv can leave it out.
		var roaming = appdata is { Length: > 0 } ? appdata : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		var startmenu = Path.Combine([roaming, "Microsoft", "Windows", "Start Menu", "Programs", "Longshot Launcher.lnk"]);
		return new InstallPlaces(LauncherLayout.InstalledExe(getenv), startmenu, LauncherHome.Resolve(Platform.Windows, getenv).Root);
	}

	/// <summary>The folder the program is in - what its entry's <c>InstallLocation</c> names</summary>
	public string Folder => Path.GetDirectoryName(Program)!;
}

/// <summary>
/// Installing the launcher - writing it outside the library folder - and taking it off again, with the folders, the shortcut and the registry given to them.
/// <para>
/// The install copies the running program into place, writes the entry in HKCU's uninstall list under <c>LongshotLauncher</c>, which is what <b>Apps &amp; features</b> shows with an uninstall behind it, and then makes the shortcut. An uninstall takes the shortcut and the entry off first. <c>Refresh</c> writes the entry again with the version brought up to date, and remakes the shortcut when the shown version changed.
/// </para>
/// An install already at a version above the running one is kept: the version decides, and only upwards.
/// </summary>
public static class Installer
{
	/// <summary>The launcher's key in the uninstall list.</summary>
	public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LongshotLauncher";

	/// <summary>What the program is called where it is listed</summary>
	public const string DisplayName = "Longshot Launcher";

	/// <summary>Who gave it out, as the entry lists it.</summary>
	public const string Publisher = "RalviRel";

	/// <summary>The two arguments the launcher understands - the first of them named in the entry's uninstall strings.</summary>
	public const string UninstallArgument = "--uninstall", InstallArgument = "--install";

	/// <summary>The values the entry is written with.</summary>
	public static IReadOnlyDictionary<string, object> Entry(InstallPlaces at, string version, long bytes) => new Dictionary<string, object>
	{
		["DisplayName"] = DisplayName,
		["DisplayVersion"] = Versions.IsTagName(version) ? Versions.Shown(version).TrimStart('v') : version,
		["Publisher"] = Publisher,
		["DisplayIcon"] = at.Program + ",0",
		["InstallLocation"] = at.Folder,
		["UninstallString"] = '"' + at.Program + "\" --uninstall",
		// there is no separate quiet mode, so the quiet uninstall is the same launch
		["QuietUninstallString"] = '"' + at.Program + "\" --uninstall",
		["URLInfoAbout"] = "https://git.ralvirel.example/RalviRelDev/LongshotLauncher",
		// the Modify and Repair buttons are not offered
		["NoModify"] = 1,
		["NoRepair"] = 1,
		// The size of the program, in kilobytes.
		["EstimatedSize"] = (int)Math.Min(int.MaxValue, bytes / 1024L),
	};

	/// <summary>Copies a launcher to where it will be run from, writes its entry and its shortcut, and returns the program.</summary>
	public static string Install(string source, string version, InstallPlaces at, IUserRegistry registry, IShortcutMaker shortcuts)
	{
		// An install must not be a downgrade.
		if (InstalledIsNewer(version, at, registry))
			return at.Program;

		Directory.CreateDirectory(at.Folder);
		// When the program already runs from its installed place there is nothing to copy, and
		// only the entry, the shortcut and the leftovers are redone.
		if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(at.Program), StringComparison.OrdinalIgnoreCase))
		{
			// Copied into a side file, flushed, and moved over the program once written, so an interruption never leaves a half-written program.
			var part = $"{at.Program}.{Guid.NewGuid():N}.part";
			try
			{
				// The name carries a fresh GUID, so overwrite only matters if such a file is
				// somehow there already.
				File.Copy(source, part, overwrite: true);
				// Flushing to disk before the move keeps the moved file from being renamed ahead
				// of its own contents.
				using (var synced = new FileStream(part, FileMode.Open, FileAccess.ReadWrite))
					synced.Flush(flushToDisk: true);
				File.Move(part, at.Program, overwrite: true);
			}
			finally
			{
				// File.Delete does nothing for a missing file, so this only removes the side file
				// when the copy or move failed.
				File.Delete(part);   // not there after the move
			}
		}
		// Files a self-update left next to an earlier program would be read back against the new one, so they go.
		foreach (var leftover in new[] { SelfUpdate.Staged(at.Program), SelfUpdate.Backup(at.Program), at.Program + ".rolledback" })
			File.Delete(leftover);
		// The entry is written before the shortcut, so a failure in the shortcut still leaves an
		// entry that can uninstall.
		Register(at, version, registry);
		MakeLink(at, shortcuts);
		LauncherLog.Add($"installed: {version} copied from {source} to {at.Program}, with its Start menu shortcut and its Apps & features entry");
		return at.Program;
	}

	/// <summary>Makes the Start menu shortcut to the installed program, with its icon.</summary>
	static void MakeLink(InstallPlaces at, IShortcutMaker shortcuts) =>
		shortcuts.Make(at.StartMenuLink, at.Program, null, at.Program,
			"Install Longshot's builder, build the game from your own copy, and play", "RalviRel.LongshotLauncher");

	/// <summary>
	/// Writes the uninstall entry - see <see cref="Entry"/> for its values.
	/// <para>
	/// Called from <c>Install</c> and <c>Refresh</c>, and what keeps the entry's <c>DisplayVersion</c>/<c>EstimatedSize</c> current.
	/// </para>
	/// </summary>
	public static void Register(InstallPlaces at, string version, IUserRegistry registry)
	{
		// A missing program gives 0 bytes and so an EstimatedSize of 0; a 5,242,880-byte program
		// gives 5120.
		var bytes = File.Exists(at.Program) ? new FileInfo(at.Program).Length : 0;
		registry.Write(UninstallKey, Entry(at, version, bytes));
	}

	/// <summary>
	/// Brings the entry up to date with the running version, remaking the Start menu shortcut first when the version the entry shows differs.
	/// </summary>
	/// <returns>whether the shortcut was remade</returns>
	public static bool Refresh(InstallPlaces at, string version, IUserRegistry registry, IShortcutMaker shortcuts)
	{
		// With no entry, or a DisplayVersion that is not a string, this is null and always counts
		// as differing, so the shortcut is made again.
		var displayed = registry.Read(UninstallKey) is { } existing && existing.TryGetValue("DisplayVersion", out var shown) ? shown as string : null;
		// Only DisplayVersion is read here, so the size passed does not matter.
		var differs = displayed != (string)Entry(at, version, 0)["DisplayVersion"];
		if (differs)
		{
			MakeLink(at, shortcuts);
			LauncherLog.Add($"installed launcher {displayed ?? "(no version)"} -> {version}: its Start menu shortcut made again");
		}
		// Written even when the version is the same, so EstimatedSize follows the program's
		// current size.
		Register(at, version, registry);
		return differs;
	}

	/// <summary>Whether the launcher's uninstall entry is there at all.</summary>
	public static bool IsRegistered(IUserRegistry registry) => registry.Read(UninstallKey) is not null;

	/// <summary>
	/// The installed program's <c>DisplayVersion</c> turned back into a launcher version - <c>null</c> where no launcher is installed, or where what the entry says does not name one.
	/// </summary>
	public static string? InstalledVersion(InstallPlaces at, IUserRegistry registry)
	{
		// An entry without its program counts as no install, so it never blocks an install.
		if (!File.Exists(at.Program) || registry.Read(UninstallKey) is not { } values || !values.TryGetValue("DisplayVersion", out var shown) || shown is not string text)
			return null;
		// For example "Nightly 42 · 0123abcd-dirty" becomes "nightly-42-0123abcd-dirty".
		if (Installer.ShownNightly.Match(text) is { Success: true } nightly)
			return $"nightly-{nightly.Groups[1].Value}-{nightly.Groups[2].Value}{nightly.Groups[3].Value}";
		// A release is shown without its leading `v`.
		return Versions.IsRelease("v" + text, Versions.LauncherFirstMajor) ? "v" + text : null;
	}

	/// <summary>Whether the installed launcher names a newer version than the one at hand - the condition <see cref="Install"/> checks before doing anything.</summary>
	public static bool InstalledIsNewer(string own, InstallPlaces at, IUserRegistry registry)
	{
		var installed = InstalledVersion(at, registry);
		// An equal version is not newer, so the same version installs again; an unreadable one
		// never blocks.
		return installed is not null && SelfUpdate.Compare(installed, own) > 0;
	}

	/// <summary>
	/// What an uninstall left to do and kept: <see cref="Pending"/> is the program still to be deleted because it is the one running, <c>null</c> where it was deleted already.
	/// <para>
	/// <see cref="Kept"/> names the paths under the data folder that were not taken with the rest of it.
	/// </para>
	/// </summary>
	public sealed record Removed(string? Pending, IReadOnlyList<string> Kept);

	/// <summary>Takes off the shortcut and the entry, then the program unless it is <paramref name="running"/>, and the data folder when <paramref name="deleteData"/> is set, apart from what <paramref name="keep"/> names.</summary>
	public static Removed Uninstall(InstallPlaces at, IUserRegistry registry, IShortcutMaker shortcuts, bool deleteData, IEnumerable<string> keep, string? running)
	{
		// The shortcut and entry go before any file, so a failing delete below leaves nothing
		// listed that points at it.
		shortcuts.Remove(at.StartMenuLink);
		registry.Delete(UninstallKey);
		// Whatever a self-update left next to the program goes with it.
		foreach (var leftover in new[] { SelfUpdate.Staged(at.Program), SelfUpdate.Backup(at.Program), at.Program + ".rolledback" })
			File.Delete(leftover);

		string? pending = null;
		// A running program cannot be deleted on Windows, so it is handed back as pending.
		if (running is not null && string.Equals(Path.GetFullPath(running), Path.GetFullPath(at.Program), StringComparison.OrdinalIgnoreCase))
			pending = at.Program;
		else
		{
			File.Delete(at.Program);
			// The folder goes only when nothing else was put in it.
			DeleteIfEmpty(at.Folder);
		}
		// Logged before the data folder goes, since the log file is in it.
		LauncherLog.Add($"uninstalled: {at.Program}{(pending is not null ? " (deleted once the window closes)" : "")}, its shortcut and entry; "
			+ (deleteData ? $"its data in {at.Home} deleted" : $"its data kept in {at.Home}"));

		var kept = new List<string>();
		if (deleteData && Directory.Exists(at.Home))
		{
			LauncherLog.CloseFile();   // the log lives in the folder - let go of it before the folder goes
			// Kept paths are made full and stripped of a trailing separator, the same form
			// DeleteKeeping gives each folder, so the compares line up.
			DeleteKeeping(at.Home, keep.Select(k => Path.TrimEndingDirectorySeparator(Path.GetFullPath(k))).ToList(), kept);
		}
		return new Removed(pending, kept);
	}

	/// <summary>Deletes the folder if it is there and empty.</summary>
	public static void DeleteIfEmpty(string folder)
	{
		try
		{
			if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
				Directory.Delete(folder);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// not empty after all, or not allowed - the folder stays
		}
	}

	static bool Same(string a, string b) => string.Equals(a, b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

	/// <summary>
	/// The separator is added so that C:\Data holds C:\Data\x but not C:\Data2.
	/// </summary>
	static bool Holds(string folder, string path) =>
		Same(folder, path) || path.StartsWith(folder + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

	static void DeleteKeeping(string folder, IReadOnlyList<string> keep, List<string> kept)
	{
		var here = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
		// A kept folder is left whole and nothing inside it is looked at.
		if (keep.Any(k => Same(k, here)))
		{
			kept.Add(here);
			return;
		}
		// Nothing to keep inside it: it goes whole - a link by itself only, never what it points to.
		if (!keep.Any(k => Holds(here, k)))
		{
			var dir = new DirectoryInfo(here);
			// LinkTarget is set for a symbolic link or junction.
			if (dir.LinkTarget is not null)
				dir.Delete();
			else
				dir.Delete(recursive: true);
			return;
		}
		// What is kept is somewhere inside this, so what is in the way of it goes and this stays; a linked folder goes by the link itself, never by what is in it.
		foreach (var entry in new DirectoryInfo(here).EnumerateFileSystemInfos())
		{
			// Only real folders are walked into; files and linked folders are kept or deleted as
			// single entries.
			if (entry is DirectoryInfo { LinkTarget: null } folderHere)
				DeleteKeeping(folderHere.FullName, keep, kept);
			else if (keep.Any(k => Same(k, entry.FullName)))
				kept.Add(entry.FullName);
			else
				entry.Delete();
		}
		// The folder stays when anything kept is still inside it.
		DeleteIfEmpty(here);
	}

	// What the launcher's shown string looks like for a nightly - for the compare in `InstalledVersion` only.
	static readonly Regex ShownNightly = new(@"^Nightly ([0-9]{1,9}) · ([0-9a-f]{8})(-dirty)?$", RegexOptions.CultureInvariant);
}
