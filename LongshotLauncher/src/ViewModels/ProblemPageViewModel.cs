using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// A game failure, named: its headline, what the message said, one link to follow, and a report to copy.
/// </summary>
public sealed class ProblemPageViewModel : ViewModelBase
{
    private readonly Action back;

    public ProblemPageViewModel(MainViewModel main, Problem problem, Action back, bool crashed)
    {
        this.back = back;
        Problem = problem;
        Crashed = crashed;
        // Only the first DriverPage fix is used. With none, FixCommand is off and FixLabel is empty.
        Fix = problem.Fixes.FirstOrDefault(f => f.Kind == FixKind.DriverPage);
        FixCommand = new Command(() =>
        {
            if (Fix?.Link is { } link) main.Host?.Open(link);
        }, () => Fix?.Link is not null);
        CloseCommand = new Command(Close);
        // The copied report uses the untranslated headline and detail, while the page shows them
        // through Tr.T. Both lambdas are read at the moment of copying.
        CopyCommand = main.CopyReportCommand(
            () => (crashed ? "the game closed unexpectedly: " : "") + problem.Headline,
            () => new[]
            {
                $"problem: {problem.Kind}",
                "signature: " + (problem.Signature ?? "none"),
                "said: " + problem.Detail,
            });
    }

    public Problem Problem { get; }
    public bool Crashed { get; }
    public Fix? Fix { get; }
    public string Headline => Tr.T(Problem.Headline);
    public string Detail => Tr.T(Problem.Detail);
    public string FixLabel => Fix is { } fix ? Tr.T(fix.Label) : "";
    public string Sub => Crashed ? Tr.T("This was the last time you played. Your saves are not touched.") : Tr.T("Your other versions and your saves are not touched.");
    public Command FixCommand { get; }
    public Command CloseCommand { get; }
    public Command CopyCommand { get; }

    private void Close() => back();
}
