using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>The pop-up that interrupts the building of a pull request nobody has approved.</summary>
/// <remarks>
/// Saying no only closes it; saying yes logs what was agreed to and starts the build.
/// </remarks>
public sealed class PullRequestConfirmViewModel : ViewModelBase
{
	private readonly MainViewModel main;

	public PullRequestConfirmViewModel(MainViewModel main, PullRequestBuild build)
	{
		this.main = main;
		Build = build;
		CancelCommand = new Command(() => main.Modal = null);
		// With no host, nothing is opened.
		ReadCommand = new Command(() => main.Host?.Open(build.Pr.Page));
		GoCommand = new Command(() => Start(main, build));
	}

	public PullRequestBuild Build { get; }

	public string Title => Tr.F("Nobody has approved #{0}", Build.Pr.Number);

	/// <summary>
	/// An empty author gets the wording that names nobody.
	/// </summary>
	public string Sub => Build.Pr.Author.Length > 0
		? Tr.F("{0} is not a BigBean, and no BigBean has approved this push for the Test Farm.", Build.Pr.Author)
		: Tr.T("No BigBean wrote it, and none has approved this push for the Test Farm.");

	public Command CancelCommand { get; }
	public Command ReadCommand { get; }
	public Command GoCommand { get; }

	/// <summary>The player agreed to build it: say what was approved, then build it.</summary>
	public static void Start(MainViewModel main, PullRequestBuild build)
	{
		// The pop-up is cleared before anything is logged or started, whatever the build goes on
		// to do.
		main.Modal = null;
		LauncherLog.Add($"pull request #{build.Pr.Number} at {build.Pr.Head}: the player agreed to build it "
			+ $"({(build.Pr.Approved ? "approved" : build.Pr.AuthorBigBean ? "by a BigBean" : "not approved")})");
		main.StartWizard(build.Kind, "pr", build.Pr.Tag, build.Replaces, true);
	}
}
