using System.Linq;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>The window that shows what changed in the versions named, laid out as the page is.</summary>
/// <remarks>
/// It covers every version from what is installed to what is offered, each as <see cref="MdBlock"/>s.
/// Close closes it; the other button, when there is one, closes it and goes ahead.
/// </remarks>
public sealed class ReleaseNotesViewModel : ViewModelBase
{
	private readonly System.Action? go;
	private readonly string page;

	private ReleaseNotesViewModel(MainViewModel main, string product, string? have, string offered,
		IReadOnlyList<ReleaseNote> notes, string goText, System.Action? go)
	{
		Main = main;
		this.go = go;
		// The link is the first note's page, and the first note is the version offered.
		page = notes[0].Page;
		Title = Tr.F("What's new in {0}", $"{product} {Versions.Shown(offered)}");
		// Several notes with an installed version say "since yours", one says "you have", and with
		// none installed Sub is empty and HasSub false.
		Sub = have != null && notes.Count > 1 ? Tr.F("Every version since yours ({0}), newest first.", Versions.Shown(have))
			: have != null ? Tr.F("You have {0}.", Versions.Shown(have)) : "";
		// Several versions say what changed one by one, each under its own heading; one says it with none.
		Notes = notes.Select(n => new Version(this, n, notes.Count > 1)).ToList();
		GoText = goText;
		CloseCommand = new Command(() => Main.Modal = null);
		PageCommand = new Command(() => Open(page));
		// Go can run only when an action was given, and the window is closed before that action
		// runs.
		GoCommand = new Command(() => { Main.Modal = null; this.go?.Invoke(); }, () => this.go != null);
	}

	/// <summary>
	/// Shows the notes of the versions changed from what is installed to what is offered, or, with none
	/// to show, opens the page of the version offered.
	/// </summary>
	/// <remarks><paramref name="notes"/> is every version among those changed, the one offered first.</remarks>
	public static void Show(MainViewModel main, Product product, string? have, string offered,
		IReadOnlyList<ReleaseNote> notes, string goText, System.Action? go)
	{
		// With no notes the page opens in the browser and no window is made, so the constructor
		// always has a first note.
		if (notes.Count == 0) { main.Host?.Open(ReleaseNotes.PageOf(product, offered)); return; }
		main.Modal = new ReleaseNotesViewModel(main, product.Display, have, offered, notes, goText, go);
	}

	public MainViewModel Main { get; }
	public string Title { get; }
	/// <summary>What the window is about, beneath the title; empty when it is no more than the heading says.</summary>
	public string Sub { get; }
	public bool HasSub => Sub.Length > 0;
	/// <summary>The versions, newest first, each a heading over what changed in it.</summary>
	public IReadOnlyList<Version> Notes { get; }
	public string GoText { get; }
	public bool CanGo => go != null;
	public Command CloseCommand { get; }
	public Command PageCommand { get; }
	public Command GoCommand { get; }

	/// <summary>Opens a link of the notes in the browser; anything that is not a web address is left alone.</summary>
	public void Open(string url)
	{
		// Only what Markdown.Web accepts is opened; anything else does nothing.
		if (Markdown.Web(url) != null) Main.Host?.Open(url);
	}

	/// <summary>One of the versions whose changes are shown, laid out as the page has them.</summary>
	public sealed class Version : ViewModelBase
	{
		private ReleaseNotesViewModel owner;
		private ReleaseNote note;
		private bool several;

		public Version(ReleaseNotesViewModel owner, ReleaseNote note, bool several)
		{
			this.owner = owner;
			this.note = note;
			this.several = several;
		}

		/// <summary>The version, with the date it was published when there is one.</summary>
		public string Heading => note.Published is { } at ? $"{Versions.Shown(note.Tag)} · {Durations.Day(at.LocalDateTime, System.DateTime.Now)}" : Versions.Shown(note.Tag);
		public bool ShowHeading => several;
		public IReadOnlyList<MdBlock> Blocks => note.Blocks;
		public bool Empty => note.Blocks.Count == 0;
		/// <summary>
		/// Links inside a version go through the window's Open, so they pass the same web check.
		/// </summary>
		public System.Action<string> Open => owner.Open;
	}
}
