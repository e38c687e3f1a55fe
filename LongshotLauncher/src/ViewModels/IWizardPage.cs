namespace LongshotLauncher.ViewModels;

/// <summary>A page of the three-step build wizard: which step it is, and whether that step is over.</summary>
public interface IWizardPage
{
    int Step { get; }

    bool Finished { get; }
}
