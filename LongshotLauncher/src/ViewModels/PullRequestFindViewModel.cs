using System.Linq;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// The little dialog for building one pull request that Beanstalk is not listing, by asking for its number.
/// </summary>
/// <remarks>
/// The open pull requests are asked for afresh rather than taken from the cache, so one opened since the
/// catalogue last looked is found all the same.
/// </remarks>
public sealed class PullRequestFindViewModel : ViewModelBase
{
	private readonly MainViewModel main;
	private string text = "";
	private string? problem;

	public PullRequestFindViewModel(MainViewModel main)
	{
		this.main = main;
		CancelCommand = new Command(() => main.Modal = null);
		// Find is enabled only while the text reads as a number; FindAsync checks again, as the
		// text can change before it runs.
		FindCommand = new BusyCommand(FindAsync, () => PullRequests.NumberOf(text) != null);
		FindCommand.PropertyChanged += delegate (object? _, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Loading mirrors IsBusy, so each change of IsBusy is raised again as Loading.
			if (e.PropertyName == nameof(BusyCommand.IsBusy)) Raise(nameof(Loading));
		};
	}

	public string Text
	{
		get => text;
		set
		{
			// Null is stored as empty, and an unchanged value leaves the problem and the command
			// alone.
			if (!Set(ref text, value ?? "")) return;
			Problem = null;
			FindCommand.Changed();
		}
	}

	/// <summary>Why the number was not taken: there is then nothing to go ahead with, and the line says so.</summary>
	public string? Problem
	{
		get => problem;
		private set { if (Set(ref problem, value)) Raise(nameof(HasProblem)); }
	}

	public bool HasProblem => problem != null;

	public bool Loading => FindCommand.IsBusy;

	public Command CancelCommand { get; }
	public BusyCommand FindCommand { get; }

	private async Task FindAsync(BusyCommand busy, CancellationToken cancel)
	{
		if (PullRequests.NumberOf(text) is not { } number) return;
		busy.Report(Tr.F("Looking for #{0}…", number));
		// An old problem is cleared before the wait, so it is not shown against this number.
		Problem = null;
		// Forced, so the answer comes from Beanstalk now and not from a cache that may not hold this one.
		var open = await main.Service.PullRequestsAsync(true, cancel);
		// Null means no answer; an empty list instead falls through to the number not being open.
		if (open == null)
		{
			Problem = Tr.T("Beanstalk did not answer, so the pull requests are not known. Try again in a moment.");
			return;
		}
		if (open.FirstOrDefault(p => p.Number == number) is not { } pr)
		{
			Problem = Tr.F("#{0} is not an open pull request of Longshot.", number);
			return;
		}
		// The same check the catalogue's list makes, so what is offered here is refused where it would be there.
		if (PullRequests.Problem(pr, main.Platform) is { } problem)
		{
			Problem = problem;
			return;
		}
		// Remembered, so it is offered again without being looked for.
		main.Service.AddFound(number);
		// The dialog is closed before the pick, so the pull request is picked with no dialog open.
		main.Modal = null;
		main.Home.PickPullRequest(pr);
	}
}
