namespace LongshotLauncher.ViewModels;

/// <summary>What the save editor asks for before a change: something to give, where to start, or a slot to copy to.</summary>
public enum SaveAsk
{
    Give,
    Start,
    Copy,
}
